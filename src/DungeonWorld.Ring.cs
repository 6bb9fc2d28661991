using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Newtonsoft.Json;

namespace HerobrineNotRemoved;

public partial class DungeonWorld : MonoBehaviour
{
    // Builds the End Pillar's body from its baked model: one child per part, each
    // keeping its pivot and where it sits.
    void BuildBaked(MobBody b, MobType ty)
    {
        // The model is read once; if the file is missing the body gets no parts, and the read is
        // tried again on the next build.
        if (endPillarModel == null)
        {
            string need = Path.Combine(EndPortalFX.Dir, "mobs", "end_pillar.json");
            if (!File.Exists(need)) { Plugin.Log.LogWarning("[dungeon] the End Pillar's model is missing"); return; }
            endPillarModel = JsonConvert.DeserializeObject<BakedModel>(File.ReadAllText(need));
        }
        Dictionary<string, (Transform t, Vector3 bone)> made = new Dictionary<string, (Transform t, Vector3 bone)>();
        // Parents must come before their children in the list; a part whose parent hasn't been
        // made yet is treated as a root, scaled to blocks and placed under the model.
        foreach (var part in endPillarModel.parts)
        {
            GameObject o = new GameObject(part.name) { layer = layer };
            Vector3 bone = new Vector3(part.pivot[0], part.pivot[1], part.pivot[2]);
            Vector3 at;
            // A part with a parent hangs off it, placed from the parent's pivot; a
            // root part sits under the model, scaled to blocks.
            if (part.parent != null && made.TryGetValue(part.parent, out var up))
            { o.transform.SetParent(up.t, false); at = bone - up.bone; }
            else { o.transform.SetParent(b.model, false); o.transform.localScale = Vector3.one * Px; at = bone * Px; }
            o.transform.localPosition = at;
            // Positions and normals are 3 floats per vertex and UVs 2; the arrays must match in
            // vertex count, and leftover floats are dropped.
            int n = part.v.Length / 3;
            List<Vector3> v = new List<Vector3>(n), nm = new List<Vector3>(n);
            List<Vector2> uv = new List<Vector2>(n);
            for (int i = 0; i < n; i++)
            {
                v.Add(new Vector3(part.v[i * 3], part.v[i * 3 + 1], part.v[i * 3 + 2]));
                nm.Add(new Vector3(part.n[i * 3], part.n[i * 3 + 1], part.n[i * 3 + 2]));
                uv.Add(new Vector2(part.uv[i * 2], part.uv[i * 2 + 1]));
            }
            Mesh me = new Mesh { name = "hnr_mob_" + ty.id + "_" + part.name };
            me.SetVertices(v); me.SetNormals(nm); me.SetUVs(0, uv);
            me.SetTriangles(part.t, 0); me.RecalculateBounds();
            o.AddComponent<MeshFilter>().sharedMesh = me;
            MeshRenderer mr = o.AddComponent<MeshRenderer>();
            mr.sharedMaterial = b.mat; mr.shadowCastingMode = ShadowCastingMode.Off;
            b.renderers.Add(mr);
            // Keeps the pivot in model pixels so a child's offset is its pivot minus the parent's:
            // parent pivot (0, 24, 0) and child pivot (0, 28, 0) put the child at (0, 4, 0).
            made[part.name] = (o.transform, bone);
            b.parts[part.name] = (o.transform, at, Vector3.zero);
        }
    }

    // Sets one part's offset from its rest spot and its turn (radians, yaw then pitch then roll).
    // A root part's offset is in model pixels.
    void PosePart(MobBody b, string name, Vector3 push, float x, float y, float z)
    {
        if (!b.parts.TryGetValue(name, out var p) || p.Item1 == null) return;
        // Only a root part sits straight under the model without the Px scale, so only its push is
        // scaled; children inherit the parent's scale.
        bool root = p.Item1.parent == b.model;
        p.Item1.localPosition = p.Item2 + (root ? push * Px : push);
        // AngleAxis takes degrees, hence the conversions.
        p.Item1.localRotation = Quaternion.AngleAxis(y * Mathf.Rad2Deg, Vector3.up)
            * Quaternion.AngleAxis(x * Mathf.Rad2Deg, Vector3.right)
            * Quaternion.AngleAxis(z * Mathf.Rad2Deg, Vector3.forward);
    }

    // A twitchy random value in -1..1 that holds for a period, then snaps to the
    // next one over a short ease.
    static float Jerk(int seed, float age, float period)
    {
        float cell = age / period, i = Mathf.Floor(cell);
        float prev = Rand01(seed, (int)i - 1, 7, 3) * 2f - 1f;
        float cur = Rand01(seed, (int)i, 7, 3) * 2f - 1f;
        // About a third of the periods keep the last value.
        if (Rand01(seed, (int)i, 9, 1) < 0.35f) cur = prev;
        // The ease takes the first 14% of each period: with a period of 6 the snap lasts about
        // 0.84 of age, and then the value holds.
        float f = Mathf.Clamp01((cell - i) / 0.14f);
        f = f * f * (3f - 2f * f);
        return Mathf.Lerp(prev, cur, f);
    }
    // The pillar's pose as numbers, for a body posed outside the world: a lope that
    // leans in as it speeds up, with storm jitters and a strike.
    internal static PlayedPose PillarPlayed(float age, float ls, float la, float attack, float crouched)
    {
        // Full speed from la ≈ 0.77 up.
        float go = Mathf.Clamp01(la * 1.3f);
        float ph = ls * 0.6662f;
        float storm = 0f;
        // A 48-long window; the storm starts after a random offset into it and lasts 6.
        int sb = Mathf.FloorToInt(age / 48f);
        if (Rand01(18, sb, 0, 0) < 0.2f)
        {
            float t = age - sb * 48f - Rand01(19, sb, 0, 0) * 28f;
            if (t > 0f && t < 6f) storm = Mathf.Sin(t / 6f * Mathf.PI);
        }
        float pull = storm * 0.35f * (Mathf.Sin(age * 2.9f) * 0.6f + Mathf.Sin(age * 4.3f + 1f) * 0.4f);
        // The square root brings the peak early: attack 0.25 gives sqrt 0.5 and sin(π/2) = 1, the
        // full hit, falling back to 0 at attack 1.
        float hit = attack > 0f ? Mathf.Sin(Mathf.Sqrt(attack) * Mathf.PI) : 0f;
        PlayedPose o = new PlayedPose();
        o.lean = Mathf.Lerp(0.22f, 0.4f, go) + Mathf.Abs(Mathf.Sin(ph)) * 0.06f * go + hit * 0.18f + crouched * 0.62f;
        o.twist = Mathf.Sin(ph) * 0.1f * go + pull * 0.1f;
        o.roll = Mathf.Sin(ph * 0.5f + 0.7f) * 0.04f * go + pull * 0.12f + Mathf.Sin(age * 0.07f) * 0.04f * (1f - go);
        o.headX = Jerk(13, age, 16f) * 0.12f + o.lean * 0.2f - hit * 0.3f;
        o.headY = Jerk(11, age, 9f) * 0.2f + Mathf.Sin(age * 5.1f) * 0.015f + pull * 0.3f;
        o.headZ = Jerk(12, age, 12f) * 0.18f + Mathf.Sin(age * 6.7f + 1f) * 0.02f + pull * 0.35f;
        o.rArmX = -Mathf.Cos(ph) * 0.85f * go - 0.1f * go + Jerk(14, age, 7f) * 0.08f + pull * 0.35f + o.lean;
        o.lArmX = -Mathf.Cos(ph + Mathf.PI - 0.35f) * 0.8f * go - 0.08f * go + Jerk(15, age, 9f) * 0.08f - pull * 0.3f + o.lean;
        o.rArmZ = 0.08f + Mathf.Abs(Mathf.Sin(ph)) * 0.1f * go + pull * 0.15f;
        o.lArmZ = -(0.08f + Mathf.Abs(Mathf.Sin(ph + 0.4f)) * 0.1f * go) - pull * 0.15f;
        o.rLegX = Mathf.Cos(ph) * 1.25f * go;
        o.rLegZ = 0.03f;
        o.lLegX = Mathf.Cos(ph + Mathf.PI + 0.25f) * 1f * go;
        o.lLegZ = -0.04f - 0.04f * go;
        return o;
    }

    void EndPillarPose(Mob m, MobBody b, float age, float ls, float la, float attack, float headX, float headY)
    {
        // A relic sits still with a small shiver, and tips as it's leaned.
        if (m.relic)
        {
            float sit = m.relicSit;
            float shiver = Mathf.Sin(Time.unscaledTime * 9f) * 0.03f * sit;
            // The tip rises and falls back to 0 as the lean goes from none to 90, acts
            // only on a negative relicLean, and vanishes while fully seated (sit = 1).
            float tip = Mathf.Sin(Mathf.Clamp01(-m.relicLean / 90f) * Mathf.PI) * (1f - sit);
            PosePart(b, "torso", Vector3.zero, 0.32f * sit + shiver, 0f, 0f);
            PosePart(b, "head", Vector3.zero, -0.25f * sit + 0.35f * tip, m.relicHead, Mathf.Sin(Time.unscaledTime * 2.5f) * 0.05f * sit);
            PosePart(b, "chorus", Vector3.zero, 0f, 0f, 0f);
            PosePart(b, "shulker", Vector3.zero, 0f, 0f, 0f);
            PosePart(b, "right_arm", Vector3.zero, 0.55f * sit - shiver - 1.1f * tip, 0f, 0.05f + 0.2f * sit + 0.25f * tip);
            PosePart(b, "left_arm", Vector3.zero, 0.5f * sit + shiver - 1f * tip, 0f, -0.05f - 0.2f * sit - 0.25f * tip);
            // The leg angles are in degrees and converted here.
            float legs = (m.relicLegs - m.relicLean) * Mathf.Deg2Rad;
            PosePart(b, "right_leg", Vector3.zero, legs, 0.12f * sit, 0.02f);
            PosePart(b, "left_leg", Vector3.zero, legs, -0.12f * sit, -0.02f);
            return;
        }
        int sd = m.seed;
        // how fast it's going
        float go = Mathf.Clamp01(la * 1.3f);
        float ph = ls * 0.6662f;  // a player's walk at go = 1
        // Hunting and not dying.
        bool taking = m.huntsPlayer && m.deathTime == 0;
        // Teleport storm: now and then a 7s burst that swells and fades.
        float storm = 0f;
        // A 36-long window with a 35% chance of a storm starting somewhere in it.
        int sb2 = Mathf.FloorToInt(age / 36f);
        if (Rand01(sd + 7, sb2, 0, 0) < 0.35f)
        {
            float t = age - sb2 * 36f - Rand01(sd + 8, sb2, 0, 0) * 20f;
            if (t > 0f && t < 7f) storm = Mathf.Sin(t / 7f * Mathf.PI);
        }
        if (m.deathTime > 0) storm = 1f;  // the whole collapse runs at its worst
        // the storm's shake
        float sustained = storm * (Mathf.Sin(age * 2.9f) * 0.6f + Mathf.Sin(age * 4.3f + 1f) * 0.4f);
        float hit = attack > 0f ? Mathf.Sin(Mathf.Sqrt(attack) * Mathf.PI) : 0f;  // the hit, 0..1..0 over the strike
        // small weave on top of the lean and the bob, so running isn't dead-straight.
        float lean = Mathf.Lerp(taking ? 0.32f : 0.2f, 0.58f, go) + Mathf.Abs(Mathf.Sin(ph)) * 0.12f * go + hit * 0.45f;
        float side  = Mathf.Sin(ph) * 0.22f * go + sustained * 0.15f;
        float roll  = Mathf.Sin(ph * 0.5f + 0.7f) * 0.09f * go + sustained * 0.22f + Mathf.Sin(age * 0.07f) * 0.07f * (1f - go);
        // The torso bobs down up to 1.2 at full speed and pushes out 2.5 at the hit's peak.
        PosePart(b, "torso", new Vector3(0f, -Mathf.Abs(Mathf.Cos(ph)) * 1.2f * go, hit * 2.5f), lean, side, roll);
        // Looking around, taking the player in, jutting forward as it strikes.
        float hy  = Jerk(sd, age, 6f) * 0.6f + headY * 0.5f + Mathf.Sin(age * 5.1f) * 0.04f + sustained * 0.5f;
        float hz2 = Jerk(sd + 1, age, 9f) * 0.55f + Mathf.Sin(age * 6.7f + 1f) * 0.05f + sustained * 0.6f;
        // The head pitch partly undoes the torso lean so it keeps looking ahead.
        float hx2 = Jerk(sd + 2, age, 13f) * 0.3f - lean * 0.8f + headX * 0.4f - hit * 0.8f;
        PosePart(b, "head", Vector3.zero, hx2, hy, hz2);
        PosePart(b, "chorus", Vector3.zero,
            Mathf.Sin(age * 0.21f) * 0.12f - hx2 * 0.25f, 0f,
            Mathf.Sin(age * 0.17f + 2f) * 0.15f - hz2 * 0.45f + Mathf.Sin(age * 7f) * 0.03f);
        PosePart(b, "shulker", new Vector3(Mathf.Sin(age * 9f) * 0.12f, 0f, 0f), 0f, Jerk(sd + 5, age, 4f) * 0.7f, 0f);
        // Arms: a running counter-swing, forward while hunting, and a storm flail.
        // Held out as it strikes.
        float rx = -Mathf.Cos(ph) * 1.25f * go - (taking ? 0.3f : 0f) * go + Jerk(sd + 3, age, 5f) * 0.22f + sustained * 0.6f;
        float lx = -Mathf.Cos(ph + Mathf.PI - 0.35f) * 1.2f * go - (taking ? 0.25f : 0f) * go + Jerk(sd + 4, age, 7f) * 0.22f - sustained * 0.5f;
        float rz =  0.12f + Mathf.Abs(Mathf.Sin(ph)) * 0.22f * go + sustained * 0.3f;
        float lz = -(0.12f + Mathf.Abs(Mathf.Sin(ph + 0.4f)) * 0.22f * go) - sustained * 0.3f;
        // At hit = 1 the arms are fully raised to -2.3 and -2.0 rad, whatever the run was doing.
        rx = Mathf.Lerp(rx, -2.3f, hit); lx = Mathf.Lerp(lx, -2.0f, hit);
        PosePart(b, "right_arm", Vector3.zero, rx, 0f, rz);
        PosePart(b, "left_arm", Vector3.zero, lx, 0f, lz);
        // The run: a step with the walk at go = 1, opposite the arms.
        PosePart(b, "right_leg", Vector3.zero, Mathf.Cos(ph) * 1.3f * go, 0f, 0.04f);
        PosePart(b, "left_leg", Vector3.zero, Mathf.Cos(ph + Mathf.PI + 0.35f) * 0.85f * go, 0f, -0.06f - 0.08f * go);
    }
    // The mobs that belong to the ring.
    static bool RingKind(MobKind k) => k == MobKind.EndPillar || k == MobKind.Endermite;

    void RingIn()
    {
        // The ring is on only while the End Pillar isn't unlocked yet.
        var pillarCh = HNRCharacters.All.Find(x => x.id == EndPillarId);
        // A missing character counts as locked, so the ring stays on.
        ringOn = pillarCh == null || !HNRCharacters.Unlocked(pillarCh);
        // With no mine, the seed base is 1.
        ringWon = false; ringSeed = (mine != null ? mine.seed : 1) ^ 15889; ringPillar = null; ringAgain = 0f;
        comingMites.Clear();
        WinClear(true);
        // Ring mobs from an earlier visit are removed.
        for (int i = mobs.Count - 1; i >= 0; i--) if (RingKind(mobs[i].type.kind)) RemoveMob(mobs[i]);
        ringDrops.Clear();
        if (!ringOn) ClearRing();
        StopRingMusic();
    }

    /// <summary>
    /// Iterates a copy because DropRingCol removes from ringCols.
    /// </summary>
    void ClearRing() { foreach (var c in new List<Vector2Int>(ringCols)) DropRingCol(c); ringCols.Clear(); }

    // How far the shore reaches out at a given direction from the middle.
    float ShoreAt(float angle)
    {
        // Each noise is sampled on a circle (radius 5, then 22) round (10, 10), so the shore meets
        // itself at angle ±π with no seam; the wider circle gives smaller, more frequent hills.
        float ca = Mathf.Cos(angle), sa = Mathf.Sin(angle);
        // Two sets of hills round the ring, so the shore isn't a perfect circle.
        return RingShore + (Noise(ringSeed, 10f + ca * 5f, 0f, 10f + sa * 5f) - 0.5f) * 18f
             + (Noise(ringSeed + 1, 10f + ca * 22f, 0f, 10f + sa * 22f) - 0.5f) * 5f;
    }

    static float AngleOf(float x, float z) => Mathf.Atan2(z - Spawn.z, x - Spawn.x);
    static float FromMiddle(float x, float z) => new Vector2(x - Spawn.x, z - Spawn.z).magnitude;
    /// <summary>
    /// Positive past the shore, negative inside it.
    /// </summary>
    float PastShore(float x, float z) => FromMiddle(x, z) - ShoreAt(AngleOf(x, z));

    void MakeRingCol(Vector2Int col)
    {
        // Recorded before building, so a column that yields no cells isn't tried again on every
        // call.
        ringCols.Add(col);
        bool any = false;
        for (int lx = 0; lx < 16; lx++) for (int lz = 0; lz < 16; lz++)
        {
            // Columns are 16 blocks wide: column (-1, 0) covers x -16..-1.
            int x = col.x * 16 + lx, z = col.y * 16 + lz;
            float past = PastShore(x + 0.5f, z + 0.5f);
            if (past < 0) continue;                    // not past the shore yet
            if (past > RingWide) continue;             // too far out, it stays open water
            if (islandCols.Contains(new Vector2Int(x, z))) continue;   // the island already has it
            // Low hills on top.
            int top = Mathf.RoundToInt(Noise(ringSeed + 3, x * 0.045f, 0f, z * 0.045f) * 3f + (Noise(ringSeed + 4, x * 0.15f, 0f, z * 0.15f) - 0.5f) * 1.2f);
            if (past < 2.5f) top = Mathf.Min(top, 1);       // a thin edge right at the shore
            else if (past < 6f) top = Mathf.Min(top, 2);    // thinner a way out, so the water shows under it
            // Thinning can push top below 1; the clamp keeps every column 1..4 high.
            top = Mathf.Clamp(top, 1, 4);
            // The distance term is capped at 4, so depth stops growing a way out from the shore.
            int depth = 2 + Mathf.RoundToInt(Mathf.Min(4f, past * 0.7f) + Noise(ringSeed + 5, x * 0.2f, 0f, z * 0.2f));
            int low = top - depth;
            for (int y = low; y <= top; y++)
            {
                var p = new Vector3Int(x, y, z);
                if (cells.ContainsKey(p) || mineChanges.ContainsKey(p)) continue;  // never over something you made
                AddNatural(p, "end_stone", "");
                // The bottom layer of each column is hard.
                if (y == low) cells[p].hard = true;   // the bottom layer is hard
                any = true;
            }
        }
        // Cells are added after a chunk's first mesh, so without this the water
        // shows through the new rim until something else remeshes it.
        if (any) for (int y = Mathf.FloorToInt(-0.5f); y <= 0; y++) Remesh(new Vector3Int(col.x, y, col.y));
    }

    // A column dropped: its natural cells are unraised and its chunk meshes destroyed.
    void DropRingCol(Vector2Int col)
    {
        ringCols.Remove(col);
        for (int cy = -1; cy <= 0; cy++)
        {
            var ck = new Vector3Int(col.x, cy, col.y);
            if (chunkCells.TryGetValue(ck, out var list))
            {
                // Copied, because Unraise() rewrites chunkCells as it goes.
                foreach (var p in new List<Vector3Int>(list)) if (cells.TryGetValue(p, out var c) && c.natural) Unraise(p);
                chunkCells.Remove(ck);
            }
            if (chunkGos.TryGetValue(ck, out var go))
            { if (go != null) { var mf = go.GetComponent<MeshFilter>(); if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh); Destroy(go); } chunkGos.Remove(ck); chunkDraw.Remove(ck); }
        }
    }

    /// <summary>
    /// Tells whether any part of the column's square lies between 188 and 632 from the middle.
    /// </summary>
    bool RingTouches(Vector2Int col)
    {
        // The column's square reaches as near the middle as its nearest corner, and as
        // far from it as its farthest one.
        float lx = col.x * 16f, lz = col.y * 16f;
        // Clamping the middle into the square gives the square's nearest point to it.
        float x = Mathf.Clamp(Spawn.x, lx, lx + 16f) - Spawn.x, z = Mathf.Clamp(Spawn.z, lz, lz + 16f) - Spawn.z;
        float near = Mathf.Sqrt(x * x + z * z);
        float dx = Mathf.Max(Mathf.Abs(lx - Spawn.x), Mathf.Abs(lx + 16f - Spawn.x));
        float dz = Mathf.Max(Mathf.Abs(lz - Spawn.z), Mathf.Abs(lz + 16f - Spawn.z));
        float far = Mathf.Sqrt(dx * dx + dz * dz);
        return far >= 188f && near <= 632f;
    }

    // Adds the nearest missing column around the player or the pillar each call, and
    // every 30 calls drops the columns too far from all of them.
    void StreamRing()
    {
        ringAnchors.Clear();
        // The player anchors streaming only when more than 114 from the middle.
        if (FromMiddle(pos.x, pos.z) > 114f) ringAnchors.Add(pos);
        // The pillar's surroundings are kept too.
        if (ringPillar != null && ringPillar.Alive) ringAnchors.Add(ringPillar.p);
        if (ringAnchors.Count == 0) return;
        // CeilToInt(3.5) is 4, a 9 × 9 search around each anchor.
        int r = Mathf.CeilToInt(3.5f);
        Vector2Int best = default; float bestD = float.MaxValue;
        foreach (var a in ringAnchors)
        {
            int cx = Mathf.FloorToInt(a.x / 16f), cz = Mathf.FloorToInt(a.z / 16f);
            for (int dx = -r; dx <= r; dx++) for (int dz = -r; dz <= r; dz++)
            {
                var col = new Vector2Int(cx + dx, cz + dz);
                if (ringCols.Contains(col)) continue;
                float d = new Vector2((col.x + 0.5f) * 16f - a.x, (col.y + 0.5f) * 16f - a.z).magnitude;
                // Only the nearest missing column within reach is built, one per call, which
                // spreads the cost over frames.
                if (d > 67.36f || d >= bestD || !RingTouches(col)) continue;
                best = col; bestD = d;
            }
        }
        if (bestD < float.MaxValue) MakeRingCol(best);
        // The clock counts calls, not time.
        if ((ringClock += 1f) < 30f) return;
        ringClock = 0f;
        List<Vector2Int> gone = null;
        // Keep (88) is wider than the build reach (67.36), so a column just built isn't dropped on
        // the next sweep, and one near the edge doesn't flicker in and out.
        const float keep = 88f;
        foreach (var col in ringCols)
        {
            bool near2 = false;
            foreach (var a in ringAnchors)
                near2 |= new Vector2((col.x + 0.5f) * 16f - a.x, (col.y + 0.5f) * 16f - a.z).magnitude <= keep;
            // Gathered first, because DropRingCol removes from ringCols and it can't change while
            // it is being walked.
            if (!near2) (gone ?? (gone = new List<Vector2Int>())).Add(col);
        }
        if (gone != null) foreach (var col in gone) DropRingCol(col);
    }

    // Ring stats for the stats overlay:
    int RingColCount => ringCols.Count;
    float RingPillarAway => ringPillar == null || !ringPillar.Alive ? -1f : (ringPillar.p - pos).magnitude;

    // One bucket of the ring's clock, read back by the stats overlay:
    //   0 the win, 1 streaming the columns, 2 the pillar and its mites, 3 the music.
    void RingMark(int i, ref long t) { long n = Stopwatch.GetTimestamp(); ringParts[i] = (n - t) * 1000f / Stopwatch.Frequency; t = n; }
    void RingTick(float dt)
    {
        long t = Stopwatch.GetTimestamp();
        // Cleared so buckets skipped by an early return read 0 instead of last frame's time.
        System.Array.Clear(ringParts, 0, ringParts.Length);
        // While the win plays out, nothing else of the ring runs.
        WinTick(dt);
        RingMark(0, ref t);
        if (Winning) return;
        // Columns stream in around you.
        if (ringOn) StreamRing();
        RingMark(1, ref t);
        bool have = ringPillar != null && ringPillar.Alive && mobs.Contains(ringPillar);
        // A pillar lost without a win brings another only after 15.
        if (ringPillar != null && !have) { if (!ringWon) ringAgain = 15f; ringPillar = null; }
        // How far out it is now, and how far past the shore.
        float most = FromMiddle(pos.x, pos.z);
        float past = most - ShoreAt(AngleOf(pos.x, pos.z));
        if (ringAgain > 0f) ringAgain -= dt;
        if (ringOn && !ringWon && !have && ringAgain <= 0f && grounded && past >= PillarPast && !dying)
        {
            SummonPillar(past);
        }
        // Rechecked, since SummonPillar may have just set ringPillar.
        have = ringPillar != null && ringPillar.Alive;
        // Back well inside the shore: everything the ring brought warps out.
        if (past < -CancelPast)
        {
            bool any = false;
            foreach (var m in mobs) any |= m.ringBorn && m.Alive;
            if (any)
            {
                for (int i = mobs.Count - 1; i >= 0; i--) if (mobs[i].ringBorn && mobs[i].Alive) WarpOut(mobs[i]);
                comingMites.Clear();
                ringPillar = null; have = false;
                Plugin.Log.LogInfo("[dungeon] off the ring: the End Pillar is gone");
            }
        }
        // Too far from the pillar: the ring's mobs go, and it comes again shortly.
        if (have && (ringPillar.p - pos).magnitude > 120f)
        {
            RemoveRingMobs(); ringPillar = null; ringAgain = 10f; have = false;
        }
        pillars2.Clear();
        foreach (var m in mobs) if (m.type.kind == MobKind.EndPillar && m.Alive && m.huntsPlayer) pillars2.Add(m);
        foreach (var pm in pillars2) Mites(pm, dt);
        MitesComing(dt);
        RingMark(2, ref t);
        // The music track: 3 while hunted, else by how far out you are.
        int tr = 0; bool chased2 = false;
        foreach (var m in mobs) chased2 |= m.type.kind == MobKind.EndPillar && m.Alive && m.huntsPlayer;
        if (chased2) tr = 3;
        else if (ringOn && !ringWon) { if (most >= LayerOneAt || (ringTrack != 0 && most >= LayerOff)) tr = past >= -LayerTwoBefore || (ringTrack >= 2 && past >= -55f) ? 2 : 1; }
        RingMusic(dt, tr);
        RingMark(3, ref t);
    }

    void SummonPillar(float past)
    {
        var ty = TypeOf("end_pillar"); if (ty == null) return;
        // Somewhere ahead on the stone, further out along the way from the middle.
        float a = AngleOf(pos.x, pos.z);
        for (int tries = 0; tries < 12; tries++)
        {
            // Within about ±40° of straight out from the middle, 32 to 38 away.
            float o = a + (UnityEngine.Random.value - 0.5f) * 1.4f, d = 32f + UnityEngine.Random.value * 6f;
            float x = pos.x + Mathf.Cos(o) * d, z = pos.z + Mathf.Sin(o) * d;
            float fy = FloorBelow(x, z, 12f);
            // Skips spots with no floor, below -2, or within 4 of the shore.
            if (fy <= float.MinValue || fy < -2f || PastShore(x, z) < 4f) continue;
            var p = new Vector3(x, fy, z);
            if (!FitsAt(ty, p)) continue;
            // Yaw in degrees, facing the player.
            var m = SpawnMob(ty, p, Mathf.Atan2(pos.x - x, pos.z - z) * Mathf.Rad2Deg);
            m.ringBorn = m.huntsPlayer = true; ringPillar = m;
            for (int i = 0; i < 30; i++) PortalFleck(p + new Vector3(Rnd(0.6f), UnityEngine.Random.value * 2.6f, Rnd(0.6f)), new Vector3(Rnd(0.08f), UnityEngine.Random.value * 0.08f, Rnd(0.08f)), 0.08f);
            if (mobClips.TryGetValue("endermen_stare", out var st)) PlayLoose(st, 0.9f, 0.55f);
            // Raises the shake to at least 0.25 and never lowers it.
            if (quake < 0.25f) quake = 0.25f;
            Plugin.Log.LogInfo(string.Format("[dungeon] the End Pillar comes, the climber {0:0} blocks past the shore", past));
            return;
        }
    }

    // A random violet for portal smoke.
    static UnityEngine.Color PortalTint()
    { float h = UnityEngine.Random.value * 0.6f + 0.4f; return new UnityEngine.Color(h * 0.9f, h * 0.3f, h, 1f); }

    void PortalFleck(Vector3 at, Vector3 v, float size = 0.05f)
    {
        AddFleck(FleckKind.Smoke, at, v, 10 + UnityEngine.Random.Range(0, 12), size * (0.7f + UnityEngine.Random.value * 0.6f), PortalTint(), 0.9f);
    }

    // Now and then a hunting pillar calls an endermite up near it, while fewer than
    // five are around it.
    void Mites(Mob pillar, float dt)
    {
        // Counts down; on expiry it resets to 2.5 to 4.
        if (pillar.miteClock - dt > 0f) { pillar.miteClock = pillar.miteClock - dt; return; }
        pillar.miteClock = 2.5f + UnityEngine.Random.value * 1.5f;
        int near = 0;
        // Mites still on their way count too.
        foreach (var m in mobs) if (m.type.kind == MobKind.Endermite && m.Alive && (m.p - pillar.p).sqrMagnitude < 900f) near++;
        foreach (var c in comingMites) if (c.pillar == pillar) near++;
        if (near >= MostMites) return;
        var ty = TypeOf("endermite");
        for (int tries = 0; tries < 8; tries++)
        {
            float o = UnityEngine.Random.value * Mathf.PI * 2f, d = 2.5f + UnityEngine.Random.value * 4f;
            float x = pillar.p.x + Mathf.Cos(o) * d, z = pillar.p.z + Mathf.Sin(o) * d;
            float fy = FloorBelow(x, z, pillar.p.y + 4f);
            // The search starts 4 above the pillar, and floors more than 4 from its height are
            // skipped.
            if (fy <= float.MinValue || Mathf.Abs(fy - pillar.p.y) > 4f) continue;
            var p = new Vector3(x, fy, z);
            if (!FitsAt(ty, p)) continue;
            // The mite appears 1.1 after the portal sound.
            comingMites.Add(new MiteComing { at = p, pillar = pillar, left = MiteWarp });
            SoundAt(UnityEngine.Random.value < 0.5f ? "endermen_portal" : "endermen_portal2", p + Vector3.up * 0.3f, 1f, 0.55f + UnityEngine.Random.value * 0.1f);
            return;
        }
    }
}
