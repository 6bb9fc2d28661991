/*
 * Runs the end sequence and the fire rules of the dungeon world. PortalOpen builds a half-block
 * portal grid on its first call, then on each later call grows a radius that opens squares through
 * PortalSquares and removes island cells; Arrive later moves the player to the spawn and clears
 * the ring, and WinClear tears the sequence down. Fire lives in the fires map: SetFire adds a cell
 * and schedules it in fireDue, RunFireTicks runs the due entries in order, and each FireTick
 * reschedules itself, consumes neighbours through BurnOut and spreads new fire through SetFire.
 * Lava starts fires through LavaRandomTick, and DrawFires and ShowBurning draw the flames in the
 * world and on the burning player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{
public partial class DungeonWorld : MonoBehaviour
{
	// Opens the portal under the player: a half-block grid over every column of the island below him,
	// each square shown once the growing radius passes it, and the island eaten away inside that radius.
	private void PortalOpen(float k) {
		// The first call fixes the hold height and the portal centre at the player's position, and
		// every later distance is measured from that fixed centre, even if the player moves.
		if (!winOpened) {
			winOpened = true;
			winHeld = true;
			winHoldY = pos.y;
			winPortalMid = pos;
			// The player's own column is seeded in, so the grid has at least one square even when
			// no island cells lie below.
			HashSet<Vector2Int> cols = new HashSet<Vector2Int> { new Vector2Int(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.z)) };
			// Takes the columns of island cells 1 to 12 below winFeetY; the set keeps one entry
			// for a column with several stacked cells.
			foreach (Vector3Int cell in IslandCells(winFeetY - 12, winFeetY - 1)) cols.Add(new Vector2Int(cell.x, cell.z));
			List<Vector3> verts = new List<Vector3>();
			List<int> tris = new List<int>();
			winSquares.Clear();
			foreach (Vector2Int col in cols) {
				int first = verts.Count;
				// Each column gets a 3x3 grid of points half a block apart, indexed row*3+step, so
				// index 4 (row 1, step 1) is the square's centre.
				for (int row = 0; row <= 2; row++) {
					for (int step = 0; step <= 2; step++) verts.Add(new Vector3(col.x + step * 0.5f, 0f, col.y + row * 0.5f));
				}
				for (int row = 0; row < 2; row++) {
					for (int step = 0; step < 2; step++) {
						int p = first + row * 3 + step;
						// Each quarter gets two triangles, p,p+3,p+1 and p+1,p+3,p+4, using the
						// point, the one a row up, the next along and the diagonal.
						tris.AddRange(new[] { p, p + 3, p + 1, p + 1, p + 3, p + 4 });
					}
				}
				// Stores the XZ distance from the column centre to the player and the square's
				// first vertex. For example, column (3,5) with the player at x 3.2, z 5.9 gives
				// the offset (0.3,-0.4), so the distance is 0.5.
				winSquares.Add((new Vector2(col.x + 0.5f - pos.x, col.y + 0.5f - pos.z).magnitude, first));
			}
			// winSquareAt keeps the open positions, and winSquareNow is what the surface actually
			// shows.
			winSquareAt = verts.ToArray();
			winSquareNow = new Vector3[winSquareAt.Length];
			winSquareOn = new bool[winSquares.Count];
			winPortal = EndPortalSurface.Make(stage, "WinPortal", winSquareAt, tris.ToArray(), layer);
			if (winPortal != null) winPortal.transform.localPosition = new Vector3(0f, winFeetY + 0.003f, 0f);
			winPortalR = 0f;
			// With the radius at 0, no distance is below -0.2, so the forced pass writes every
			// square collapsed.
			PortalSquares(true);
			if (mobClips.TryGetValue("endportal", out AudioClip clip)) PlayLoose(clip, 0.9f, 0.6f);
			quake = 0.2f;
		}
		// After setup nothing grows while the portal is closing or if the surface could not be
		// made.
		if (winPortal == null || winClosing) return;
		// The radius never shrinks. k of 1 gives 4.2 blocks, and a smaller k later keeps the old
		// radius.
		winPortalR = Mathf.Max(winPortalR, k * 4.2f);
		PortalSquares(false);
		winDirty.Clear();
		Vector3 mid = winPortalMid;
		foreach (Vector3Int cell in IslandCells(winFeetY - 12, winFeetY - 1)) {
			float dist = new Vector2(cell.x + 0.5f - mid.x, cell.z + 0.5f - mid.z).magnitude;
			// Cells go with the same 0.2 lag as the squares, but only within 5 blocks of the
			// centre. winDirty is cleared before the loop, and each cell left in it is remeshed
			// after.
			if (dist < winPortalR - 0.2f && dist <= 5f) Gone(cell, false);
		}
		foreach (Vector3Int cell in winDirty) Remesh(cell);
	}

	// A square that is not yet open has all nine of its points collapsed onto its centre.
	private void PortalSquares(bool force) {
		if (winPortal == null || winSquareOn == null) return;
		bool changed = force;
		for (int i = 0; i < winSquares.Count; i++) {
			// The square opens only once the radius passes its centre by 0.2.
			bool on = winSquares[i].Item1 < winPortalR - 0.2f;
			if (on != winSquareOn[i] || force) {
				winSquareOn[i] = on;
				changed = true;
				int first = winSquares[i].Item2;
				// Index first+4 is the centre point of the 3x3 grid.
				Vector3 centre = winSquareAt[first + 4];
				for (int v = 0; v < 9; v++) winSquareNow[first + v] = on ? winSquareAt[first + v] : centre;
			}
		}
		// The mesh is reshaped only when a square flipped or the call was forced.
		if (changed) winPortal.Shape(winSquareNow);
	}

	// Remeshes pending chunks nearest the player first, until the time budget is spent.
	private void RemeshSome(float budgetMs) {
		long t0 = ProfStart();
		// The budget is checked before each chunk, so the last remesh can run past it, and a
		// budget of zero or less remeshes nothing.
		while (winPending.Count > 0 && (Stopwatch.GetTimestamp() - t0) * 1000f / Stopwatch.Frequency < budgetMs) {
			Vector3Int nearest = default(Vector3Int);
			float best = float.MaxValue;
			foreach (Vector3Int chunk in winPending) {
				// Chunk coordinates are scaled by Chunk, and 0.5 is added to reach the chunk
				// centre. The squared distance is enough for comparison, and the scan repeats for
				// every chunk taken.
				float d = new Vector2((chunk.x + 0.5f) * Chunk - pos.x, (chunk.z + 0.5f) * Chunk - pos.z).sqrMagnitude;
				if (d < best) {
					best = d;
					nearest = chunk;
				}
			}
			winPending.Remove(nearest);
			Remesh(nearest);
		}
	}

	private static long ProfStart() {
		return Stopwatch.GetTimestamp();
	}

	private void Prof(int i, long t0) {
		float ms = (Stopwatch.GetTimestamp() - t0) * 1000f / Stopwatch.Frequency;
		// Keeps only the worst time per slot since the last report.
		if (ms > winProf[i]) winProf[i] = ms;
	}

	private void ProfReport(float t) {
		// The report covers winProfAt to t, then starts the next window at t with all worst values
		// zeroed.
		StringBuilder sb = new StringBuilder(string.Format("[dungeon] win {0:0.0}-{1:0.0}s: worst frame {2:0} ms;", winProfAt, t, winProfWorst));
		for (int i = 0; i < winProf.Length; i++) sb.Append(string.Format(" {0} {1:0.0}", ProfNames[i], winProf[i]));
		sb.Append(string.Format("; mobs {0}, rubble {1}, flecks {2}, pending {3}", mobs.Count, rubble.Count, flecks.Count, winPending.Count));
		Plugin.Log.LogInfo(sb.ToString());
		winProfAt = t;
		winProfWorst = 0f;
		Array.Clear(winProf, 0, winProf.Length);
	}

	// Back at the spawn: a burst of flecks, the portal sound, and the ring and everything built on it gone.
	private void Arrive() {
		// The report runs before winPending is cleared, so it logs how many chunks were left
		// unmeshed.
		ProfReport(winT);
		winPending.Clear();
		// Passing false keeps the rubble and leaves winCam alone, and it is set to 1 just after.
		WinClear(false);
		pos = Spawn;
		vel = Vector3.zero;
		camAt = pos + Vector3.up * stature;
		winCam = 1f;
		for (int i = 0; i < 40; i++) {
			Vector3 dir = Random.onUnitSphere;
			// Taking the absolute value and scaling by 0.6 keeps every fleck moving sideways or
			// upward, never down.
			dir.y = Mathf.Abs(dir.y) * 0.6f;
			PortalFleck(Spawn + Vector3.up * 0.4f + dir * 0.2f, dir * (0.08f + Random.value * 0.1f), 0.07f);
		}
		if (mobClips.TryGetValue("endermen_portal", out AudioClip clip)) PlayLoose(clip, 1f, 0.5f);
		BlockSound(Bedrock, SoundBreak);
		quake = 0.35f;
		ringOn = false;
		ringDrops.Clear();
		foreach (Vector2Int col in ringCols) {
			HideRingCol(col);
			ringDrops.Add(col);
		}
		List<Vector3Int> built = new List<Vector3Int>();
		// Keys are gathered first, since removing from mineChanges while enumerating its Keys
		// would throw.
		foreach (KeyValuePair<Vector3Int, Cell> kv in cells) {
			if (!kv.Value.natural && RingCell(kv.Key)) built.Add(kv.Key);
		}
		foreach (Vector3Int at in built) Unraise(at);
		List<Vector3Int> changed = new List<Vector3Int>();
		foreach (Vector3Int at in mineChanges.Keys) {
			if (RingCell(at)) changed.Add(at);
		}
		foreach (Vector3Int at in changed) mineChanges.Remove(at);
		mineDirty = true;
		SaveChanges();
		Achievements.Announce("end_ring");
		Plugin.Log.LogInfo("[dungeon] home again, the ring gone");
	}

	private void WinClear(bool all = true) {
		winT = -1f;
		winHeld = winClosing = false;
		winCells = null;
		if (all) winCam = 0f;
		if (winBody != null) {
			// The body is removed as a mob only if it is still listed.
			if (mobs.Contains(winBody)) RemoveMob(winBody);
			winBody = null;
		}
		if (winPortal != null) {
			Destroy(winPortal.gameObject);
			winPortal = null;
		}
		if (winDrone != null) winDrone.Stop();
		if (all) ClearRubble();
	}

	// A flung end stone block.
	private void AddRubble(Vector3 at, Vector3 v, float size, float spin = 1f) {
		// The end stone mesh is built once and shared by all rubble; without an end_stone
		// definition no rubble is made.
		if (rubbleMesh == null) {
			if (!MCData.Blocks.TryGetValue("end_stone", out MCBlockDef def)) return;
			rubbleMesh = MCWorld.MeshFor(def, "", 0);
		}
		GameObject go = new GameObject("Rubble") { layer = layer };
		go.transform.SetParent(stage, false);
		GameObject block = new GameObject("Block") { layer = layer };
		block.transform.SetParent(go.transform, false);
		// The child is shifted by half a block so a unit block mesh spanning 0 to 1 turns and
		// scales about its centre.
		block.transform.localPosition = new Vector3(-0.5f, -0.5f, -0.5f);
		block.AddComponent<MeshFilter>().sharedMesh = rubbleMesh;
		MeshRenderer mr = block.AddComponent<MeshRenderer>();
		mr.sharedMaterial = Mat(MCData.Atlas);
		mr.shadowCastingMode = ShadowCastingMode.Off;
		mr.receiveShadows = false;
		go.transform.localPosition = at;
		go.transform.localScale = Vector3.one * size;
		// A spin below 1 starts unrotated; otherwise the start is a random rotation.
		go.transform.localRotation = spin < 1f ? Quaternion.identity : Random.rotation;
		// The spin axis is random and the rate is 40 to 160 degrees per second, times spin.
		rubble.Add(new Rubble { t = go.transform, p = at, v = v, spin = Rnd3(1f).normalized * (40f + Random.value * 120f) * spin });
	}

	private void RubbleTick(float dt) {
		// Looping backwards keeps RemoveAt from skipping the next item.
		for (int i = rubble.Count - 1; i >= 0; i--) {
			Rubble r = rubble[i];
			r.age += dt;
			// Gravity is 16 blocks per second squared.
			r.v.y -= 16f * dt;
			// Drag of 0.98 per tick at 20 ticks per second, independent of frame rate.
			r.v *= Mathf.Pow(0.98f, dt * 20f);
			r.p += r.v * dt;
			// Rubble goes after 3 seconds, below VoidY, or once its object has been destroyed.
			if (r.t == null || r.age > 3f || r.p.y < VoidY) {
				if (r.t != null) Destroy(r.t.gameObject);
				rubble.RemoveAt(i);
			} else {
				r.t.localPosition = r.p;
				r.t.localRotation = Quaternion.Euler(r.spin * dt) * r.t.localRotation;
			}
		}
	}

	private void ClearRubble() {
		foreach (Rubble r in rubble) {
			if (r.t != null) Destroy(r.t.gameObject);
		}
		rubble.Clear();
	}

	private void WarpOut(Mob m) {
		Vector3 mid = m.p + Vector3.up * (m.type.height * 0.5f);
		bool pillar = m.type.kind == MobKind.EndPillar;
		int count = pillar ? 40 : 14;
		for (int i = 0; i < count; i++) {
			PortalFleck(m.p + new Vector3(Rnd(m.Half), Random.value * m.type.height, Rnd(m.Half)), new Vector3(Rnd(0.06f), Random.value * 0.06f, Rnd(0.06f)), pillar ? 0.08f : 0.06f);
		}
		SoundAt(Random.value < 0.5f ? "endermen_portal" : "endermen_portal2", mid, 1f, 0.9f + Random.value * 0.2f);
		RemoveMob(m);
	}

	// How readily a block catches fire from a neighbouring flame.
	private static int IgniteOdds(string id) {
		// Zero means not flammable. Higher values make a neighbouring empty cell catch sooner in
		// FireTick, through (odds + 54) / (age + 30).
		if (IsLog(id) || Planky(id) || id == "mangrove_roots" || id == "moss_carpet" || id == "pale_moss_carpet") return 5;
		if (IsLeaves(id)) return 30;
		if (id == "vine") return 15;
		if (id != null && GroundPlants.Contains(id)) return 60;
		return 0;
	}

	// How readily a burning block is consumed.
	private static int BurnOdds(string id) {
		// BurnOut consumes a block when Next(chance) is below this value, so a log beside a fire
		// burns away with a 5 in 300 chance.
		if (IsLog(id)) return 5;
		if (Planky(id) || id == "mangrove_roots") return 20;
		if (IsLeaves(id)) return 60;
		if (id == "vine" || id == "moss_carpet" || id == "pale_moss_carpet") return 100;
		if (id != null && GroundPlants.Contains(id)) return 100;
		return 0;
	}

	private static bool Planky(string id) {
		return WoodOf(id) != null && (id.EndsWith("_planks", StringComparison.Ordinal) || IsSlab(id) || IsStairs(id) || IsFence(id) || IsGate(id));
	}

	private static bool LavaLights(string id) {
		// Lava also lights blocks that flame alone would not ignite: crafting tables, wooden doors
		// and trapdoors, chests and signs.
		if (IgniteOdds(id) > 0 || id == "crafting_table") return true;
		if (WoodOf(id) != null && (IsDoor(id) || IsTrapdoor(id))) return true;
		if (id == "chest") return true;
		return IsSign(id);
	}

	private string BlockAt(Vector3Int c) {
		if (!cells.TryGetValue(c, out Cell cell)) return null;
		return cell.id;
	}

	private bool CanBurn(Vector3Int c) {
		return IgniteOdds(BlockAt(c)) > 0;
	}

	private bool IsValidFireLocation(Vector3Int c) {
		foreach (Vector3Int d in Faces) {
			if (CanBurn(c + d)) return true;
		}
		return false;
	}

	private bool FireCanSurvive(Vector3Int c) {
		// A fire holds on when any block sits beneath it or when a face neighbour can burn.
		return cells.ContainsKey(c + Vector3Int.down) || IsValidFireLocation(c);
	}

	private bool EmptyAt(Vector3Int c) {
		// A cell counts as empty only within MinY to MaxY inclusive and with no block, fluid,
		// fire, soul fire or reservation there.
		return !cells.ContainsKey(c) && !fluids.ContainsKey(c) && !fires.ContainsKey(c) && !soulFires.ContainsKey(c) && !Reserved(c) && c.y >= MinY && c.y <= MaxY;
	}

	private void SetFire(Vector3Int c, int age) {
		// Unlike EmptyAt, an existing fire is allowed here, and its age is overwritten.
		if (cells.ContainsKey(c) || fluids.ContainsKey(c) || soulFires.ContainsKey(c) || Reserved(c) || c.y < MinY || c.y > MaxY) return;
		bool fresh = !fires.ContainsKey(c);
		fires[c] = Mathf.Clamp(age, 0, 15);
		if (fresh) FireSaveDirty(c);
		fireDirty = true;
		// The fire is written first and then removed if it cannot hold, so RemoveFire sees it and
		// marks the cell again.
		if (!FireCanSurvive(c)) {
			RemoveFire(c);
			return;
		}
		if (!fireDue.ContainsKey(c)) {
			// The next tick comes 30 to 39 world ticks ahead, with tickSeq breaking ties. An
			// existing schedule is kept, so relighting a fire does not delay it.
			long due = worldTick + 30L + fireRng.Next(10);
			fireDue[c] = (due, tickSeq++);
		}
		if (fresh) Wake(c);
	}

	private void RemoveFire(Vector3Int c) {
		if (!fires.Remove(c)) return;
		fireDirty = true;
		FireSaveDirty(c);
		Wake(c);
	}

	// Runs every fire tick that is due, in due order and then in scheduling order.
	private void RunFireTicks() {
		if (fireDue.Count == 0) return;
		// Due entries are copied out first because FireTick writes fireDue.
		fireNow.Clear();
		foreach (KeyValuePair<Vector3Int, (long, long)> kv in fireDue) {
			if (kv.Value.Item1 <= worldTick) fireNow.Add((kv.Value.Item1, kv.Value.Item2, kv.Key));
		}
		if (fireNow.Count == 0) return;
		// Sorting by due tick and then by sequence runs fires in the order they were scheduled.
		fireNow.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
		fireRun.Clear();
		fireRun.AddRange(fireNow);
		foreach ((long, long, Vector3Int) due in fireRun) {
			Vector3Int at = due.Item3;
			// The entry is dropped before FireTick reschedules it, so a cell whose fire has gone
			// stays unscheduled.
			fireDue.Remove(at);
			if (fires.TryGetValue(at, out int age)) FireTick(at, age);
		}
	}

	private void FireTick(Vector3Int c, int age) {
		// The fire is rescheduled before any removal. A stale entry left behind is discarded in
		// RunFireTicks when no fire is found.
		long due = worldTick + 30L + fireRng.Next(10);
		fireDue[c] = (due, tickSeq++);
		bool survives = FireCanSurvive(c);
		// After removal the tick still continues with the old age, so a dying fire can still
		// consume and spread this tick.
		if (!survives) RemoveFire(c);
		// Next(3)/2 is 1 only for 2, so age rises by one with a 1 in 3 chance, capped at 15.
		int grown = Mathf.Min(15, age + fireRng.Next(3) / 2);
		if (grown != age && survives) fires[c] = grown;
		if (!Infiniburn(BlockAt(c + Vector3Int.down))) {
			if (!IsValidFireLocation(c)) {
				// Without a burnable neighbour the fire ends if nothing is below it or its age is
				// over 3.
				if (!cells.ContainsKey(c + Vector3Int.down) || age > 3) RemoveFire(c);
				return;
			}
			// A fully aged fire over a non-burnable block has a 1 in 4 chance of going out.
			if (age == 15 && fireRng.Next(4) == 0 && !CanBurn(c + Vector3Int.down)) {
				RemoveFire(c);
				return;
			}
		}
		// Sides roll out of 300 and up and down out of 250, so vertical neighbours burn away more
		// often.
		BurnOut(c + East, 300, age);
		BurnOut(c + West, 300, age);
		BurnOut(c + Vector3Int.down, 250, age);
		BurnOut(c + Vector3Int.up, 250, age);
		BurnOut(c + North, 300, age);
		BurnOut(c + South, 300, age);
		for (int dx = -1; dx <= 1; dx++) {
			for (int dz = -1; dz <= 1; dz++) {
				for (int dy = -1; dy <= 4; dy++) {
					if (dx == 0 && dy == 0 && dz == 0) continue;
					// The range is 100 up to dy 1, then 100 more per level, so dy 2 gives 200 and
					// dy 4 gives 400.
					int range = 100 + (dy > 1 ? (dy - 1) * 100 : 0);
					Vector3Int at = c + new Vector3Int(dx, dy, dz);
					int odds = IgniteOddsAt(at);
					if (odds <= 0) continue;
					// This uses integer division. With leaves (30) at age 0, (30+54)/30 is 2, so
					// Next(100) <= 2 lights the cell 3 times in 100.
					int chance = (odds + 40 + 14) / (age + 30);
					// The new fire has the same age, or one more with a 1 in 5 chance, since
					// Next(5)/4 is 1 only for 4.
					if (chance > 0 && fireRng.Next(range) <= chance) SetFire(at, Mathf.Min(15, age + fireRng.Next(5) / 4));
				}
			}
		}
	}

	private int IgniteOddsAt(Vector3Int p) {
		// Only empty cells can catch, and they take the highest odds among their face neighbours.
		if (!EmptyAt(p)) return 0;
		int odds = 0;
		foreach (Vector3Int d in Faces) odds = Mathf.Max(odds, IgniteOdds(BlockAt(p + d)));
		return odds;
	}

	private void BurnOut(Vector3Int p, int chance, int age) {
		int odds = BurnOdds(BlockAt(p));
		// The random draws come before the block checks, so the fire RNG advances the same way
		// whether or not a block is there.
		if (fireRng.Next(chance) >= odds) return;
		// The chance of relighting is 5/(age+10): one half at age 0, one fifth at age 15.
		bool relight = fireRng.Next(age + 10) < 5;
		int newAge = Mathf.Min(age + fireRng.Next(5) / 4, 15);
		// Hard blocks and bedrock are never consumed.
		if (!cells.TryGetValue(p, out Cell cell) || cell.hard || IsBedrock(cell.id)) return;
		Unraise(p);
		if (cell.natural) RemeshAround(p);
		Record(p);
		Wake(p);
		UpdateAround(p);
		if (relight) SetFire(p, newAge);
	}

	// Lava sets fire either on a short random climb above it or on top of flammable blocks beside it.
	private void LavaRandomTick(Vector3Int c) {
		int rise = fireRng.Next(3);
		// A roll of 1 or 2 (two in three) climbs that many cells; a roll of 0 tries the sides
		// instead.
		if (rise > 0) {
			Vector3Int at = c;
			for (int i = 0; i < rise; i++) {
				int dx = fireRng.Next(3) - 1;
				int dz = fireRng.Next(3) - 1;
				// Each step goes up one and drifts by at most one in x and z.
				at += new Vector3Int(dx, 1, dz);
				if (EmptyAt(at)) {
					if (LavaLightsBeside(at)) {
						SetFire(at, 0);
						return;
					}
				} else if (cells.ContainsKey(at)) {
					// A block ends the climb, while a fluid or fire cell is passed through.
					return;
				}
			}
			return;
		}
		for (int i = 0; i < 3; i++) {
			int dx = fireRng.Next(3) - 1;
			int dz = fireRng.Next(3) - 1;
			Vector3Int at = c + new Vector3Int(dx, 0, dz);
			// The fire goes on top of the flammable block beside the lava, one level up.
			if (EmptyAt(at + Vector3Int.up) && LavaLights(BlockAt(at))) SetFire(at + Vector3Int.up, 0);
		}
	}

	private bool LavaLightsBeside(Vector3Int p) {
		foreach (Vector3Int d in Faces) {
			if (LavaLights(BlockAt(p + d))) return true;
		}
		return false;
	}

	private bool PunchFire(Vector3Int at) {
		// When there is no ordinary fire, a soul fire is tried instead.
		if (!fires.ContainsKey(at)) return PutOutSoul(at);
		RemoveFire(at);
		// The pitch is 2.6, varied by up to 0.8 either way.
		PlayAt(fizz, (Vector3)at + Vector3.one * 0.5f, 0.5f, 2.6f + (Random.value - Random.value) * 0.8f);
		return true;
	}

	private bool InFire() {
		if (fires.Count == 0) return false;
		// The player box is shrunk by 1e-5 so a face exactly on a cell boundary does not reach
		// into the next cell.
		Vector3 lo = pos - new Vector3(Half - 1e-05f, -1e-05f, Half - 1e-05f);
		Vector3 hi = pos + new Vector3(Half - 1e-05f, Height - 1e-05f, Half - 1e-05f);
		for (int x = Mathf.FloorToInt(lo.x); x <= Mathf.FloorToInt(hi.x); x++) {
			for (int y = Mathf.FloorToInt(lo.y); y <= Mathf.FloorToInt(hi.y); y++) {
				for (int z = Mathf.FloorToInt(lo.z); z <= Mathf.FloorToInt(hi.z); z++) {
					if (fires.ContainsKey(new Vector3Int(x, y, z))) return true;
				}
			}
		}
		return false;
	}

	// A fire on the ground is four tilted planes; one hanging on a wall is a flat sheet against each burning side.
	private void DrawFires() {
		DrawSoulFires();
		foreach (KeyValuePair<Vector3Int, int> kv in fires) {
			Vector3Int c = kv.Key;
			// The hash is fixed per cell, so a fire keeps one of the two sheets from frame to
			// frame. C# % keeps the sign of a negative hash, which gives -1 and still picks sheet
			// Fire1.
			FluidSheet sheet = fluidSheets[(c.x * 73856093 ^ c.y * 19349663 ^ c.z * 83492791) % 2 == 0 ? Fire0 : Fire1];
			Vector3Int below = c + Vector3Int.down;
			// A fire over a block or a burnable cell is drawn standing; otherwise it is drawn as
			// sheets on each burnable side.
			if (cells.ContainsKey(below) || CanBurn(below)) {
				FirePlane(sheet, c, 0.55f, false, -Tilt);
				FirePlane(sheet, c, 0.45f, false, Tilt);
				FirePlane(sheet, c, 0.55f, true, -Tilt);
				FirePlane(sheet, c, 0.45f, true, Tilt);
			} else {
				foreach (Vector3Int h in Horizontal) {
					if (!CanBurn(c + h)) continue;
					// The sheet sits 0.49 from the centre toward the burning side, just inside the
					// cell.
					Vector3 at = (Vector3)c + new Vector3(0.5f, 0f, 0.5f) + (Vector3)h * 0.49f;
					// Swapping x and z gives a half-width across the face: h (1,0,0) yields
					// (0,0,0.5).
					Vector3 side = new Vector3(h.z, 0f, h.x) * 0.5f;
					sheet.Quad(at - side + Vector3.up * 1.4f, at + side + Vector3.up * 1.4f, at + side, at - side, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f), Color.white);
				}
			}
		}
	}

	private static void FirePlane(FluidSheet s, Vector3Int c, float at, bool alongZ, float angle) {
		float co = Mathf.Cos(angle);
		float si = Mathf.Sin(angle);
		// Scaling by 1/cos(Tilt) keeps a plane tilted by ±Tilt exactly its unrotated height on the
		// cell's centre line.
		float re = 1f / Mathf.Cos(Tilt);
		Vector3 P(float along, float y) {
			float dy = y - 0.5f;
			float da = at - 0.5f;
			float up = (dy * co - da * si) * re;
			float off = (dy * si + da * co) * re;
			// alongZ false runs the quad along x and tilts it in z; true does the reverse.
			if (!alongZ) return (Vector3)c + new Vector3(along, 0.5f + up, 0.5f + off);
			return (Vector3)c + new Vector3(0.5f + off, 0.5f + up, along);
		}
		s.Quad(P(0f, 1.4f), P(1f, 1.4f), P(1f, 0f), P(0f, 0f), new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f), Color.white);
	}

	// The flames on the burning player: stacked sheets facing the camera, rebuilt when his size changes.
	private void ShowBurning() {
		bool show = inside && !dying && (fireTicks > 0 || soulTicks > 0) && looksOk;
		if (!show) {
			if (burnGo != null && burnGo.activeSelf) burnGo.SetActive(false);
			return;
		}
		if (burnGo == null) {
			burnGo = new GameObject("Burning") { layer = layer };
			burnGo.transform.SetParent(stage, false);
			for (int i = 0; i < 2; i++) {
				GameObject part = new GameObject("Flames" + i) { layer = layer };
				part.transform.SetParent(burnGo.transform, false);
				part.AddComponent<MeshFilter>();
				part.AddComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
				burnParts[i] = part;
			}
		}
		// The flames are rebuilt only when stature changes, which shows Height or Half may change
		// with it.
		if (burnBuiltFor != stature) {
			burnBuiltFor = stature;
			FluidSheet[] sheets = { new FluidSheet(), new FluidSheet() };
			float scale = Half * 2f * 1.4f;
			float halfW = 0.5f;
			float y = 0f;
			float z = 0f;
			// left counts remaining height in sheet steps of 0.45. For example, 1.0 draws sheets
			// while left is 1.0, 0.55 and 0.1, so three sheets.
			float left = Height / scale;
			int n = 0;
			while (left > 0f) {
				float uA = 0f;
				float uB = 1f;
				// The U coordinates flip every two sheets, so sheets 0 and 1 are mirrored and
				// sheets 2 and 3 are not.
				if (n / 2 % 2 == 0) {
					uA = 1f;
					uB = 0f;
				}
				// Sheets alternate between two meshes, which take different fire materials below.
				sheets[n % 2].Quad(new Vector3(halfW, y, z) * scale, new Vector3(-halfW, y, z) * scale, new Vector3(-halfW, 1.4f + y, z) * scale, new Vector3(halfW, 1.4f + y, z) * scale, new Vector2(uB, 1f), new Vector2(uA, 1f), new Vector2(uA, 0f), new Vector2(uB, 0f), Color.white);
				left -= 0.45f;
				y += 0.45f;
				// Each higher sheet is 10% narrower and set 0.03 further back.
				halfW *= 0.9f;
				z -= 0.03f;
				n++;
			}
			for (int i = 0; i < 2; i++) {
				MeshFilter mf = burnParts[i].GetComponent<MeshFilter>();
				// The existing mesh is reused and cleared rather than replaced.
				Mesh mesh = mf.sharedMesh != null ? mf.sharedMesh : new Mesh { name = "hnr_dungeon_flames" };
				mesh.Clear();
				mesh.SetVertices(sheets[i].v);
				mesh.SetUVs(0, sheets[i].uv);
				mesh.SetColors(sheets[i].col);
				mesh.SetTriangles(sheets[i].t, 0);
				mesh.RecalculateBounds();
				mf.sharedMesh = mesh;
			}
		}
		if (!burnGo.activeSelf) burnGo.SetActive(true);
		bool soul = soulTicks > 0;
		for (int i = 0; i < 2; i++) {
			MeshRenderer mr = burnParts[i].GetComponent<MeshRenderer>();
			Material mat = anims[soul ? (i == 0 ? SoulFire0 : SoulFire1) : (i == 0 ? Fire0 : Fire1)].mat;
			if (mr.sharedMaterial != mat) mr.sharedMaterial = mat;
		}
		Vector3 toCam = stage.InverseTransformPoint(cam.transform.position) - pos;
		toCam.y = 0f;
		// Only the yaw follows the camera; when the camera is straight above, the identity
		// rotation is used.
		Quaternion face = toCam.sqrMagnitude > 1e-06f ? Quaternion.LookRotation(-toCam.normalized, Vector3.up) : Quaternion.identity;
		burnGo.transform.localRotation = face;
		burnGo.transform.localPosition = pos + face * new Vector3(0f, 0f, -(0.3f - (int)(Height / (Half * 2.8f)) * 0.02f) * Half * 2.8f);
	}
}
}
