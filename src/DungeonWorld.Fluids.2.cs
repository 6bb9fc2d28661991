using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using Rewired;
using Newtonsoft.Json.Linq;
using EZCameraShake;

namespace HerobrineNotRemoved
{
    /// <summary>The hand-shaded dungeon, with water and lava that move.</summary>
    public partial class DungeonWorld : MonoBehaviour
    {
        private void Wake(Vector3Int c)
        {
            WakeGravel(c);
            WakeSoul(c);
            WakeLeaves(c);
            // ShouldSpreadLiquid can turn lava to stone here; then no tick is scheduled for it.
            if (fluids.TryGetValue(c, out Fluid fs) && ShouldSpreadLiquid(c))
                ScheduleFluid(c, fs.kind, TickDelay(fs.kind));
            if (fires.ContainsKey(c))
                fireDirty = true;
            foreach (var d in NeighbourOrder)
            {
                Vector3Int n = c + d;
                if (fluids.TryGetValue(n, out fs))
                {
                    // Any liquid next to a change must be redrawn, even where it does not spread
                    // again.
                    fluidDirty = true;
                    if (ShouldSpreadLiquid(n))
                        ScheduleFluid(n, fs.kind, TickDelay(fs.kind));
                }
                else if (fires.ContainsKey(n))
                {
                    // A fire that lost the block holding it goes out at once rather than waiting
                    // for its own tick.
                    if (!FireCanSurvive(n))
                        RemoveFire(n);
                    else
                        fireDirty = true;
                }
            }
        }

        /// <summary>Lava that touches water turns to obsidian where it is a source and to
        /// cobblestone where it flows. Returns false if a block took the place of the liquid.</summary>
        private bool ShouldSpreadLiquid(Vector3Int c)
        {
            // Only lava (kind 2) is turned by water; any other cell, or an empty one, spreads as
            // it is.
            if (!fluids.TryGetValue(c, out Fluid f) || f.kind != 2) return true;
            foreach (var d in LavaMeets)
            {
                if (fluids.TryGetValue(c + d, out Fluid n) && n.kind == 1)
                {
                    // A lava source becomes obsidian and flowing lava cobblestone. The liquid is
                    // gone after this, so the caller must not spread it.
                    FluidBlock(c, f.source ? "obsidian" : "cobblestone");
                    Fizz(c);
                    return false;
                }
            }
            return true;
        }

        /// <summary>The liquid at a cell becomes the block <paramref name="id"/>, where that
        /// block is known and the cell is free; any fire there goes out with it.</summary>
        private void FluidBlock(Vector3Int c, string id)
        {
            // The liquid and any fire are taken out before the block is raised, so the new block
            // never shares its cell with either.
            fluids.Remove(c);
            if (fires.Remove(c)) fireDirty = true;
            fluidDirty = true;
            // A block is only raised into an empty cell and only for a known id; otherwise the
            // liquid simply vanishes.
            if (!cells.ContainsKey(c) && MCData.Blocks.ContainsKey(id)) Raise(c, id, "");
            Record(c);
            // Waking the cell reschedules the neighbours, which may now flow into or out of the
            // gap.
            Wake(c);
        }

        /// <summary>The hiss where the two meet.</summary>
        private void Fizz(Vector3Int c)
        { PlayAt(fizz, c + Vector3.one * 0.5f, 0.5f, 2.6f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.8f); }

        /// <summary>Schedules a liquid to be looked at again after <paramref name="delay"/> ticks.
        /// A tick already pending for the same kind is kept.</summary>
        private void ScheduleFluid(Vector3Int c, byte kind, int delay)
        {
            // A pending tick of the same kind keeps its earlier due time, so waking a cell over
            // and over never pushes its tick further off; a pending tick of another kind is
            // overwritten.
            if (!fluidDue.TryGetValue(c, out (long due, long seq, byte kind) p) || p.kind != kind)
                fluidDue[c] = (worldTick + delay, tickSeq++, kind);
        }

        /// <summary>Runs the liquid ticks that are due, in the order of their due tick and then
        /// of their scheduling. Ticks scheduled while these run wait for a later call.</summary>
        private void RunFluidTicks()
        {
            dueNow.Clear();
            foreach (var kv in fluidDue)
                if (kv.Value.due <= worldTick) dueNow.Add((kv.Value.due, kv.Value.seq, kv.Key));
            if (dueNow.Count == 0) return;
            // Due tick first, then scheduling sequence, so two ticks due on the same world tick
            // always run in the order they were scheduled and a run is repeatable.
            dueNow.Sort((a, b) => a.due != b.due ? a.due.CompareTo(b.due) : a.seq.CompareTo(b.seq));
            // The run walks a copy, because the ticks it runs can schedule new ones into fluidDue
            // while it goes.
            dueRun.Clear(); dueRun.AddRange(dueNow);
            foreach (var (_, _, c) in dueRun)
            {
                // A cell can lose its entry while the copy is walked, through a block or clear
                // earlier in the same run; such a tick is skipped.
                if (!fluidDue.TryGetValue(c, out (long due, long seq, byte kind) p)) continue;
                fluidDue.Remove(c);
                // The tick only runs while the same kind of liquid is still there; a cell that was
                // scooped up or turned to the other kind drops its pending tick.
                if (fluids.TryGetValue(c, out Fluid f) && f.kind == p.kind) FluidTick(c, f);
            }
        }

        /// <summary>One scheduled tick of a liquid block: a flowing liquid first takes the
        /// amount its neighbours give it (drying up where nothing feeds it any more), and
        /// then spreads.</summary>
        private void FluidTick(Vector3Int c, Fluid fs)
        {
            // Sources keep their amount; only flowing liquid is recomputed from its neighbours.
            if (!fs.source)
            {
                var n = NewLiquid(c, fs.kind);
                // The delay is worked out from the old and new state before the cell is
                // overwritten, since it reads the height at the cell.
                int delay = SpreadDelay(c, fs, n);
                if (n.Empty) SetFluid(c, default);             // the source was taken away
                else if (!n.Equals(fs))
                {
                    SetFluid(c, n);
                    // A changed liquid looks again after the delay, so a spread or a drying-up
                    // carries on step by step until nothing changes.
                    ScheduleFluid(c, n.kind, delay);
                }
                // The spread below uses the new state; an empty one is stopped at the top of
                // Spread.
                fs = n;
            }
            Spread(c, fs);
        }

        /// <summary>How long a liquid waits before its next tick: the kind's own delay, and for
        /// lava that is still rising mostly four times that.</summary>
        private int SpreadDelay(Vector3Int c, Fluid cur, Fluid next)
        {
            int d = TickDelay(cur.kind);
            // Only standing lava, neither empty nor falling before or after, can be slowed.
            if (cur.kind == 2 && !cur.Empty && !next.Empty && !cur.falling && !next.falling)
            {
                float above = fluids.TryGetValue(c + Vector3Int.up, out Fluid up) && up.kind == next.kind
                              ? 1f : next.Own;
                // Lava rising in its cell waits four times as long on three draws in four; with a
                // lava delay of 30 ticks that is 120 ticks three times in four.
                if (above > FluidHeight(c) && fluidRng.Next(4) != 0) d *= 4;
            }
            return d;
        }

        /// <summary>What a flowing liquid block should become from its neighbours: a water
        /// source between two or more water sources over solid ground or a source, a falling
        /// liquid under the same kind, one step lower than its highest side neighbour, or -
        /// where nothing feeds it any more - empty.</summary>
        private Fluid NewLiquid(Vector3Int c, byte kind)
        {
            int high = 0, sources = 0;
            foreach (var d in Horizontal)
                if (fluids.TryGetValue(c + d, out Fluid n) && n.kind == kind)
                {
                    if (n.source) sources++;
                    high = Mathf.Max(high, n.amount);
                }
            // Only water makes new sources; two lava sources beside a flowing lava never make a
            // third.
            if (sources >= 2 && kind == 1)
            {
                var under = c + Vector3Int.down;
                // The new source must stand on a block or on a source of the same kind; over air
                // or flowing liquid it stays flowing.
                if (cells.ContainsKey(under) || IsSourceOf(under, kind)) return SourceOf(kind);
            }
            if (fluids.TryGetValue(c + Vector3Int.up, out Fluid above) && above.kind == kind)
                return Flowing(kind, 8, true);
            // One step lower than the highest neighbour: with a side neighbour at 7 and a drop-off
            // of 1 this becomes 6; at 0 or below it dries up.
            int amount = high - DropOff(kind);
            return amount <= 0 ? default : Flowing(kind, amount, false);
        }

        /// <summary>Carries a liquid on: where it can fall it pours down, and it spreads to the
        /// sides where it cannot fall, where it is a source or where it is fed by three or more
        /// sources beside it.</summary>
        private void Spread(Vector3Int c, Fluid fs)
        {
            if (fs.Empty) return;
            var down = c + Vector3Int.down;
            var dF = FluidAt(down);
            if (CanMaybePass(fs.kind, down, dF))
            {
                var next = NewLiquid(down, fs.kind);
                // The liquid below must give way to what would come down, or the liquid spreads
                // sideways as though it could not fall.
                if (CanBeReplacedWith(dF, down, next.kind, Vector3Int.down))
                {
                    SpreadTo(down, Vector3Int.down, next, fs.kind);
                    // A liquid that falls still spreads sideways when three or more sources of its
                    // kind are beside it.
                    if (SourceNeighbours(c, fs.kind) >= 3) SpreadToSides(c, fs);
                    return;
                }
            }
            // A flowing liquid over a hole does not spread sideways; it only falls.
            if (fs.source || !IsHole(fs.kind, c)) SpreadToSides(c, fs);
        }

        private int SourceNeighbours(Vector3Int c, byte kind)
        {
            int n = 0;
            foreach (var d in Horizontal) if (IsSourceOf(c + d, kind)) n++;
            return n;
        }

        /// <summary>Pushes a liquid out to the sides of <paramref name="c"/> that lead most
        /// quickly to a hole.</summary>
        private void SpreadToSides(Vector3Int c, Fluid fs)
        {
            // A falling liquid spreads out with strength 7; otherwise its amount less the
            // drop-off, so the last step of a flow stops spreading.
            int strength = fs.falling ? 7 : fs.amount - DropOff(fs.kind);
            if (strength <= 0) return;
            var spread = GetSpread(c, fs.kind);
            foreach (var d in SpreadOrder)
                if (spread.TryGetValue(d, out Fluid n)) SpreadTo(c + d, d, n, fs.kind);
        }

        /// <summary>Writes one step of a spread: lava falling onto water makes stone, and lava
        /// running into a fire or a liquid hisses.</summary>
        private void SpreadTo(Vector3Int at, Vector3Int dir, Fluid f, byte from)
        {
            // Lava pouring down onto water turns that water to stone instead of replacing it.
            if (from == 2 && dir == Vector3Int.down && fluids.TryGetValue(at, out Fluid there) && there.kind == 1)
            { FluidBlock(at, "stone"); Fizz(at); return; }
            if (from == 2 && (fires.ContainsKey(at) || fluids.ContainsKey(at))) Fizz(at);
            SetFluid(at, f);
        }

        /// <summary>A first go: no source of the same kind there, and no wall.</summary>
        private bool CanMaybePass(byte kind, Vector3Int to, Fluid there)
        { return (there.kind != kind || !there.source) && !FluidWall(to); }

        /// <summary>Whether the liquid already there gives way: water only to lava coming down,
        /// lava only to water where it stands high enough.</summary>
        private bool CanBeReplacedWith(Fluid there, Vector3Int at, byte incoming, Vector3Int dir)
        {
            if (there.Empty) return true;
            if (there.kind == 1)
            {
                // Water only gives way to lava coming down from above; sideways or
                // water-into-water never replaces it.
                return dir == Vector3Int.down && !(incoming == 1);
            }
            // Lava only gives way to water, and only where its surface stands at least 4/9 of a
            // block high.
            return FluidHeight(at) >= 0.44444445f && incoming == 1;
        }

        /// <summary>A place a liquid can fall from: neither the block nor the one under it is
        /// a wall.</summary>
        private bool IsHole(byte kind, Vector3Int c)
        {
            Vector3Int below = c + Vector3Int.down;
            if (FluidWall(c) || FluidWall(below)) return false;
            return true;
        }

        /// <summary>The sides a flowing liquid may go to: of the sides open to it only those
        /// nearest to a hole, and of them only those whose liquid gives way.</summary>
        private Dictionary<Vector3Int, Fluid> GetSpread(Vector3Int c, byte kind)
        {
            spreadMap.Clear();
            holeCache.Clear();
            // 1000 stands for no hole found, the same value SlopeDistance returns, so sides that
            // find no hole all tie.
            int least = 1000;
            foreach (var d in Horizontal)
            {
                var n = c + d;
                var there = FluidAt(n);
                if (!CanMaybePass(kind, n, there)) continue;
                var next = NewLiquid(n, kind);
                // A side that is itself over a hole counts as distance 0, the nearest possible.
                int h = CachedHole(kind, n, c.y) ? 0 : SlopeDistance(kind, n, 1, -d, c.y);
                // A nearer hole throws away the sides kept so far; a tie is kept beside them.
                if (h < least) spreadMap.Clear();
                if (h > least) continue;
                // A side can win the distance yet not be written, where the liquid there does not
                // give way; it still sets the least distance.
                if (CanBeReplacedWith(there, n, next.kind, d)) spreadMap[d] = next;
                least = h;
            }
            return spreadMap;
        }

        /// <summary>The hole test for the column <paramref name="c"/> is in, kept for one
        /// spreading pass.</summary>
        private bool CachedHole(byte kind, Vector3Int c, int y)
        {
            // The cache is keyed by column only, because the hole test is always made at the
            // spreading block's height y, not at the walked cell's.
            var k = new Vector2Int(c.x, c.z);
            if (!holeCache.TryGetValue(k, out bool h)) holeCache[k] = h = IsHole(kind, new Vector3Int(c.x, y, c.z));
            return h;
        }

        /// <summary>How many steps from <paramref name="at"/> it is to a hole, never going back
        /// the way <paramref name="from"/> the walk came and no further than the kind's slope
        /// distance; 1000 where none is found.</summary>
        private int SlopeDistance(byte kind, Vector3Int at, int depth, Vector3Int from, int y)
        {
            int least = 1000;
            foreach (var d in Horizontal)
            {
                // Not stepping back the way it came keeps the walk from going straight back and
                // forth.
                if (d == from) continue;
                var n = at + d;
                if (!CanMaybePass(kind, n, FluidAt(n))) continue;
                if (CachedHole(kind, n, y)) return depth;
                // The walk stops at the kind's slope find depth, so the search stays bounded.
                if (depth < SlopeFind(kind))
                    least = Mathf.Min(least, SlopeDistance(kind, n, depth + 1, -d, y));
            }
            return least;
        }

        /// <summary>The direction the liquid in a block flows in, from the difference in height
        /// to its side neighbours; a falling liquid beside a solid face is pulled down as well.</summary>
        private Vector3 FlowOf(Vector3Int c)
        {
            if (!fluids.TryGetValue(c, out Fluid fs)) return Vector3.zero;
            float sideways = 0f, downward = 0f;
            foreach (var d in Horizontal)
            {
                var n = c + d;
                var there = FluidAt(n);
                if (!there.Empty && there.kind != fs.kind) continue;
                float h = there.Own, f;
                // A side with no liquid of this kind is looked through to the block below, where a
                // liquid may be falling away.
                if (h == 0f)
                {
                    if (cells.ContainsKey(n)) continue;       // a solid face cannot be flowed into further
                    var below = FluidAt(n + Vector3Int.down);
                    if (!below.Empty && below.kind != fs.kind) continue;
                    h = below.Own;
                    // No liquid below either leaves the side out of the flow.
                    if (h <= 0f) continue;
                    // The neighbour below is counted as if its surface were 8/9 of a block lower,
                    // so the flow points down towards it.
                    f = fs.Own - (h - 0.8888889f);
                }
                else f = fs.Own - h;
                sideways += d.x * f;
                downward += d.z * f;
            }
            // a falling liquid beside a solid face points down
            var flow = new Vector3(sideways, 0f, downward);
            if (fs.falling)
                foreach (var d in Horizontal)
                {
                    var p = c + d;
                    if (SolidFace(p, fs.kind) || SolidFace(p + Vector3Int.up, fs.kind))
                    {
                        // The horizontal flow is normalised first so the downward pull of -6
                        // outweighs it.
                        flow = Norm(flow) + new Vector3(0f, -6f, 0f);
                        break;
                    }
                }
            // A flow of near nothing gives zero rather than a normalised noise vector.
            return Norm(flow);
        }

        /// <summary>A solid face the <paramref name="kind"/> liquid in another block is
        /// standing on - a block that is not of the same kind of liquid.</summary>
        private bool SolidFace(Vector3Int p, byte kind)
        {
            return (!fluids.TryGetValue(p, out Fluid o) || o.kind != kind) && cells.ContainsKey(p);
        }

        private static Vector3 Norm(Vector3 v)
        { return v.magnitude < 1e-5f ? Vector3.zero : v.normalized; }

        /// <summary>Advances the world by <paramref name="dt"/>: fires tick before the liquids,
        /// then random ticks, leaves, growth, noises, falling blocks and harm, at most four
        /// ticks a frame.</summary>
        private void WorldTick(float dt, ENT_Player pl)
        {
            // The clock counts fractions of a tick; a whole tick runs each time it passes 1.
            worldClock += dt * DeathTicks;
            int steps = 0;
            // At most four ticks a frame, so a long frame cannot stall the game catching up.
            while (worldClock >= 1f && steps++ < 4)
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
                // Dying stops the loop so nothing more happens to a dead player this frame.
                if (dying) break;
            }
            // Time beyond the four ticks is dropped rather than carried into later frames.
            if (worldClock > 1f) worldClock = 0f;
            // The fraction left over poses falling blocks between ticks.
            PoseFalling(Mathf.Clamp01(worldClock));
            SaveChanges();
            if (fluidDirty || fireDirty) DrawFluids();
            AnimateFluids();
        }

        /// <summary>How many of the next blocks go over without a hit, for a chance
        /// <paramref name="p"/> per block - a geometric draw, capped at 2^30 - 1.</summary>
        private static int Misses(System.Random rng, double p)
        {
            // A geometric draw of how many blocks to skip before the next hit, so the chance need
            // not be drawn for every block.
            double m = System.Math.Floor(System.Math.Log(1 - rng.NextDouble()) / System.Math.Log(1 - p));
            // The cap keeps the int cast in range for a very small chance or a draw near 1.
            return m >= (1 << 30) - 1 ? (1 << 30) - 1 : (int)m;
        }

        /// <summary>One block of a chance: true when this block is the one that is hit.</summary>
        private bool Comes(ref int miss, double p)
        {
            // A negative count means the last hit was used; a new gap is drawn.
            if (miss < 0) miss = Misses(fluidRng, p);
            // Hits when the count reaches zero, and leaves it at -1 so the next call draws again.
            return miss-- == 0;
        }

        /// <summary>Random ticks on the lava: each lava block has a 3 in 4096 chance a tick.
        /// The fires have their own go in <see cref="RunFireTicks"/>.</summary>
        private void RandomTicks()
        {
            lavaNow.Clear();
            foreach (var kv in fluids)
                if (kv.Value.kind == 2 && Comes(ref lavaMiss, 0.000732421875))
                    lavaNow.Add(kv.Key);
            // The lava to tick is collected first, because a random tick can change the fluids
            // being walked.
            foreach (var c in lavaNow)
                if (fluids.TryGetValue(c, out Fluid f) && f.kind == 2) LavaRandomTick(c);
        }

        /// <summary>The noises and pops that come from liquids and fires near the player.</summary>
        private void AmbientTick()
        {
            var eye = pos + Vector3.up * EyeHeight;
            // lava pops and hisses where it has air above it, and flowing water murmurs
            foreach (var kv in fluids)
            {
                if (!Comes(ref fluidNoiseMiss, 0.0204)) continue;
                var c = kv.Key;
                // Only liquids within 16 blocks (256 squared) of the eye make noise.
                if (((Vector3)c + Vector3.one * 0.5f - eye).sqrMagnitude > 256f) continue;
                var f = kv.Value;
                if (f.kind == 2)
                {
                    var above = c + Vector3Int.up;
                    // Lava pops and hums only where nothing, block or liquid, is above it.
                    if (cells.ContainsKey(above) || fluids.ContainsKey(above)) continue;
                    if (fluidRng.Next(100) == 0)
                    {
                        PlayAt(lavaPop, c + Vector3.one * 0.5f, 0.2f + (float)fluidRng.NextDouble() * 0.2f, StormWide + (float)fluidRng.NextDouble() * 0.15f);
                        // a particle of lava flung out of the surface
                        Texture2D tex = lavaFrames.Count > 0 && lavaFrames[0].Length != 0 ? lavaFrames[0][0] : null;
                        Fling(tex, new Vector3(c.x + (float)fluidRng.NextDouble(), c.y + 1f, c.z + (float)fluidRng.NextDouble()),
                            new Vector3(Rnd(0.06f), 0.25f + (float)fluidRng.NextDouble() * 0.15f, Rnd(0.06f)), 0.07f, 1f);
                    }
                    if (fluidRng.Next(200) == 0)
                        PlayAt(lavaAmbient, c + Vector3.one * 0.5f, 0.2f + (float)fluidRng.NextDouble() * 0.2f, StormWide + (float)fluidRng.NextDouble() * 0.15f);
                }
                else if (!f.source && !f.falling && fluidRng.Next(64) == 0)
                    PlayAt(waterAmbient, c + Vector3.one * 0.5f, 0.75f + (float)fluidRng.NextDouble() * 0.25f, 0.5f + (float)fluidRng.NextDouble());
            }
            // and the fires' own crackle, close in
            foreach (var c in fires.Keys)
            {
                if (!Comes(ref fireNoiseMiss, 0.00085)) continue;
                if (((Vector3)c + Vector3.one * 0.5f - eye).sqrMagnitude > 256f) continue;
                PlayAt(fireAmbient, c + Vector3.one * 0.5f, 1f + (float)fluidRng.NextDouble(),
                    (float)fluidRng.NextDouble() * 0.7f + MouseShare);
            }
        }

        /// <summary>Plays a noise at a place, fading out to nothing at sixteen blocks times the
        /// volume; silent while settling or while the player is not inside.</summary>
        private void PlayAt(AudioClip c, Vector3 at, float vol, float pitch)
        {
            if (c == null || settling || !inside) return;
            // Distance is measured from the eye.
            float d = (at - (pos + Vector3.up * EyeHeight)).magnitude;
            // The reach grows with volume but never below 16 blocks; at volume 2 the sound reaches
            // 32 blocks.
            float falloff = 1 - d / (16f * Mathf.Max(1f, vol));
            if (falloff <= 0f) return;
            // The volume passed on is capped at 1; a louder volume only widens the reach.
            PlayLoose(c, Mathf.Min(1f, vol) * falloff, pitch);
        }

        /// <summary>Drops every flowing liquid and lets the sources spread again, without sound,
        /// until nothing is due or 4000 rounds have run.</summary>
        private void Settle()
        {
            var flowing = new List<Vector3Int>();
            foreach (var kv in fluids) if (!kv.Value.source) flowing.Add(kv.Key);
            // Flowing liquids are dropped and rebuilt from the sources, so the settled state never
            // depends on an old flow.
            foreach (var c in flowing) fluids.Remove(c);
            fluidDue.Clear();
            // While settling no sound plays.
            settling = true;
            try
            {
                // A copy of the keys is walked, since waking can change the fluids.
                foreach (var c in new List<Vector3Int>(fluids.Keys)) Wake(c);
                for (int steps = 0; fluidDue.Count > 0 && steps < 4000; steps++)
                {
                    long first = long.MaxValue;
                    foreach (var p in fluidDue.Values) first = Math.Min(first, p.due);
                    // The clock jumps straight to the next due tick instead of stepping one tick
                    // at a time.
                    worldTick = Math.Max(worldTick, first);
                    RunFluidTicks();
                }
                if (fluidDue.Count > 0) Plugin.Log.LogWarning("[dungeon] the fluids did not settle: " + fluidDue.Count + " still to run");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[dungeon] settling the fluids: " + e); }
            // The flag is cleared even after an exception, so sound comes back.
            settling = false;
            fluidDirty = true;
        }

        /// <summary>Removes the liquids and fires on the island, or off it where
        /// <paramref name="island"/> is false, with their pending ticks.</summary>
        private void ClearFluids(bool island)
        {
            var late = new List<Vector3Int>();
            // Cells are gathered first because the dictionaries cannot be changed while they are
            // walked.
            foreach (var c in fluids.Keys) if (OnIsland(c) == island) late.Add(c);
            foreach (var c in late) { fluids.Remove(c); fluidDue.Remove(c); }
            late.Clear();
            foreach (var c in fires.Keys) if (OnIsland(c) == island) late.Add(c);
            foreach (var c in late) { fires.Remove(c); fireDue.Remove(c); }
            fluidDirty = fireDirty = true;
        }

        /// <summary>Finds how deep the player stands in water and lava, whether the eye is in
        /// either, and the push of their currents.</summary>
        private void ScanFluids()
        {
            waterDepth = lavaDepth = 0f; eyeWater = eyeLava = false;
            // the current of each kind pushes the player
            var wAcc = Vector3.zero; var lAcc = Vector3.zero;
            int wN = 0, lN = 0;
            // The box is shrunk by 0.001 at the sides and raised 0.001 at the feet, so a body just
            // touching a neighbouring block does not count as in it.
            var lo = pos - new Vector3(Half - 0.001f, -0.001f, Half - 0.001f);
            var hi = pos + new Vector3(Half - 0.001f, Height - 0.001f, Half - 0.001f);
            int ex = Mathf.FloorToInt(pos.x), ez = Mathf.FloorToInt(pos.z);
            float eyeY = pos.y + EyeHeight;
            if (fluids.Count > 0)
                for (int x = Mathf.FloorToInt(lo.x); x <= Mathf.CeilToInt(hi.x) - 1; x++)
                    for (int y = Mathf.FloorToInt(lo.y); y <= Mathf.CeilToInt(hi.y) - 1; y++)
                        for (int z = Mathf.FloorToInt(lo.z); z <= Mathf.CeilToInt(hi.z) - 1; z++)
                        {
                            var c = new Vector3Int(x, y, z);
                            if (!fluids.TryGetValue(c, out Fluid fs)) continue;
                            float surface = y + FluidHeight(c);
                            // A liquid whose surface is below the feet does not hold the player.
                            if (surface < lo.y) continue;
                            bool water = fs.kind == 1;
                            // The depth is the deepest surface found so far of that kind above the
                            // feet.
                            float depth = Mathf.Max(surface - pos.y, water ? waterDepth : lavaDepth);
                            // The eye is only tested in the player's own column.
                            if (x == ex && z == ez && eyeY >= y && eyeY <= surface) { if (water) eyeWater = true; else eyeLava = true; }
                            var flow = FlowOf(c);
                            if (depth < 0.4f) flow *= depth;       // where it is this close to the surface it bites in a little
                            if (water) { waterDepth = depth; wAcc += flow; wN++; }
                            else { lavaDepth = depth; lAcc += flow; lN++; }
                        }
            // Water pushes about six times as hard as lava: 0.014 against 0.0023333333.
            waterPush = Current(wAcc, wN, 0.014f);
            lavaPush = Current(lAcc, lN, 0.0023333333f);
        }

        /// <summary>One kind's current, at the player: the average flow of the blocks she is in,
        /// times <paramref name="scale"/>, or none where there is not more than a ripple. Where
        /// she is nearly still it pushes her at least a little.</summary>
        private Vector3 Current(Vector3 sum, int count, float scale)
        {
            if (count == 0 || sum.sqrMagnitude < 1e-5f) return Vector3.zero;
            Vector3 f = sum / count * scale;
            // A nearly still player in a weak current is pushed with at least 0.0045, so she is
            // never left stuck.
            if (Mathf.Abs(vel.x / DeathTicks) < 0.003f && Mathf.Abs(vel.z / DeathTicks) < 0.003f && f.magnitude < 0.0045f)
                f = f.normalized * 0.0045f;
            return f;
        }

        private bool InWater { get { return waterDepth > 0f; } }
        private bool InLava { get { return lavaDepth > 0f; } }

        /// <summary>Whether the player's body is in that kind of liquid (water or lava).</summary>
        private bool BodyInFluid(bool lava, out float depth)
        {
            depth = lava ? lavaDepth : waterDepth;
            return depth > 0f;
        }

        /// <summary>Whether the eye is in water, from the last scan.</summary>
        private bool EyeInWater()
        {
            return eyeWater;
        }

        private bool FluidMove(float dt, Vector3 wish, bool jump, bool input, bool moving)
        {
            if (!InWater && !InLava) return false;
            float t = dt * DeathTicks;
            var sideways = (moving ? wish.normalized * FollowRun * (sneaking ? MouseShare : 1f)
                * (eating != null || Using ? 0.2f : 1f) : Vector3.zero)
                + (InWater ? waterPush : lavaPush);   // the current adds to the impulse the key gives
            float lift = 0f;
            if (jump)
            {
                float anyDepth = InLava ? lavaDepth : waterDepth;
                // In deep liquid or off the ground holding space swims up; on the ground in
                // shallow liquid it jumps.
                if (!grounded || anyDepth > 0.4f) lift = 0.04f;               // she swims up while she holds space
                else if (grounded) { vel.y = JumpSpeed; Tire(0.05f); }       // she pulls up for the surface, out of the water
            }
            else if (input && sneaking && InWater) lift = -0.04f;             // she holds shift and sinks
            float fs, fb, push;
            if (InWater)
                { fs = sprinting ? StormWide : 0.8f; fb = 0.8f; push = sprinting ? 0f : 0.005f; }
            else if (lavaDepth <= 0.4f)
                { fs = 0.5f; fb = 0.8f; push = 0.024999999f; }
            else { fs = fb = 0.5f; push = FollowRun; }
            // Damping per tick raised to the ticks elapsed, so the slowing does not depend on the
            // frame rate.
            float rs = Mathf.Pow(fs, t), rb = Mathf.Pow(fb, t);
            // The speed the movement tends to: an impulse each tick with damping fs ends at
            // impulse × fs / (1 − fs); with fs 0.8 that is four times the impulse.
            var end = sideways * (fs / (1f - fs)) * DeathTicks;
            vel.x = end.x + (vel.x - end.x) * rs;
            vel.z = end.z + (vel.z - end.z) * rs;
            // The same limit upwards, with the liquid's sink push taken off the lift.
            float ends = (lift * fb - push) / (1f - fb) * DeathTicks;
            vel.y = ends + (vel.y - ends) * rb;
            bool wasGrounded = grounded; grounded = false;
            float dx = vel.x * dt, dz = vel.z * dt;
            // Sneaking keeps the player from walking off an edge, but not in water.
            if (sneaking && wasGrounded && vel.y <= 0f && !InWater) BackOffEdge(ref dx, ref dz);
            float preY = pos.y; var before = pos;
            bool xBlocked = !SlideAll(0, dx);
            bool zBlocked = !SlideAll(2, dz);
            Slide(1, vel.y * dt);
            // Pushing against a wall tests whether the body fits 0.6 higher; if it does and that
            // place is dry, she climbs out onto the bank.
            if ((xBlocked || zBlocked) && moving)
            {
                var to = pos + new Vector3(vel.x / DeathTicks, vel.y / DeathTicks + 0.6f - pos.y + preY, vel.z / DeathTicks);
                if (!Blocked(to - new Vector3(Half, 0, Half), to + new Vector3(Half, Height, Half))
                    && !LiquidIn(to)) vel.y = 6f;                   // the bank steps up into the block
            }
            if (sprinting && grounded)                                    // sprinting on the ground tires her
                Tire(WinCrumbleEach * new Vector2(pos.x - before.x, pos.z - before.z).magnitude);
            return true;
        }

        /// <summary>Sweeps on one axis in a few small steps, so the box checks are never far apart
        /// enough for a wall to be jumped over.</summary>
        private bool SlideAll(int axis, float d)
        {
            // No step longer than 0.4 of a block: a move of 1.0 goes in three steps of about 0.33.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(d) / 0.4f));
            for (int i = 0; i < steps; i++) if (!SlideOnce(axis, d / steps)) return false;
            return true;
        }

        /// <summary>Whether a liquid is standing where the body would go.</summary>
        private bool LiquidIn(Vector3 p)
        {
            // The 0.0001 keeps a body edge lying exactly on a block boundary from counting the
            // next block.
            for (int x = Mathf.FloorToInt(p.x - Half); x <= Mathf.FloorToInt(p.x + Half - 0.0001f); x++)
                for (int y = Mathf.FloorToInt(p.y); y <= Mathf.FloorToInt(p.y + Height - 0.0001f); y++)
                    for (int z = Mathf.FloorToInt(p.z - Half); z <= Mathf.FloorToInt(p.z + Half - 0.0001f); z++)
                        if (fluids.ContainsKey(new Vector3Int(x, y, z))) return true;
            return false;
        }

        /// <summary>A bucket in the hand: an empty one takes up the liquid source under the
        /// crosshair, a full one pours a source against the aimed face. Returns false for
        /// anything else.</summary>
        private bool Bucket(int slot, Item it, bool press)
        {
            string id = MCItems.IdOf(it);
            if (id != "bucket" && id != "water_bucket" && id != "lava_bucket") return false;
            // A bucket is still reported as handled when not pressed, so nothing else uses the
            // click.
            if (!press) return true;
            var pr = cam.ScreenPointToRay(Input.mousePosition);
            var origin = transform.InverseTransformPoint(pr.origin);
            var point = transform.InverseTransformDirection(pr.direction).normalized;
            var p = Eye;
            if (id == "bucket")
            {
                // Out of reach or nothing to pick, the click is still taken.
                if (!PickSource(origin, point, out Vector3Int c) || !Reachable(p, c)) return true;
                // PickSource having found a source means the fluids entry exists here.
                var got = fluids[c];
                SetFluid(c, default);
                Record(c);
                bool lava = got.kind == 2;
                var scoops = lava ? fillLavaClips : fillClips;
                if (scoops.Count > 0) PlayLoose(scoops[UnityEngine.Random.Range(0, scoops.Count)], 1f, 1f);
                Swap(slot, it, lava ? "lava_bucket" : "water_bucket");
            }
            else
            {
                if (!aimBlock || !aimOk) return true;
                var at = aimCell + aimFace;
                // Nothing is poured into a wall or below the floor.
                if (FluidWall(at) || at.y < MinY) return true;
                bool lava = id == "lava_bucket";
                // Pouring puts out any fire in the cell.
                if (fires.ContainsKey(at)) RemoveFire(at);
                SetFluid(at, SourceOf(lava ? (byte)2 : (byte)1));
                Record(at);
                var pours = lava ? emptyLavaClips : emptyClips;
                if (pours.Count > 0) PlayLoose(pours[UnityEngine.Random.Range(0, pours.Count)], 1f, 1f);
                Swap(slot, it, "bucket");
            }
            // Resetting the attack and taking the click keep the same press from also hitting.
            attackTime = 0f;
            clickTaken = true;
            return true;
        }

        /// <summary>Replaces the bucket in the slot by the item <paramref name="to"/>: from a
        /// stack one is taken and the new item is put in the inventory, or dropped where there
        /// is no room; a single one is swapped in its slot.</summary>
        private void Swap(int slot, Item it, string to)
        {
            var swapped = MCItems.Create(to, 1);
            // An item that cannot be made leaves the bucket as it was.
            if (swapped == null) return;
            int count = MinerInv.Count(it);
            if (count > 1)
            {
                MCItems.SetCount(it, count - 1);
                // Insert returns what did not fit; that is dropped above the player.
                if (MinerInv.Insert(swapped, -1, true) > 0) Pop(swapped, Vector3Int.FloorToInt(pos + Vector3.up));
            }
            else
            {
                MinerInv.Slots[slot].Remove(it);
                MinerInv.Discard(it);
                MinerInv.Slots[slot].Add(swapped);
                MinerInv.SetTag(swapped, slot);
                MinerInv.EnsureStored(swapped);
            }
            MinerInv.Sync();
        }
    }
}
