/*
 * Drives each mob's per-tick behaviour: Think picks or keeps a target, then hands off either to
 * Idle wandering or to a kind-specific attack. Attacks call MoveTo, which throttles calls to
 * FindPath. FindPath is a weighted A* over foot-sized cell nodes, and its route is stored on the
 * mob. Navigate follows that route by setting m.wanted; MoveControl turns m.wanted into yaw,
 * forward input and jumps, and LookControl turns the head and body. MobMove applies a displacement
 * through Sweep, an axis-by-axis box sweep with a step-up retry. FindPath clears and reuses shared
 * scratch collections on every call, so a path it returns must be used before the next call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using Rewired;
using TMPro;
using DG.Tweening;
using JsonObject = System.Collections.Generic.Dictionary<string, object>;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Audio;
using Newtonsoft.Json;
using UnityEngine.Networking;
using Math = System.Math;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Moves the mob's box by d with collision, then sets hcol and ground and zeroes each
        /// velocity component that was cut short. The first sweep writes straight into m.p; hx and
        /// hz flag a horizontal shortfall of more than 1e-5.
        /// </summary>
        private void MobMove(Mob m, Vector3 d)
		{
			float half = m.Half, h = m.type.height;
			Vector3 old = m.p;
			bool was = m.ground;
			Vector3 applied = Sweep(ref m.p, half, h, d);
			bool hx = Mathf.Abs(applied.x - d.x) > 1e-5f, hz = Mathf.Abs(applied.z - d.z) > 1e-5f;
			// The step-up retry runs only when the mob is blocked sideways and either stood on
			// ground before the move or was falling and landed. It starts again from the old
			// position: it rises by stepUp, moves horizontally, then drops by the height actually
			// gained plus any downward d.y.
			if ((hx || hz) && (was || (d.y < 0f && applied.y > d.y + 1e-5f)))
			{
				Vector3 save = m.p;
				var q = old;
				Vector3 up = Sweep(ref q, half, h, new Vector3(0f, m.type.stepUp, 0f)),
						 h2 = Sweep(ref q, half, h, new Vector3(d.x, 0f, d.z));
				Sweep(ref q, half, h, new Vector3(0f, -up.y + Mathf.Min(0f, d.y), 0f));
				// The stepped result wins only if it covers more horizontal distance. Example:
				// plain move stopped after 0.2 of 0.5 (0.04 squared) and stepped move covered 0.5
				// (0.25), so the step is kept; otherwise m.p is restored from save.
				if (new Vector2(h2.x, h2.z).sqrMagnitude
					> new Vector2(applied.x, applied.z).sqrMagnitude + 1e-6f)
				{
					m.p = q;
					// y becomes the net height change, so vcol below compares the stepped rise
					// against the requested d.y.
					applied = new Vector3(h2.x, q.y - old.y, h2.z);
					hx = Mathf.Abs(applied.x - d.x) > 1e-5f;
					hz = Mathf.Abs(applied.z - d.z) > 1e-5f;
				}
				else m.p = save;
			}
			m.hcol = hx || hz;
			bool vcol = Mathf.Abs(applied.y - d.y) > 1e-5f;
			// Grounded when a downward move was stopped, or when a step-up raised the mob while it
			// was not moving upward.
			m.ground = (d.y < 0f && vcol) || (m.p.y > old.y + 1e-4f && d.y <= 0f);
			if (hx) m.v.x = 0f;
			if (hz) m.v.z = 0f;
			if (vcol) m.v.y = 0f;
		}

		// ---- collision sweep ----

		private Vector3 Sweep(ref Vector3 p, float half, float h, Vector3 d)
		{
			var start = Vector3.zero;
			// y is always swept first, then the larger horizontal component, then the smaller; on
			// a tie x goes before z.
			int k = Mathf.Abs(d.x) < Mathf.Abs(d.z) ? 2 : 0;
			int[] order = { 1, k, 2 - k };
			foreach (int axis in order)
			{
				float dv = d[axis];
				if (Mathf.Abs(dv) < 1e-7f) continue;
				// The box is rebuilt from the current p on each axis, so earlier axis moves shift
				// it before later axes are tested.
				var min = p - new Vector3(half, 0f, half);
				var max = p + new Vector3(half, h, half);
				var lo = min; var hi = max;
				// The query region is the mob's box stretched along this axis only, in the
				// direction of motion.
				if (dv > 0f) hi[axis] += dv; else lo[axis] += dv;
				float dd = dv;
				foreach (var other in CollidersIn(lo, hi))
				{
					// A collider can block only if it overlaps on both other axes; the 1e-4 margin
					// means faces that merely touch don't count.
					bool overlap = true;
					for (int i = 0; i < 3 && overlap; i++)
					{
						if (i == axis) continue;
						if (other.max[i] <= min[i] + 1e-4f || other.min[i] >= max[i] - 1e-4f)
							overlap = false;
					}
					if (!overlap) continue;
					// Only colliders lying wholly ahead along the axis clip the move. One already
					// overlapping the box is ignored, so a mob stuck inside a block can still move
					// out.
					if (dv > 0f && other.min[axis] >= max[axis] - 1e-4f)
						dd = Mathf.Min(dd, other.min[axis] - max[axis]);
					else if (dv < 0f && other.max[axis] <= min[axis] + 1e-4f)
						dd = Mathf.Max(dd, other.max[axis] - min[axis]);
				}
				// A clipped move backs off 1e-4 from the face without changing sign. Example: dv
				// 0.5 with a 0.3 gap gives 0.2999; a 0.00005 gap gives 0.
				dd = dd > 0f ? Mathf.Max(0f, dd - (dd < dv ? 1e-4f : 0f))
							 : Mathf.Min(0f, dd + (dd > dv ? 1e-4f : 0f));
				p[axis] += dd;
				start[axis] = dd;
			}
			// Returns the movement actually applied on each axis; skipped axes stay 0.
			return start;
		}

		// ---- footprint and cell tests ----

		private static int Foot(Mob m) => Mathf.Max(1, Mathf.FloorToInt(m.type.width + 1f));

		/// <summary>
		/// Gives the centre of a foot-by-foot node whose minimum corner is n, at the node's floor
		/// height. For foot 2, n (4,10,6) gives (5,10,7).
		/// </summary>
		private static Vector3 NodePos(Mob m, Vector3Int n)
		{
			float h = Foot(m) * 0.5f;
			return new Vector3(n.x + h, n.y, n.z + h);
		}

		/// <summary>
		/// Inverse of NodePos: x and z shift by half the footprint minus half a cell before
		/// flooring, so foot 1 is a plain floor. WinCrumbleEach is added to y before flooring.
		/// </summary>
		private static Vector3Int NodeOf(Mob m, Vector3 p)
		{
			float h = Foot(m) * 0.5f - 0.5f;
			return Vector3Int.FloorToInt(new Vector3(p.x - h, p.y + WinCrumbleEach, p.z - h));
		}

		/// <summary>
		/// True if any cell in the foot-by-foot layer whose corner is c blocks.
		/// </summary>
		private bool RowBlocked(Mob m, Vector3Int c)
		{
			int foot = Foot(m);
			for (int x = 0; x < foot; x++)
				for (int z = 0; z < foot; z++)
					if (Blocks(c + new Vector3Int(x, 0, z))) return true;
			return false;
		}

		/// <summary>
		/// Needs ceil(height) clear layers and a blocking layer below. With no floor, the node
		/// counts only when the mob is in water and c holds fluid. Mobs that aren't fire immune
		/// reject any footprint cell with fire or a kind-2 fluid.
		/// </summary>
		private bool Standable(Mob m, Vector3Int c)
		{
			int height = Mathf.CeilToInt(m.type.height);
			int foot = Foot(m);
			for (int dy = 0; dy < height; dy++) if (RowBlocked(m, c + Vector3Int.up * dy)) return false;
			if (!RowBlocked(m, c + Vector3Int.down)) return m.inWater && fluids.ContainsKey(c);
			if (!m.type.fireImmune)
			{
				for (int x = 0; x < foot; x++)
					for (int z = 0; z < foot; z++)
					{
						var at = c + new Vector3Int(x, 0, z);
						if (fires.ContainsKey(at) || (fluids.TryGetValue(at, out Fluid fl) && fl.kind == 2)) return false;
					}
			}
			return true;
		}

		/// <summary>
		/// A cell blocks when its collision shape list is non-empty; a cell missing from cells
		/// never blocks.
		/// </summary>
		private bool Blocks(Vector3Int c) => cells.TryGetValue(c, out Cell cell) && CollisionOf(cell).Length != 0;

		// ---- pathfinding ----

		private List<Vector3Int> FindPath(Mob m, Vector3 to, int maxNodes = 0)
		{
			// Default node budget is follow×16, clamped to 160..560; follow 20 gives 320. follow
			// is floored at 16 for the walked-distance limit.
			if (maxNodes <= 0) maxNodes = Mathf.Clamp(Mathf.RoundToInt(m.type.follow * 16f), 160, 560);
			float follow = Mathf.Max(16f, m.type.follow);
			Dictionary<Vector3Int, int> rowC = pathRow, standC = pathStand, openC = pathOpen;
			rowC.Clear(); standC.Clear(); openC.Clear();
			var start = NodeOf(m, m.p);
			var goal = NodeOf(m, to);
			// Lowers the goal by up to 4 cells while nothing solid lies beneath it and it is above
			// MinY, so a target in mid-air is planned to the ground under it.
			for (int d = 0; d < 4 && !RowBlocked(m, goal + Vector3Int.down) && goal.y > MinY; d++) goal += Vector3Int.down;

			var open = pathOpenSet;
			var nodes = pathNodes;
			var index = pathIndex;
			var g     = pathG;
			var walked = pathWalked;
			var from  = pathFrom;
			open.Clear();
			nodes.Clear(); index.Clear(); g.Clear(); walked.Clear(); from.Clear();

			// Appends a node to the parallel lists nodes, g, from and walked, and maps its cell to
			// the new index; that index is the id used in open, closed and from.
			int rec(Vector3Int c, float nc, int pi, float walkedTo)
			{
				int newIdx = nodes.Count;
				nodes.Add(c);
				index[c] = newIdx;
				g.Add(nc);
				from.Add(pi);
				walked.Add(walkedTo);
				return newIdx;
			}

			int best = rec(start, 0f, -1, 0f);
			open.Add((H(start), best));
			int bestNode = best;
			// bestNode tracks the expanded node nearest the goal by H, so a partial route is
			// returned when the budget runs out or the goal is unreachable.
			float bestH = H(start);
			var closed = pathClosed; closed.Clear();
			// iters counts every pop, including stale entries skipped below.
			for (int iters = 0; open.Count > 0 && iters++ < maxNodes;)
			{
				var top = open.Min;
				open.Remove(top);
				int idx = top.Item2;
				// A node pushed again with a better cost leaves its old entry in open; closed
				// makes the later copy a no-op.
				if (!closed.Add(idx)) continue;
				var c = nodes[idx];
				float ch = H(c);
				if (ch < bestH) { bestH = ch; bestNode = idx; }
				// Stops at the goal or at any node within heuristic 1.01 of it and at most one
				// level apart; one cell scores 1.0001.
				if (c == goal || (ch < 1.01f && Mathf.Abs(c.y - goal.y) <= 1)) { bestNode = idx; break; }
				for (int k1 = -1; k1 <= 1; k1++)
				for (int k2 = -1; k2 <= 1; k2++)
				{
					if (k1 == 0 && k2 == 0) continue;
					// A diagonal is allowed only when both orthogonal neighbours are open, so
					// corners are never cut.
					if (k1 != 0 && k2 != 0 && !(Open(m, c + new Vector3Int(k1, 0, 0)) && Open(m, c + new Vector3Int(0, 0, k2)))) continue;
					var n = c + new Vector3Int(k1, 0, k2);
					Vector3Int node = default; bool ok = false;
					// Neighbours are tried in order: same level, then one step up (needing head
					// room above the current node; diagonal step-ups are rejected), then a drop of
					// up to 3 that stops at a blocking layer.
					if (Standable(m, n)) { node = n; ok = true; }
					else if (!RowBlocked(m, c + Vector3Int.up * Mathf.CeilToInt(m.type.height)) && Standable(m, n + Vector3Int.up)) { node = n + Vector3Int.up; ok = k1 == 0 || k2 == 0; }
					else if (Open(m, n))
					{
						for (int fall = 1; fall <= 3; fall++)
						{
							if (Standable(m, n + Vector3Int.down * fall)) { node = n + Vector3Int.down * fall; ok = true; break; }
							if (RowBlocked(m, n + Vector3Int.down * fall)) break;
						}
					}
					if (!ok && m.type.kind == MobKind.Spider && RowBlocked(m, n))
					{
						// a spider climbs straight up a wall for as long as
						// the cells above it are open
						for (int up = 1; up <= 6; up++)
						{
							if (RowBlocked(m, c + Vector3Int.up * up)) break;
							if (Standable(m, n + Vector3Int.up * up)) { node = n + Vector3Int.up * up; ok = k1 == 0 || k2 == 0; break; }
						}
					}
					if (!ok) continue;
					// Cost is 1 straight or 1.414 diagonal, plus 0.5 per level changed, plus 8
					// into fluid. Example: a diagonal drop of 2 into water costs 1.414 + 1 + 8 =
					// 10.414.
					float cost = (k1 != 0 && k2 != 0 ? 1.414f : 1f) + Mathf.Abs(node.y - c.y) * 0.5f
								 + (fluids.ContainsKey(node) ? 8f : 0f);
					float nc = g[idx] + cost;
					float walked1 = walked[idx] + Vector3.Distance(c, node);
					// walked is the straight-line length along the route, not the weighted cost.
					if (walked1 >= follow) continue;   // hop goes past the follow range
					int ni;
					if (index.TryGetValue(node, out ni))
					{
						// A known node is reopened only if it isn't closed and the new cost is
						// lower; the extra open entry is filtered by closed later.
						if (closed.Contains(ni) || nc >= g[ni]) continue;
						g[ni] = nc; from[ni] = idx; walked[ni] = walked1;
					}
					else ni = rec(node, nc, idx, walked1);
					// The heuristic weight of 1.5 makes the search greedier, so the route isn't
					// guaranteed shortest.
					open.Add((nc + H(node) * 1.5f, ni));
				}
			}

			// Manhattan distance to the goal, scaled by 1.0001.
			float H(Vector3Int c) { Vector3 d = goal - c; return (Mathf.Abs(d.x) + Mathf.Abs(d.y) + Mathf.Abs(d.z)) * 1.0001f; }
			var @out = new List<Vector3Int>();
			for (int i = bestNode; i >= 0; i = from[i]) @out.Add(nodes[i]);
			@out.Reverse();
			// The route includes the start node; a route of only the start returns null.
			return @out.Count <= 1 ? null : @out;
		}

		/// <summary>
		/// Like Standable but checks clearance only, with no floor or hazard test.
		/// </summary>
		private bool Open(Mob m, Vector3Int c)
		{
			int height = Mathf.CeilToInt(m.type.height);
			for (int dy = 0; dy < height; dy++) if (RowBlocked(m, c + Vector3Int.up * dy)) return false;
			return true;
		}

		/// <summary>
		/// repath is a countdown between planning attempts; values above 60, such as the 999 Idle
		/// sets on a wander path, reset to 0, so a chase replaces a wander path at once.
		/// </summary>
		private void MoveTo(Mob m, Vector3 to, float speedMod, int every = 10)
		{
			m.wantedSpeed = speedMod;
			if (m.repath > 60) m.repath = 0;
			if (m.repath > 0) { m.repath--; }
			if (m.repath > 0) return;
			// Replans when there is no plan, the target moved at least one unit, or MR() is below
			// 0.05. Even then FindPath runs only if the route is exhausted or the goal node
			// changed.
			if (!m.pathed || (to - m.pathedTo).sqrMagnitude >= 1f || MR() < 0.05f)
			{
				m.pathed = true; m.pathedTo = to; m.repath = every;
				var goal = NodeOf(m, to);
				if (m.path == null || m.pathAt >= m.path.Count || goal != m.pathGoal)
				{
					m.pathGoal = goal;
					m.path = FindPath(m, to);
					// Index 1 skips the start node, which is the mob's own cell.
					m.pathAt = 1;
				}
			}
		}

		private void StopPath(Mob m) { m.path = null; m.pathAt = 0; m.pathed = false; }

		/// <summary>
		/// Moves to the next node once the mob is within half on x and z and within 1 on y. half is
		/// width/2 for mobs wider than 0.75, else 0.75 − width/2; width 0.6 gives 0.45. At most one
		/// node is consumed per call.
		/// </summary>
		private void Navigate(Mob m)
		{
			if (m.path == null || m.pathAt >= m.path.Count) return;
			var node = m.path[m.pathAt];
			var np = NodePos(m, node);
			float half = m.type.width > 0.75f ? m.type.width / 2f : 0.75f - m.type.width / 2f;
			if (Mathf.Abs(m.p.x - np.x) < half && Mathf.Abs(m.p.z - np.z) < half
				&& Mathf.Abs(m.p.y - np.y) < 1f)
			{
				m.pathAt++;
				if (m.pathAt >= m.path.Count) { m.path = null; return; }
				node = m.path[m.pathAt];
				np = NodePos(m, node);
			}
			m.wanted = np;
		}

		// ---- MoveControl (speedModifier multiplies every mob's speed) ----
		private void MoveControl(Mob m)
		{
			// A set strafing flag skips steering for this call and is cleared.
			if (m.strafing) { m.strafing = false; return; }
			if (m.wanted == null) { m.speed = 0f; m.zza = m.xxa = 0f; return; }
			m.xxa = 0f;
			var to = m.wanted.Value;
			float dx = to.x - m.p.x, dz = to.z - m.p.z, dy = to.y - m.p.y;
			// Within about 0.0005 units of the target, forward input stops.
			if (dx * dx + dz * dz + dy * dy < 2.5e-7f) { m.zza = 0f; return; }
			// Atan2(dx, dz) measures yaw from +z, so yaw 0 faces +z.
			float desired = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
			m.yaw += Mathf.Clamp(Mathf.DeltaAngle(m.yaw, desired), -90f, LayerOneAt);
			m.speed = SpeedOf(m) * m.wantedSpeed;
			m.zza = m.speed;
			// Jumps when the target is higher than stepUp and horizontally close (squared distance
			// under max(1, width)), or when blocked sideways and the target isn't below.
			if ((dy > m.type.stepUp && dx * dx + dz * dz < Mathf.Max(1f, m.type.width)) || (m.hcol && dy > -0.01f))
				m.jumping = true;
		}

		// ---- LookControl ----
		private void LookControl(Mob m)
		{
			// Counts as moving if the position changed by more than about 0.0005 since m.last, or
			// forward input is set.
			bool moved = ((m.p - m.last).sqrMagnitude > 2.5e-7f) || m.zza != 0f;
			if (m.lookAt != null)
			{
				var d = m.lookAt.Value - m.Eye;
				float want = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
				float y = d.y; var hv = new Vector2(d.x, d.z);
				// Negated so a target below gives positive pitch.
				float wantV = -Mathf.Atan2(y, hv.magnitude) * Mathf.Rad2Deg;
				m.headYaw += Mathf.Clamp(Mathf.DeltaAngle(m.headYaw, want), -10f, LowestPitch);
				m.pitch   += Mathf.Clamp(Mathf.DeltaAngle(m.pitch, -wantV), -40f, 40f);
				if (--m.lookTicks <= 0) m.lookAt = null;
			}
			else
			{
				m.headYaw += Mathf.Clamp(Mathf.DeltaAngle(m.headYaw, m.bodyYaw), -10f, LowestPitch);
				m.pitch   += Mathf.Clamp(-m.pitch, -10f, LowestPitch);
			}
			// When still for more than MostGlows ticks, the body eases toward the head by
			// WinCrumbleEach of the gap. The body is then held within 75° of the head; head 100
			// and body 0 gives body 25.
			if (moved) { m.bodyYaw = m.yaw; m.stillTicks = 0; }
			else if (++m.stillTicks > MostGlows)
				m.bodyYaw += Mathf.DeltaAngle(m.bodyYaw, m.headYaw) * WinCrumbleEach;
			float dh = Mathf.DeltaAngle(m.bodyYaw, m.headYaw);
			if (Mathf.Abs(dh) > 75f) m.bodyYaw = m.headYaw - Mathf.Sign(dh) * 75f;
			if (!moved) m.yaw = m.bodyYaw;
		}

		/// <summary>
		/// Lasts 2 ticks by default, so callers renew it every tick to keep looking.
		/// </summary>
		private static void Look(Mob m, Vector3 at, int ticks = 2)
			{ m.lookAt = at; m.lookTicks = ticks; }

		// ---- target handling ----
		private bool HasTarget(Mob m) => m.foe == null ? (m.huntsPlayer && !dying) : (m.foe.Alive && mobs.Contains(m.foe));
		/// <summary>
		/// With no foe, these helpers fall back to the player's position, eye, half width and
		/// height.
		/// </summary>
		private Vector3 TargetPos(Mob m) => m.foe == null ? pos : m.foe.p;
		private Vector3 TargetEye(Mob m) => m.foe == null ? Eye : m.foe.Eye;
		private float TargetHalf(Mob m) => m.foe == null ? Half : m.foe.Half;
		private float TargetHeight(Mob m) => m.foe == null ? Height : m.foe.type.height;
		/// <summary>
		/// Clears every targeting field, including the arm-raise and unseen counters.
		/// </summary>
		private void Drop(Mob m) { m.foe = null; m.huntsPlayer = false; m.aggressive = false; m.raiseArm = 0; m.unseen = 0; }

        // line of sight from eye to eye
        private bool Sees(Mob m, Vector3 eye) => Clear(m.Eye, eye, new Vector3Int(int.MinValue, 0, 0));
		/// <summary>
		/// Always false while the player is dying.
		/// </summary>
		private bool SeesPlayer(Mob m) => !dying && Sees(m, Eye);

		/// <summary>
		/// An undead-looking player is ignored unless the mob was provoked or is angry. Example:
		/// follow 16 while sneaking gives a 12.8 range, compared squared.
		/// </summary>
		private bool Notices(Mob m)
		{
			if (dying) return false;
			if (Undead() && !m.provoked && m.anger <= 0) return false;
			float drop = m.type.follow * (sneaking ? 0.8f : 1f);   // sneaking cuts the look range to 80%
			return (pos - m.p).sqrMagnitude <= drop * drop && SeesPlayer(m);
		}

        /// <summary>
        /// Drops the target when it is gone or beyond follow. Otherwise a sighting resets unseen,
        /// and more than 60 consecutive unseen checks drop it.
        /// </summary>
        private void KeepTarget(Mob m)
		{
			if (!HasTarget(m)) { Drop(m); return; }
			float drop = m.type.follow;
			if ((TargetPos(m) - m.p).sqrMagnitude > drop * drop) { Drop(m); return; }
			if (Sees(m, TargetEye(m))) m.unseen = 0;
			else if (++m.unseen > 60) Drop(m);
		}

        /// <summary>
        /// True when WBonesKit.Is or Drowned.Is holds for the player object.
        /// </summary>
        private static bool Undead()
		{
			var pl = ENT_Player.playerObject;
			return WBonesKit.Is(pl) || Drowned.Is(pl);
		}

		/// <summary>
		/// Scans slots 36..39; a null item id is treated as an empty string.
		/// </summary>
		private bool WearsGold()
		{
			for (int i = 36; i < 40; i++)
				if (MinerInv.Slots[i].Count > 0
					&& (MCItems.IdOf(MinerInv.Slots[i][0]) ?? "").StartsWith("golden_", StringComparison.Ordinal))
					return true;
			return false;
		}

        /// <summary>
        /// Order matters: Creaking leaves early, anger decays by one per call, an invalid foe is
        /// dropped, each kind may acquire a target, KeepTarget validates it, and only then does the
        /// mob idle or attack.
        /// </summary>
        private void Think(Mob m, ENT_Player pl)
		{
			if (m.type.kind == MobKind.Creaking) { ThinkCreaking(m); return; }
			if (m.anger > 0) m.anger--;
			if (m.foe != null && !HasTarget(m)) Drop(m);
			switch (m.type.kind)
			{
				case MobKind.Zombie: case MobKind.Creeper: case MobKind.Spider: case MobKind.WitherSkeleton:
					// Acquisition is tried only on calls where MR(MostGlows) returns 0; a wither
					// skeleton that doesn't notice the player takes the nearest visible Piglin
					// within 16.
					if (!HasTarget(m) && MR(MostGlows) == 0)
					{
						if (Notices(m)) m.huntsPlayer = true;
						else if (m.type.kind == MobKind.WitherSkeleton) m.foe = NearestSeen(m, MobKind.Piglin, 16f);
					}
					break;
				case MobKind.Skeleton:
					if (!HasTarget(m) && MR(MostGlows) == 0 && Notices(m)) m.huntsPlayer = true;
					break;
				case MobKind.ZombifiedPiglin:
					// once the anger runs out the target is dropped
					if (m.anger <= 0 && m.huntsPlayer) Drop(m);
					else if (m.anger > 0 && !HasTarget(m) && Notices(m)) m.huntsPlayer = true;
					// While angry and hunting, alertIn counts down; at zero it alerts others only
					// if the player is visible, then restarts at 80 + MR(41).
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
					// unseen is reset every tick, so the sight timeout never drops this target;
					// the follow-range check still can.
					if (!dying) { m.huntsPlayer = true; m.unseen = 0; }
					PillarClicks(m);
					break;
				case MobKind.Endermite:
					if (m.ringBorn && !dying) { m.huntsPlayer = true; m.unseen = 0; }
					else if (!HasTarget(m) && MR(MostGlows) == 0 && Notices(m)) m.huntsPlayer = true;
					if (MR(MostGlows) == 0) PortalFleck(m.p + new Vector3((MR() - 0.5f) * m.type.width, MR() * m.type.height, (MR() - 0.5f) * m.type.width),
									 new Vector3((MR() - 0.5f) * 0.03f, MR() * FollowRun, (MR() - 0.5f) * 0.03f), 0.05f);
					break;
            }
			if (HasTarget(m)) KeepTarget(m);
			if (!HasTarget(m))
			{
				// useTicks −1 cancels any bow draw, and swellDir −1 is set before CreeperSwell
				// runs.
				m.aggressive = false; m.useTicks = -1;
				if (m.type.kind == MobKind.Creeper) m.swellDir = -1;
				Idle(m);
				if (m.type.kind == MobKind.Creeper) CreeperSwell(m);
				return;
			}
			switch (m.type.kind)
			{
				case MobKind.Skeleton: BowAttack(m); break;
				case MobKind.Creeper: CreeperAttack(m); break;
				case MobKind.Piglin: if (m.crossbow) CrossbowAttack(m); else MeleeAttack(m, 1f); break;
                case MobKind.WitherSkeleton: MeleeAttack(m, WinSit); break;
				case MobKind.Spider: case MobKind.ZombifiedPiglin: MeleeAttack(m, 1f); break;
				default: MeleeAttack(m, 1f); break;
            }
        }

        /// <summary>
        /// clickIn counts down only between bursts. A burst plays 3 + MR(5) clicks, 1 + MR(3) ticks
        /// apart.
        /// </summary>
        void PillarClicks(Mob m)
        {
            if (m.clicks > 0)
            {
                if (--m.clickGap <= 0) { PlayAt(steps, m.Eye, StormWide, MiteHaste + MR() * Outline); m.clicks--; m.clickGap = 1 + MR(3); }
                return;
            }
            if (--m.clickIn <= 0)
            { m.clicks = 3 + MR(5); m.clickGap = 0; m.clickIn = (m.walkSpeed > MouseShare ? 18 : SoulBurnEvery) + MR(40); }
        }

        /// <summary>
        /// Returns the nearest living mob of kind strictly within r that the mob can see; sight is
        /// tested only for candidates closer than the current best.
        /// </summary>
        private Mob NearestSeen(Mob m, MobKind kind, float r)
		{
			Mob best = null; float bs = r * r;
			foreach (var o in mobs)
			{
				if (o == m || !o.Alive || o.type.kind != kind) continue;
				float ds = (o.p - m.p).sqrMagnitude;
				if (ds < bs && Sees(m, o.Eye)) { bs = ds; best = o; }
			}
			return best;
		}

        /// <summary>
        /// When MR(PillarLife) returns 0 and there is no route, this tries up to MostGlows random
        /// spots. Each drops up to 8 cells to a standable, non-fluid cell, and the route is capped
        /// at 200 nodes. repath 999 marks it as a wander path.
        /// </summary>
        private void Idle(Mob m)
        {
            if (m.admiring != null || m.wantsItem != null) return;
				if (m.path == null && MR(PillarLife) == 0) for (int tries = 0; tries < MostGlows; tries++)
				{
					var at = Vector3Int.FloorToInt(new Vector3(m.p.x + MR(21) - LowestPitch, m.p.y + MR(15) - 7f, m.p.z + MR(21) - LowestPitch));
					for (int down = 0; down < 8 && !Standable(m, at) && at.y > MinY; at += Vector3Int.down, down++) {}
					if (Standable(m, at) && (m.type.fireImmune || !fluids.ContainsKey(at)))
					{
						m.path = FindPath(m, new Vector3(at.x + 0.5f, at.y, at.z + 0.5f), 200);
						m.pathAt = 1; m.repath = 999;
						m.wantedSpeed = m.type.stroll; break;
					}
				}
				if (m.path != null) m.wantedSpeed = m.type.stroll;
            // Looks at the player within 8 units (64 squared) when MR() is below FollowRun,
            // otherwise sometimes at a random point 4 units away on the same level.
            if (m.lookAt == null && !dying && (pos - m.p).sqrMagnitude < 64f && MR() < FollowRun)
				Look(m, Eye, 40 + MR(40));
			else if (m.lookAt == null && MR() < FollowRun)
			{
				float a = MR() * Mathf.PI * 2f;
				Look(m, m.Eye + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 4f, 20 + MR(20));
			}
			else if (m.lookAt != null && m.lookTicks > 0)
			{
				// A look already on the player's eye is snapped to the current Eye, so the head
				// keeps tracking a moving player.
				if ((m.lookAt.Value - Eye).sqrMagnitude < 0.01f) m.lookAt = Eye;
			}
		}

		// ---- MeleeAttackGoal.checkAndPerformAttack ----
		private void MeleeAttack(Mob m, float speedMod)
        {
            // Zombie kinds raise their arms after 5 calls while attackCool is below MostGlows;
            // raiseArm resets only in Drop.
            if (m.type.kind == MobKind.Zombie || m.type.kind == MobKind.ZombifiedPiglin) m.aggressive = ++m.raiseArm >= 5 && m.attackCool < MostGlows;
            else m.aggressive = true;
            Vector3 tp = TargetPos(m);
            Look(m, TargetEye(m), 2);
			float distSqr = (tp - m.p).sqrMagnitude;
			// The repath interval is 4 + MR(7), plus 5 beyond 16 units, or plus MostGlows beyond
			// 32.
			int every = 4 + MR(7) + (distSqr > 32f * 32f ? MostGlows : distSqr > 16f * 16f ? 5 : 0);
			MoveTo(m, tp, speedMod, every);
			// A grounded spider 2..4 units away (4..16 squared) may leap: horizontal 0.4 toward
			// the target plus 0.2 of its current velocity, and 0.4 upward.
			if (m.type.kind == MobKind.Spider && m.ground && distSqr >= 4f && distSqr <= 16f && MR(3) == 0)
			{ var f = new Vector3(tp.x - m.p.x, 0f, tp.z - m.p.z); if (f.sqrMagnitude > 1e-7f) f = f.normalized * 0.4f + new Vector3(m.v.x, 0f, m.v.z) * 0.2f; m.v = new Vector3(f.x, 0.4f, f.z); }
			if (m.attackCool > 0) m.attackCool--;
			// Hits need the 20-tick cooldown to have expired, reach, and sight of the target's
			// eye.
			if (m.attackCool <= 0 && InReach(m) && Sees(m, TargetEye(m)))
			{ m.attackCool = 20; m.swingTime = 0; m.attackAnim = 0; DoHurtTarget(m); }
		}

		/// <summary>
		/// Per-axis box test with margin. Example: both halves 0.3 gives reach 0.3 + 0.8283 + 0.3 =
		/// 1.4283; the vertical extents must also overlap.
		/// </summary>
		private bool InReach(Mob m)
		{
			var tp = TargetPos(m);
			float th = TargetHalf(m), thgt = TargetHeight(m);
            float reach = m.Half + 0.8283f + th;
            return Mathf.Abs(tp.x - m.p.x) < reach && Mathf.Abs(tp.z - m.p.z) < reach
                && tp.y < m.p.y + m.type.height && tp.y + thgt > m.p.y;
        }

        // ---- AbstractSkeleton shooting goals ----
        private void BowAttack(Mob m)
		{
			m.aggressive = true;
			var tp = TargetPos(m);
			var dt = tp - m.p;
			float dist = dt.sqrMagnitude;
			bool sees = Sees(m, TargetEye(m));
			// seeTime counts consecutive seen ticks upward and unseen ticks downward, restarting
			// at 0 when sight changes.
			if (sees != m.seeTime > 0) m.seeTime = 0;
			m.seeTime += sees ? 1 : -1;
            // Within 15 units (225 squared) after 20 seen ticks, the mob stops pathing and
            // strafes; otherwise it approaches and strafeTime is −1.
            if (dist <= 225f /*attackRadius*/ && m.seeTime >= 20) { StopPath(m); m.strafeTime++; } else { MoveTo(m, tp, 1f, MostGlows); m.strafeTime = -1; }
			if (m.strafeTime >= 20)
			{
				if (MR() < MouseShare) m.strafeClockwise = !m.strafeClockwise;
				if (MR() < MouseShare) m.strafeBack = !m.strafeBack;
				m.strafeTime = 0;
			}
			if (m.strafeTime > -1f)
			{
				// Beyond about 13 units it moves forward, under 7.5 units it backs off, and
				// between the two it keeps the current direction.
				if (dist > 168.75f /*0.75 * attackRadius*/) m.strafeBack = false;
                else if (dist < 56.25f /*0.25 * attackRadius*/) m.strafeBack = true;
				Strafe(m, m.strafeBack ? -0.5f : 0.5f, m.strafeClockwise ? 0.5f : -0.5f); m.yaw = Mathf.Atan2(tp.x - m.p.x, tp.z - m.p.z) * Mathf.Rad2Deg;
			}
			Look(m, TargetEye(m), 2);
            if (m.useTicks >= 0)
			{
				// A draw is cancelled after more than 60 unseen ticks and fires at 20 ticks with a
				// 40-tick cooldown. A new draw starts only after the cooldown expires.
				if (!sees && m.seeTime < -60) m.useTicks = -1;
				else if (sees && ++m.useTicks >= 20)
				{
					float power = BowPower(m.useTicks);
					m.useTicks = -1;
					ShootArrow(m, power, 1.6f, true);
					m.attackCool = 40;
				}
			}
			else if (--m.attackCool <= 0 && m.seeTime >= -60) { m.useTicks = 0; }
			// Draw stages: ticks 0–12 show pulling_0, 13–17 pulling_1, and 18+ pulling_2; the body
			// is re-held only when the texture changed.
			m.held = m.useTicks >= 0 ? (m.useTicks >= 18 ? "bow_pulling_2" : m.useTicks >= 13 ? "bow_pulling_1" : "bow_pulling_0") : "bow";
			if (m.body != null && m.body.heldTex != MobTex(m.held)) HoldMob(m, m.body);
        }
    }
}
