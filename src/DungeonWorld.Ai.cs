using UnityEngine;
using System.Collections.Generic;

namespace HerobrineNotRemoved;

// The mobs themselves: movement against the blocks, pathfinding, steering, looking,
// targeting and the fights.
public partial class DungeonWorld
{
    // Move a mob by d against the world's colliders. A mob that runs into something
    // sideways while grounded (or landing) also tries the move stepped up by its step
    // height, and keeps whichever gets further.
    private void MobMove(Mob m, Vector3 d)
    {
        float half = m.Half, height = m.type.height;
        Vector3 was = m.p;
        bool grounded = m.ground;
        Vector3 moved = Sweep(ref m.p, half, height, d);
        bool x = Mathf.Abs(moved.x - d.x) > 1e-5f, z = Mathf.Abs(moved.z - d.z) > 1e-5f;
        // Try stepping up only when a horizontal axis was blocked, and either the mob stood on the
        // ground before the move or it was falling and a floor caught it this move (it moved less
        // downward than asked).
        if ((x || z) && (grounded || d.y < 0f && moved.y > d.y + 1e-5f))
        {
            // up keeps the plain move's result. thru restarts from the spot before the move and
            // goes up by stepUp (air is how far it really rose under any ceiling), then sideways,
            // then down by the same rise plus any downward part of d. With stepUp 0.6 and a 0.5
            // ledge it rises 0.6, crosses, and settles 0.1 down onto the ledge.
            Vector3 up = m.p, thru = was;
            Vector3 air = Sweep(ref thru, half, height, new Vector3(0f, m.type.stepUp, 0f));
            Vector3 side = Sweep(ref thru, half, height, new Vector3(d.x, 0f, d.z));
            Sweep(ref thru, half, height, new Vector3(0f, -air.y + Mathf.Min(0f, d.y), 0f));
            // Keep the stepped move only if it covers more horizontal ground; otherwise keep the
            // plain move.
            if (new Vector2(side.x, side.z).sqrMagnitude > new Vector2(moved.x, moved.z).sqrMagnitude + 1e-6f)
            { m.p = thru; moved = new Vector3(side.x, thru.y - was.y, side.z); x = Mathf.Abs(moved.x - d.x) > 1e-5f; z = Mathf.Abs(moved.z - d.z) > 1e-5f; }
            else m.p = up;
        }
        m.hcol = x || z;
        bool y = Mathf.Abs(moved.y - d.y) > 1e-5f;
        // & binds before ||. The mob is grounded when a downward move was stopped, or when a step
        // lifted it while it wasn't moving up.
        m.ground = d.y < 0f & y || m.p.y > was.y + 1e-4f && d.y <= 0f;
        // Blocked axes lose their velocity, so speed doesn't build up against a wall.
        if (x) m.v.x = 0f;
        if (z) m.v.z = 0f;
        if (y) m.v.y = 0f;
    }

    // How far an axis-aligned footprint gets along d before a block stops it, one axis
    // at a time (y first, then the larger horizontal part); returns what it actually
    // moved. The box stays a hair off each face it stops against.
    private const float BoundaryShrink = 1e-4f;
    private Vector3 Sweep(ref Vector3 p, float half, float h, Vector3 d)
    {
        var moved = Vector3.zero;
        // Use y first, then the larger horizontal part; 2 - first picks the other horizontal axis.
        int first = Mathf.Abs(d.x) < Mathf.Abs(d.z) ? 2 : 0;
        foreach (int axis in new[] { 1, first, 2 - first })
        {
            float d0 = d[axis];
            if (Mathf.Abs(d0) < 1e-7f) continue;
            var o = p - new Vector3(half, 0f, half);
            var xz = p + new Vector3(half, h, half);
            var lo = o;
            var hi = xz;
            if (d0 > 0f) hi[axis] += d0; else lo[axis] += d0;
            float req = d0;
            foreach (var b in CollidersIn(lo, hi))
            {
                var bx = b;
                bool overlaps = true;
                for (int a = 0; a < 3 && overlaps; a++)
                    if (a != axis && (bx.max[a] <= o[a] + BoundaryShrink || bx.min[a] >= xz[a] - BoundaryShrink)) overlaps = false;
                if (!overlaps) continue;
                // Only blocks wholly ahead of the box along this axis limit it. A block the box
                // already overlaps is ignored, so a mob caught inside one can still move out.
                if (d0 > 0f && bx.min[axis] >= xz[axis] - BoundaryShrink)
                    req = Mathf.Min(req, bx.min[axis] - xz[axis]);
                else if (d0 < 0f && bx.max[axis] <= o[axis] + BoundaryShrink)
                    req = Mathf.Max(req, bx.max[axis] - o[axis]);
            }
            // When a block cut the move short (req < d0), back off by BoundaryShrink so the box
            // stays a hair off that face. The clamp at zero keeps a blocked move from ever going
            // backwards. For example, with d0 = 0.5 and a face 0.3 ahead, it moves 0.2999.
            req = d0 > 0f
                ? Mathf.Max(0f, req - (req < d0 ? BoundaryShrink : 0f))
                : Mathf.Min(0f, req + (req > d0 ? BoundaryShrink : 0f));
            p[axis] += req;
            moved[axis] = req;
        }
        return moved;
    }

    // A mob stands in a square of cells under its footprint.
    private static int Foot(Mob m) => Mathf.Max(1, Mathf.FloorToInt(m.type.width + 1f));
    /// <summary>
    /// This is the centre of the Foot × Foot square whose corner cell is n. With Foot 2, node (3,
    /// y, 5) gives (4, y, 6).
    /// </summary>
    private static Vector3 NodePos(Mob m, Vector3Int n) => new(n.x + Foot(m) * 0.5f, n.y, n.z + Foot(m) * 0.5f);
    /// <summary>
    /// This is the inverse of NodePos, and +0.1 lets feet at an integer height count the cell they
    /// stand in. With Foot 2, (4, 64, 6) maps to (3, 64, 5).
    /// </summary>
    private static Vector3Int NodeOf(Mob m, Vector3 p)
    { float hf = Foot(m) * 0.5f - 0.5f; return Vector3Int.FloorToInt(new Vector3(p.x - hf, p.y + 0.1f, p.z - hf)); }
    private bool RowBlocked(Mob m, Vector3Int c)
    { for (int dx = Foot(m), x = 0; x < dx; x++) for (int dz = 0; dz < dx; dz++) if (Blocks(c + new Vector3Int(x, 0, dz))) return true; return false; }
    private bool Standable(Mob m, Vector3Int c)
    {
        int h = Mathf.CeilToInt(m.type.height), fu = Foot(m);
        for (int y = 0; y < h; y++) if (RowBlocked(m, c + Vector3Int.up * y)) return false;
        // One blocked cell under the footprint is floor enough. Unless fire-immune, a mob won't
        // stand in fire or fluid of kind 2.
        if (RowBlocked(m, c + Vector3Int.down)) { if (!m.type.fireImmune) for (int x = 0; x < fu; x++) for (int z = 0; z < fu; z++) { var g = c + new Vector3Int(x, 0, z); if (fires.ContainsKey(g) || (fluids.TryGetValue(g, out var fl) && fl.kind == LavaKind)) return false; } return true; }
        // Without a floor, a cell only holds a mob that is in water, and only where there is
        // fluid.
        return m.inWater && fluids.ContainsKey(c);
    }

    private bool Blocks(Vector3Int c) => cells.TryGetValue(c, out var cell) && CollisionOf(cell).Length > 0;

    // A* over walking/jumping/falling/climbing: a diagonal passes only when both of its
    // cardinals are open for the mob's footprint; diagonals cost 1.414, height changes
    // and fluids cost extra. Walked length is budgeted apart from g and capped by the
    // follow range. If the goal can't be reached, the path leads to the closest spot
    // found by the heuristic instead of nothing.
    private List<Vector3Int> FindPath(Mob m, Vector3 to, int maxNodes = 0)
    {
        // The node budget is the follow range times 16, kept between 160 and 560.
        if (maxNodes <= 0) maxNodes = Mathf.Clamp(Mathf.RoundToInt(m.type.follow * 16f), 160, 560);
        float pull = Mathf.Max(16f, m.type.follow);
        var rowC = pathRow; var standC = pathStand; var openC = pathOpen;
        rowC.Clear(); standC.Clear(); openC.Clear();
        // These memoize per search only, and are cleared at the start of each call.
        bool Blocked(Vector3Int r) => rowC.TryGetValue(r, out bool b) ? b : rowC[r] = RowBlocked(m, r);
        bool Stand(Vector3Int c) => standC.TryGetValue(c, out bool b) ? b : standC[c] = Standable(m, c);
        bool Open(Vector3Int c) => openC.TryGetValue(c, out bool b) ? b : openC[c] = this.Open(m, c);
        Vector3Int start = NodeOf(m, m.p), goal = NodeOf(m, to);
        // Friendlier goals: a destination a block or so up in the air, where nothing
        // stands, is dropped to the floor below it.
        for (int drop = 0; drop < 4 && !RowBlocked(m, goal + Vector3Int.down) && goal.y > MinY; drop++) goal += Vector3Int.down;
        var open = pathOpenSet; var nodes = pathNodes; var index = pathIndex; var g = pathG; var walked = pathWalked; var from = pathFrom;
        open.Clear(); nodes.Clear(); index.Clear(); g.Clear(); walked.Clear(); from.Clear();
        int Store(Vector3Int c, float gc, int prev, float walk)
        {
            int slot = nodes.Count;
            nodes.Add(c); index[c] = slot; g.Add(gc); from.Add(prev);
            walked.Add(walk);
            return slot;
        }
        // Takes only cells already stored, since it looks them up through index.
        float Guess(Vector3Int c) => nodes[index[c]].y == c.y ? DistanceGuess(m, c) : DistanceGuess(m, Vector3Int.FloorToInt(new Vector3(c.x + 0.5f, c.y - 0.1f, c.z + 0.5f)));
        int start0 = Store(start, 0f, -1, 0f);
        open.Add((Guess(start), start0));
        int best = start0; float bestScore = Guess(start);
        var closed = pathClosed; closed.Clear();
        int guard = 0;
        // The guard caps expansions at maxNodes; running out still yields the path to the best
        // spot so far.
        while (open.Count > 0 && guard++ < maxNodes)
        {
            var top = open.Min;
            open.Remove(top);
            int j = top.Item2;
            // A slot can be queued again with a lower score. Later pops of a slot that is already
            // closed are skipped.
            if (!closed.Add(j)) continue;
            // The closest spot found so far, by heuristic.
            var node = nodes[j];
            float lj = Guess(node);
            if (lj < bestScore) { bestScore = lj; best = j; }
            // A node counts as the goal when its heuristic is under 1.01 and it is within one
            // block of the goal's height.
            if (node == goal || (lj < 1.01f && Mathf.Abs(node.y - goal.y) <= 1)) { best = j; break; }
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
            {
                if (dx == 0 && dz == 0) continue;
                // Don't cut corners: a diagonal needs both of its cardinals open.
                if (dx != 0 && dz != 0 && !(Open(node + new Vector3Int(dx, 0, 0)) && Open(node + new Vector3Int(0, 0, dz)))) continue;
                var s = node + new Vector3Int(dx, 0, dz);
                // Walk, else jump up one (cardinals only, with headroom above the
                // mob), else fall up to three onto the first floor below.
                var t = default(Vector3Int);
                bool ok = false;
                // A jump needs room above the mob's head at the current node and is cardinal only.
                // A fall stops at the first blocked row, three down at most.
                if (Stand(s)) { t = s; ok = true; }
                else if (!Blocked(node + Vector3Int.up * Mathf.CeilToInt(m.type.height)) && Stand(s + Vector3Int.up)) { t = s + Vector3Int.up; ok = dx == 0 || dz == 0; }
                else if (Open(s))
                    for (int drop = 1; drop <= 3; drop++)
                    {
                        if (Stand(s + Vector3Int.down * drop)) { t = s + Vector3Int.down * drop; ok = true; break; }
                        if (Blocked(s + Vector3Int.down * drop)) break;
                    }
                // Spiders climb a wall up to six blocks, as long as nothing is overhead.
                if (!ok && m.type.kind == MobKind.Spider && Blocked(s))
                    for (int drop = 1; drop <= 6; drop++)
                    {
                        // The climb ends as soon as something sits above the current node.
                        if (Blocked(node + Vector3Int.up * drop)) break;
                        if (Stand(s + Vector3Int.up * drop)) { t = s + Vector3Int.up * drop; ok = dx == 0 || dz == 0; break; }
                    }
                if (ok)
                {
                    // For example, a diagonal step up one block costs 1.414 + 0.5 = 1.914.
                    float moveCost = (dx == 0 || dz == 0 ? 1f : 1.414f) + Mathf.Abs(t.y - node.y) * 0.5f;
                    if (fluids.ContainsKey(t)) moveCost += 8f;
                    float gn = g[j] + moveCost;
                    // This is straight-line length: a diagonal with a one-block drop adds √3 ≈
                    // 1.73. A neighbour that would reach pull is not taken.
                    float walks = walked[j] + Vector3.Distance(node, t);
                    if (walks >= pull) continue;
                    if (index.TryGetValue(t, out int k))
                    { if (closed.Contains(k) || gn >= g[k]) continue; g[k] = gn; from[k] = j; walked[k] = walks; }
                    else k = Store(t, gn, j, walks);
                    // Here the heuristic is weighted by 1.5, while best is picked by the raw
                    // heuristic.
                    open.Add((gn + Guess(t) * 1.5f, k));
                }
            }
        }
        var seq = new List<Vector3Int>();
        int n = best;
        while (n >= 0) { seq.Add(nodes[n]); n = from[n]; }
        seq.Reverse();
        // A path of just the start gives no step, so callers get null. Callers set pathAt to 1 to
        // skip the start node.
        return seq.Count <= 1 ? null : seq;
    }

    // Room for the mob's whole height over its footprint.
    private bool Open(Mob m, Vector3Int c)
    {
        for (int h = Mathf.CeilToInt(m.type.height), y = 0; y < h; y++)
            if (RowBlocked(m, c + Vector3Int.up * y)) return false;
        return true;
    }

    // Move along toward a point: set the wanted speed and repath every few ticks.
    private void MoveTo(Mob m, Vector3 to, float speedMod, int every = 10)
    {
        m.wantedSpeed = speedMod;
        // Spread the repaths out: a mob already walking recomputes only when the goal
        // has moved, or now and then.
        if (m.repath > 60) m.repath = 0;
        if (m.repath > 0) m.repath--;
        if (m.repath > 0) return;
        // When the goal has moved under one block, the mob repaths only about one time in twenty.
        if (m.pathed && (to - m.pathedTo).sqrMagnitude < 1f && MR() >= 0.05f) return;
        m.pathed = true; m.pathedTo = to; m.repath = every;
        var goal = NodeOf(m, to);
        // Asking again for the goal it's already walking toward keeps the old path.
        if (m.path != null && m.pathAt < m.path.Count && goal == m.pathGoal) return;
        m.pathGoal = goal; m.path = FindPath(m, to);
        m.pathAt = 1;
    }
    private void StopPath(Mob m) { m.path = null; m.pathAt = 0; m.pathed = false; }

    // Aim at the next path node, moving on once the mob stands on it.
    private void Navigate(Mob m)
    {
        if (m.path == null || m.pathAt >= m.path.Count) return;
        var n = m.path[m.pathAt];
        var at = NodePos(m, n);
        // This is the arrival tolerance. Width 0.6 gives 0.45 and width 1.4 gives 0.7.
        float nw = m.type.width > 0.75f ? m.type.width / 2f : 0.75f - m.type.width / 2f;
        if (Mathf.Abs(m.p.x - at.x) < nw && Mathf.Abs(m.p.z - at.z) < nw && Mathf.Abs(m.p.y - at.y) < 1f)
        {
            m.pathAt++;
            // At the end of the path, wanted keeps its last value.
            if (m.pathAt >= m.path.Count) { m.path = null; return; }
            n = m.path[m.pathAt]; at = NodePos(m, n);
        }
        m.wanted = at;
    }

    // Steering: turn toward the wanted point, walk at the wanted speed, and jump at a
    // ledge just ahead or when bumping into a wall.
    private void MoveControl(Mob m)
    {
        // The strafing flag lasts one tick and skips steering for it.
        if (m.strafing) { m.strafing = false; return; }
        if (!m.wanted.HasValue) { m.speed = 0f; m.zza = m.xxa = 0f; return; }
        m.xxa = 0f;
        var w = m.wanted.Value;
        float dx = w.x - m.p.x, dz = w.z - m.p.z, dy = w.y - m.p.y;
        if (dx * dx + dz * dz + dy * dy < 2.5e-7f) { m.zza = 0f; return; }
        float desired = Mathf.Atan2(dx, dz) * 57.29578f;
        m.yaw += Mathf.Clamp(Mathf.DeltaAngle(m.yaw, desired), -90f, 90f);
        m.speed = SpeedOf(m) * m.wantedSpeed; m.zza = m.speed;
        // Jump when the point is higher than a step and within about a block horizontally (squared
        // distance under max(1, width)), or when a wall was hit and the point isn't below.
        if ((dy > m.type.stepUp && dx * dx + dz * dz < Mathf.Max(1f, m.type.width)) || (m.hcol && dy > -0.01f))
            m.jumping = true;
    }

    // Look where you're going; let go when you're standing still.
    private void LookControl(Mob m)
    {
        float dx = m.p.x - m.last.x, dz = m.p.z - m.last.z;
        bool moved = dx * dx + dz * dz > 2.5e-7f || m.zza != 0f;
        if (m.lookAt.HasValue)
        {
            float dxw = m.lookAt.Value.x - m.Eye.x, dzw = m.lookAt.Value.z - m.Eye.z, dyw = m.lookAt.Value.y - m.Eye.y;
            float horiz = Mathf.Atan2(dxw, dzw) * 57.29578f;
            // The head turns at most 10° a tick and the pitch at most 40°. Pitch is negative when
            // looking up.
            m.headYaw += Mathf.Clamp(Mathf.DeltaAngle(m.headYaw, horiz), -10f, 10f);
            m.pitch += Mathf.Clamp(Mathf.DeltaAngle(m.pitch, -Mathf.Atan2(dyw, new Vector2(dxw, dzw).magnitude) * 57.29578f), -40f, 40f);
            if (--m.lookTicks <= 0) m.lookAt = null;
        }
        else
        {
            m.headYaw += Mathf.Clamp(Mathf.DeltaAngle(m.headYaw, m.bodyYaw), -10f, 10f);
            m.pitch += Mathf.Clamp(-m.pitch, -10f, 10f);
        }
        if (moved) { m.bodyYaw = m.yaw; m.stillTicks = 0; }
        else
        {
            // After standing still a while, the body turns a tenth of the way to the head each
            // tick.
            if (++m.stillTicks > 10) m.bodyYaw += Mathf.DeltaAngle(m.bodyYaw, m.headYaw) * 0.1f;
        }
        float diff = Mathf.DeltaAngle(m.bodyYaw, m.headYaw);
        // The body never lags the head by more than 75°.
        if (Mathf.Abs(diff) > 75f) m.bodyYaw = m.headYaw - Mathf.Sign(diff) * 75f;
        if (!moved) m.yaw = m.bodyYaw;
    }

    private static void Look(Mob m, Vector3 at, int ticks = 2) { m.lookAt = at; m.lookTicks = ticks; }

    private bool HasTarget(Mob m)
    {
        // A null foe means the player, who counts only while hunted and alive.
        if (m.foe == null) return m.huntsPlayer && !dying;
        // A mob removed from the world stops being a target.
        return m.foe.Alive && mobs.Contains(m.foe);
    }
    private Vector3 TargetPos(Mob m) => m.foe == null ? pos : m.foe.p;
    private Vector3 TargetEye(Mob m) => m.foe == null ? Eye : m.foe.Eye;
    private float TargetHalf(Mob m) => m.foe == null ? Half : m.foe.Half;
    private float TargetHeight(Mob m) => m.foe == null ? Height : m.foe.type.height;
    private void Drop(Mob m) { m.foe = null; m.huntsPlayer = false; m.aggressive = false; m.raiseArm = 0; m.unseen = 0; }

    // Eye-to-eye visibility: the voxel march the rest of the world uses.
    private bool Sees(Mob m, Vector3 eye) => Clear(m.Eye, eye, new Vector3Int(int.MinValue, 0, 0));
    private bool SeesPlayer(Mob m) => !dying && Sees(m, Eye);
    private bool Notices(Mob m)
    {
        if (dying) return false;
        if (Undead() && !m.provoked && m.anger <= 0) return false;
        float r = m.type.follow * (sneaking ? 0.8f : 1f);
        return (pos - m.p).sqrMagnitude <= r * r && SeesPlayer(m);
    }

    // Lose the target that walked off or stayed hidden; a mob keeps an unseen target a
    // while first, which is how a zombie keeps chasing you around a pillar.
    private void KeepTarget(Mob m)
    {
        if (!HasTarget(m)) { Drop(m); return; }
        if ((TargetPos(m) - m.p).sqrMagnitude > m.type.follow * m.type.follow) { Drop(m); return; }
        if (Sees(m, TargetEye(m))) { m.unseen = 0; return; }
        // The target is dropped after more than 60 ticks in a row unseen.
        if (++m.unseen > 60) Drop(m);
    }

    private static bool Undead() { var p = ENT_Player.playerObject; return WBonesKit.Is(p) || Drowned.Is(p); }
    private bool WearsGold()
    { for (int i = 36; i < 40; i++) { var s = MinerInv.Slots[i]; if (s.Count > 0 && (MCItems.IdOf(s[0]) ?? "").StartsWith("golden_", System.StringComparison.Ordinal)) return true; } return false; }

    // One brain per mob: pick out the player or a nearby piglin, then fight, or idle
    // when there is nothing to fight.
    private void Think(Mob m, ENT_Player pl)
    {
        if (m.type.kind == MobKind.Creaking) { ThinkCreaking(m); return; }
        if (m.anger > 0) m.anger--;
        // A target that died or left gets dropped.
        if (m.foe != null && !HasTarget(m)) Drop(m);
        switch (m.type.kind)
        {
            case MobKind.Zombie:
            case MobKind.Creeper:
            case MobKind.Spider:
            case MobKind.WitherSkeleton:
                if (!HasTarget(m) && MR(10) == 0)
                {
                    if (Notices(m)) m.huntsPlayer = true;
                    else if (m.type.kind == MobKind.WitherSkeleton) m.foe = NearestSeen(m, MobKind.Piglin, 16f);
                }
                break;
            case MobKind.Skeleton:
                if (!HasTarget(m) && MR(10) == 0 && Notices(m)) m.huntsPlayer = true;
                break;
            case MobKind.ZombifiedPiglin:
                // Only hunts while angry, and calls the others in now and then.
                if (m.anger <= 0 && m.huntsPlayer) Drop(m);
                else if (m.anger > 0 && !HasTarget(m) && Notices(m)) m.huntsPlayer = true;
                if (m.huntsPlayer && m.anger > 0)
                {
                    if (m.alertIn > 0) m.alertIn--;
                    else
                    {
                        if (SeesPlayer(m)) AlertZombifiedPiglins(m);
                        m.alertIn = 80 + MR(41);
                    }
                }
                break;
            case MobKind.Piglin:
                ThinkPiglin(m);
                break;
            case MobKind.EndPillar:
                if (!dying) { m.huntsPlayer = true; m.unseen = 0; }
                PillarClicks(m);
                break;
            case MobKind.Endermite:
                if (m.ringBorn && !dying) { m.huntsPlayer = true; m.unseen = 0; }
                else if (!HasTarget(m) && MR(10) == 0 && Notices(m)) m.huntsPlayer = true;
                if (MR(10) == 0) PortalFleck(m.p + new Vector3((MR() - 0.5f) * m.type.width, MR() * m.type.height, (MR() - 0.5f) * m.type.width), new Vector3((MR() - 0.5f) * 0.03f, MR() * 0.02f, (MR() - 0.5f) * 0.03f), 0.05f);
                break;
        }
        if (HasTarget(m)) KeepTarget(m);
        // With no target, state is reset and a creeper is set to shrink before it swells again.
        if (!HasTarget(m)) { m.aggressive = false; m.useTicks = -1; if (m.type.kind == MobKind.Creeper) m.swellDir = -1; Idle(m); if (m.type.kind == MobKind.Creeper) CreeperSwell(m); return; }
        switch (m.type.kind)
        {
            case MobKind.Skeleton: BowAttack(m); break;
            case MobKind.Creeper: CreeperAttack(m); break;
            // A piglin holding a crossbow shoots rather than swings.
            case MobKind.Piglin when m.crossbow: CrossbowAttack(m); break;
            default: MeleeAttack(m, m.type.kind == MobKind.WitherSkeleton ? 1.2f : (m.type.kind == MobKind.Spider || m.type.kind == MobKind.ZombifiedPiglin ? 1f : 1f)); break;
        }
    }

    // End pillars click in short bursts of a few sounds, with a pause between bursts.
    private void PillarClicks(Mob m)
    {
        if (m.clicks > 0)
        {
            if (--m.clickGap <= 0) { PlayAt(steps, m.Eye, 0.9f, 1.55f + MR() * 0.45f); m.clicks--; m.clickGap = 1 + MR(3); }
            return;
        }
        if (--m.clickIn <= 0)
        {
            m.clicks = 3 + MR(5); m.clickGap = 0;
            m.clickIn = (m.walkSpeed > 0.3f ? 18 : 30) + MR(40);
        }
    }

    private Mob NearestSeen(Mob m, MobKind kind, float r)
    {
        // Starting at r² means only mobs strictly inside r count.
        Mob best = null; float bd = r * r;
        foreach (var o in mobs)
        {
            if (o == m || !o.Alive || o.type.kind != kind) continue;
            float d = (o.p - m.p).sqrMagnitude;
            if (d < bd && Sees(m, o.Eye)) { bd = d; best = o; }
        }
        return best;
    }

    // Loose mobs wander now and then to a standable spot nearby, and glance at the
    // player when close or look around at random.
    private void Idle(Mob m)
    {
        if (m.admiring != null || m.wantsItem != null) return;
        if (m.path == null && MR(120) == 0)
        {
            for (int i = 0; i < 10; i++)
            {
                var cand = Vector3Int.FloorToInt(new Vector3(m.p.x + MR(21) - 10f, m.p.y + MR(15) - 7f, m.p.z + MR(21) - 10f));
                // Drop at most 8 blocks to find a floor.
                for (int drop = 0; drop < 8 && !Standable(m, cand) && cand.y > MinY; cand += Vector3Int.down, drop++) { }
                if (Standable(m, cand) && (m.type.fireImmune || !fluids.ContainsKey(cand)))
                {
                    m.path = FindPath(m, new Vector3(cand.x + 0.5f, cand.y, cand.z + 0.5f), 200);
                    m.pathAt = 1; m.repath = 999; m.wantedSpeed = m.type.stroll;
                    break;
                }
            }
        }
        if (m.path != null) m.wantedSpeed = m.type.stroll;
        // While a glance at the player lasts, it follows the player's current eye.
        if (m.lookAt != null) { if (m.lookTicks > 0 && (m.lookAt.Value - Eye).sqrMagnitude < 0.01f) m.lookAt = Eye; return; }
        // 64 is 8², so this applies within 8 blocks.
        if (!dying && (pos - m.p).sqrMagnitude < 64f && MR() < 0.02f) { Look(m, Eye, 40 + MR(40)); return; }
        if (MR() < 0.02f)
        {
            float a = MR() * 3.1415927f * 2f;
            Look(m, m.Eye + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 4f, 20 + MR(20));
        }
    }

    // Melee: keep walking at the target and swing when in reach. Zombies raise their
    // arms once they have been on the target a few ticks.
    private void MeleeAttack(Mob m, float speedMod)
    {
        // Arms go up after 5 ticks on a target, while attackCool is under 10.
        if (m.type.kind == MobKind.Zombie || m.type.kind == MobKind.ZombifiedPiglin) m.aggressive = ++m.raiseArm >= 5 && m.attackCool < 10;
        else m.aggressive = true;
        var tp = TargetPos(m);
        Look(m, TargetEye(m));
        float dd = (tp - m.p).sqrMagnitude;
        // Repath less often with distance: beyond 32 blocks (1024) add 10 ticks, and beyond
        // 16 (256) add 5.
        int every = 4 + MR(7) + (dd > 1024f ? 10 : dd > 256f ? 5 : 0);
        MoveTo(m, tp, speedMod, every);
        // A spider on the ground leaps at the target now and then from mid range.
        if (m.type.kind == MobKind.Spider && m.ground && dd >= 4f && dd <= 16f && MR(3) == 0)
        { var v = tp - m.p; v.y = 0; if (v.sqrMagnitude > 1e-7f) v = v.normalized * 0.4f + new Vector3(m.v.x, 0, m.v.z) * 0.2f; m.v = new Vector3(v.x, 0.4f, v.z); }
        if (m.attackCool > 0) m.attackCool--;
        if (m.attackCool <= 0 && InReach(m) && Sees(m, TargetEye(m)))
        { m.attackCool = 20; m.swingTime = 0; m.attackAnim = 0f; DoHurtTarget(m); }
    }

    // In reach: the footprints, widened by the reach, overlap horizontally, and the
    // heights overlap.
    private bool InReach(Mob m)
    {
        var tp = TargetPos(m);
        float tw = TargetHalf(m), th = TargetHeight(m);
        // For two mobs 0.6 wide, the horizontal reach is 0.3 + 0.8283 + 0.3 ≈ 1.43.
        float reach = m.Half + 0.8283f;
        return Mathf.Abs(tp.x - m.p.x) < reach + tw && Mathf.Abs(tp.z - m.p.z) < reach + tw
            && tp.y < m.p.y + m.type.height && tp.y + th > m.p.y;
    }

    // Skeletons close in to 15 blocks, then strafe while they keep the target in sight,
    // backing off when too close and closing in when too far, and loose an arrow after
    // a full draw.
    private void BowAttack(Mob m)
    {
        m.aggressive = true;
        Vector3 tp = TargetPos(m);
        float dd = (tp - m.p).sqrMagnitude;
        bool see = Sees(m, TargetEye(m));
        // seeTime counts ticks in sight upward and out of sight downward, and restarts at zero
        // when that flips.
        if (see != m.seeTime > 0) m.seeTime = 0;
        m.seeTime += see ? 1 : -1;
        // 225 is 15².
        if (dd <= 225f && m.seeTime >= 20) { StopPath(m); m.strafeTime++; }
        else { MoveTo(m, tp, 1f, 10); m.strafeTime = -1; }
        if (m.strafeTime >= 20) { if (MR() < 0.3f) m.strafeClockwise = !m.strafeClockwise; if (MR() < 0.3f) m.strafeBack = !m.strafeBack; m.strafeTime = 0; }
        if (m.strafeTime > -1)
        {
            // 168.75 is 0.75 × 225 (about 13 blocks) and 56.25 is 7.5²: back off under 7.5 blocks,
            // close in beyond 13.
            if (dd > 168.75f) m.strafeBack = false;
            else if (dd < 56.25f) m.strafeBack = true;
            Strafe(m, m.strafeBack ? -0.5f : 0.5f, m.strafeClockwise ? 0.5f : -0.5f);
            m.yaw = Mathf.Atan2(tp.x - m.p.x, tp.z - m.p.z) * 57.29578f;
        }
        Look(m, TargetEye(m));
        if (m.useTicks >= 0)
        {
            // A draw is dropped after more than 60 ticks out of sight. It looses at 20 ticks, then
            // waits 40.
            if (!see && m.seeTime < -60) m.useTicks = -1;
            else if (see && ++m.useTicks >= 20)
            { float p = BowPower(m.useTicks); m.useTicks = -1; ShootArrow(m, p, 1.6f, true); m.attackCool = 40; }
        }
        else if (--m.attackCool <= 0 && m.seeTime >= -60) m.useTicks = 0;
        m.held = m.useTicks >= 0 ? m.useTicks >= 18 ? "bow_pulling_2" : m.useTicks >= 13 ? "bow_pulling_1" : "bow_pulling_0" : "bow";
        // Re-hold only when the texture changed.
        if (m.body != null && m.body.heldTex != MobTex(m.held)) HoldMob(m, m.body);
    }
    private static float BowPower(int ticks)
    {
        // (t² + 2t)/3 over the draw time, capped at full draw.
        float p = ticks / 20f;
        // At full draw p = 1 gives 1; at half draw it gives (0.25 + 1)/3 ≈ 0.42.
        p = (p * p + p * 2f) / 3f;
        return Mathf.Min(p, 1f);
    }
}
