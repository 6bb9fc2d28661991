/*
 * Builds the render mesh for one chunk of dungeon rock, lays water, lava, springs and a diamond
 * vein into the cave's cells, and runs mob sounds, damage, retaliation, death and drops. Remesh
 * reads the shared cells dictionary and a chunk's cell set, fills reused scratch lists with quads,
 * and hands them to the chunk's draw state and its Unity mesh. Wet is the entry point for liquids:
 * it computes MineTops once and passes it to Basin and Spring, which end in Fill or LaySource. Mob
 * damage runs HurtMob, then Retaliate and SetTarget, and on death DieMob, Loot and PopAt.
 * DoHurtTarget is a mob's melee path into HurtMob or HurtPlayer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using RWT = Rewired.Player;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds chunk ch's mesh from scratch. Each cell in the chunk's set adds its block
        /// state's quads, and per cell it records where its vertices start and how many there are
        /// in the draw state's ranges. A chunk with no cell set is left untouched.
        /// </summary>
        void Remesh(Vector3Int ch)
        {
            if (!chunkCells.TryGetValue(ch, out var cs)) return;
            // The scratch lists are shared fields reused on every call, so they are cleared first;
            // a nested call would overwrite them mid-build.
            var verts = rmVerts; var norms = rmNorms; var uvs = rmUvs; var cols = rmCols; var tris = rmTris;
            verts.Clear(); norms.Clear(); uvs.Clear(); cols.Clear(); tris.Clear();
            var ds = DrawOf(ch);
            // ranges is rebuilt in full, so cells removed since the last build lose their entry.
            ds.ranges.Clear();
            foreach (var p in cs)
            {
                // A cell in the chunk set that is missing from cells, or whose block or state has
                // no quads, adds nothing and gets no range.
                if (!cells.TryGetValue(p, out var c)) continue;
                if (!MCData.Blocks.TryGetValue(c.id, out var bd)) continue;
                var st = MCData.StateByKey(bd, c.state);
                if (st == null || st.quads == null) continue;
                var r = QuadsOf(st);
                // The palette shift at this cell moves the v coordinate only on quads marked tint;
                // other quads get 0.
                var s = MCData.TintShift(PaletteAt(p));
                int start = verts.Count;
                for (int q = 0; q < r.n.Length; q++)
                {
                    // a flat face against occluding natural rock is hidden
                    if (r.flat[q] && cells.TryGetValue(p + r.face[q], out var nb) && nb.natural && Occludes(nb)) continue;
                    // Each quad adds four vertices, and v0 is the index of the first of them for
                    // the triangle list.
                    int v0 = verts.Count;
                    float sh = r.tint[q] ? s : 0f;
                    for (int i = 0; i < 4; i++)
                    {
                        // Quad corners are local to the block and are offset by the cell's integer
                        // position.
                        verts.Add(r.v[q * 4 + i] + (Vector3)p);
                        var uv = r.uv[q * 4 + i]; uv.y -= sh;
                        uvs.Add(uv);
                        norms.Add(r.n[q]); cols.Add(r.shade[q]);
                    }
                    // Two triangles per quad, 0-1-2 and 0-2-3; a flipped quad uses the reverse
                    // winding so it faces the other way. With v0 = 8 the normal order is
                    // 8,9,10,8,10,11.
                    if (!r.flip[q]) { tris.Add(v0); tris.Add(v0 + 1); tris.Add(v0 + 2); tris.Add(v0); tris.Add(v0 + 2); tris.Add(v0 + 3); }
                    else { tris.Add(v0); tris.Add(v0 + 2); tris.Add(v0 + 1); tris.Add(v0); tris.Add(v0 + 3); tris.Add(v0 + 2); }
                }
                // A cell whose quads were all culled gets no entry. For example, start 120 and 8
                // vertices added gives (120, 8).
                if (verts.Count > start) ds.ranges[p] = new Vector2Int(start, verts.Count - start);
            }
            // pos only grows, rounded up to a power of two, so an 1100-vertex chunk allocates 2048
            // and later builds up to that size reuse the array; count holds the real length.
            if (ds.pos.Length < verts.Count) ds.pos = new Vector3[Mathf.NextPowerOfTwo(verts.Count)];
            verts.CopyTo(ds.pos);
            ds.count = verts.Count;
            FoldCut(ds, verts);
            // The GameObject is made on first build, or again if the stored one has been
            // destroyed, since Unity's == treats a destroyed object as null.
            if (!chunkGos.TryGetValue(ch, out var go) || go == null)
            {
                go = new GameObject("Rock " + ch) { layer = layer };
                go.transform.SetParent(stage, false);
                go.AddComponent<MeshFilter>();
                var mr = (MeshRenderer)go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = Mat(MCData.Atlas);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                chunkGos[ch] = go;
            }
            var mf = go.GetComponent<MeshFilter>();
            var mesh = mf.sharedMesh;
            if (mesh == null)
            {
                mesh = new Mesh { name = "hnr_dungeon_rock" };
                // 32-bit indices let one chunk hold more than 65,535 vertices.
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mf.sharedMesh = mesh;
            }
            ds.mesh = mesh;
            rmRest.Clear();
            // Normals, colours and UVs are packed per vertex into a second vertex stream;
            // positions go into stream 0 straight from verts.
            for (int i = 0; i < verts.Count; i++) rmRest.Add(new RockVert { n = norms[i], c = cols[i], uv = uvs[i] });
            // The mesh is cleared and its buffer layout set before any data, and the vertices are
            // in place before SetTriangles, which checks indices against the vertex count.
            mesh.Clear();
            mesh.SetVertexBufferParams(verts.Count, RockLayout);
            mesh.SetVertexBufferData(verts, 0, 0, verts.Count);
            mesh.SetVertexBufferData(rmRest, 0, 0, rmRest.Count, 1);
            mesh.SetTriangles(tris, 0);
            // Bounds are recomputed because positions were written through the raw vertex buffer.
            mesh.RecalculateBounds();
        }

        // is this face on the cube's plane?
        static bool OnFace(MCQuad q, Vector3Int n)
        {
            // The axis is the first nonzero component of n, e.g. (0,-1,0) gives axis 1.
            int ax = n.x != 0 ? 0 : n.y != 0 ? 1 : 2;
            // A positive normal tests against the plane at 1, a negative one against 0, so
            // (0,-1,0) checks y against 0.
            float pl = n.x + n.y + n.z > 0 ? 1f : 0f;
            // Every corner, converted with MCData.ToUnity, must lie within 0.001 of that plane, or
            // the quad is not on the face.
            for (int i = 0; i < 4; i++)
                if (Mathf.Abs(MCData.ToUnity(q.v[i * 3], q.v[i * 3 + 1], q.v[i * 3 + 2])[ax] - pl) > 0.001f) return false;
            return true;
        }

        // the cave's water, its lava, both or neither, by theme
        void Wet(Theme th, int seed, Vector2 entry, List<(Vector2 p, float rad, int d)> pits)
        {
            // XOR with a constant makes this stream differ from a Random seeded with seed alone.
            var rng = new System.Random(seed ^ 0x6C617661);
            float F() { return (float)rng.NextDouble(); }
            // Tops are computed once and not updated as liquid is laid; a later Basin on an
            // already filled column fails in Fill, because its start cell now exists.
            var tops = MineTops();
            int n;
            // Every F() call draws from rng, so the order of calls fixes the layout for a given
            // seed.
            switch (th.dig)
            {
                case 1: // deep: lava has made it to the bottom
                    Diamonds(rng);
                    Basin(rng, tops, entry, true, false, 20);
                    if (F() < 0.5f) Spring(rng, tops, entry, true);
                    break;
                case 5: // nether: lava is the floor and you walk on it
                    Basin(rng, tops, entry, true, false, 22);
                    if (F() < 0.6f) Basin(rng, tops, entry, true, true, MostGlows);
                    if (F() < 0.7f) Spring(rng, tops, entry, true);
                    break;
                case 0: // glow dens: a still pool
                    if (F() < 0.65f) Basin(rng, tops, entry, false, false, 14);
                    break;
                case 2: // water: a spring and maybe a pool
                    Spring(rng, tops, entry, false);
                    if (F() < 0.4f) Basin(rng, tops, entry, false, true, 8);
                    break;
                case 3: // a pit with water at the foot of it
                    if (pits != null && pits.Count > 0 && F() < 0.7f)
                    {
                        var pit = pits[rng.Next(pits.Count)];
                        // The pit centre is floored to a column. Fill then spans from one above
                        // that column's top up to y = -1, so a top of -5 allows levels -4 to -1.
                        var xz = new Vector2Int(Mathf.FloorToInt(pit.p.x), Mathf.FloorToInt(pit.p.y));
                        if (tops.TryGetValue(xz, out int top))
                            Fill(new Vector3Int(xz.x, top + 1, xz.y), top + 1, -1, false, 60);
                    }
                    break;
                case 6: // the swamp
                    // Swampy themes get 2 or 3 basins; other themes get one with probability
                    // Outline, else none.
                    n = th.swampy ? 2 + rng.Next(2) : F() < Outline ? 1 : 0;
                    for (int i = 0; i < n; i++) Basin(rng, tops, entry, false, true, th.swampy ? 16 : 9);
                    break;
                default: // lush, jungle: pools
                    // One or two pools, each in a hollow.
                    n = 1 + rng.Next(2);
                    for (int i = 0; i < n; i++) Basin(rng, tops, entry, false, true, MostGlows);
                    break;
            }
        }

        // the highest natural cell over each (x, z) of the mine
        Dictionary<Vector2Int, int> MineTops()
        {
            // Keeps the largest y per (x, z) over natural cells not on an island; natural cells at
            // y -7 and -3 in one column give -3.
            var tops = new Dictionary<Vector2Int, int>();
            foreach (var kv in cells)
            {
                if (!kv.Value.natural || OnIsland(kv.Key)) continue;
                var xz = new Vector2Int(kv.Key.x, kv.Key.z);
                if (tops.TryGetValue(xz, out int t) && kv.Key.y <= t) continue;
                tops[xz] = kv.Key.y;
            }
            return tops;
        }

        // a small diamond vein in the deep rock, most of the time
        void Diamonds(System.Random rng)
        {
            // Three times in four the vein is placed; otherwise nothing changes and only one draw
            // is used.
            if (rng.NextDouble() >= 0.75) return;
            var hot = new List<Vector3Int>();
            foreach (var kv in cells)
                if (kv.Value.natural && !kv.Value.hard && HostOf(kv.Value.id) == 2) hot.Add(kv.Key);
            if (hot.Count == 0) return;
            // Sorting makes the choice depend only on the rng and the cell set, not on dictionary
            // enumeration order.
            hot.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y != b.y ? a.y.CompareTo(b.y) : a.z.CompareTo(b.z));
            // The vein aims for 1 to 4 cells.
            int want = 1 + rng.Next(4);
            var vein = new List<Vector3Int>();
            // Up to 24 tries for a seed cell; an exposed cell is passed over half the time, so
            // buried cells are favoured. If every try fails, no vein is placed.
            for (int t = 0; t < 24 && vein.Count == 0; t++)
            {
                var c = hot[rng.Next(hot.Count)];
                if (Exposed(c) && rng.NextDouble() < 0.5) continue;
                vein.Add(c);
            }
            // Grows by stepping from a random vein cell across a random face into natural,
            // non-hard cells of a nonzero host. At most want*6 tries, so a vein can end smaller
            // than want.
            for (int t = 0; vein.Count > 0 && vein.Count < want && t < want * 6; t++)
            {
                var c = vein[rng.Next(vein.Count)] + Faces[rng.Next(Faces.Length)];
                if (vein.Contains(c) || !cells.TryGetValue(c, out var cc) || !cc.natural || cc.hard || HostOf(cc.id) == 0) continue;
                if (Exposed(c) && rng.NextDouble() < 0.5) continue;
                vein.Add(c);
            }
            foreach (var c in vein)
                cells[c].id = (HostOf(cells[c].id) == 2 ? "deepslate_" : "") + "diamond_ore";
        }

        /// <summary>
        /// True when any face neighbour has no cell, meaning the cell touches open space.
        /// </summary>
        bool Exposed(Vector3Int c)
        {
            foreach (var d in Faces) if (!cells.ContainsKey(c + d)) return true;
            return false;
        }

        // a pool in a place the water can't run off: the lowest bit of the mine floor, or a spot whose every neighbour is as high
        void Basin(System.Random rng, Dictionary<Vector2Int, int> tops, Vector2 entry, bool lava, bool anyHollow, int most)
        {
            var xzs = new List<Vector2Int>(tops.Keys);
            // Columns are sorted so the spot picked depends only on rng.
            xzs.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            int lowest = int.MaxValue;
            foreach (var xz in xzs) lowest = Mathf.Min(lowest, tops[xz]);
            var spots = new List<Vector2Int>();
            foreach (var xz in xzs)
            {
                // Columns whose centre is within 4 blocks of the entry are never used.
                if ((new Vector2(xz.x + 0.5f, xz.y + 0.5f) - entry).magnitude < 4f) continue;
                int h = tops[xz];
                bool hollow = true;
                // A hollow needs all four neighbour columns to exist and stand at least as high,
                // so an edge column is never a hollow.
                foreach (var d in new[] { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down })
                    if (!tops.TryGetValue(xz + d, out int oh) || oh < h) hollow = false;
                // With anyHollow, any hollow qualifies; otherwise only columns at the lowest top
                // do, hollow or not.
                if (anyHollow ? hollow : h == lowest) spots.Add(xz);
            }
            // Up to 6 random spots are tried, with each failure removed; the first success ends
            // the basin.
            for (int t = 0; t < 6 && spots.Count > 0; t++)
            {
                int i = rng.Next(spots.Count);
                var xz = spots[i];
                int top = tops[xz];
                // lowLevel and topLevel are both top + 1, so the pool is one block deep.
                if (Fill(new Vector3Int(xz.x, top + 1, xz.y), top + 1, top + 1, lava, most)) return;
                spots.RemoveAt(i);
            }
        }

        // everything under a pour has to be rock, or the water runs down through the hole
        bool Fill(Vector3Int from, int lowLevel, int topLevel, bool lava, int most)
        {
            // Breadth-first flood through empty cells; an occupied start cell fails at once.
            if (cells.ContainsKey(from)) return false;
            var seen = new HashSet<Vector3Int> { from };
            var q = new Queue<Vector3Int>();
            q.Enqueue(from);
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                var under = c + Vector3Int.down;
                // An empty, unvisited cell below the current one and under lowLevel means the
                // liquid would drain, so the whole fill fails.
                if (!cells.ContainsKey(under) && !seen.Contains(under) && under.y < lowLevel) return false;
                // Each visited column also needs a natural cell between MinY and 0.
                if (!ColumnHasRock(c.x, c.z)) return false;
                foreach (var d in Faces)
                {
                    var n = c + d;
                    // Spreads only through empty cells whose y lies within lowLevel to topLevel.
                    if (n.y < lowLevel || n.y > topLevel || seen.Contains(n) || cells.ContainsKey(n)) continue;
                    seen.Add(n);
                    // Going past most cells aborts; with most 14, finding a 15th cell returns
                    // false with nothing laid.
                    if (seen.Count > most) return false;
                    q.Enqueue(n);
                }
            }
            // Sources are laid only after the whole region passes, so a fill is all or nothing.
            foreach (var c in seen) LaySource(c, lava);
            return true;
        }

        bool ColumnHasRock(int x, int z)
        {
            // Scans from MinY up to y = 0 inclusive, and only natural cells count.
            for (int y = MinY; y <= 0; y++)
            {
                if (cells.TryGetValue(new Vector3Int(x, y, z), out var cell) && cell.natural) return true;
            }
            return false;
        }

        // a spring in a wall: rock above and below, and exactly one open side over rock
        void Spring(System.Random rng, Dictionary<Vector2Int, int> tops, Vector2 entry, bool lava)
        {
            var spots = new List<Vector3Int>();
            // layer is the lowest mine top, and candidate wall cells must sit at least 2 above it.
            var layers = new List<int>(tops.Values);
            int layer = int.MaxValue;
            foreach (var y in layers) layer = Mathf.Min(layer, y);
            foreach (var kv in cells)
            {
                var c = kv.Key;
                // A candidate is natural, not hard, off any island, over a rock column, and at
                // least Reach from the entry.
                if (!kv.Value.natural || kv.Value.hard || c.y < layer + 2 || OnIsland(c) || !ColumnHasRock(c.x, c.z)) continue;
                if ((new Vector2(c.x + 0.5f, c.z + 0.5f) - entry).magnitude < Reach) continue;
                // Rock must be directly above and below.
                if (!cells.ContainsKey(c + Vector3Int.up) || !cells.ContainsKey(c + Vector3Int.down)) continue;
                int enclose = 0;
                // Counts horizontal neighbours that are empty but stand over a rock column;
                // exactly one such side makes a spring spot.
                foreach (var d in new[] { Vector3Int.left, Vector3Int.right, new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) })
                    if (!cells.ContainsKey(c + d) && ColumnHasRock(c.x + d.x, c.z + d.z)) enclose++;
                if (enclose == 1) spots.Add(c);
            }
            if (spots.Count == 0) return;
            // Sorted so the pick depends only on rng.
            spots.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y != b.y ? a.y.CompareTo(b.y) : a.z.CompareTo(b.z));
            var wall = spots[rng.Next(spots.Count)];
            // The wall cell is passed to Unraise before the source is laid at its position.
            Unraise(wall);
            LaySource(wall, lava);
        }

        // the mobs' sounds, loaded once from the mobs folder, one clip per frame
        IEnumerator LoadMobSounds()
        {
            // The flag is set before the folder check, so a missing folder is not looked for again
            // on later calls.
            if (mobClipsLoading) yield break;
            mobClipsLoading = true;
            var dir = Path.Combine(EndPortalFX.Dir, "mobs");
            if (!Directory.Exists(dir)) yield break;
            // One clip per yield, keyed by its file name without extension, so piglin_hurt1.ogg
            // becomes piglin_hurt1.
            foreach (var f in Directory.GetFiles(dir, "*.ogg"))
            {
                string key = Path.GetFileNameWithoutExtension(f);
                yield return ClipAt(f, c => mobClips[key] = c, false);
            }
        }

        static float FileVol(string name)
        {
            // Piglin clips are scaled by name prefix, with the specific prefixes checked before
            // the general piglin_ one (0.8); non-piglin clips stay at 1.
            if (name.StartsWith("piglin_idle", StringComparison.Ordinal)) return 0.66f;
            if (name.StartsWith("piglin_angry", StringComparison.Ordinal) || name.StartsWith("piglin_hurt", StringComparison.Ordinal)) return 0.7f;
            if (name.StartsWith("piglin_death", StringComparison.Ordinal) || name.StartsWith("piglin_step", StringComparison.Ordinal)) return 0.75f;
            return name.StartsWith("piglin_retreat", StringComparison.Ordinal) ? 0.65f : name.StartsWith("piglin_", StringComparison.Ordinal) ? 0.8f : 1f;
        }

        internal static string MobName(string id) { return TypeOf(id)?.name ?? id; }

        // a pitch spread around 1.0
        static float Voice() { return (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f + 1f; }

        // one of the mob's clips, from its eye, at its voice's pitch unless one is given
        void MobSound(Mob m, string[] names, float vol, float pitch = -1f)
        {
            // An empty or null list plays nothing, and a name with no loaded clip is silent.
            if (names == null || names.Length == 0) return;
            string nm = names[UnityEngine.Random.Range(0, names.Length)];
            // The volume is scaled by the clip's file factor; a negative pitch means a random
            // voice pitch times the mob type's voice.
            if (mobClips.TryGetValue(nm, out var c)) PlayAt(c, m.Eye, vol * FileVol(nm), pitch < 0f ? Voice() * m.type.voice : pitch);
        }

        // a named clip from the mob's eye, or from the player where there is no mob
        void MobSoundClip(Mob m, string name, float vol, float pitch) { SoundAt(name, m != null ? m.Eye : pos, vol, pitch); }

        // a loaded clip at a point
        void SoundAt(string name, Vector3 at, float vol, float pitch)
        {
            if (mobClips.TryGetValue(name, out var c)) PlayAt(c, at, vol, pitch);
        }

        // one of a numbered set of clips
        void SoundOf(string prefix, int n, Vector3 at, float vol, float pitch) { SoundAt(prefix + (1 + UnityEngine.Random.Range(0, n)), at, vol, pitch); }

        // a block's footfall, falling back to the step clip of its kind
        void BlockSoundAt(string id, Vector3 at, float vol)
        {
            // If PlayType handles the block, that sound is used, with its volume passed as vol /
            // 0.15.
            if (PlayType(id, 2, at, vol / 0.15f)) return;
            string k = SoundKind(id);
            // Otherwise the step clip is chosen by sound kind, and metal plays at 1.5 pitch.
            PlayAt(k == "wood" ? stepWood : k == Gravel ? stepGravel : k == "grass" ? stepGrass : steps, at, vol, k == "metal" ? 1.5f : 1f);
        }

        // a strike on a mob; a blow inside the i-frames only deals what exceeds the last one, with no knockback and no sound
        bool HurtMob(Mob m, float amount, Mob attacker, bool byPlayer, Vector3 from, bool bypassArmor = false, Vector3? knockToward = null, bool noKnock = false)
        {
            // Null or dead mobs and zero or negative amounts are ignored and return false.
            if (m == null || !m.Alive || amount <= 0f) return false;
            bool vanilla = true;
            float amt;
            if (m.type.kind == MobKind.Creaking)
            {
                int guard = CreakingStruck(m, attacker, byPlayer);
                // CreakingStruck can settle the blow itself: 1 counts as a hit, 0 as a miss, and a
                // negative result goes on to normal damage.
                if (guard >= 0) return guard == 1;
            }
            // Inside the i-frames only the excess over the last blow lands; lastHurt 4 and a new 6
            // deal 2. A fresh hit resets invul to 20 and starts hurtTime.
            if (m.invul > MostGlows)
            {
                if (amount <= m.lastHurt) return false;
                amt = amount - m.lastHurt;
                vanilla = false;
            }
            else { amt = amount; m.invul = 20; m.hurtTime = MostGlows; }
            // lastHurt keeps the raw amount, before armour.
            m.lastHurt = amount;
            if (!bypassArmor && m.type.armor > 0f)
            {
                // Armour reduces damage by basis/25, with basis kept between 20% of armour and
                // DeathTicks; armour 10 and 6 damage give basis 7 and 4.32 damage while 7 is
                // within the clamp.
                float basis = Mathf.Clamp(m.type.armor - amt / 2f, m.type.armor * 0.2f, DeathTicks);
                amt *= 1f - basis / 25f;
            }
            // A positive lastHurtByPlayer is what DieMob reads to grant the player's extra drops.
            if (byPlayer) m.lastHurtByPlayer = 100;
            // being struck makes the attacker the target
            Retaliate(m, attacker, byPlayer);
            m.hp -= amt;
            // The push goes from the mob toward from, and Knock subtracts it, driving the mob
            // away; full knockResist makes the strength 0.
            if (vanilla && !noKnock && !m.frozen) { Vector3 kb = knockToward.HasValue ? knockToward.Value : from - m.p; Knock(m, 0.4f * (1f - m.type.knockResist), kb); }
            // Only a fresh blow that leaves the mob alive plays the hurt sound.
            if (m.hp <= 0f) DieMob(m);
            else if (vanilla) MobSound(m, m.type.hurt, 1f, -1f);
            return true;
        }

        // push away from the given direction along the ground, with the upward part capped
        static void Knock(Mob m, float strength, Vector3 toward)
        {
            var h = new Vector3(toward.x, 0, toward.z);
            // A near-zero direction is replaced by a random horizontal one.
            if (h.sqrMagnitude < 1e-5f) h = new Vector3(UnityEngine.Random.value - 0.5f, 0, UnityEngine.Random.value - 0.5f);
            h = h.normalized * strength;
            // Horizontal speed is halved before the push is subtracted. On the ground, vertical
            // speed becomes min(0.4, v.y/2 + strength), e.g. 0.4 from rest at strength 0.4; in the
            // air it is kept.
            m.v = new Vector3(m.v.x / 2 - h.x, m.ground ? Mathf.Min(0.4f, m.v.y / 2 + strength) : m.v.y, m.v.z / 2 - h.z);
        }

        void KnockPlayer(float strength, Vector3 toward)
        {
            var h = new Vector3(toward.x, 0, toward.z);
            // Unlike a mob, the player gets no push when the direction is near zero.
            if (h.sqrMagnitude < 1e-5f) return;
            h = h.normalized * strength;
            // vel is divided by DeathTicks, goes through the same rule as Knock, then is scaled
            // back.
            Vector3 d = vel / DeathTicks;
            d = new Vector3(d.x / 2 - h.x, grounded ? Mathf.Min(0.4f, d.y / 2 + strength) : d.y, d.z / 2 - h.z);
            vel = d * DeathTicks;
            // Any upward result lifts the player off the ground.
            if (vel.y > 0f) grounded = false;
        }

        void Retaliate(Mob m, Mob attacker, bool byPlayer)
        {
            // Without the player, blows with no attacker, a self-hit or a dead attacker cause no
            // reaction.
            if (!byPlayer && (attacker == null || attacker == m || !attacker.Alive)) return;
            if (byPlayer) m.provoked = true;
            switch (m.type.kind)
            {
                case MobKind.Piglin:
                    // An item being admired is discarded, with any exception ignored, and its
                    // display is cleared.
                    if (m.admiring != null) { try { MinerInv.Discard(m.admiring); } catch { } m.admiring = null; ShowAdmired(m, null); }
                    // an offered item is forfeit to the blow
                    m.wantsItem = null;
                    if (byPlayer)
                    {
                        // A player's blow angers this piglin and every live piglin within 16 on
                        // each axis for 600, and all of them hunt the player.
                        m.admireOff = MostFlecks; m.anger = 600;
                        SetTarget(m, null, true);
                        foreach (var o in mobs)
                        {
                            if (o == m || !o.Alive || o.type.kind != MobKind.Piglin || Mathf.Abs(o.p.x - m.p.x) >= 16 || Mathf.Abs(o.p.z - m.p.z) >= 16 || Mathf.Abs(o.p.y - m.p.y) >= 16) continue;
                            o.anger = 600; SetTarget(o, null, true);
                        }
                    }
                    else if (attacker.type.kind != MobKind.Piglin) SetTarget(m, attacker, false);
                    break;
                case MobKind.ZombifiedPiglin:
                    m.anger = MostFlecks + MR(381);
                    if (byPlayer)
                    {
                        // The angry sound plays only if it was not already hunting the player, and
                        // nearby zombified piglins are alerted.
                        if (!m.huntsPlayer) MobSound(m, m.type.angry, 2f, Voice() * Tall);
                        SetTarget(m, null, true);
                        AlertZombifiedPiglins(m);
                    }
                    else SetTarget(m, attacker, false);
                    break;
                default:
                    if (byPlayer) SetTarget(m, null, true);
                    else if (m.type.kind != MobKind.Skeleton || attacker.type.kind != MobKind.Skeleton || m != attacker) SetTarget(m, attacker, false);
                    // unseen is set to -240 after any targeting here.
                    m.unseen = -240;
                    break;
            }
        }

        // every untargeted zombified piglin nearby joins the hunt for the player
        void AlertZombifiedPiglins(Mob m)
        {
            foreach (var o in mobs)
            {
                // Zombified piglins that already have a target are left alone.
                if (o == m || !o.Alive || o.type.kind != MobKind.ZombifiedPiglin || HasTarget(o)) continue;
                // The alert reaches 36 blocks horizontally on each axis but only 11 vertically.
                if (Mathf.Abs(o.p.x - m.p.x) >= 36 || Mathf.Abs(o.p.z - m.p.z) >= 36 || Mathf.Abs(o.p.y - m.p.y) >= 11) continue;
                // Only piglins not yet angry play the angry sound.
                if (o.anger <= 0) MobSound(o, o.type.angry, 2f, Voice() * Tall);
                o.anger = MostFlecks + MR(381);
                SetTarget(o, null, true);
            }
        }

        // hunting a mob and hunting the player are separate states, set together
        static void SetTarget(Mob m, Mob foe, bool player)
        {
            // Hunting the player clears foe, so a mob never holds both targets, and unseen
            // restarts at 0.
            m.foe = player ? null : foe;
            m.huntsPlayer = player;
            m.unseen = 0;
        }

        void DieMob(Mob m)
        {
            // A second call does nothing, so death effects and loot happen once.
            if (m.dead) return;
            m.dead = true;
            m.hp = 0;
            m.deathTime = 0;
            m.swell = m.oldSwell = 0;
            StopPath(m);
            m.zza = m.xxa = m.speed = 0; m.wanted = null; m.jumping = false;
            // An EndPillar's death sound plays at volume 3 and calls PillarDied.
            MobSound(m, m.type.death, m.type.kind == MobKind.EndPillar ? 3 : 1);
            if (m.type.kind == MobKind.EndPillar) PillarDied(m);
            bool bonus = m.lastHurtByPlayer > 0;
            Loot(m, bonus);
            // whatever was hunting it stops
            foreach (var o in mobs) if (o.foe == m) Drop(o);
        }

        // each kind's drops, with extra rolls for a player's kill
        void Loot(Mob m, bool player)
        {
            void Give(string id, int min, int max)
            {
                // Items in UnusedDrops are never dropped.
                if (UnusedDrops.Contains(id)) return;
                // Random.Range on ints excludes max + 1, and counts of 0 or less drop nothing, so
                // (-1, 1) drops one item with chance 1/3.
                int k = UnityEngine.Random.Range(min, max + 1);
                if (k > 0) PopAt(MCItems.Create(id, k), m.p);
            }
            bool chance(float p) { return UnityEngine.Random.value < p; }
            switch (m.type.kind)
            {
                case MobKind.Zombie:
                    Give("rotten_flesh", 0, 2);
                    // An iron ingot drops 2.5% of the time, and only on a player's kill.
                    if (player && chance(0.025f)) Give("iron_ingot", 1, 1);
                    break;
                case MobKind.Skeleton:
                    Give("arrow", 0, 2);
                    Give("bone", 0, 2);
                    break;
                case MobKind.Creeper: Give("gunpowder", 0, 2); break;
                case MobKind.Spider:
                    Give("string", 0, 2);
                    if (player) Give("spider_eye", -1, 1);
                    break;
                case MobKind.ZombifiedPiglin:
                    Give("rotten_flesh", 0, 1);
                    Give("gold_nugget", 0, 1);
                    if (player && chance(0.025f)) Give("gold_ingot", 1, 1);
                    break;
                case MobKind.WitherSkeleton:
                    Give("coal", -1, 1);
                    Give("bone", 0, 2);
                    break;
                case MobKind.EndPillar:
                    Give("end_stone", 3, 6);
                    break;
            }
            // the item the piglin was admiring drops with it
            if (m.admiring != null) { PopAt(m.admiring, m.p); m.admiring = null; }
            // the weapon it held, sometimes, on a player's kill
            string weapon = m.held == "golden_sword" ? "golden_sword" : m.held == "stone_sword" ? "stone_sword" : m.held != null && m.held.StartsWith("bow", StringComparison.Ordinal) ? "bow" : m.held != null && m.held.StartsWith("crossbow", StringComparison.Ordinal) ? "crossbow" : null;
            // Swords match by exact name, bows and crossbows by prefix; the weapon drops 8.5% of
            // the time, only on a player's kill.
            if (weapon != null && !UnusedDrops.Contains(weapon) && player && chance(0.085f))
            {
                var w = MCItems.Create(weapon, 1);
                if (w != null) PopAt(w, m.p);
            }
        }

        void PopAt(Item it, Vector3 at)
        {
            if (it == null) return;
            // The item spawns above the point with a small random sideways speed, 0.2 upward, a
            // pickup delay, and a random bob phase.
            var lo = new Loose { item = it, p = at + Vector3.up * WinCrumbleEach, v = new Vector3(Rnd(WinCrumbleEach), 0.2f, Rnd(WinCrumbleEach)), delay = MostGlows, bob = UnityEngine.Random.value * Mathf.PI * 2 };
            lo.last = lo.p;
            loose.Add(lo);
            Show(lo);
        }

        // an item thrown from one point toward another, aimed a block above the target
        void Throw(Item it, Vector3 from, Vector3 to)
        {
            if (it == null) return;
            // Aimed one block above the target at a fixed speed of MouseShare.
            Vector3 v = (to + Vector3.up - from).normalized * MouseShare;
            var lo = new Loose { item = it, p = from, v = v, delay = MostGlows, bob = UnityEngine.Random.value * Mathf.PI * 2 };
            lo.last = lo.p;
            loose.Add(lo);
            Show(lo);
        }

        // a mob's melee blow on its target, and a wither skeleton's 200-tick wither
        void DoHurtTarget(Mob m)
        {
            // A creaking also starts its attack animation, sets a 40-tick cooldown and plays its
            // attack sound.
            if (m.type.kind == MobKind.Creaking) { m.attackAnimT = 15; m.attackStart = m.age; m.attackCool = 40; MobSound(m, Snd("creaking_creaking_attack", 4), 1f); }
            float dmg = m.type.attack;
            // A held golden sword adds 3 and a stone sword adds 4.
            if (m.held == "golden_sword") dmg += 3;
            if (m.held == "stone_sword") dmg += 4;
            if (m.foe != null)
            {
                var foe = m.foe;
                // A mob foe is hit through HurtMob; wither only applies if the hit landed and the
                // foe is not itself a wither skeleton.
                if (HurtMob(foe, dmg, m, false, m.p) && m.type.kind == MobKind.WitherSkeleton && foe.type.kind != MobKind.WitherSkeleton)
                    foe.withered = 200;
            }
            else if (HurtPlayer(m, dmg, "hnr_slain_" + m.type.id, m.p, null, true, false) && m.type.kind == MobKind.WitherSkeleton)
                witherLeft = 200;
        }
    }
}
