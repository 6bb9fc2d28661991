using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using HerobrineNotRemoved;

namespace HerobrineNotRemoved
{
	public partial class DungeonWorld : MonoBehaviour
	{
		// every cell is one full block: 0 while it is air
		byte At(int x, int y, int z) { return cells.ContainsKey(new Vector3Int(x, y, z)) ? Filled : Air; }
		static bool Opaque(byte b) { return b != Air; }
		static float HeightOf(byte b) { return 1f; }
		Vector3 Eye { get { return pos + Vector3.up * EyeHeight; } }

		// biome covers: what grows on each open ground column, walked in a fixed order
		// so the same seed always plants the same.
		int Cover(int seed, string biome)
		{
			var rng = new System.Random(seed ^ 1668249202);
			var tops = MineTops();
			var order = new List<Vector2Int>(tops.Keys);
			// Sorted by x, then by z, so the random draws follow a fixed column order. Dictionary
			// order could vary, and then the same seed would plant differently.
			order.Sort((a, b) => a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
			bool pale = biome == "pale_garden";
			int placed = 0;
			foreach (var col in order)
			{
				int s = GroundY(col, tops[col]);
				if (s == int.MinValue) continue;
				var g = new Vector3Int(col.x, s, col.y);
				var top = g + Vector3Int.up;
				var gc = cells[g];
				// a pale garden turns patches of its grass into moss
				if (pale && gc.id == "grass_block" && Noise(seed + 71, col.x * 0.3f, 0f, col.y * 0.3f) > 0.45f)
				{
					gc.id = "pale_moss_block"; gc.state = "";
				}
				if (pale && gc.id == "pale_moss_block")
				{
					// Pale moss columns draw once here and never reach CoverOf.
					if (rng.NextDouble() < 0.55)
					{
						AddNatural(top, "pale_moss_carpet", PaleCarpet);
						placed++;
					}
					continue;
				}
				// The roll is drawn before the mud check, so a skipped column still uses up its
				// draws.
				var kind = CoverOf(biome, rng);
				if (kind.id == null) continue;
				// mud only ever carries short grass
				if (gc.id == "mud" && kind.id != "short_grass") continue;
				if (kind.tall)
				{
					// A tall plant needs free space two high below MaxY. Otherwise the spot gets
					// nothing.
					if (top.y + 1 > MaxY || cells.ContainsKey(top + Vector3Int.up)) continue;
					AddNatural(top, kind.id, "half=lower");
					AddNatural(top + Vector3Int.up, kind.id, "half=upper");
				}
				else AddNatural(top, kind.id, kind.state);
				placed++;
			}
			// swamp water with clear ground around it grows lily pads on it, one block up
			if (biome == "swamp")
			{
				// in an order that does not depend on how the dictionary happens to be built
				var pond = new List<Vector3Int>();
				foreach (var kv in fluids)
					if (kv.Value.kind != LavaKind && !OnIsland(kv.Key) && !fluids.ContainsKey(kv.Key + Vector3Int.up) && !cells.ContainsKey(kv.Key + Vector3Int.up))
						pond.Add(kv.Key);
				pond.Sort((a, b) => a.x == b.x ? (a.z == b.z ? a.y.CompareTo(b.y) : a.z.CompareTo(b.z)) : a.x.CompareTo(b.x));
				foreach (var spot in pond)
				{
					// Every pond spot draws once, so 30% of them get a pad.
					if (rng.NextDouble() >= 0.30) continue;
					AddNatural(spot + Vector3Int.up, "lily_pad", StateOf("lily_pad"));
					placed++;
				}
			}
			// pale gardens hang moss beards, 1-3 long, from the undersides of their leaves
			if (pale)
			{
				var beard = new List<Vector3Int>();
				foreach (var kv in cells)
					if (kv.Value.natural && kv.Value.id == "pale_oak_leaves" && !cells.ContainsKey(kv.Key + Vector3Int.down) && !fluids.ContainsKey(kv.Key + Vector3Int.down))
						beard.Add(kv.Key);
				beard.Sort((a, b) => a.x == b.x ? (a.z == b.z ? a.y.CompareTo(b.y) : a.z.CompareTo(b.z)) : a.x.CompareTo(b.x));
				foreach (var leaf in beard)
				{
					if (rng.NextDouble() >= 0.2) continue;
					int len = 1 + rng.Next(3), done = 0;
					var spots = new List<Vector3Int>();
					// A beard stops at the first filled cell or at MinY, so it can be shorter than
					// len. Only its last block is the tip.
					for (var p = leaf + Vector3Int.down; done < len && p.y >= MinY && !cells.ContainsKey(p) && !fluids.ContainsKey(p); p += Vector3Int.down, done++)
						spots.Add(p);
					for (int i = 0; i < spots.Count; i++) AddNatural(spots[i], "pale_hanging_moss", "tip=" + (i == spots.Count - 1 ? "true" : "false"));
					placed += spots.Count;
				}
			}
			// a snowy taiga lays a snow layer on every free full top block
			if (biome == "snowy_taiga")
			{
				var surface = MineTops();
				foreach (var kv in surface)
				{
					var s = new Vector3Int(kv.Key.x, kv.Value, kv.Key.y);
					var top = s + Vector3Int.up;
					// Columns that already grew a plant fail the free-top check and get no snow.
					if (!cells.TryGetValue(s, out var sc) || !Full(sc) || cells.ContainsKey(top) || fluids.ContainsKey(top) || top.y > MaxY) continue;
					AddNatural(top, "snow", "layers=1");
					if (sc.id == "grass_block") sc.state = "snowy=true";
					placed++;
				}
			}
			return placed;
		}

		// the ground block under a column's leaves and plants, or int.MinValue where nothing can grow
		int GroundY(Vector2Int col, int top)
		{
			// Looks at most 41 blocks down, and never below MinY.
			for (int y = top; y >= top - 40 && y >= MinY; y--)
			{
				if (!cells.TryGetValue(new Vector3Int(col.x, y, col.y), out var c)) continue;
				if (IsLeaves(c.id) || IsPlant(c.id)) continue;
				// The first block that is neither leaves nor plant decides the column. It must
				// take vegetation and have nothing above it.
				if (!Vegetation(c.id) || cells.ContainsKey(new Vector3Int(col.x, y + 1, col.y)) || fluids.ContainsKey(new Vector3Int(col.x, y + 1, col.y))) return int.MinValue;
				return y;
			}
			return int.MinValue;
		}

		// what a biome grows at a spot, id and blockstate - nothing where a biome has nothing.
		// `tall` plants take the space above the floor too.
		static (string id, string state, bool tall) CoverOf(string biome, System.Random rng)
		{
			(string id, string state, bool tall) One(string id) { return (id, "", false); }
			(string id, string state, bool tall) Two(string id) { return (id, "", true); }
			// Each Pick costs one more draw from rng.
			string Pick(string[] ids) { return ids[rng.Next(ids.Length)]; }
			(string id, string state, bool tall) Grass(string id)
			{
				// flower_amount runs from 1 to 4.
				return (id, "flower_amount=" + (1 + rng.Next(4)) + ",facing=" + Pick(new[] { "north", "east", "south", "west" }), false);
			}
			// one roll per spot, read against each biome's thresholds
			double roll = rng.NextDouble();
			switch (biome)
			{
				case "flower_forest":
					if (roll < 0.35) return One(Pick(SmallFlowers));
					if (roll < 0.40) return Two(Pick(new[] { "lilac", "rose_bush", "peony" }));
					if (roll < 0.50) return One("short_grass");
					return default;
				case "forest":
					if (roll < 0.25) return One("short_grass");
					if (roll < 0.29) return One(Pick(new[] { "dandelion", "poppy", "lily_of_the_valley" }));
					if (roll < 0.30) return Two(Pick(new[] { "lilac", "rose_bush", "peony" }));
					if (roll < 0.33) return One("bush");
					return default;
				case "birch_forest": case "old_growth_birch_forest":
					if (roll < 0.22) return One("short_grass");
					if (roll < 0.34) return Grass("wildflowers");
					if (roll < 0.37) return One(Pick(new[] { "dandelion", "poppy" }));
					return default;
				case "taiga":
					if (roll < 0.20) return One("short_grass");
					if (roll < 0.42) return One("fern");
					if (roll < 0.46) return Two("large_fern");
					if (roll < 0.47) return One(Pick(new[] { "dandelion", "poppy" }));
					return default;
				case "snowy_taiga":
					if (roll < 0.06) return One("short_grass");
					if (roll < 0.16) return One("fern");
					return default;
				case "windswept_forest":
					if (roll < 0.30) return One("short_grass");
					if (roll < 0.36) return One("fern");
					if (roll < 0.38) return One(Pick(new[] { "dandelion", "poppy" }));
					return default;
				case "sparse_jungle":
					if (roll < 0.40) return One("short_grass");
					if (roll < 0.58) return One("fern");
					if (roll < 0.62) return Two("tall_grass");
					if (roll < 0.66) return Two("large_fern");
					if (roll < 0.68) return One(Pick(new[] { "dandelion", "poppy" }));
					return default;
				case "savanna":
					if (roll < 0.45) return One("short_grass");
					if (roll < 0.55) return Two("tall_grass");
					if (roll < 0.57) return One("dandelion");
					return default;
				case "cherry_grove":
					if (roll < 0.32) return Grass("pink_petals");
					if (roll < 0.45) return One("short_grass");
					return default;
				case "swamp":
					if (roll < 0.20) return One("short_grass");
					if (roll < 0.25) return One("blue_orchid");
					if (roll < 0.26) return One("firefly_bush");
					return default;
				case "mangrove_swamp":
					if (roll < 0.05) return One("short_grass");
					return default;
				case "pale_garden":
					if (roll < 0.06) return One(Pick(new[] { "closed_eyeblossom", "open_eyeblossom" }));
					if (roll < 0.12) return One("short_grass");
					return default;
				default: return default;
			}
		}

		// grows one tree of the given feature at an origin, keeping only what fits between MinY and MaxY;
		// leaves it meets of its own kind just take the new state
		bool GrowNatural(string feature, Vector3Int mcOrigin, System.Random rng)
		{
			var none = new HashSet<Vector3Int>();
			var gen = new TreeGen(feature, p => TreeLook(Stage(p), false, none), MinY, MaxY, rng);
			if (!gen.Grow(mcOrigin)) return false;
			foreach (var mp in gen.order)
			{
				var p = Stage(mp);
				// Parts outside the height range are dropped, but the tree still counts as grown.
				if (p.y < MinY || p.y > MaxY) continue;
				var made = gen.placed[mp];
				// Leaves of the same kind keep their cell and only take the new state.
				if (cells.TryGetValue(p, out var old) && old.id == made.id && IsLeaves(made.id)) old.state = made.state;
				else AddNatural(p, made.id, made.state);
			}
			return true;
		}

		// the water tint of the biome at a cell, built once per biome list.
		Color WaterTintAt(Vector3Int c)
		{
			int p = PaletteAt(c);
			// Palette 0, or an index past the biome list, falls back to the default tint.
			if (p <= 0 || p >= MCData.Biomes.Length) return WaterTint;
			// The cache is rebuilt when the biome list changes length. A water colour that fails
			// to parse also takes the default tint.
			if (biomeWater == null || biomeWater.Length != MCData.Biomes.Length)
			{
				biomeWater = new Color[MCData.Biomes.Length];
				for (int i = 0; i < biomeWater.Length; i++) biomeWater[i] = ColorUtility.TryParseHtmlString(MCData.Biomes[i].water, out var c2) ? c2 : WaterTint;
			}
			return biomeWater[p];
		}

		// a furnace - the regular one or the blast furnace.
		internal static bool IsFurnace(string id) { return id == "furnace" || id == "blast_furnace"; }

		IEnumerator LoadFurnaceSounds()
		{
			for (int k = 1; k <= 5; k++)
			{
				yield return Clip("fire_crackle" + k + ".ogg", c => crackles.Add(c));
				yield return ClipAt(MCData.SoundPath("blastfurnace_blastfurnace" + k), c => blastCrackles.Add(c), false);
			}
		}

		void LoadFurnace(string line, bool island)
		{
			var f = DungeonFurnace.Load(line);
			// a saved line for a cell that is no furnace, or on the other ground, is left unread
			if (f == null || !cells.TryGetValue(f.cell, out var k) || !IsFurnace(k.id) || OnIsland(f.cell) != island) return;
			// Whether it is a blast furnace comes from the block in the cell, not from the saved
			// line.
			f.blast = k.id == "blast_furnace";
			Adopt(f);
		}

		// every furnace block on this ground that has no furnace state yet gets one
		void MakeFurnaces(bool island)
		{
			foreach (var kv in cells)
				if (IsFurnace(kv.Value.id) && !furnaces.ContainsKey(kv.Key) && OnIsland(kv.Key) == island)
					Adopt(new DungeonFurnace { cell = kv.Key, facing = FacingOf(kv.Value.state), blast = kv.Value.id == "blast_furnace" });
			foreach (var f in new List<DungeonFurnace>(furnaces.Values)) Look(f);
		}

		void Adopt(DungeonFurnace f)
		{
			f.onIsland = OnIsland(f.cell);
			// The callback captures f, so it always reports the furnace's own ground.
			f.changed = () => KeepSoon(f.onIsland);
			furnaces[f.cell] = f;
			Look(f);
		}

		static string FacingOf(string state)
		{
			foreach (var part in (state ?? "").Split(','))
				if (part.StartsWith("facing=", StringComparison.Ordinal)) return part.Substring(7);
			// A state with no facing part is read as north.
			return "north";
		}

		static string FurnaceState(string facing, bool lit) { return "facing=" + facing + ",lit=" + (lit ? "true" : "false"); }

		// set the cell's real block too, and a glow in front of it while it burns
		void Look(DungeonFurnace f)
		{
			if (!cells.TryGetValue(f.cell, out var c) || c.go == null || !MCData.Blocks.TryGetValue(f.blast ? "blast_furnace" : "furnace", out var def)) return;
			string state = FurnaceState(f.facing, f.Lit);
			// The mesh is rebuilt only when the state actually changes.
			if (c.state != state)
			{
				c.state = state;
				var mf = c.go.GetComponent<MeshFilter>();
				if (mf != null) mf.sharedMesh = MCWorld.MeshFor(def, state, 0);
				if (cutShown.ContainsKey(f.cell)) cutDirty = true;
			}
			// Inactive children are searched too, so a glow that was switched off is reused rather
			// than added again.
			var glow = c.go.GetComponentInChildren<Light>(true);
			if (f.Lit && glow == null)
			{
				var g = new GameObject("Glow") { layer = layer };
				g.transform.SetParent(c.go.transform, false);
				g.transform.localPosition = new Vector3(0.5f, 0.6f, 0.5f) + FrontOf(f.facing) * 0.7f;
				glow = g.AddComponent<Light>();
				glow.type = LightType.Point;
				glow.color = new Color(1f, 0.62f, 0.3f);
				glow.range = 5f;
				glow.intensity = 1.3f;
				glow.shadows = LightShadows.None;
				// Lights only objects on this layer.
				glow.cullingMask = 1 << layer;
			}
			if (glow != null) glow.enabled = f.Lit;
		}

		static Vector3 FrontOf(string facing)
		{
			switch (facing)
			{
				case "south": return Vector3.back;
				case "east": return Vector3.right;
				case "west": return Vector3.left;
				default: return Vector3.forward;
			}
		}

		// what the furnace he carries places is told to face: toward him,
		// so he places it with the opposite one out.
		string FurnaceFacing()
		{
			float r = aimYaw * Mathf.Deg2Rad;
			// Yaw 0 gives fz -1, which is "north", and the furnace faces "south". Yaw 90 gives fx
			// 1, which is "east", and it faces "west".
			float fx = Mathf.Sin(r), fz = -Mathf.Cos(r);
			string f = Mathf.Abs(fx) > Mathf.Abs(fz) ? (fx > 0 ? "east" : "west") : (fz > 0 ? "south" : "north");
			return f == "east" ? "west" : f == "west" ? "east" : f == "south" ? "north" : "south";
		}

		// furnaces keep burning while nobody watches: the seconds since the level was last seen settle it.
		void CatchUp(DungeonFurnace f, double seconds)
		{
			// Gaps of a twentieth of a second or less are one tick at most and are ignored.
			if (seconds <= 0.05) return;
			bool before = f.Lit;
			// 3.5 seconds unseen advance the furnace 70 ticks.
			f.Advance((long)(seconds * 20));
			if (before != f.Lit) Look(f);
		}

		void TickFurnaces(float dt)
		{
			if (furnaces.Count == 0) return;
			// Seconds are turned into ticks at 20 a second, and the remainder carries over. With
			// dt 0.125 that is 2.5 ticks: two run now and 0.5 waits.
			furnaceClock += dt * 20f;
			while (furnaceClock >= 1f)
			{
				furnaceClock -= 1f;
				foreach (var f in furnaces.Values)
				{
					if (f.Tick()) Look(f);
					// a lit furnace crackles now and then, quieter with distance
					var cl = f.blast ? blastCrackles : crackles;
					// The chance is 0.0023 per tick. At 20 ticks a second, a lit furnace crackles
					// about once every 22 seconds.
					if (f.Lit && cl.Count > 0 && UnityEngine.Random.value < 0.0023f)
					{
						// Volume drops in a straight line with distance: full at the block, 0.5 at
						// 8 blocks, silent from 16.
						float near = Mathf.Clamp01(1f - (f.cell + UnityEngine.Vector3.one * 0.5f - pos).magnitude / 16f);
						if (near > 0f) PlayLoose(cl[UnityEngine.Random.Range(0, cl.Count)], near, 1f);
					}
				}
			}
			// the open inventory lets go of a furnace that broke or is too far away.
			if (OpenFurnace != null && (OpenFurnace.removed || (OpenFurnace.cell + UnityEngine.Vector3.one * 0.5f - Eye).magnitude > 8.5f))
				MinerInvUI.Hide();
		}

		// turns small clusters of natural rock into gravel, about one for every 260 rock blocks,
		// starting half of the time from rock with an open face.
		void GravelBlobs(int seed, List<Vector3Int> rock)
		{
			if (rock.Count == 0) return;
			var rng = new System.Random(seed * 31 + 7);
			var fresh = new List<Vector3Int>();
			foreach (var p in rock)
				if (cells.TryGetValue(p, out var c) && c.natural && GravelIn(c.id))
				{
					foreach (var d in Faces)
						if (!cells.ContainsKey(p + d)) { fresh.Add(p); break; }
				}
			// Under 260 rock blocks, no blob forms. 1000 rock blocks give 3 blobs.
			int count = rock.Count / 260;
			for (int b = 0; b < count; b++)
			{
				// Exposed rock is used only when there is some. Otherwise every start comes from
				// all the rock.
				var from = fresh.Count > 0 && rng.NextDouble() < 0.5 ? fresh : rock;
				var start = from[rng.Next(from.Count)];
				// The start may already be gravel from an earlier blob, and then it is skipped.
				if (!(cells.TryGetValue(start, out var sc) && GravelIn(sc.id))) continue;
				// Aims for 6 to 14 blocks. The try limit of want×6 lets a blob boxed in by other
				// blocks stay smaller.
				int want = 6 + rng.Next(9);
				var blob = new List<Vector3Int> { start };
				for (int tries = 0; blob.Count < want && tries < want * 6; tries++)
				{
					var p = blob[rng.Next(blob.Count)] + Faces[rng.Next(Faces.Length)];
					if (blob.Contains(p) || !cells.TryGetValue(p, out var c) || !c.natural || !GravelIn(c.id)) continue;
					blob.Add(p);
				}
				foreach (var p in blob)
					if (cells.TryGetValue(p, out var c) && c.natural && !c.hard)
					{
						c.id = Gravel; c.state = "";
					}
			}
		}

		static bool GravelIn(string id)
		{
			return id == "stone" || id == "andesite" || id == "diorite" || id == "granite" || id == "deepslate" || id == "tuff";
		}

		// anything that falls: gravel and anvils.
		static bool Falls(string id) { return id == Gravel || DungeonAnvil.Is(id); }

		bool FreeToFall(Vector3Int c) { return !cells.ContainsKey(c) && c.y >= MinY && !Reserved(c); }

		// the blocks around a change check two ticks later - never in the edit itself,
		// so a cascade goes tick by tick.
		void WakeGravel(Vector3Int c)
		{
			void at(Vector3Int p)
			{
				// A cell that is already due keeps its earlier time and is not pushed later.
				if (cells.TryGetValue(p, out var cl) && Falls(cl.id) && !fallDue.ContainsKey(p)) fallDue[p] = worldTick + 2;
			}
			// Nothing is woken while settling runs.
			if (settling) return;
			at(c);
			foreach (var d in Faces) at(c + d);
		}

		// each tick, one look at whatever is due, then every falling block moves on.
		void FallTicks()
		{
			if (fallDue.Count > 0)
			{
				fallNow.Clear();
				// Due cells are gathered first because the loop below removes entries from
				// fallDue, and LetFall's WakeGravel adds new ones, which would break enumeration
				// of the dictionary.
				foreach (var kv in fallDue) if (kv.Value <= worldTick) fallNow.Add(kv.Key);
				foreach (var c in fallNow)
				{
					fallDue.Remove(c);
					if (!cells.TryGetValue(c, out var cl) || !Falls(cl.id) || !FreeToFall(c + Vector3Int.down)) continue;
					LetFall(c, cl);
				}
			}
			// Walks backward because FallTick can end a fall, and EndFall removes that block from
			// the list.
			for (int i = falling.Count - 1; i >= 0; i--) FallTick(falling[i]);
		}

		void LetFall(Vector3Int c, DungeonWorld.Cell cl)
		{
			var fb = new DungeonWorld.FallingBlock
			{
				id = cl.id, state = cl.state,
				x = c.x, z = c.z, y = c.y, lastY = c.y, startY = c.y,
			};
			// The cell is emptied before the neighbours are woken, so the block above sees the
			// gap.
			Unraise(c);
			if (cl.natural) RemeshAround(c);
			UpdateAround(c);
			Changed(c);
			WakeGravel(c);
			if (MCData.Blocks.TryGetValue(fb.id, out var def))
			{
				fb.go = new GameObject("Falling_" + fb.id) { layer = layer };
				fb.go.transform.SetParent(stage, false);
				fb.go.transform.localPosition = c;
				fb.go.AddComponent<MeshFilter>().sharedMesh = MCWorld.MeshFor(def, fb.state, 0);
				var rend = fb.go.AddComponent<MeshRenderer>();
				rend.sharedMaterial = Mat(MCData.Atlas);
				rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				rend.receiveShadows = false;
			}
			falling.Add(fb);
		}

		// drop, and land on the highest solid block passed on the way down.
		void FallTick(FallingBlock fb)
		{
			fb.lastY = fb.y;
			fb.age++;
			// Speed falls by 0.04 each tick and is then damped by 0.98 after the move.
			fb.vy -= 0.04f;
			float to = fb.y + fb.vy;
			int top = Mathf.FloorToInt(fb.y);
			// Tests every whole block between the old and the new height, so a fast block cannot
			// pass through a thin floor. It settles on top of the first one it meets, one block
			// above it.
			for (int y = top - 1; y >= Mathf.FloorToInt(to); y--)
			{
				if (!cells.ContainsKey(new Vector3Int(fb.x, y, fb.z))) continue;
				Land(fb, new Vector3Int(fb.x, y + 1, fb.z));
				return;
			}
			fb.y = to;
			fb.vy *= 0.98f;
			// A block that drops 8 below MinY or lives more than 600 ticks is removed without
			// landing.
			if (fb.y < MinY - 8 || fb.age > 600) EndFall(fb);
		}

		void Land(FallingBlock fb, Vector3Int c)
		{
			EndFall(fb);
			if (DungeonAnvil.Is(fb.id))
			{
				// The fall height is counted from where the block started. A null id means the
				// anvil did not survive, so nothing is placed.
				if ((fb.id = AnvilLands(fb.id, fb.startY - c.y, c)) == null) return;
			}
			// If something already fills the landing cell, the block drops as an item.
			if (cells.ContainsKey(c) || Reserved(c))
			{
				Pop(MCItems.Create(fb.id, 1), c);
				return;
			}
			// A landing block pushes out any fluid or fire in its cell.
			if (fluids.Remove(c)) fluidDirty = true;
			if (fires.Remove(c)) fireDirty = true;
			Raise(c, fb.id, fb.state);
			UpdateAround(c);
			Changed(c);
			WakeGravel(c);
			if (DungeonAnvil.Is(fb.id)) AnvilLandSound(c); else BlockSound(fb.id, SoundPlace);
		}

		void EndFall(FallingBlock fb)
		{
			if (fb.go != null) Destroy(fb.go);
			falling.Remove(fb);
		}

		void PoseFalling(float a)
		{
			foreach (var fb in falling)
				if (fb.go != null) fb.go.transform.localPosition = new Vector3(fb.x, Mathf.Lerp(fb.lastY, fb.y, a), fb.z);
		}

		void ClearFalling()
		{
			// Iterates over a copy because EndFall removes each block from falling.
			foreach (var fb in falling.ToArray()) EndFall(fb);
			falling.Clear(); fallDue.Clear();
		}

		// gravel's own sounds: dug and walked on.
		IEnumerator LoadGravelSounds()
		{
			for (int k = 1; k <= 4; k++)
			{
				yield return ClipAt(MCData.SoundPath("dig_gravel" + k), c => digGravel.Add(c), false);
				yield return Clip("step_gravel" + k + ".ogg", c => stepGravel.Add(c));
			}
		}

		// the camera: a distance that follows the zoom, and a pitch between the near and far
		// pitch plus the tilt, never past the highest pitch.
		float ViewDistance { get { return Mathf.Lerp(NearDistance, FarDistance, zoomShown); } }
		/// <summary>
		/// The pitch is kept between 10 and HighestPitch.
		/// </summary>
		float ViewPitch { get { return Mathf.Clamp(Mathf.Lerp(NearPitch, FarPitch, zoomShown) + tiltShown, LowestPitch, HighestPitch); } }
	}
}
