using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace HerobrineNotRemoved {
public partial class DungeonWorld : MonoBehaviour {
	// Moves a loose item through fluids and fire; false once it has burnt away.
	bool LooseInFluid (Loose l) {
		void Push (Vector3 sum, float scale) {
			// A near-zero sum has no usable direction to normalize.
			if (sum.sqrMagnitude < 1e-5f) return;
			Vector3 f = sum.normalized * scale;
			// dead-flat fluid: keep drift alive in the push direction
			if (Mathf.Abs(l.v.x) < 0.003f && Mathf.Abs(l.v.z) < 0.003f && f.magnitude < 0.0045f)
				f = f.normalized * 0.0045f;
			l.v += f;
		}
		// no fluid or fire anywhere: just fall
		if (fluids.Count == 0 && fires.Count == 0) { l.v.y -= 0.04f; return true; }
		// The box is 0.248 wide and tall, starting 0.001 above the item's position.
		Vector3 lo = l.p - new Vector3(0.124f, -0.001f, 0.124f);
		Vector3 hi = l.p + new Vector3(0.124f, 0.249f, 0.124f);
		float full = 0, half = 0;
		Vector3 fv = Vector3.zero, hv = Vector3.zero;
		bool burns = false;
		// Ceil minus one excludes a cell the box only touches. For p.x = 3.9 the box spans 3.776
		// to 4.024, so x is 3 and 4.
		for (int x = Mathf.FloorToInt(lo.x); x <= Mathf.CeilToInt(hi.x) - 1; x++)
		for (int y = Mathf.FloorToInt(lo.y); y <= Mathf.CeilToInt(hi.y) - 1; y++)
		for (int z = Mathf.FloorToInt(lo.z); z <= Mathf.CeilToInt(hi.z) - 1; z++) {
			Vector3Int c = new Vector3Int(x, y, z);
			if (fires.ContainsKey(c)) burns = true;
			if (!fluids.TryGetValue(c, out Fluid fl)) continue;
			float surf = y + FluidHeight(c);
			if (surf < lo.y) continue;
			Vector3 f = FlowOf(c);
			// Water adds to full and every other kind adds to half. The weighting uses the
			// running maximum depth, not this cell's depth.
			if (fl.kind == WaterKind) { full = Mathf.Max(full, surf - l.p.y); fv += full < 0.4f ? f * full : f; }
			else { half = Mathf.Max(half, surf - l.p.y); hv += half < 0.4f ? f * half : f; }
		}
		if (full > 0) Push(fv, 0.014f);
		// This push is one sixth of the water push (0.014 / 0.00233).
		if (half > 0) Push(hv, 0.0023333333f);
		// Past depth 0.1, horizontal drag is 0.99 or 0.95 per tick, and buoyancy adds 0.0005 until
		// upward speed reaches 0.06.
		if (full > 0.1f) { l.v.x *= 0.99f; l.v.y += l.v.y < 0.06f ? 0.0005f : 0; l.v.z *= 0.99f; }
		else if (half > 0.1f) { l.v.x *= 0.95f; l.v.y += l.v.y < 0.06f ? 0.0005f : 0; l.v.z *= 0.95f; }
		else l.v.y -= 0.04f;
		// netherite gear never burns
		string id = l.item != null ? MCItems.IdOf(l.item) : null;
		if (id != null && id.Contains("netherite")) return true;
		// The non-water fluid does 4 per tick and fire does 1, so an item in both loses 5 per
		// tick.
		float dps = (half > 0 ? 4f : 0) + (burns ? 1f : 0);
		if (dps <= 0) return true;
		l.hp -= dps;
		if (half > 0) PlayAt(fizz, l.p, 0.4f, 2f + UnityEngine.Random.value * 0.4f);
		return l.hp > 0;
	}

	// ---------- the flint and steel, and soul fire ----------
	static bool IsJesseFlint (Item it) { return FlintSteel.Is(it); }
	static bool IsPlainFlint (Item it) { return FlintSteel.IsPlain(it); }

	// One right click on the fire item: plain flint and steel ignites the block
	// you are looking at; the enchanted one raises a soul pillar where you look.
	bool UseFlint (Item it, int slot, bool press) {
		if (IsPlainFlint(it)) {
			Cell sc = null;
			if (!aimBlock || !aimOk || !cells.TryGetValue(aimCell, out sc)) return false;
			Vector3Int to = aimCell + aimFace;
			// normal flint only makes normal fire, and only where flames may live
			if (!EmptyAt(to) || !FireCanSurvive(to)) return false;
			clickTaken = true; attackTime = 0;
			SetFire(to, 0);
			if (FlintSteel.Ignite.Length > 0)
				PlayAt(FlintSteel.Ignite[0], (Vector3)to + Vector3.one * 0.5f, 1f, UnityEngine.Random.value * 0.4f + 0.8f);
			for (int j = 0; j < 4; j++) AddFleck(FleckKind.Spark,
				(Vector3)to + new Vector3(0.5f, 0.1f, 0.5f) + Rnd3(0.3f),
				new Vector3(Rnd(0.06f), 0.04f + UnityEngine.Random.value * 0.05f, Rnd(0.06f)),
				6 + UnityEngine.Random.Range(0, 5), 0.06f, null, 0.96f);
			if (MCItems.Wear(it, 1, true)) {
				PlayLoose(toolBreak, 0.8f, 0.8f + UnityEngine.Random.value * 0.4f);
				// The reference check removes the stack's first entry only if it is this very
				// item.
				if (MinerInv.Slots[slot].Count > 0 && ReferenceEquals(MinerInv.Slots[slot][0], it)) MinerInv.Slots[slot].RemoveAt(0);
				// Discard failures are swallowed so MinerInv.Sync still runs.
				try { MinerInv.Discard(it); } catch { }
				Plugin.Log.LogInfo("[dungeon] the flint and steel broke");
			}
			MinerInv.Sync();
			return true;
		}
		if (!IsJesseFlint(it)) return false;
		clickTaken = true;
		// Calls that are not the press still claim the click but do nothing more.
		if (!press) return true;
		attackTime = 0;
		Vector3 hand = HandPoint();
		if (ItemCooldowns.Cooling(it)) {
			// too soon: a sad little puff instead of a whole pillar
			if (FlintSteel.Ignite.Length > 0) PlayLoose(FlintSteel.Ignite[0], 0.5f, UnityEngine.Random.value * 0.3f + 1.1f);
			PlayLoose(fizz, 0.3f, 2.4f + UnityEngine.Random.value * 0.5f);
			for (int j = 0; j < 3; j++) AddFleck(FleckKind.Spark, hand + Rnd3(0.05f), new Vector3(Rnd(0.06f), 0.02f + UnityEngine.Random.value * 0.04f, Rnd(0.06f)),
				4 + UnityEngine.Random.Range(0, 4), 0.04f, null, 0.96f);
			for (int j = 0; j < 2; j++) AddFleck(FleckKind.Smoke, hand + Rnd3(0.05f), new Vector3(Rnd(0.01f), 0.025f, Rnd(0.01f)),
				10 + UnityEngine.Random.Range(0, 6), 0.08f, null, 0.96f);
			return true;
		}
		if (FlintSteel.Ignite.Length > 0) PlayLoose(FlintSteel.Ignite[0], 0.9f, UnityEngine.Random.value * 0.4f + 0.8f);
		for (int j = 0; j < 6; j++) AddFleck(FleckKind.Spark, hand + Rnd3(0.05f), new Vector3(Rnd(0.08f), 0.03f + UnityEngine.Random.value * 0.06f, Rnd(0.08f)),
			5 + UnityEngine.Random.Range(0, 5), 0.05f, null, 0.96f);
		for (int j = 0; j < 3; j++) AddFleck(FleckKind.Soul, hand + Rnd3(0.05f), new Vector3(Rnd(0.01f), 0.02f, Rnd(0.01f)),
			8 + UnityEngine.Random.Range(0, 6), 0.08f, null, 0.96f);
		// The sound and sparks above have already played. When no base is found, no cooldown is
		// set.
		if (!PillarBase(out Vector3Int hit)) {
			PlayLoose(fizz, 0.4f, 2.2f + UnityEngine.Random.value * 0.5f);
			for (int j = 0; j < 4; j++) AddFleck(FleckKind.Smoke, hand + Rnd3(0.08f), new Vector3(Rnd(0.01f), 0.03f, Rnd(0.01f)),
				12 + UnityEngine.Random.Range(0, 8), 0.12f, null, 0.96f);
			return true;
		}
		RaisePillar(hit);
		// The cooldown is set even when RaisePillar returns early on fluid, so a doused attempt
		// still costs the wait.
		ItemCooldowns.Set("Item_EnchantedFlintAndSteel", 5f);
		return true;
	}

	// Where the sparks leave: the hand holding the enchanted flint, else a point above the feet.
	Vector3 HandPoint () {
		// This prefers the right hand holding the enchanted flint, then the left; failing both, it
		// uses the right hand's object whatever it holds.
		GameObject go = heldR.go != null && IsJesseFlint(heldR.item) ? heldR.go : heldL.go != null && IsJesseFlint(heldL.item) ? heldL.go : heldR.go;
		if (go != null) return stage.InverseTransformPoint(go.transform.position);
		return pos + Vector3.up * (stature * 1.2f);
	}

	// Where the pillar stands: on the mob in sight, or else on the block aimed at.
	// The floor under it must be real, so it never floats.
	bool PillarBase (out Vector3Int c) {
		c = default;
		Vector3Int at;
		// Adding 0.1 keeps feet sitting a hair under a block top in the mob's own cell.
		if (farMob != null && farMob.Alive) at = Vector3Int.FloorToInt(farMob.p + Vector3.up * 0.1f);
		else if (farHit) at = farCell + farFace;
		else return false;   // nothing in sight: no fire in thin air
		// step off a solid block, then drop to the floor below (at most six)
		if (cells.ContainsKey(at)) at += Vector3Int.up;
		// The base drops at most six cells, and never below MinY, looking for a floor.
		for (int i = 0; i < 6 && !cells.ContainsKey(at + Vector3Int.down) && at.y > MinY; i++, at += Vector3Int.down) { }
		// The spot fails if it is still occupied or still has no floor after the drop.
		if (cells.ContainsKey(at) || !cells.ContainsKey(at + Vector3Int.down)) return false;
		if (((Vector3)at + new Vector3(0.5f, 0.5f, 0.5f) - Eye).magnitude > PillarRange) return false;
		// A falling pillar does not block a new one on the same spot.
		foreach (Pillar p in pillars) if (p.c == at && !p.falling) return false;   // one per spot
		c = at;
		return true;
	}

	void RaisePillar (Vector3Int c) {
		if (!FluidLooks()) return;
		if (fluids.TryGetValue(c, out Fluid fl)) {
			// fluid in the spot puts it out at once
			PlayAt(fizz, (Vector3)c + Vector3.one * 0.5f, 0.6f, 2f + UnityEngine.Random.value * 0.4f);
			for (int j = 0; j < 8; j++) AddFleck(FleckKind.Smoke, (Vector3)c + new Vector3(0.5f, 0.6f, 0.5f) + Rnd3(0.4f),
				new Vector3(Rnd(0.02f), 0.05f, Rnd(0.02f)), 14 + UnityEngine.Random.Range(0, 8), 0.2f, null, 0.96f);
			return;
		}
		// With eternal set, the pillar never takes the burn-out branch at age 128. It has no cells
		// yet; the base is placed by PillarsTick at age 8.
		Pillar p = new Pillar { c = c, seed = UnityEngine.Random.value * 100f, eternal = true };
		GameObject go = new GameObject("SoulGlow") { layer = layer };
		go.transform.SetParent(stage, false);
		go.transform.localPosition = (Vector3)c + new Vector3(0.5f, 1.2f, 0.5f);
		Light lt = go.AddComponent<Light>();
		lt.type = LightType.Point; lt.shadows = LightShadows.None;
		lt.cullingMask = 1 << layer; lt.color = new Color(0.35f, 0.75f, 1f);
		// Intensity starts at 0 and rises during the jet, reaching 0.6 × 7 / 8 ≈ 0.53 at age 7.
		lt.range = 7; lt.intensity = 0;
		p.light = lt;
		pillars.Add(p);
		PlayAt(FlintSteel.Crackle.Length > 0 ? FlintSteel.Crackle[0] : null, (Vector3)c + Vector3.one * 0.5f, 0.5f, 1.3f);
	}

	// ---------- spreading, and the controls ----------
	static bool Infiniburn (string id) { return id == "netherrack" || id == "magma_block"; }

	bool SoulAt (Vector3Int c, Pillar p) {
		if (cells.ContainsKey(c) || fluids.ContainsKey(c) || soulFires.ContainsKey(c) || Reserved(c) || c.y < MinY || c.y > MaxY) return false;
		// A soul cell replaces ordinary fire in the same spot.
		if (fires.Remove(c)) fireDirty = true;
		soulFires[c] = new SoulCell { p = p, born = soulClock };
		p.made.Add(c); FireSaveDirty(c);
		p.lastBorn = soulClock;
		fireDirty = true;
		return true;
	}

	void RemoveSoulCell (Vector3Int c) {
		if (!soulFires.TryGetValue(c, out SoulCell sc)) return;
		soulFires.Remove(c);
		sc.p.made.Remove(c);
		fireDirty = true;
		FireSaveDirty(c);
	}

	void SmokeAt (Vector3Int c, int n) {
		for (int i = 0; i < n; i++) AddFleck(FleckKind.Smoke,
			(Vector3)c + new Vector3(0.5f + Rnd(0.35f), UnityEngine.Random.value * 0.9f + 0.1f, 0.5f + Rnd(0.35f)),
			new Vector3(Rnd(0.02f), 0.05f + UnityEngine.Random.value * 0.03f, Rnd(0.02f)),
			16 + UnityEngine.Random.Range(0, 12), 0.16f + UnityEngine.Random.value * 0.1f, new Color(0.3f, 0.34f, 0.4f, 0.85f), 0.96f);
	}

	// Puts out one cell; putting out the base cell ends the whole pillar.
	bool PutOutSoul (Vector3Int c) {
		if (!soulFires.TryGetValue(c, out SoulCell sc)) return false;
		PlayAt(fizz, (Vector3)c + Vector3.one * 0.5f, 0.6f, 2.2f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.6f);
		if (c == sc.p.c) {
			foreach (Vector3Int k in sc.p.made.ToArray()) SmokeAt(k, 4);
			EndPillar(sc.p);
		} else {
			SmokeAt(c, 4);
			RemoveSoulCell(c);
		}
		return true;
	}

	// A block changed at c: a pillar base left without ground beneath goes out.
	void WakeSoul (Vector3Int c) {
		if (soulFires.Count == 0) return;
		void Check (Vector3Int n) {
			if (soulFires.TryGetValue(n, out SoulCell sc) && sc.p.c == n && !cells.ContainsKey(n + Vector3Int.down)) PutOutSoul(n);
		}
		// The cell above is checked too, because a block removed at c was the floor of a base at c
		// + up.
		Check(c); Check(c + Vector3Int.up);
	}

	void EndPillar (Pillar p) {
		// ToArray is needed because RemoveSoulCell takes each cell out of p.made while this loop
		// runs, and changing a List inside foreach throws.
		foreach (Vector3Int c in p.made.ToArray()) RemoveSoulCell(c);
		if (p.light != null) Destroy(p.light.gameObject);
		pillars.Remove(p);
	}

	void PillarsTick (ENT_Player pl) {
		soulClock++;
		float wNear = float.MaxValue; Vector3 wAt = Vector3.zero;
		// The loop walks backwards because EndPillar removes the current pillar from the list.
		for (int k = pillars.Count - 1; k >= 0; k--) {
			// This guards the index in case the list shrank by more than the current entry.
			if (k >= pillars.Count) continue;
			Pillar p = pillars[k];
			p.age++;
			Vector3 mid = (Vector3)p.c + new Vector3(0.5f, 0, 0.5f);
			if (p.age < PillarWarn) {   // the jet before the fire
				if (fluids.ContainsKey(p.c) || !cells.ContainsKey(p.c + Vector3Int.down)) { EndPillar(p); continue; }
				p.light.intensity = 0.6f * p.age / PillarWarn;
				// soul wisps circle the spot while the light fades in
				for (int j = 0; j < 2; j++) {
					float a = UnityEngine.Random.value * Mathf.PI * 2f, rr = 0.15f + UnityEngine.Random.value * 0.35f;
					AddFleck(FleckKind.Soul, mid + new Vector3(Mathf.Cos(a) * rr, 0.05f, Mathf.Sin(a) * rr),
						new Vector3(0, 0.02f + UnityEngine.Random.value * 0.03f, 0), 6 + UnityEngine.Random.Range(0, 6), 0.05f + UnityEngine.Random.value * 0.03f, null, 0.96f);
				}
				continue;
			}
			// At age 8 the base cell is placed. growAt of age + 2 means the second cell comes at
			// age 10 and the third at 12.
			if (p.grown == 0) {   // one cell greets the world at once
				if (!SoulAt(p.c, p)) { EndPillar(p); continue; }   // everything in the way held its blocks
				Erupt(p, mid);
				p.grown = 1; p.growAt = p.age + PillarStep;
			}
			if (!p.falling) {   // the next cell up when the one below holds it
				// i only reaches 2, so a column is at most three cells: the base and two above.
				for (int i = 1; i < PillarCells; i++) {
					Vector3Int up = p.c + Vector3Int.up * i;
					bool below = soulFires.TryGetValue(up + Vector3Int.down, out SoulCell low) && low.p == p;
					bool made = soulFires.TryGetValue(up, out SoulCell made2) && made2.p == p;
					// A cell whose cell below is gone is removed too. Because i runs upward,
					// losing the first cell also clears the second in the same tick, so the column
					// never has a gap.
					if (!below) { if (made) { SmokeAt(up, 4); RemoveSoulCell(up); } }   // the cell beneath is gone
					else if (!made && p.age >= p.growAt) {
						// Regrowth after more than 20 ticks with no new cell, on a pillar older
						// than 18, gets the burst of orbs.
						bool wake = soulClock - p.lastBorn > 20 && p.age > 18;
						if (SoulAt(up, p)) { p.growAt = p.age + PillarStep; if (wake) RegrowPuff(up); }
					}
				}
			}
			if (p.made.Count == 0) { EndPillar(p); continue; }
			// The mesh keeps rebuilding for 18 ticks after the newest cell, the same span Spring
			// needs to settle.
			if (soulClock - p.lastBorn < 18) {
				// still growing: keep the fire mesh rebuilding
				fireDirty = true;
			}
			if (!p.eternal && !p.falling && p.age >= 128) {   // a mortal pillar burns out
				p.falling = true;
				PlayAt(fizz, mid + Vector3.up, 0.7f, 1.6f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.4f);
			}
			if (p.falling) {
				if (p.light != null) p.light.intensity *= 0.85f;
				if (++p.fallClock % PillarFallStep == 0) { Vector3Int top = p.made[p.made.Count - 1]; SmokeAt(top, 5); RemoveSoulCell(top); }
				if (p.made.Count == 0) EndPillar(p);
				continue;
			}
			p.flash *= 0.75f;
			if (p.light != null) {
				int grown = p.age - PillarWarn;   // the light fades once the column stands
				p.light.intensity = (2.2f + p.flash * 4f) * Mathf.Clamp01(1f - (grown - 10) / 14f);
				// After this, p.light is null, so every later use checks it. The jet branch at age
				// < 8 can skip the check because the light is only destroyed after age 32.
				if (grown > 24) { Destroy(p.light.gameObject); p.light = null; }   // saved fires are bare cells
			}
			float d2 = (mid - pos).sqrMagnitude;
			if (d2 < wNear) { wNear = d2; wAt = mid; }
			// 1600 is 40 squared. Beyond 40 units there are no particles, but the pillar was
			// already counted as nearest for the crackle.
			if (d2 > 1600f) continue;
			// fire licks up out of the top of the column
			Vector3Int top0 = p.c;
			foreach (Vector3Int c in p.made) if (c.y > top0.y) top0 = c;
			// topY is relative to mid, whose y is p.c.y. With three cells, top0.y is c.y + 2, so
			// topY is 3.3.
			float topY = top0.y + 1f - p.c.y + 0.3f;
			if (UnityEngine.Random.value < 0.85f) AddFleck(FleckKind.Soul,
				mid + new Vector3(Rnd(0.35f), topY - 0.4f + UnityEngine.Random.value * 0.5f, Rnd(0.35f)),
				new Vector3(Rnd(0.02f), 0.07f + UnityEngine.Random.value * 0.08f, Rnd(0.02f)),
				8 + UnityEngine.Random.Range(0, 10), 0.08f + UnityEngine.Random.value * 0.06f, null, 0.96f);
			if (UnityEngine.Random.value < 0.4f) {
				Vector3Int cell = p.made[UnityEngine.Random.Range(0, p.made.Count)];
				AddFleck(FleckKind.Soul, (Vector3)cell + new Vector3(0.5f + Rnd(0.5f), UnityEngine.Random.value, 0.5f + Rnd(0.5f)),
					new Vector3(Rnd(0.015f), 0.04f + UnityEngine.Random.value * 0.04f, Rnd(0.015f)),
					6 + UnityEngine.Random.Range(0, 8), 0.06f, null, 0.96f);
			}
			if (UnityEngine.Random.value < 0.12f) AddFleck(FleckKind.Smoke,
				mid + new Vector3(Rnd(0.3f), topY + 0.1f, Rnd(0.3f)),
				new Vector3(Rnd(0.01f), 0.04f, Rnd(0.01f)), 14 + UnityEngine.Random.Range(0, 10),
				0.14f, new Color(0.25f, 0.3f, 0.36f, 0.7f), 0.96f);
		}
		if (wNear < float.MaxValue && soulClock >= nextCrackle) {
			nextCrackle = soulClock + 40 + UnityEngine.Random.Range(0, 40);
			if (FlintSteel.Crackle.Length > 0)
				PlayAt(FlintSteel.Crackle[0], wAt + Vector3.up, 0.45f, 0.8f + UnityEngine.Random.value * 0.3f);
		}
		SoulContact(pl);
	}

	// A cell growing back after a pause: a burst of soul orbs and the ignition sound.
	void RegrowPuff (Vector3Int at) {
		for (int j = 0; j < 6; j++) AddFleck(FleckKind.Soul,
			(Vector3)at + new Vector3(0.5f + Rnd(0.3f), 0.1f, 0.5f + Rnd(0.3f)),
			new Vector3(Rnd(0.03f), 0.12f + UnityEngine.Random.value * 0.08f, Rnd(0.03f)),
			8 + UnityEngine.Random.Range(0, 6), 0.09f, null, 0.96f);
		if (FlintSteel.Ignite.Length > 0)
			PlayAt(FlintSteel.Ignite[0], (Vector3)at + Vector3.one * 0.5f, 0.5f, 0.6f + UnityEngine.Random.value * 0.2f);
	}

	// The first cell's burst: a flash, the ignition roar, a ring of orbs and smoke,
	// and a shake when close by.
	void Erupt (Pillar p, Vector3 foot) {
		p.flash = 1;
		PlayAt(soulIgnite, foot + Vector3.up, 1.6f, 0.9f + UnityEngine.Random.value * 0.2f);
		if (blazeBreathe.Count > 0 && soulClock - lastRoar >= 30) {   // one roar per stretch of quiet
			lastRoar = soulClock;
			PlayAt(blazeBreathe[UnityEngine.Random.Range(0, blazeBreathe.Count)], foot + Vector3.up, 1f, 0.8f + UnityEngine.Random.value * 0.2f);
		}
		// the breath lands with the fire: near the pillar it shakes the ground and the frame
		float d = (foot - pos).magnitude;
		// Quake is 0.16 right at the pillar and falls to 0 at 14 away. Max never lowers a
		// stronger shake already running.
		quake = Mathf.Max(quake, Mathf.Lerp(0.16f, 0, Mathf.Clamp01(d / 14f)));
		for (int j = 0; j < 18; j++) {
			float a = (j / 18f) * Mathf.PI * 2 + UnityEngine.Random.value * 0.2f, sp = 0.12f + UnityEngine.Random.value * 0.08f;
			AddFleck(FleckKind.Soul, foot + new Vector3(Mathf.Cos(a) * 0.3f, 0.1f, Mathf.Sin(a) * 0.3f),
				new Vector3(Mathf.Cos(a) * sp, 0.03f + UnityEngine.Random.value * 0.04f, Mathf.Sin(a) * sp),
				8 + UnityEngine.Random.Range(0, 6), 0.1f, null, 0.86f);
		}
		for (int j = 0; j < 10; j++) AddFleck(FleckKind.Soul, foot + new Vector3(Rnd(0.3f), 0.2f, Rnd(0.3f)),
			new Vector3(Rnd(0.05f), 0.25f + UnityEngine.Random.value * 0.2f, Rnd(0.05f)),
			10 + UnityEngine.Random.Range(0, 8), 0.12f, null, 0.88f);
		for (int j = 0; j < 8; j++) AddFleck(FleckKind.Smoke, foot + new Vector3(Rnd(0.5f), 0.1f, Rnd(0.5f)),
			new Vector3(Rnd(0.06f), 0.03f, Rnd(0.06f)), 14 + UnityEngine.Random.Range(0, 8),
			0.2f, new Color(0.3f, 0.34f, 0.4f, 0.8f), 0.9f);
	}

	// ---------- damage and drawing ----------
	bool InSoulCells (Vector3 feet, float half, float tall) {
		// The 1e-5 margins keep a box that only touches a cell boundary from counting that cell.
		for (int x = Mathf.FloorToInt(feet.x - half + 1e-5f); x <= Mathf.FloorToInt(feet.x + half - 1e-5f); x++)
		for (int y = Mathf.FloorToInt(feet.y + 1e-5f); y <= Mathf.FloorToInt(feet.y + tall - 1e-5f); y++)
		for (int z = Mathf.FloorToInt(feet.z - half + 1e-5f); z <= Mathf.FloorToInt(feet.z + half - 1e-5f); z++) {
			// Cells younger than 2 ticks never hurt.
			if (soulFires.TryGetValue(new Vector3Int(x, y, z), out SoulCell sc) && soulClock - sc.born >= 2) return true;   // the flare is not fire yet
		}
		return false;
	}

	void SoulContact (ENT_Player pl) {
		if (soulFires.Count == 0) return;
		if (pl != null && !dying && InSoulCells(pos, Half, Height)) {
			Hurt(pl, PillarHurt, InFireDeath, fireHurtClips);
			// sets the player burning unless in water
			if (!InWater) soulTicks = Mathf.Max(soulTicks, SoulBurnTicks);
		}
		for (int i = mobs.Count - 1; i >= 0; i--) {
			if (i >= mobs.Count) continue;
			Mob m = mobs[i];
			if (!m.Alive) continue;
			if (!InSoulCells(m.p, m.Half, m.type.height)) continue;
			HurtMob(m, PillarHurt, null, true, m.p + Vector3.up, false, null, true);
			if (!m.type.fireImmune && !m.inWater) m.soulTicks = Mathf.Max(m.soulTicks, SoulBurnTicks);
		}
	}

	// Height factor: a damped wobble up to full height over 18 ticks.
	static float Spring (int t) {
		// From tick 18 on the factor is exactly 1, so no tail of wobble remains.
		if (t >= 18) return 1;
		// The 0.6 offset keeps frame 0 off zero height: t = 0 gives 1 − 0.81 × 0.90 ≈ 0.27.
		float x = t + 0.6f;
		return Mathf.Max(0.04f, 1 - Mathf.Exp(-0.35f * x) * Mathf.Cos(0.75f * x));
	}

	void DrawSoulFires () {
		foreach (KeyValuePair<Vector3Int, SoulCell> kv in soulFires) {
			Vector3Int c = kv.Key;
			int age = soulClock - kv.Value.born;
			int up = c.y - kv.Value.p.c.y;
			float tall = Spring(age);
			// Width grows from 0.55 to 1 over 4 ticks; at age 2 it is 0.775.
			float widen = Mathf.Lerp(0.55f, 1, Mathf.Clamp01(age / 4f));
			bool top = !soulFires.ContainsKey(c + Vector3Int.up);
			Vector3 bc = (Vector3)c + new Vector3(0.5f, 0, 0.5f);
			// Lower cells stand 5% taller so they overlap the cell above.
			float h = 1.4f * tall * (top ? 1f : 1.05f);
			for (int k = 0; k < 4; k++) {   // the same two crossed, staggered planes as a saved fire
				FluidSheet fs = fluidSheets[((up + k) % 2 == 0) ? SoulFire0 : SoulFire1];
				float a = k * Mathf.PI / 2;
				Vector3 ro = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * (0.44f * widen);
				Vector3 dir = new Vector3(Mathf.Cos(a), 0, -Mathf.Sin(a)) * (0.5f * widen);
				bool flip = ((up + k) / 2) % 2 == 0;
				float ul = flip ? 1 : 0, ur = flip ? 0 : 1;
				fs.Quad(bc + ro - dir + Vector3.up * h, bc + ro + dir + Vector3.up * h, bc + ro + dir, bc + ro - dir,
					new Vector2(ul, 0), new Vector2(ur, 0), new Vector2(ur, 1), new Vector2(ul, 1), Color.white);
			}
			for (int j = 0; j < 2; j++) {   // the cross cap, low walls kept above the ground
				float a = Mathf.PI / 4 + j * Mathf.PI / 2;
				Vector3 dir = new Vector3(Mathf.Cos(a), 0, -Mathf.Sin(a)) * (0.36f * widen);
				float y = h * (top ? 0.8f : 0.95f);
				fluidSheets[SoulCore].Quad(bc - dir + Vector3.up * y, bc + dir + Vector3.up * y, bc + dir, bc - dir,
					new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), Color.white);
			}
		}
	}

	// Soul fires are saved with the island or the mine they stand in.
	void FireSaveDirty (Vector3Int c) {
		// Changes made while settling never mark a save.
		if (settling) return;
		if (OnIsland(c)) fireSaveIsland = true; else fireSaveMine = true;
	}

	void FlushFireSave () {
		// The save flags are flushed at most once per 2 seconds of unscaled time, so a pause does
		// not stall it.
		if (!fireSaveIsland && !fireSaveMine || Time.unscaledTime < fireSaveAt) return;
		// The OR keeps island and mine flags that were already set.
		islandDirty |= fireSaveIsland; mineDirty |= fireSaveMine;
		fireSaveIsland = fireSaveMine = false;
		fireSaveAt = Time.unscaledTime + 2f;
	}
}
}
