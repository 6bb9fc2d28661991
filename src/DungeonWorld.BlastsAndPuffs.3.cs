/*
 * Resolves an explosion in a fixed order. Rays can first mark blocks to break. The player, living
 * mobs and loose items are then damaged by distance and, for creatures, by how exposed they are.
 * The marked blocks are broken only after all damage is done, and the blast ends with a sound and
 * a smoke emitter that PuffsTick consumes. Seen measures exposure as the share of sample points on
 * a box that have an open line to the centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HerobrineNotRemoved;

public partial class DungeonWorld
{
    void Explode(Vector3 c, float r, Mob src, bool breaks = false)
    {
        var pick = new System.Random();
        var touched = new HashSet<Vector3Int>();
        // Rays cast from the centre out through every cell on the surface of a 16×16×16 grid.
        if (breaks)
        {
            const int grid = 16;
            for (var u = 0; u < grid; u++)
                for (var i = 0; i < grid; i++)
                    for (var j = 0; j < grid; j++)
                    {
                        // Skips interior cells so only the grid's outer shell is used: 16³ - 14³ =
                        // 1352 rays.
                        if ((u != 0 && u != grid - 1) && (i != 0 && i != grid - 1) && j != 0 && j != grid - 1) continue;
                        var dir = new Vector3(u / (float)(grid - 1) * 2f - 1f,
                            i / (float)(grid - 1) * 2f - 1f, j / (float)(grid - 1) * 2f - 1f).normalized;
                        // Each ray starts with 0.7 to 1.3 times r.
                        var power = r * (0.7f + (float)pick.NextDouble() * 0.6f);
                        var p = c;
                        while (power > 0)
                        {
                            var v = Vector3Int.FloorToInt(p);
                            if (v.y < -18 || v.y > topY + 2) break;
                            var ray = -1f;
                            // Bedrock and hard cells get a resistance so large that no ray passes
                            // them. Fluid raises resistance to at least 100, and an empty cell
                            // (-1) costs nothing beyond the step decay.
                            if (cells.TryGetValue(v, out var cell)) ray = IsBedrock(cell.id) || cell.hard
                                ? 3.6e6f
                                : Resistance(cell.id);
                            if (fluids.ContainsKey(v)) ray = Mathf.Max(ray, 100f);
                            if (ray >= 0f) power -= (ray + 0.3f) * 0.3f;
                            // A cell is marked only if power is still left after paying its
                            // resistance.
                            if (power > 0f && cell != null) touched.Add(v);
                            p += dir * 0.3f;
                            power -= 0.3f * 0.75f;
                        }
                    }
        }
        var span = r * 2f;
        if (ENT_Player.playerObject != null && !dying)
        {
            // With d as distance over 2r: at d 0.5 with full exposure, n is 0.5 and the damage is
            // 2.625*span+1, which is 16.75 for r 3.
            var d = (pos - c).magnitude / span;
            if (d <= 1)
            {
                var seen = Seen(c, pos - new Vector3(Half, 0, Half), pos + new Vector3(Half, Height, Half));
                var n = (1 - d) * seen;
                // Knockback applies when HurtPlayer returns true or ShieldBlocks returns false.
                if (HurtPlayer(src, (n * n + n) / 2 * 7f * span + 1f, "hnr_blown_" + (src?.type.id ?? "creeper"),
                        c) || !ShieldBlocks(c))
                {
                    // Knockback straight from the centre, scaled by exposure.
                    var away = (Eye - c).normalized;
                    vel += away * n * DeathTicks;
                    if (vel.y > 0) grounded = false;
                }
            }
        }
        // Iterates over a copy so HurtMob can change mobs.
        foreach (var m in mobs.ToArray())
        {
            if (!m.Alive) continue;
            var d = (m.p - c).magnitude / span;
            if (d > 1) continue;
            var seen = Seen(c, m.p - new Vector3(m.Half, 0, m.Half), m.p + new Vector3(m.Half, m.type.height, m.Half));
            var n = (1 - d) * seen;
            HurtMob(m, (n * n + n) / 2 * 7f * span + 1f, src, false, c);
            m.v += (m.Eye - c).normalized * n;
        }
        // Loose items on the ground
        for (var i = loose.Count - 1; i >= 0; i--)
        {
            var f = loose[i];
            if (f.fly >= 0) continue;
            var d = (f.p - c).magnitude / span;
            if (d > 1) continue;
            var n = 1 - d;
            // Same damage curve as for creatures, but without exposure.
            f.hp -= (n * n + n) / 2 * 7f * span + 1f;
            if (f.hp > 0) continue;
            if (f.t != null) Destroy(f.t.gameObject);
            // Exceptions from Discard are ignored so the item is still removed from loose.
            try
            {
                MinerInv.Discard(f.item);
            }
            catch
            {
            }

            loose.RemoveAt(i);
        }

        if (touched.Count > 0) BreakBlown(touched, r, pick);
        SoundOf("explode", 4, c, 4, (1f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f) * 0.7f);
        emitters.Add((c, 0));
    }

    /// <summary>
    /// Shuffles the cells with the blast's rng, then removes them in that order. Each broken cell
    /// drops items with chance 1/r, so 25% at r 4, except upper door halves.
    /// </summary>
    void BreakBlown(HashSet<Vector3Int> hitCells, float r, System.Random rng)
    {
        var order = new List<Vector3Int>(hitCells);
        for (var i = order.Count - 1; i > 0; i--)
        {
            var j = rng.Next(i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }


        foreach (var v in order)
        {
            if (!cells.TryGetValue(v, out var cell)) continue;
            if (IsBedrock(cell.id) || cell.hard) continue;
            var id = cell.id;
            var dir = cell.state;
            var natural = cell.natural;
            Spill(v);
            Unraise(v);
            if (natural) RemeshAround(v);
            if (rng.NextDouble() < 1d / r)
                if (!IsDoor(id) || Prop(dir, "half") != "upper")
                    foreach (var dropped in Drops(id, dir))
                        Pop(dropped, v);
        }

        // Neighbour updates, recording and waking run only after every cell is gone, so they see
        // the final state.
        foreach (var v in order)
        {
            UpdateAround(v);
            Record(v);
            Wake(v);
        }

        SaveChanges();
    }

    // Fraction of sample points over the box that have a clear line to c.
    float Seen(Vector3 c, Vector3 min, Vector3 max)
    {
        // Sample spacing is 1/(2*size+1) per axis: a width of 0.6 gives a step of about .4545 and
        // 3 samples. The offset ox (and oz) of about .045 centres the samples.
        var size = max - min;
        var sx = 1f / (size.x * 2f + 1f);
        var sy = 1f / (size.y * 2f + 1f);
        var sz = 1f / (size.z * 2f + 1f);
        var ox = (1f - Mathf.Floor(1f / sx) * sx) / 2f;
        var oz = (1f - Mathf.Floor(1f / sz) * sz) / 2f;
        var clear = 0;
        var total = 0;
        for (var x = 0f; x <= 1f; x += sx)
            for (var y = 0f; y <= 1f; y += sy)
                for (var z = 0f; z <= 1f; z += sz)
                {
                    var at = new Vector3(Mathf.Lerp(min.x, max.x, x) + ox, Mathf.Lerp(min.y, max.y, y),
                        Mathf.Lerp(min.z, max.z, z) + oz);
                    var to = c - at;
                    var dist = to.magnitude;
                    var open = true;
                    // Marches from the sample toward c in 0.2 steps, starting at 0.05; any
                    // colliding point blocks that sample.
                    for (var t = 0.05f; t < dist; t += 0.2f)
                        if (Collides(at + to / dist * t))
                        {
                            open = false;
                            break;
                        }

                    if (open) clear++;
                    total++;
                }

        return total != 0 ? (float)clear / total : 0f;
    }
}
