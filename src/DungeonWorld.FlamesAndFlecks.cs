/*
 * Saves and restores fires and soul-fire pillars, applies soul-fire burn damage, draws
 * camera-facing flames over burning mobs, runs short-lived particle flecks, and drives the fluid
 * tick queue. FireLines writes fires and pillars as comma-separated lines split by island, and
 * LoadFireLines rebuilds them. Flecks are made by AddFleck or AddGlyph, stepped once per world
 * tick by FlecksTick (which also drains queued crit bursts), and placed each frame by PoseFlecks,
 * which blends between last and p with the fraction a. Fluid changes go through SetFluid, whose
 * Wake call queues cells in fluidDue. RunFluidTicks then runs due cells in tick and tickSeq order,
 * and tickSeq is also used for fire scheduling.
 */
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using static HerobrineNotRemoved.MCData;
using Rewired;
using Rewired.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
	public partial class DungeonWorld : global::UnityEngine.MonoBehaviour
	{
		/// <summary>
		/// Fires become "x,y,z,FireLine,count" and each standing, non-empty pillar becomes
		/// "x,y,z,SoulLine,h0;h1;…", where each height is measured from the base. For example, a
		/// base at y 10 with made cells at y 10 and 11 gives "0;1". Only entries whose OnIsland
		/// result equals island are written.
		/// </summary>
		private global::System.Collections.Generic.List<string> FireLines(bool island)
		{
			global::System.Collections.Generic.List<string> list = new global::System.Collections.Generic.List<string>();
			foreach (global::System.Collections.Generic.KeyValuePair<Vector3Int, int> fire in fires)
			{
				if (OnIsland(fire.Key) == island)
				{
					list.Add($"{fire.Key.x},{fire.Key.y},{fire.Key.z},{FireLine},{fire.Value}");
				}
			}
			foreach (Pillar pillar in pillars)
			{
				if (OnIsland(pillar.c) == island && pillar.made.Count != 0 && !pillar.falling)
				{
					global::System.Collections.Generic.List<string> heights = new global::System.Collections.Generic.List<string>();
					foreach (Vector3Int item in pillar.made)
					{
						heights.Add((item.y - pillar.c.y).ToString());
					}
					list.Add(string.Format("{0},{1},{2},{3},{4}", pillar.c.x, pillar.c.y, pillar.c.z, SoulLine, string.Join(";", heights)));
				}
			}
			return list;
		}

		/// <summary>
		/// A null list does nothing, and a line that ParseBlock rejects is skipped.
		/// </summary>
		private void LoadFireLines(global::System.Collections.Generic.List<string> lines)
		{
			if (lines == null)
			{
				return;
			}
			foreach (string line in lines)
			{
				if (!ParseBlock(line, out var c, out var id, out var rest))
				{
					continue;
				}
				if (id == FireLine)
				{
					// A fire is restored only into an empty cell with no fire where FireCanSurvive
					// holds. A count that does not parse becomes 0 and is clamped to 0..15. Its
					// first tick is due 30 to 39 ticks ahead, because fireRng.Next(10) gives 0..9.
					if (!fires.ContainsKey(c) && EmptyAt(c) && FireCanSurvive(c))
					{
						int.TryParse(rest, out var count);
						fires[c] = Mathf.Clamp(count, 0, 15);
						fireDue[c] = (worldTick + 30 + fireRng.Next(10), tickSeq++);
						fireDirty = true;
					}
					continue;
				}
				// A pillar needs a free base with no soul fire, a block directly beneath it, and
				// FluidLooks() to be true.
				if (id != SoulLine || soulFires.ContainsKey(c) || !cells.ContainsKey(c + Vector3Int.down) || !FluidLooks())
				{
					continue;
				}
				Pillar pillar = new Pillar
				{
					c = c,
					seed = Random.value * 100f,
					eternal = true,
					age = 108,
					grown = 1,
					lastBorn = soulClock - 100
				};
				pillars.Add(pillar);
				// Each height must parse and lie in 0..PillarCells-1. A height above 0 is only
				// tried after some cell has been made, so a line whose first made cell fails
				// yields no cells. A null rest splits into one empty token, which fails to parse.
				// Each cell that SoulAt accepts has its born value set 100 back on soulClock.
				foreach (string s in (rest ?? "").Split(';'))
				{
					if (int.TryParse(s, out var height) && height >= 0 && height < PillarCells && (height == 0 || pillar.made.Count > 0) && SoulAt(c + Vector3Int.up * height, pillar))
					{
						soulFires[c + Vector3Int.up * height].born = soulClock - 100;
					}
				}
				pillar.lastBorn = soulClock - 100;
				// A pillar whose base cell was not the first one made is handed to EndPillar
				// rather than kept.
				if (pillar.made.Count == 0 || pillar.made[0] != c)
				{
					EndPillar(pillar);
				}
			}
		}

		/// <summary>
		/// Loops over a copy of pillars so that the loop does not depend on what EndPillar does to
		/// the list. fireDirty is raised only if soul fires existed. Flecks have their game objects
		/// destroyed, mob flames have their meshes destroyed, and quake goes back to 0.
		/// </summary>
		private void ClearPillars()
		{
			foreach (Pillar item in pillars.ToArray())
			{
				EndPillar(item);
			}
			pillars.Clear();
			if (soulFires.Count > 0)
			{
				fireDirty = true;
			}
			soulFires.Clear();
			foreach (Fleck fleck in flecks)
			{
				if (fleck.t != null)
				{
					global::UnityEngine.Object.Destroy(fleck.t.gameObject);
				}
			}
			flecks.Clear();
			foreach (GameObject value in mobFlames.Values)
			{
				DropFlames(value);
			}
			mobFlames.Clear();
			quake = 0f;
		}

		/// <summary>
		/// Damage falls on ticks where soulTicks, read before it is decremented, is a multiple of
		/// SoulBurnEvery. Water ends the burn at once with a fizz at pitch 1.6 ± 0.4. Any normal
		/// fireTicks are zeroed, so the two burns never run together.
		/// </summary>
		private void SoulBurnTick(ENT_Player pl, bool inWater)
		{
			if (soulTicks <= 0)
			{
				return;
			}
			if (inWater)
			{
				soulTicks = 0;
				PlayLoose(fizz, 0.7f, 1.6f + (Random.value - Random.value) * 0.4f);
				return;
			}
			if (soulTicks % SoulBurnEvery == 0)
			{
				Hurt(pl, SoulBurnHurt, OnFireDeath, fireHurtClips);
			}
			soulTicks--;
			if (fireTicks > 0)
			{
				fireTicks = 0;
			}
		}

		/// <summary>
		/// Same countdown as the player version, but fire immunity also cancels the burn, and
		/// cancelling plays no sound.
		/// </summary>
		private void MobSoulBurn(Mob m)
		{
			if (m.soulTicks <= 0)
			{
				return;
			}
			if (m.type.fireImmune || m.inWater)
			{
				m.soulTicks = 0;
				return;
			}
			m.fireTicks = 0;
			if (m.soulTicks % SoulBurnEvery == 0)
			{
				HurtMob(m, SoulBurnHurt, null, false, m.p, false, null, true);
			}
			m.soulTicks--;
		}

		private static void FlameSheets(FluidSheet[] sheets, float half, float height)
		{
			// Each quad is 1.4 units tall, scaled by size, with a new layer every 0.45. With half
			// 0.3 and height 1.8, size is 0.84 and about 2.14 units are covered, which gives five
			// quads.
			float size = half * 2f * 1.4f;
			float halfW = 0.5f;
			float y = 0f;
			float z = 0f;
			float left = height / size;
			int quad = 0;
			while (left > 0f)
			{
				float uNegX = 0f;
				float uPosX = 1f;
				// The horizontal UV flip alternates in pairs: quads 0 and 1 are mirrored, 2 and 3
				// are not, 4 and 5 are mirrored again. Even quads go to sheet 0 and odd quads to
				// sheet 1.
				if (quad / 2 % 2 == 0)
				{
					uNegX = 1f;
					uPosX = 0f;
				}
				sheets[quad % 2].Quad(new Vector3(halfW, y, z) * size, new Vector3(0f - halfW, y, z) * size, new Vector3(0f - halfW, 1.4f + y, z) * size, new Vector3(halfW, 1.4f + y, z) * size, new Vector2(uPosX, 1f), new Vector2(uNegX, 1f), new Vector2(uNegX, 0f), new Vector2(uPosX, 0f), global::UnityEngine.Color.white);
				left -= 0.45f;
				y += 0.45f;
				// Each layer is 10% narrower and 0.03 further back than the one below, in units
				// before scaling by size.
				halfW *= 0.9f;
				z -= 0.03f;
				quad++;
			}
		}

		/// <summary>
		/// Refills the given mesh in place from the sheet's lists as submesh 0 and returns that
		/// same mesh.
		/// </summary>
		private static Mesh SheetMesh(FluidSheet s, Mesh m)
		{
			m.Clear();
			m.SetVertices(s.v);
			m.SetUVs(0, s.uv);
			m.SetColors(s.col);
			m.SetTriangles(s.t, 0);
			m.RecalculateBounds();
			return m;
		}

		/// <summary>
		/// a is the frame's blend fraction between mob.last and mob.p. A mob burns while it has a
		/// body, soul or fire ticks, and a deathTime of 0. When it stops burning, its flame object
		/// is only hidden and is kept for reuse.
		/// </summary>
		private void PoseMobFlames(float a)
		{
			if (!looksOk)
			{
				return;
			}
			Vector3 camPos = stage.InverseTransformPoint(cam.transform.position);
			foreach (Mob mob in mobs)
			{
				bool soul = mob.soulTicks > 0;
				bool burning = mob.body != null && (soul || mob.fireTicks > 0) && mob.deathTime == 0;
				mobFlames.TryGetValue(mob, out var value);
				if (!burning)
				{
					if (value != null && value.activeSelf)
					{
						value.SetActive(value: false);
					}
					continue;
				}
				// Flame objects are built lazily, once per mob, with two child meshes from
				// FlameSheets. Each child owns its own mesh, which DropFlames later destroys.
				if (value == null)
				{
					value = new GameObject("MobFlames")
					{
						layer = layer
					};
					value.transform.SetParent(stage, worldPositionStays: false);
					FluidSheet[] flameSheets = new FluidSheet[2]
					{
						new FluidSheet(),
						new FluidSheet()
					};
					FlameSheets(flameSheets, mob.Half, mob.type.height);
					for (int i = 0; i < 2; i++)
					{
						GameObject obj = new GameObject("Flames" + i)
						{
							layer = layer
						};
						obj.transform.SetParent(value.transform, worldPositionStays: false);
						obj.AddComponent<MeshFilter>().sharedMesh = SheetMesh(flameSheets[i], new Mesh
						{
							name = "hnr_mob_flames"
						});
						obj.AddComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
					}
					mobFlames[mob] = value;
				}
				if (!value.activeSelf)
				{
					value.SetActive(value: true);
				}
				for (int j = 0; j < 2; j++)
				{
					MeshRenderer component = value.transform.GetChild(j).GetComponent<MeshRenderer>();
					// Soul burning takes priority over normal fire when both counters are set, and
					// child j takes animation frame j of the chosen set.
					Material material = anims[soul ? ((j == 0) ? SoulFire0 : SoulFire1) : ((j == 0) ? Fire0 : Fire1)].mat;
					if (component.sharedMaterial != material)
					{
						component.sharedMaterial = material;
					}
				}
				Vector3 at = Vector3.Lerp(mob.last, mob.p, a);
				Vector3 toCam = camPos - at;
				toCam.y = 0f;
				// Turns the object around the vertical axis only, with forward pointing away from
				// the camera. When the camera is straight above, identity is used so a zero vector
				// is never normalized.
				Quaternion quaternion = ((toCam.sqrMagnitude > 1E-06f) ? global::UnityEngine.Quaternion.LookRotation(-toCam.normalized, global::UnityEngine.Vector3.up) : global::UnityEngine.Quaternion.identity);
				value.transform.localRotation = quaternion;
				// Moves the flames toward the camera by (0.3 - n*0.02)*Half*2.8, where n =
				// int(height/(Half*2.8)). For Half 0.3 and height 1.8, size is 0.84 and n is 2, so
				// the offset is 0.26*0.84 ≈ 0.218.
				value.transform.localPosition = at + quaternion * new Vector3(0f, 0f, -(0.3f - (float)(int)(mob.type.height / (mob.Half * 2.8f)) * 0.02f) * mob.Half * 2.8f);
			}
			// Mobs are gathered in flamesGone first, because removing from mobFlames while
			// enumerating it would throw.
			flamesGone.Clear();
			foreach (global::System.Collections.Generic.KeyValuePair<Mob, GameObject> mobFlame in mobFlames)
			{
				if (mobFlame.Key.body == null || !mobs.Contains(mobFlame.Key))
				{
					flamesGone.Add(mobFlame.Key);
				}
			}
			foreach (Mob item in flamesGone)
			{
				DropFlames(mobFlames[item]);
				mobFlames.Remove(item);
			}
		}

		/// <summary>
		/// Destroys every child mesh, including those on inactive children, and then the object. A
		/// null or already destroyed object is ignored.
		/// </summary>
		private static void DropFlames(GameObject g)
		{
			if (!(g == null))
			{
				MeshFilter[] componentsInChildren = g.GetComponentsInChildren<MeshFilter>(includeInactive: true);
				foreach (MeshFilter meshFilter in componentsInChildren)
				{
					if (meshFilter.sharedMesh != null)
					{
						global::UnityEngine.Object.Destroy(meshFilter.sharedMesh);
					}
				}
				global::UnityEngine.Object.Destroy(g);
			}
		}

		private static Vector3 Rnd3(float r)
		{
			return new Vector3(Rnd(r), Rnd(r), Rnd(r));
		}

		/// <summary>
		/// One 2×2 quad centred on the origin is built on first use and cached in the static
		/// fleckQuad. It is shared by every fleck and never destroyed here.
		/// </summary>
		private static Mesh FleckQuad()
		{
			if (fleckQuad != null)
			{
				return fleckQuad;
			}
			fleckQuad = new Mesh
			{
				name = "hnr_fleck"
			};
			fleckQuad.SetVertices(new global::System.Collections.Generic.List<global::UnityEngine.Vector3>
			{
				new global::UnityEngine.Vector3(-1f, -1f, 0f),
				new global::UnityEngine.Vector3(-1f, 1f, 0f),
				new global::UnityEngine.Vector3(1f, 1f, 0f),
				new global::UnityEngine.Vector3(1f, -1f, 0f)
			});
			fleckQuad.SetUVs(0, new global::System.Collections.Generic.List<global::UnityEngine.Vector2>
			{
				new global::UnityEngine.Vector2(0f, 0f),
				new global::UnityEngine.Vector2(0f, 1f),
				new global::UnityEngine.Vector2(1f, 1f),
				new global::UnityEngine.Vector2(1f, 0f)
			});
			fleckQuad.SetColors(new global::System.Collections.Generic.List<global::UnityEngine.Color>
			{
				global::UnityEngine.Color.white,
				global::UnityEngine.Color.white,
				global::UnityEngine.Color.white,
				global::UnityEngine.Color.white
			});
			fleckQuad.SetTriangles(new int[6] { 0, 1, 2, 0, 2, 3 }, 0);
			fleckQuad.RecalculateBounds();
			return fleckQuad;
		}

		/// <summary>
		/// Silently does nothing when MostFlecks is reached or stage is missing. Smoke starts at
		/// 0.8 of size, which matches PoseFlecks at t = 0. Life is at least 1, so the divisions by
		/// life in FleckFrame and PoseFlecks stay valid.
		/// </summary>
		private void AddFleck(FleckKind kind, Vector3 at, Vector3 v, int life, float size, global::System.Nullable<global::UnityEngine.Color> col = null, float drag = 0.96f)
		{
			if (flecks.Count >= MostFlecks || stage == null)
			{
				return;
			}
			GameObject go = new GameObject("Fleck")
			{
				layer = layer
			};
			go.transform.SetParent(stage, worldPositionStays: false);
			go.transform.localPosition = at;
			go.transform.localScale = Vector3.one * size * ((kind == FleckKind.Smoke) ? 0.8f : 1f);
			if (cam != null)
			{
				go.transform.localRotation = Quaternion.Inverse(stage.rotation) * cam.transform.rotation;
			}
			go.AddComponent<MeshFilter>().sharedMesh = FleckQuad();
			Fleck item = new Fleck
			{
				t = go.transform,
				r = go.AddComponent<MeshRenderer>(),
				p = at,
				last = at,
				v = v,
				life = Mathf.Max(1, life),
				size = size,
				kind = kind,
				col = col ?? global::UnityEngine.Color.white,
				drag = drag
			};
			item.r.shadowCastingMode = ShadowCastingMode.Off;
			item.r.receiveShadows = false;
			flecks.Add(item);
			FleckFrame(item);
		}

		private void AddGlyph(Vector3 at, Vector3 v, int life, float size, global::UnityEngine.Color col, global::System.Nullable<global::UnityEngine.Vector3> to = null, float drag = 0.96f)
		{
			Sprite glyph = Trident.Glyph();
			if (glyph == null || glyph.texture == null)
			{
				return;
			}
			int count = flecks.Count;
			AddFleck(FleckKind.Glyph, at, v, life, size, col, drag);
			// AddFleck can refuse, so success is detected by a change in count, and the new fleck
			// is then the last one. frame -1 makes FleckFrame's glyph branch apply the material
			// once.
			if (flecks.Count != count)
			{
				Fleck fleck = flecks[flecks.Count - 1];
				fleck.glyph = glyph.texture;
				fleck.frame = -1;
				if (to.HasValue)
				{
					Vector3 target = to.GetValueOrDefault();
					fleck.seek = true;
					// A seeking glyph homes on a point 1.2 above the target, and off holds its
					// start position relative to that point.
					fleck.home = target + Vector3.up * 1.2f;
					fleck.off = at - fleck.home;
				}
				FleckFrame(fleck);
			}
		}

		/// <summary>
		/// Caches one material per texture and switches that texture itself to point filtering.
		/// Render queue 3000 is Unity's transparent queue.
		/// </summary>
		private static Material GlyphMat(Texture2D tex)
		{
			if (tex == null)
			{
				return null;
			}
			if (glyphMats.TryGetValue(tex, out var value) && value != null)
			{
				return value;
			}
			tex.filterMode = FilterMode.Point;
			return glyphMats[tex] = new Material(Shader.Find("Sprites/Default"))
			{
				name = "hnr_glyph_" + tex.name,
				mainTexture = tex,
				renderQueue = 3000
			};
		}

		private static Material FleckMat(string name)
		{
			if (fleckMats.TryGetValue(name, out var value) && value != null)
			{
				return value;
			}
			Texture2D tex = MobTex(name);
			// A null result is also stored, but the lookup treats a null entry as missing, so
			// MobTex is tried again on every call until it succeeds.
			return fleckMats[name] = ((tex == null) ? null : new Material(Shader.Find("Sprites/Default"))
			{
				name = "hnr_fleck_" + name,
				mainTexture = tex,
				renderQueue = 3000
			});
		}

		/// <summary>
		/// Soul, Flame, Crit and Trail always use frame 0. Spark and every other kind step through
		/// GenericFrames across their life. Glyphs have their material set only once, because frame
		/// 0 marks them done, and other kinds are only updated when the frame changes or no
		/// material is set yet.
		/// </summary>
		private void FleckFrame(Fleck k)
		{
			int frame = 0;
			string text;
			switch (k.kind)
			{
			case FleckKind.Soul:
				text = "soul_fire_flame";
				break;
			case FleckKind.Flame:
				text = "flame";
				break;
			case FleckKind.Crit:
				text = "critical_hit";
				break;
			case FleckKind.Trail:
				text = "generic_0";
				break;
			case FleckKind.Spark:
				// The frame counts down through eight images. With life 16 and age 4, frame is 2,
				// which shows GenericFrames[5].
				frame = Mathf.Clamp(k.age * 8 / k.life, 0, 7);
				text = GenericFrames[7 - frame];
				break;
			default:
				frame = Mathf.Clamp(k.age * 8 / k.life, 0, 7);
				text = GenericFrames[7 - frame];
				break;
			}
			if (k.kind == FleckKind.Glyph)
			{
				if (k.frame == 0)
				{
					return;
				}
				k.frame = 0;
				Material material = GlyphMat(k.glyph);
				if (material != null)
				{
					k.r.sharedMaterial = material;
				}
				if (fleckBlock == null)
				{
					fleckBlock = new MaterialPropertyBlock();
				}
				fleckBlock.SetColor("_Color", k.col);
				k.r.SetPropertyBlock(fleckBlock);
			}
			else
			{
				if (frame == k.frame && k.r.sharedMaterial != null)
				{
					return;
				}
				k.frame = frame;
				Material material = FleckMat(text);
				if (material != null)
				{
					k.r.sharedMaterial = material;
				}
				if (k.kind == FleckKind.Spark || k.kind == FleckKind.Smoke || k.kind == FleckKind.Crit || k.kind == FleckKind.Trail)
				{
					if (fleckBlock == null)
					{
						fleckBlock = new MaterialPropertyBlock();
					}
					// Sparks always get a fixed pale blue. Smoke, Crit and Trail use col, except
					// that pure white falls back to a translucent blue-grey.
					Color color = ((k.kind != FleckKind.Spark) ? ((k.col == global::UnityEngine.Color.white) ? new Color(0.35f, 0.37f, 0.42f, 0.85f) : k.col) : new Color(0.75f, 0.95f, 1f));
					fleckBlock.SetColor("_Color", color);
					k.r.SetPropertyBlock(fleckBlock);
				}
			}
		}

		private void CritBurst(Mob m)
		{
			// Each burst starts at tick 0, and CritsTick spawns particles for it on three
			// successive ticks.
			critBursts.Add((m, 0));
		}

		private void CritsTick()
		{
			for (int i = critBursts.Count - 1; i >= 0; i--)
			{
				var (mob, ticks) = critBursts[i];
				// Points come from the cube [-1,1]³ and those outside the unit sphere are dropped,
				// so on average about 52% of the 16 tries spawn a particle.
				for (int n = 0; n < 16; n++)
				{
					Vector3 offset = new Vector3(Random.value * 2f - 1f, Random.value * 2f - 1f, Random.value * 2f - 1f);
					if (!(offset.sqrMagnitude > 1f))
					{
						Vector3 at = mob.p + new Vector3(mob.type.width * offset.x / 4f, mob.type.height * (0.5f + offset.y / 4f), mob.type.width * offset.z / 4f);
						Vector3 v = (Rnd3(1f).normalized * ((Random.value + Random.value + 1f) * 0.15f * 0.4f) + new Vector3(0f, 0.1f, 0f)) * 0.1f + new global::UnityEngine.Vector3(offset.x, offset.y + 0.2f, offset.z) * 0.4f;
						float grey = Random.value * 0.3f + 0.6f;
						// 6 divided by a value in 0.6..1.4, truncated, gives a life of 4 to 10
						// ticks. The size works out to 0.075..0.15.
						int life = Mathf.Max(1, (int)(6f / (Random.value * 0.8f + 0.6f)));
						AddFleck(FleckKind.Crit, at, v, life, 0.1f * (Random.value * 0.5f + 0.5f) * 2f * 0.75f, new Color(grey, grey, grey), 0.7f);
					}
				}
				critBursts[i] = (mob, ++ticks);
				if (ticks >= 3)
				{
					critBursts.RemoveAt(i);
				}
			}
		}

		private void FlecksTick()
		{
			if (critBursts.Count > 0)
			{
				CritsTick();
			}
			// Walks backwards so that RemoveAt does not skip any fleck. last is saved before
			// moving so PoseFlecks can blend. A fleck is dropped once its age reaches life or its
			// transform is gone.
			for (int i = flecks.Count - 1; i >= 0; i--)
			{
				Fleck k = flecks[i];
				k.last = k.p;
				if (++k.age >= k.life || k.t == null)
				{
					if (k.t != null)
					{
						global::UnityEngine.Object.Destroy(k.t.gameObject);
					}
					flecks.RemoveAt(i);
					continue;
				}
				if (k.seek)
				{
					// rest falls from 1 to 0. The sink is (age/life)^4 * 1.2, so at half its life
					// the glyph has sunk only 0.075.
					float rest = 1f - (float)k.age / (float)k.life;
					float sink = 1f - rest;
					sink *= sink;
					sink *= sink;
					k.p = k.home + k.off * rest - Vector3.up * (sink * 1.2f);
					continue;
				}
				if (k.kind == FleckKind.Trail)
				{
					// Moves 1/(life - age) of the remaining distance each tick, so the fleck
					// reaches home on its last tick. With life 10 and age 5 it covers one fifth of
					// the gap.
					k.p += (k.home - k.p) / Mathf.Max(1, k.life - k.age);
					continue;
				}
				k.p += k.v;
				k.v *= k.drag;
				if (k.kind == FleckKind.Spark)
				{
					k.v.y -= 0.02f;
				}
				else if (k.kind == FleckKind.Crit)
				{
					k.v.y -= 0.02f;
					// Crit flecks lose 4% green and 10% blue per tick with alpha held at 1, and
					// the block is pushed every tick, not only on a frame change.
					k.col = new global::UnityEngine.Color(k.col.r, k.col.g * 0.96f, k.col.b * 0.9f, 1f);
					if (fleckBlock == null)
					{
						fleckBlock = new MaterialPropertyBlock();
					}
					fleckBlock.SetColor("_Color", k.col);
					k.r.SetPropertyBlock(fleckBlock);
				}
				else if (k.kind == FleckKind.Smoke)
				{
					k.v.y += 0.002f;
				}
				FleckFrame(k);
			}
		}

		private void PoseFlecks(float a)
		{
			if (flecks.Count == 0)
			{
				return;
			}
			Quaternion quaternion = Quaternion.Inverse(stage.rotation) * cam.transform.rotation;
			foreach (Fleck fleck in flecks)
			{
				if (!(fleck.t == null))
				{
					float t = ((float)fleck.age + a) / (float)fleck.life;
					// Smoke grows from 0.8 to 1.4 times size, sparks and glyphs keep size, and
					// other kinds shrink to half by the end (1 - t²/2).
					float size = ((fleck.kind == FleckKind.Smoke) ? (fleck.size * (0.8f + t * 0.6f)) : ((fleck.kind != FleckKind.Spark && fleck.kind != FleckKind.Glyph) ? (fleck.size * (1f - t * t * 0.5f)) : fleck.size));
					fleck.t.localPosition = global::UnityEngine.Vector3.Lerp(fleck.last, fleck.p, a);
					fleck.t.localRotation = quaternion;
					fleck.t.localScale = Vector3.one * size;
				}
			}
		}

		/// <summary>
		/// Loads blaze_breathe1 to 4 in order, then soul_ignite, waiting on each Clip before the
		/// next one starts.
		/// </summary>
		private global::System.Collections.IEnumerator LoadFlintSounds()
		{
			for (int i = 1; i <= 4; i++)
			{
				yield return Clip("blaze_breathe" + i + ".ogg", delegate(AudioClip c)
				{
					blazeBreathe.Add(c);
				});
			}
			yield return Clip("soul_ignite.ogg", delegate(AudioClip c)
			{
				soulIgnite = c;
			});
		}

		/// <summary>
		/// A source is always full at amount 8.
		/// </summary>
		private static Fluid SourceOf(byte kind)
		{
			return new Fluid
			{
				kind = kind,
				amount = 8,
				source = true
			};
		}

		private static Fluid Flowing(byte kind, int amount, bool falling)
		{
			return new Fluid
			{
				kind = kind,
				amount = (byte)amount,
				falling = falling
			};
		}

		/// <summary>
		/// Kind 2 is lava: it ticks every 30 ticks, loses 2 per step and looks 2 cells
		/// for a slope. Water uses 5, 1 and 4.
		/// </summary>
		private static int TickDelay(byte kind)
		{
			if (kind != LavaKind)
			{
				return 5;
			}
			return 30;
		}

		private static int DropOff(byte kind)
		{
			if (kind != LavaKind)
			{
				return 1;
			}
			return 2;
		}

		private static int SlopeFind(byte kind)
		{
			if (kind != LavaKind)
			{
				return 4;
			}
			return 2;
		}

		/// <summary>
		/// A cell with no entry gives the default Fluid.
		/// </summary>
		private Fluid FluidAt(Vector3Int c)
		{
			if (!fluids.TryGetValue(c, out var value))
			{
				return default(Fluid);
			}
			return value;
		}

		private bool IsSourceOf(Vector3Int c, byte kind)
		{
			return fluids.TryGetValue(c, out var value) && value.kind == kind && value.source;
		}

		/// <summary>
		/// A cell stops fluid if it holds a block or lies above MaxY, and otherwise when Reserved
		/// says so.
		/// </summary>
		private bool FluidWall(Vector3Int c)
		{
			if (!cells.ContainsKey(c) && c.y <= MaxY)
			{
				return Reserved(c);
			}
			return true;
		}

		/// <summary>
		/// A cell under the same kind of fluid counts as full height 1, an uncovered cell uses its
		/// Own value, and a cell with no fluid gives 0.
		/// </summary>
		private float FluidHeight(Vector3Int c)
		{
			if (!fluids.TryGetValue(c, out var here))
			{
				return 0f;
			}
			if (!fluids.TryGetValue(c + Vector3Int.up, out var above) || above.kind != here.kind)
			{
				return here.Own;
			}
			return 1f;
		}

		private void LaySource(Vector3Int c, bool lava)
		{
			if (!FluidWall(c) && c.y >= MinY)
			{
				SetFluid(c, SourceOf(lava ? LavaKind : WaterKind));
			}
		}

		/// <summary>
		/// Cells below MinY are ignored. Clearing a cell that has no fluid, or writing the same
		/// value again, returns without waking anything. Writing fluid also removes any fire and
		/// soul fire in that cell.
		/// </summary>
		private void SetFluid(Vector3Int c, Fluid f)
		{
			if (c.y < MinY)
			{
				return;
			}
			if (f.Empty)
			{
				if (!fluids.Remove(c))
				{
					return;
				}
			}
			else
			{
				if (fluids.TryGetValue(c, out var value) && value.Equals(f))
				{
					return;
				}
				fluids[c] = f;
				if (fires.Remove(c))
				{
					fireDirty = true;
				}
				PutOutSoul(c);
			}
			fluidDirty = true;
			Wake(c);
		}

		/// <summary>
		/// Reschedules the fluid at c and in each NeighbourOrder cell. ShouldSpreadLiquid may turn
		/// lava into a block as a side effect. A neighbour fire is removed if it can no longer
		/// survive, and otherwise only marks fire as dirty.
		/// </summary>
		private void Wake(Vector3Int c)
		{
			WakeGravel(c);
			WakeSoul(c);
			WakeLeaves(c);
			if (fluids.TryGetValue(c, out var value) && ShouldSpreadLiquid(c))
			{
				ScheduleFluid(c, value.kind, TickDelay(value.kind));
			}
			if (fires.ContainsKey(c))
			{
				fireDirty = true;
			}
			Vector3Int[] neighbourOrder = NeighbourOrder;
			foreach (Vector3Int dir in neighbourOrder)
			{
				Vector3Int next = c + dir;
				if (fluids.TryGetValue(next, out var nextFluid))
				{
					fluidDirty = true;
					if (ShouldSpreadLiquid(next))
					{
						ScheduleFluid(next, nextFluid.kind, TickDelay(nextFluid.kind));
					}
				}
				else if (fires.ContainsKey(next))
				{
					if (!FireCanSurvive(next))
					{
						RemoveFire(next);
					}
					else
					{
						fireDirty = true;
					}
				}
			}
		}

		/// <summary>
		/// Lava touching water in any LavaMeets direction hardens: a source becomes obsidian and
		/// flowing lava becomes cobblestone, with a fizz. It then returns false so nothing is
		/// scheduled. Cells with no fluid, or non-lava, return true.
		/// </summary>
		private bool ShouldSpreadLiquid(Vector3Int c)
		{
			if (!fluids.TryGetValue(c, out var value) || value.kind != LavaKind)
			{
				return true;
			}
			Vector3Int[] lavaMeets = LavaMeets;
			foreach (Vector3Int dir in lavaMeets)
			{
				if (fluids.TryGetValue(c + dir, out var other) && other.kind == WaterKind)
				{
					FluidBlock(c, value.source ? "obsidian" : "cobblestone");
					Fizz(c);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Removes the fluid and any fire. A block is placed only if the cell is empty and the id
		/// is known. Then Record and Wake run, so neighbours react to the new solid cell.
		/// </summary>
		private void FluidBlock(Vector3Int c, string id)
		{
			fluids.Remove(c);
			if (fires.Remove(c))
			{
				fireDirty = true;
			}
			fluidDirty = true;
			if (!cells.ContainsKey(c) && MCData.Blocks.ContainsKey(id))
			{
				Raise(c, id, "");
			}
			Record(c);
			Wake(c);
		}

		private void Fizz(Vector3Int c)
		{
			PlayAt(fizz, (Vector3)c + Vector3.one * 0.5f, 0.5f, 2.6f + (Random.value - Random.value) * 0.8f);
		}

		private void ScheduleFluid(Vector3Int c, byte kind, int delay)
		{
			// An entry that already exists for the same kind is kept, so repeated wakes never push
			// its due tick later. Only a change of kind replaces it.
			if (!fluidDue.TryGetValue(c, out var value) || value.Item3 != kind)
			{
				fluidDue[c] = (worldTick + delay, tickSeq++, kind);
			}
		}

		private void RunFluidTicks()
		{
			dueNow.Clear();
			foreach (KeyValuePair<Vector3Int, (long, long, byte)> item in fluidDue)
			{
				if (item.Value.Item1 <= worldTick)
				{
					dueNow.Add((item.Value.Item1, item.Value.Item2, item.Key));
				}
			}
			if (dueNow.Count == 0)
			{
				return;
			}
			// Due cells run oldest tick first, and tickSeq keeps insertion order among cells due
			// on the same tick.
			dueNow.Sort((a, b) => (a.Item1 != b.Item1) ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
			dueRun.Clear();
			dueRun.AddRange(dueNow);
			foreach (var due in dueRun)
			{
				Vector3Int cell = due.Item3;
				if (fluidDue.TryGetValue(cell, out var value))
				{
					// The entry is removed before FluidTick runs so the tick can queue the cell
					// afresh. It is skipped if the cell's fluid has gone or is no longer the
					// scheduled kind.
					fluidDue.Remove(cell);
					if (fluids.TryGetValue(cell, out var fluid) && fluid.kind == value.Item3)
					{
						FluidTick(cell, fluid);
					}
				}
			}
		}

		/// <summary>
		/// Sources never change themselves, they only spread. A flowing cell is replaced by what
		/// NewLiquid computes. SetFluid's Wake may already have queued a same-kind entry at
		/// TickDelay, and ScheduleFluid then keeps that entry over delay. Spread runs even when the
		/// cell has just emptied.
		/// </summary>
		private void FluidTick(Vector3Int c, Fluid fs)
		{
			if (!fs.source)
			{
				Fluid mine = NewLiquid(c, fs.kind);
				int delay = SpreadDelay(c, fs, mine);
				if (mine.Empty)
				{
					SetFluid(c, default(Fluid));
					fs = mine;
				}
				else if (!mine.Equals(fs))
				{
					SetFluid(c, mine);
					ScheduleFluid(c, mine.kind, delay);
					fs = mine;
				}
			}
			Spread(c, fs);
		}
	}
}
