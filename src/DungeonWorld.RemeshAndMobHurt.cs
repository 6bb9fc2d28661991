using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved;

public partial class DungeonWorld : MonoBehaviour
{
    // seeded value noise, smoothly interpolated between lattice points
    static float Noise(int seed, float x, float y, float z)
    {
        // FloorToInt rather than a cast, so negative coordinates find the lattice cell below them,
        // not the one toward zero.
        int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y), iz = Mathf.FloorToInt(z);
        float L(int dx, int dy, int dz) => Rand01(seed, ix + dx, iy + dy, iz + dz);
        float fx = x - ix, fy = y - iy, fz = z - iz;
        // Smoothstep, 3t² - 2t³, flattens the slope at the lattice points. For example, t = 0.25
        // becomes 0.15625.
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy); fz = fz * fz * (3 - 2 * fz);
        float x00 = Mathf.Lerp(L(0, 0, 0), L(1, 0, 0), fx), x10 = Mathf.Lerp(L(0, 1, 0), L(1, 1, 0), fx);
        float x01 = Mathf.Lerp(L(0, 0, 1), L(1, 0, 1), fx), x11 = Mathf.Lerp(L(0, 1, 1), L(1, 1, 1), fx);
        return Mathf.Lerp(Mathf.Lerp(x00, x10, fy), Mathf.Lerp(x01, x11, fy), fz);
    }

    /// <summary>
    /// Float division and then a floor, so -1 falls in chunk -1. Integer division would truncate it
    /// toward zero and put it in chunk 0.
    /// </summary>
    static Vector3Int ChunkOf(Vector3Int c) => new(Mathf.FloorToInt(c.x / (float)Chunk),
                                                    Mathf.FloorToInt(c.y / (float)Chunk),
                                                    Mathf.FloorToInt(c.z / (float)Chunk));

    void AddNatural(Vector3Int c, string id, string state)
    {
        cells[c] = new Cell { id = id, state = state, natural = true };
        Vector3Int ch = ChunkOf(c);
        // The cell set is a HashSet, so re-adding a cell already tracked leaves it unchanged.
        if (!chunkCells.TryGetValue(ch, out var set)) chunkCells[ch] = set = new HashSet<Vector3Int>();
        set.Add(c);
        // topY stays one above the highest natural cell.
        topY = Mathf.Max(topY, c.y + 1);
        Track(c, id);
    }

    void RemeshAround(Vector3Int c)
    {
        // A block on a chunk border touches cells in the next chunk, whose buried faces may now
        // show. The set keeps each chunk to one remesh, so a block deep inside a chunk costs only
        // one.
        var chunks = new HashSet<Vector3Int> { ChunkOf(c) };      // a carved block's own chunk first
        Remesh(ChunkOf(c));
        foreach (var off in Faces)
        {
            Vector3Int neighbour = ChunkOf(c + off);
            if (chunks.Add(neighbour)) Remesh(neighbour);
        }
    }

    // A rock state's textured quads as unity geometry, computed once per state.
    static RockQuads QuadsOf(MCState st)
    {
        if (rockQuads.TryGetValue(st, out var rq)) return rq;
        var kept = new List<MCQuad>();
        // Twelve floats are four xyz corners.
        foreach (var q in st.quads) if (q.v != null && q.v.Length >= 12) kept.Add(q);    // quads with fewer than four corners are skipped
        int n = kept.Count;
        rq = new RockQuads
        {
            v = new Vector3[n * 4], uv = new Vector2[n * 4], n = new Vector3[n],
            face = new Vector3Int[n], flat = new bool[n], tint = new bool[n], shade = new Color[n], flip = new bool[n],
        };
        for (int i = 0; i < n; i++)
        {
            var q = kept[i];
            Vector3 nrm = new(q.n[0], q.n[1], -q.n[2]);            // geometry is z-up; unity is y-up
            Vector3Int nrmI = Vector3Int.RoundToInt(nrm);
            rq.n[i] = nrm; rq.face[i] = nrmI;
            rq.flat[i] = nrmI.sqrMagnitude == 1 && OnFace(q, nrmI);
            rq.tint[i] = q.t == 1;                                  // grass: lifted toward the dimension's own grass
            // Top faces 1, bottom 0.5, faces along z 0.8, faces along x 0.6; a quad without
            // shading stays at 1.
            float shade = q.shade ? (nrm.y > 0.5f ? 1f : nrm.y < -0.5f ? 0.5f : Mathf.Abs(nrm.z) > 0.5f ? 0.8f : 0.6f) : 1f;
            rq.shade[i] = new Color(shade, shade, shade, 1f);       // the vanilla quad shading
            for (int k = 0; k < 4; k++)
            {
                rq.v[i * 4 + k] = MCData.ToUnity(q.v[k * 3], q.v[k * 3 + 1], q.v[k * 3 + 2]);
                rq.uv[i * 4 + k] = new Vector2(q.uv[k * 2], q.uv[k * 2 + 1]);
            }
            Vector3 a = rq.v[i * 4],
                    b = rq.v[i * 4 + 1],
                    cc = rq.v[i * 4 + 2];
            // A negative dot product means the first triangle's corners run against the quad's
            // normal, so Remesh reverses the winding. A zero-area quad also counts as flipped.
            rq.flip[i] = Vector3.Dot(Vector3.Cross(b - a, cc - a), nrm) <= 0;
        }
        return rockQuads[st] = rq;
    }

    // Mesh one chunk's rock, from scratch. Its quads are its own cells' shared geometry, offset by their cell -- and a flat quad against a solid natural cell is NOT emitted ("no rock inside the mountain"); every other quad IS.
    void Remesh(Vector3Int ch)
    {
        // A chunk with no cell set is left as it is, mesh included.
        if (!chunkCells.TryGetValue(ch, out var cs)) return;
        // These lists are shared by every Remesh call and cleared here, so a chunk must be
        // finished before another is meshed.
        var verts = rmVerts; var norms = rmNorms; var uvs = rmUvs; var cols = rmCols; var tris = rmTris;
        verts.Clear(); norms.Clear(); uvs.Clear(); cols.Clear(); tris.Clear();
        var data = DrawOf(ch);
        data.ranges.Clear();
        foreach (var cell in cs)
        {
            if (!cells.TryGetValue(cell, out var here) || !MCData.Blocks.TryGetValue(here.id, out var def)) continue;
            MCState ms = MCData.StateByKey(def, here.state);
            if (ms?.quads == null) continue;
            RockQuads rq = QuadsOf(ms);
            float rock = MCData.TintShift(PaletteAt(cell));               // grass is lifted toward its own dimension's grass, once per cell
            int first = verts.Count;
            for (int i = 0; i < rq.n.Length; i++)
            {
                // Only a natural neighbour that occludes hides a face. Any other neighbour, or an
                // empty cell, leaves the quad in.
                if (rq.flat[i] && cells.TryGetValue(cell + rq.face[i], out var there) && there.natural && Occludes(there))
                    continue;                                   // buried flat face
                int b = verts.Count;
                float shift = rq.tint[i] ? rock : 0f;
                for (int k = 0; k < 4; k++)
                {
                    verts.Add(rq.v[i * 4 + k] + (Vector3)cell);
                    Vector2 u = rq.uv[i * 4 + k]; u.y -= shift;
                    uvs.Add(u);
                    norms.Add(rq.n[i]);
                    cols.Add(rq.shade[i]);
                }
                // flipped quads wind the other way, so both come out facing along their normal
                if (!rq.flip[i]) { tris.Add(b); tris.Add(b + 1); tris.Add(b + 2); tris.Add(b); tris.Add(b + 2); tris.Add(b + 3); }
                else { tris.Add(b); tris.Add(b + 2); tris.Add(b + 1); tris.Add(b); tris.Add(b + 3); tris.Add(b + 2); }
            }
            // A cell whose quads were all buried gets no range entry at all.
            if (verts.Count > first) data.ranges[cell] = new Vector2Int(first, verts.Count - first);   // the cell's first vertex and its vertex count
        }
        // The position buffer only grows, to the next power of two (1000 vertices get 1024 slots),
        // so data.count, not pos.Length, marks the valid part.
        if (data.pos.Length < verts.Count)
            data.pos = new Vector3[Mathf.NextPowerOfTwo(verts.Count)];
        verts.CopyTo(data.pos);
        data.count = verts.Count;
        FoldCut(data, verts);

        if (!chunkGos.TryGetValue(ch, out var go) || go == null)
        {
            go = new GameObject($"Rock {ch}") { layer = layer };
            go.transform.SetParent(stage, false);
            go.AddComponent<MeshFilter>();
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mat(MCData.Atlas);                // the atlas, opaque: trees, stone, the lot
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            chunkGos[ch] = go;
        }
        var mf = go.GetComponent<MeshFilter>();
        var mesh = mf.sharedMesh;
        // 32-bit indices, since one chunk's rock can pass the 65535 vertices a 16-bit index
        // reaches.
        if (mesh == null) { mesh = new Mesh { name = "hnr_dungeon_rock" }; mesh.indexFormat = IndexFormat.UInt32; mf.sharedMesh = mesh; }
        data.mesh = mesh;
        // normal+colour+uv ride stream 1, matching RockLayout
        rmRest.Clear();
        for (int i = 0; i < verts.Count; i++) rmRest.Add(new RockVert { n = norms[i], c = cols[i], uv = uvs[i] });
        mesh.Clear(keepVertexLayout: true);
        mesh.SetVertexBufferParams(verts.Count, RockLayout);
        mesh.SetVertexBufferData(verts, 0, 0, verts.Count);
        mesh.SetVertexBufferData(rmRest, 0, 0, rmRest.Count, stream: 1);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
    }

    // Whether all four corners of the quad lie on the unit cell's face that its normal points to. Only this kind is ever culled.
    static bool OnFace(MCQuad q, Vector3Int n)
    {
        int axis = n.x != 0 ? 0 : n.y != 0 ? 1 : 2;
        // A normal pointing to +axis means the face at 1, and one pointing to -axis the face at 0,
        // within 0.001.
        float plane = n.x + n.y + n.z > 0 ? 1f : 0f;      // the quad is one of the cell's six faces, its normal along one axis
        for (int i = 0; i < 4; i++)                       // data is z-up; the rock is y-up, hence ToUnity()
        {
            Vector3 c = MCData.ToUnity(q.v[i * 3], q.v[i * 3 + 1], q.v[i * 3 + 2]);
            if (Mathf.Abs(c[axis] - plane) > 0.001f) return false;
        }
        return true;
    }

    // Water and lava, chosen by the theme's dig kind: basins, springs and, in the crack family, a pool at a break.
    // Nothing is overwritten: a pool only fills empty cells.
    void Wet(Theme th, int seed, Vector2 entry, List<(Vector2 pos, float rim, int y)> pits)
    {
        // Mixing a fixed constant into the seed gives this pass its own random stream. Every draw
        // below depends on the ones before, so reordering calls changes all later results for the
        // same seed.
        var rng = new System.Random(seed ^ 0x6c61_7661);
        float F() => (float)rng.NextDouble();
        var tops = MineTops();
        switch (th.dig)
        {
            case 1:
                Diamonds(rng);
                Basin(rng, tops, entry, true, false, 20);
                if (F() < 0.5f) Spring(rng, tops, entry, lava: true);
                break;
            case 5:
                Basin(rng, tops, entry, true, false, 22);
                if (F() < 0.6f) Basin(rng, tops, entry, true, true, 10);
                if (F() < 0.7f) Spring(rng, tops, entry, lava: true);
                break;
            case 0: if (F() < 0.65f) Basin(rng, tops, entry, false, false, 14); break;
            case 2:
                Spring(rng, tops, entry, lava: false);
                if (F() < 0.4f) Basin(rng, tops, entry, false, true, 8);    // and a small pool, somewhere there is room
                break;
            case 3:
                if (pits != null && pits.Count > 0 && F() < 0.7f)          // a crack's own pool, at the break
                {
                    var p = pits[rng.Next(pits.Count)];
                    var pc = new Vector2Int(Mathf.FloorToInt(p.pos.x), Mathf.FloorToInt(p.pos.y));
                    // The neighbours' levels run from one above the break up to y = -1.
                    if (tops.TryGetValue(pc, out int ly)) Fill(new Vector3Int(pc.x, ly + 1, pc.y), ly + 1, -1, lava: false, 60);
                }
                break;
            case ForestDig:   // water pools, more of them where it is swampy
                int emberPools = th.swampy ? 2 + rng.Next(2) : F() < 0.45f ? 1 : 0;
                for (int i = 0; i < emberPools; i++)
                    Basin(rng, tops, entry, lava: false, anyHollow: true, th.swampy ? 16 : 9);
                break;
            default:
                int flows = 1 + rng.Next(2);
                for (int i = 0; i < flows; i++) Basin(rng, tops, entry, lava: false, anyHollow: true, 10);
                break;
        }
    }

    Dictionary<Vector2Int, int> MineTops()
    {
        var tops = new Dictionary<Vector2Int, int>();
        foreach (var (c, cell) in cells)                         // the highest natural cell of each column
            if (cell.natural && !OnIsland(c))
            {
                var col = new Vector2Int(c.x, c.z);
                if (!tops.TryGetValue(col, out int y) || c.y > y) tops[col] = c.y;
            }
        return tops;
    }

    // Now and then a small diamond vein in the deepslate: a seed cell drawn at random, grown through neighbouring host rock up to
    // one to four cells; exposed cells are taken only half the time.
    void Diamonds(System.Random rng)
    {
        if (rng.NextDouble() >= 0.75) return;                    // the gate
        var deep = new List<Vector3Int>();
        foreach (var (c, cell) in cells)
            if (cell.natural && !cell.hard && HostOf(cell.id) == 2) deep.Add(c);
        if (deep.Count == 0) return;
        // Sorted so the picks depend on the seed alone, not on the dictionary's enumeration order.
        deep.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y != b.y ? a.y.CompareTo(b.y) : a.z.CompareTo(b.z));
        int tries = 1 + rng.Next(4);
        var vein = new List<Vector3Int>();
        for (int i = 0; i < 24 && vein.Count == 0; i++)          // the seed cell
        {
            var c = deep[rng.Next(deep.Count)];
            // A buried seed cell is always taken; an exposed one only half the time. If all 24
            // draws fail, there is no vein.
            if (!Exposed(c) || rng.NextDouble() >= 0.5) vein.Add(c);
        }
        // The growth stops at the target size or after six attempts per wanted cell. A grown cell
        // may sit in any host rock, while the seed cell must be host 2.
        for (int i = 0; vein.Count > 0 && vein.Count < tries && i < tries * 6; i++)
        {
            var c = vein[rng.Next(vein.Count)] + Faces[rng.Next(Faces.Length)];
            if (!vein.Contains(c) && cells.TryGetValue(c, out var there) && there.natural && !there.hard
                && HostOf(there.id) != 0 && (!Exposed(c) || rng.NextDouble() >= 0.5))
                vein.Add(c);
        }
        foreach (var c in vein)
            cells[c].id = (HostOf(cells[c].id) == 2 ? "deepslate_" : "") + "diamond_ore";
    }

    // A cell with at least one empty neighbour.
    bool Exposed(Vector3Int c)
    {
        foreach (var off in Faces)
            if (!cells.ContainsKey(c + off)) return true;
        return false;
    }

    // A pool on top of a column away from the entry: either a hollow whose four neighbours stand at least as high, or a column at the
    // mine's lowest floor. Up to six columns are tried.
    void Basin(System.Random rng, Dictionary<Vector2Int, int> tops, Vector2 entry, bool lava, bool anyHollow, int most)
    {
        var columns = new List<Vector2Int>(tops.Keys);
        // Sorted for the same reason as the diamond cells: the pick must follow from the seed
        // only.
        columns.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
        int floorY = int.MaxValue;
        foreach (var col in columns) floorY = Mathf.Min(floorY, tops[col]);
        var cands = new List<Vector2Int>();
        foreach (var col in columns)
        {
            if (Vector2.Distance(new Vector2(col.x + 0.5f, col.y + 0.5f), entry) < 4f) continue;
            int y = tops[col];
            bool hollow = true;
            foreach (var off in new[] { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down })
                if (!tops.TryGetValue(col + off, out int ny) || ny < y) hollow = false;
            if (anyHollow ? hollow : y == floorY) cands.Add(col);
        }
        for (int i = 0; i < 6 && cands.Count > 0; i++)
        {
            var col = cands[rng.Next(cands.Count)];
            int y = tops[col];
            // A one-layer pool: both levels are the cell just above the column top. A candidate
            // that fails is removed, so it is never drawn twice.
            if (Fill(new Vector3Int(col.x, y + 1, col.y), y + 1, y + 1, lava, most)) return;
            cands.Remove(col);
        }
    }

    // Flood the empty cells reachable from `from` between the two levels. Fails, placing nothing, if the flood would leak below the
    // low level, spill over a column without rock, or grow past `most` cells.
    bool Fill(Vector3Int from, int lowLevel, int topLevel, bool lava, int most)
    {
        if (cells.ContainsKey(from)) return false;
        var flooded = new HashSet<Vector3Int> { from };
        var open = new Queue<Vector3Int>();
        open.Enqueue(from);
        while (open.Count > 0)
        {
            var c = open.Dequeue();
            var below = c + Vector3Int.down;
            // The flood stays between the two levels, so an open cell under a flooded cell at the
            // low level can never be filled, and the pool fails rather than leak.
            if (!cells.ContainsKey(below) && !flooded.Contains(below) && below.y < lowLevel) return false;
            if (!ColumnHasRock(c.x, c.z)) return false;
            foreach (var off in Faces)
            {
                var n = c + off;
                if (n.y >= lowLevel && n.y <= topLevel && !flooded.Contains(n) && !cells.ContainsKey(n))
                {
                    flooded.Add(n);
                    // At most `most` cells. Nothing is laid until the whole flood has passed every
                    // check.
                    if (flooded.Count > most) return false;
                    open.Enqueue(n);
                }
            }
        }
        // Sources are laid only after the flood succeeded, so a failed Fill leaves the world
        // unchanged.
        foreach (var c in flooded) LaySource(c, lava);
        return true;
    }

    bool ColumnHasRock(int x, int z)
    {
        // Only the span from MinY up to y = 0 counts as the column's rock.
        for (int y = MinY; y <= 0; y++)
            if (cells.TryGetValue(new Vector3Int(x, y, z), out var cell) && cell.natural) return true;
        return false;
    }

    // A spring's source: a natural cell with rock above and below, exactly one open side over a rock column, at least two cells above
    // the mine's lowest floor and far enough from the entry.
    void Spring(System.Random rng, Dictionary<Vector2Int, int> tops, Vector2 entry, bool lava)
    {
        var cands = new List<Vector3Int>();
        int floorY = int.MaxValue;
        foreach (var y in tops.Values) floorY = Mathf.Min(floorY, y);
        foreach (var (c, cell) in cells)
            if (cell.natural && !cell.hard && c.y >= floorY + 2 && !OnIsland(c) && ColumnHasRock(c.x, c.z)
                && Vector2.Distance(new Vector2(c.x + 0.5f, c.z + 0.5f), entry) >= Reach
                && cells.ContainsKey(c + Vector3Int.up) && cells.ContainsKey(c + Vector3Int.down))
            {
                int rock = 0;
                foreach (var off in new[] { Vector3Int.left, Vector3Int.right, new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) })
                    if (!cells.ContainsKey(c + off) && ColumnHasRock(c.x + off.x, c.z + off.z)) rock++;
                if (rock == 1) cands.Add(c);                          // one side open: the source FACE
            }
        // The source is picked only from sorted candidates, keeping the choice tied to the seed.
        if (cands.Count == 0) return;                                 // never force one in: a source is placed or it stays out
        cands.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y != b.y ? a.y.CompareTo(b.y) : a.z.CompareTo(b.z));
        Vector3Int s = cands[rng.Next(cands.Count)];
        Unraise(s);
        LaySource(s, lava);
    }

    // ====================================================================== MOBS

    System.Collections.IEnumerator LoadMobSounds()
    {
        if (mobClipsLoading) yield break;
        // The flag is set before the directory check, so a missing folder is never looked at
        // again.
        mobClipsLoading = true;
        string soundsDir = Path.Combine(EndPortalFX.Dir, "mobs");
        if (!Directory.Exists(soundsDir)) yield break;
        foreach (string path in Directory.GetFiles(soundsDir, "*.ogg"))
        {
            string key = Path.GetFileNameWithoutExtension(path);
            // Clips load one at a time. A later file with the same name replaces the earlier clip.
            yield return ClipAt(path, c => mobClips[key] = c, false);
        }
    }

    // Per-file loudness for the piglin clips; every other clip plays as recorded.
    static float FileVol(string name) => name switch
    {
        var n when n.StartsWith("piglin_idle", StringComparison.Ordinal) => 0.66f,
        var n when n.StartsWith("piglin_angry", StringComparison.Ordinal)
                || n.StartsWith("piglin_hurt", StringComparison.Ordinal) => 0.7f,
        var n when n.StartsWith("piglin_death", StringComparison.Ordinal) => 0.75f,
        var n when n.StartsWith("piglin_step", StringComparison.Ordinal) => 0.75f,
        var n when n.StartsWith("piglin_retreat", StringComparison.Ordinal) => 0.65f,
        var n when n.StartsWith("piglin_", StringComparison.Ordinal) => 0.8f,
        _ => 1f,
    };

    internal static string MobName(string id) => TypeOf(id)?.name ?? id;

    /// <summary>
    /// The difference of two uniform values peaks at zero, so pitches cluster around one and spread
    /// by at most 0.2 either way.
    /// </summary>
    static float Voice() => (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f + 1f;  // a random pitch about one

    // Plays one of the named clips, picked at random, at the mob's eye. A mob that brings no names for an event makes no sound for it.
    void MobSound(Mob m, string[] names, float vol = 1f, float pitch = -1)  // a negative pitch picks a random voice pitch
    {
        if (names == null || names.Length == 0) return;
        string name = names[UnityEngine.Random.Range(0, names.Length)];
        // A name without a loaded clip plays nothing.
        if (mobClips.TryGetValue(name, out var clip))
            PlayAt(clip, m.Eye, vol * FileVol(name), pitch < 0 ? Voice() * m.type.voice : pitch);
    }

    // a named clip at the mob's eye, or at the player's position without a mob
    void MobSoundClip(Mob m, string name, float vol = 1f, float pitch = 1f) => SoundAt(name, m != null ? m.Eye : pos, vol, pitch);

    // a named clip at a point in the world
    void SoundAt(string name, Vector3 at, float vol, float pitch = 1f)
    {
        if (mobClips.TryGetValue(name, out var clip)) PlayAt(clip, at, vol, pitch);
    }
    /// <summary>
    /// Clip suffixes run from 1 to n, since Range's upper bound is exclusive.
    /// </summary>
    void SoundOf(string prefix, int n, Vector3 at, float vol, float pitch = 1f) => SoundAt(prefix + (1 + UnityEngine.Random.Range(0, n)), at, vol, pitch);

    // A block's sound at a point: its type's own sound if it has one, else a step sound chosen by material.
    void BlockSoundAt(string id, Vector3 at, float vol)
    {
        if (PlayType(id, SoundStep, at, vol / 0.15f)) return;
        string mat = SoundKind(id);
        PlayAt(mat == "wood" ? stepWood : mat == Gravel ? stepGravel : mat == "grass" ? stepGrass : steps, at, vol, mat == "metal" ? 1.5f : 1f);
    }

    // Damage to a mob. After a hit the mob is invulnerable for a while: a weaker or equal repeat is ignored, a stronger one deals only the difference. Armour reduces the damage unless bypassed. `byPlayer` triggers retaliation and credits the kill to the player. Returns whether the hit landed (so an arrow can stick or break).
    bool HurtMob(Mob m, float amount, Mob attacker, bool byPlayer, Vector3 from, bool bypassArmor = false, Vector3? knockToward = null, bool noKnock = false)
    {
        if (m == null || !m.Alive || amount <= 0) return false;
        bool fresh;                 // a new hit: knockback and the hurt sound
        float dealt;
        if (m.type.kind == MobKind.Creaking)
        {
            int crk = CreakingStruck(m, attacker, byPlayer);
            // 1 means the creaking took the hit, 0 that it did not. A negative value carries on as
            // an ordinary hit.
            if (crk >= 0) return crk == 1;
        }
        if (m.invul > 10)
        {
            // The window runs while invul is above 10. A hit of 6 then 9 inside it deals 6
            // and then 3, and lastHurt becomes 9.
            if (amount <= m.lastHurt) return false;     // the window counts the strongest, not the sum of near-simultaneous hits
            dealt = amount - m.lastHurt;
            fresh = false;
        }
        else
        {
            dealt = amount;
            fresh = true;
            m.invul = 20;
            m.hurtTime = 10;
        }
        // The full blow is kept, before armour, so the next hit in the window is compared against
        // it.
        m.lastHurt = amount;
        if (!bypassArmor && m.type.armor > 0)            // armour points, clamped, each taking a 25th of the damage
        {
            // Unless a bound applies, armour 10 against 8 damage gives 6 points, and 8 × (1 -
            // 6/25) = 6.08 is dealt.
            float pts = Mathf.Clamp(m.type.armor - (dealt / 2f), m.type.armor * 0.2f, 20f);
            dealt *= 1f - pts / 25f;
        }
        if (byPlayer) m.lastHurtByPlayer = 100;           // the kill counts as the player's for a while
        // Even a weaker repeat that still got through provokes.
        Retaliate(m, attacker, byPlayer);
        m.hp -= dealt;
        // The direction points from the mob to the blow's source; Knock subtracts it, pushing the
        // mob away.
        if (fresh && !noKnock && !m.frozen) Knock(m, 0.4f * (1f - m.type.knockResist), knockToward ?? (from - m.p));
        if (m.hp <= 0) DieMob(m);
        else if (fresh) MobSound(m, m.type.hurt, 1f);
        return true;
    }
    static void Knock(Mob m, float strength, Vector3 toward)
    {
        Vector3 k = new(toward.x, 0, toward.z);     // horizontal only
        // Without a horizontal direction the mob goes a random way.
        if (k.sqrMagnitude < 1e-5f) k = new Vector3(UnityEngine.Random.value - 0.5f, 0, UnityEngine.Random.value - 0.5f);
        k = k.normalized * strength;
        // Existing horizontal speed is halved. Only a mob on the ground is lifted, and the lift is
        // capped at 0.4.
        m.v = new Vector3(m.v.x / 2 - k.x, m.ground ? Mathf.Min(0.4f, m.v.y / 2 + strength) : m.v.y, m.v.z / 2 - k.z);
    }
    // Knockback on the player: changes his velocity, never his position
    void KnockPlayer(float strength, Vector3 toward)
    {
        Vector3 k = new(toward.x, 0, toward.z);
        // Unlike a mob, the player without a horizontal direction is not knocked at all.
        if (k.sqrMagnitude < 1e-5f) return;
        k = k.normalized * strength;
        // Scaled by 20, then back after, so the player uses the same formula as Knock.
        Vector3 pv = vel / 20f;
        pv = new Vector3(pv.x / 2 - k.x, grounded ? Mathf.Min(0.4f, pv.y / 2 + strength) : pv.y, pv.z / 2 - k.z);
        vel = pv * 20f;
        if (vel.y > 0) grounded = false;               // a lift leaves the ground
    }

    // Being struck provokes: the struck mob turns on the player or on the attacking mob.
    void Retaliate(Mob m, Mob attacker, bool byPlayer)
    {
        if (!byPlayer)
        {
            // From here on a non-player attacker is alive, not the struck mob, and not null, which
            // the attacker.type reads below rely on.
            if (attacker == null || attacker == m || !attacker.Alive) return;
        }
        if (byPlayer) m.provoked = true;
        switch (m.type.kind)
        {
            case MobKind.Piglin:
                if (m.admiring != null)                 // the admired item is dropped
                {
                    // Any failure in discarding is ignored, so the retaliation still goes on.
                    try { MinerInv.Discard(m.admiring); } catch { }
                    m.admiring = null;
                    ShowAdmired(m, null);
                }
                m.wantsItem = null;                     // and the chase dropped with it
                if (byPlayer)
                {
                    m.admireOff = 400;
                    m.anger = 600;
                    SetTarget(m, null, true);
                    foreach (var b in mobs)             // every piglin nearby turns on the player too
                        if (b != m && b.Alive && b.type.kind == MobKind.Piglin
                            && Mathf.Abs(b.p.x - m.p.x) < 16f && Mathf.Abs(b.p.z - m.p.z) < 16f && Mathf.Abs(b.p.y - m.p.y) < 16f)
                        { b.anger = 600; SetTarget(b, null, true); }
                }
                else if (attacker.type.kind != MobKind.Piglin) SetTarget(m, attacker, false);   // a mob's blow wakes them too
                break;
            case MobKind.ZombifiedPiglin:
                m.anger = 400 + MR(381);
                if (byPlayer)
                {
                    // Only a piglin not already hunting the player cries, so repeated hits stay
                    // silent.
                    if (!m.huntsPlayer) MobSound(m, m.type.angry, 2f, Voice() * 1.8f);   // the angry cry, once (repeat hits stay silent)
                    SetTarget(m, null, true);
                    AlertZombifiedPiglins(m);
                }
                else SetTarget(m, attacker, false);
                break;
            default:
                if (byPlayer) SetTarget(m, null, true);
                else if (m.type.kind != MobKind.Skeleton || attacker.type.kind != MobKind.Skeleton || m != attacker)
                    SetTarget(m, attacker, false);                                               // one skeleton can snipe another, but never itself
                // Set after SetTarget, which zeroes it.
                m.unseen = -240;
                break;
        }
    }

    // Nearby zombified piglins without a target join in against the player.
    void AlertZombifiedPiglins(Mob m)
    {
        foreach (var b in mobs)
            if (b != m && b.Alive && b.type.kind == MobKind.ZombifiedPiglin && !HasTarget(b)
                && Mathf.Abs(b.p.x - m.p.x) < 36 && Mathf.Abs(b.p.z - m.p.z) < 36 && Mathf.Abs(b.p.y - m.p.y) < 11)
            {
                // Only one that was calm cries out.
                if (b.anger <= 0) MobSound(b, b.type.angry, 2f, Voice() * 1.8f);
                b.anger = 400 + MR(381);
                SetTarget(b, null, true);
            }
    }

    static void SetTarget(Mob m, Mob foe, bool player)
    {
        m.foe = player ? null : foe;
        m.huntsPlayer = player;
        m.unseen = 0;                 // the search countdown starts over
    }

    void DieMob(Mob m)
    {
        // The flag makes dying happen once, so loot and the kill credit are never given twice.
        if (m.dead) return;                                   // already dying
        m.dead = true;
        m.hp = 0;
        m.deathTime = 0;
        m.swell = m.oldSwell = 0;                             // a creeper's dying can't still inflate in the corpse pose
        StopPath(m);
        m.zza = m.xxa = m.speed = 0;
        m.wanted = null;
        m.jumping = false;
        MobSound(m, m.type.death, m.type.kind == MobKind.EndPillar ? 3f : 1f);  // the end pillar dies louder
        if (m.type.kind == MobKind.EndPillar) PillarDied(m);
        // The kill is the player's only while lastHurtByPlayer, set to 100 on each player hit, is
        // still positive.
        bool byPlayer = m.lastHurtByPlayer > 0;
        Loot(m, byPlayer);
        ArchieKill(m);
        foreach (var b in mobs) if (b.foe == m) Drop(b);             // anyone targeting it loses interest
    }
}
