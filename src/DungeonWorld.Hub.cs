/*
 * Builds a bedrock hub island as a map of voxel cells, merges its visible faces into one mesh per
 * material, and adds a directional light plus the block outline and crack overlay used for
 * targeting. The rest serves play on that map: deciding which items can be placed, raising a
 * placed block as its own object, cutting a flat face texture from the block atlas, choosing dig
 * and step sounds, turning and zooming the orbit view, and ray picking against the cells. The
 * `cells` dictionary is the shared state: `BuildHub` and `Raise` fill it, while `Pick`, `PickUp`,
 * `SeenFace` and `Under` read it. `BuildHub` must run first; it calls `Flush` only after every
 * `Box` call and then calls `BuildAim`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved;

public partial class DungeonWorld : MonoBehaviour
{
	private void BuildHub()
	{
		MCData.Load();
		bedrockTex = Tex(Bedrock);
		safetyTex = Tex("bedrock_safety");
		emeraldTex = MinerPickaxe.Load(Path.Combine(Emeralds.Dir, "emerald_block.png"));
		// Gives an angle-to-roughness curve with values in [0,1). The fixed seed makes the
		// island's ragged edge the same on every run.
		Func<float, float> wear = Worn(20261103, 16);
		// The radii shrink with depth so the island tapers downward. The wear term can pull each
		// layer's edge in by up to 1.4.
		float[] radii = new float[6] { 7.8f, 6.9f, 5.7f, 4.3f, 2.9f, 1.5f };
		// Runs over the longer of the two tables, so safe-zone layers can reach below the bottom
		// of the island's cone.
		for (int depth = 0; depth < Mathf.Max(radii.Length, SafeTaper.Length); depth++)
		{
			for (int x = -HubR; x <= HubR; x++)
			{
				for (int z = -HubR; z <= HubR; z++)
				{
					// Each layer's centre moves by (0.75, 0.5) per step down, so the underside
					// leans sideways; at depth 2 the centre is at (1.5, 1).
					float dx = x - depth * 0.75f;
					float dz = z - depth * 0.5f;
					Vector3Int at = new Vector3Int(x, -depth, z);
					// A cell is filled if it lies inside its layer's worn radius, or inside the
					// top-layer disc x²+z²<30 (radius about 5.48, unaffected by wear), or inside
					// the safe zone. Adding depth*1.3 to the angle rotates the notches from layer
					// to layer.
					if ((depth < radii.Length && Mathf.Sqrt(dx * dx + dz * dz) <= radii[depth] - 1.4f * wear(Mathf.Atan2(dz, dx) + depth * 1.3f)) || (depth == 0 && x * x + z * z < 30f) || InSafe(x, z, depth))
					{
						cells[at] = new Cell
						{
							id = (Reserved(at) ? Safety : Bedrock)
						};
					}
				}
			}
		}
		Material bedrockMat = Mat(bedrockTex);
		Material safetyMat = Mat(safetyTex);
		foreach (KeyValuePair<Vector3Int, Cell> cell in cells)
		{
			Vector3Int key = cell.Key;
			Material mat = ((cell.Value.id == Safety) ? safetyMat : bedrockMat);
			// The callback is asked once per face direction and returns null when a neighbour
			// fills that side. Faces between two filled cells are never emitted.
			Box(key, key + Vector3.one, (int i) => (!cells.ContainsKey(key + Vector3Int.RoundToInt(Dirs[i]))) ? new ValueTuple<Material, Rect>?((mat, Whole)) : null);
		}
		// Must come after all `Box` calls, because it turns the accumulated sheets into meshes and
		// then empties them.
		Flush("Bedrock");
		islandCols.Clear();
		// Records the x,z of each Bedrock cell. Safety cells are skipped.
		foreach (KeyValuePair<Vector3Int, Cell> entry in cells)
		{
			if (entry.Value.id == Bedrock)
			{
				islandCols.Add(new Vector2Int(entry.Key.x, entry.Key.z));
			}
		}
		crack = SpaceFracture.Floor(stage, new Vector3(0.5f, CrackY, 0.5f), 0.8f, 0.6f, layer, 20261103);
		Light sun = new GameObject("Sun").AddComponent<Light>();
		sun.transform.SetParent(stage, worldPositionStays: false);
		sun.transform.localRotation = Quaternion.Euler(55f, -35f, 0f);
		sun.type = LightType.Directional;
		sun.color = new Color(0.92f, 0.9f, 1f);
		sun.intensity = 0.8f;
		sun.shadows = LightShadows.None;
		// The light reaches only objects on the stage's layer.
		sun.cullingMask = 1 << layer;
		BuildAim();
		Plugin.Log.LogInfo($"[dungeon] the hub: {cells.Count} bedrock, {islandCols.Count} columns of it the island's");
	}

	private void Flush(string name)
	{
		// Makes one mesh object per material sheet. The UInt32 index format lets a sheet go past
		// 65535 vertices.
		foreach (KeyValuePair<Material, Sheet> sheet in sheets)
		{
			Mesh mesh = new Mesh
			{
				name = "hnr_dungeon_" + name,
				indexFormat = IndexFormat.UInt32
			};
			mesh.SetVertices(sheet.Value.v);
			mesh.SetNormals(sheet.Value.n);
			mesh.SetUVs(0, sheet.Value.uv);
			mesh.SetTriangles(sheet.Value.t, 0);
			mesh.RecalculateBounds();
			GameObject gameObject = new GameObject(name);
			gameObject.transform.SetParent(stage, worldPositionStays: false);
			gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
			MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = sheet.Key;
			renderer.shadowCastingMode = ShadowCastingMode.Off;
		}
		// Clearing here keeps the next `Flush` from emitting these faces a second time.
		sheets.Clear();
	}

	private void BuildAim()
	{
		List<Vector3> outlineVerts = new List<Vector3>();
		List<int> outlineTris = new List<int>();
		// Three axes times two times two sides gives the 12 edges of a unit cube. Each edge is a
		// bar 0.03 thick that spans -0.002 to 1.002, just outside the block faces.
		for (int axis = 0; axis < 3; axis++)
		{
			for (int side1 = 0; side1 < 2; side1++)
			{
				for (int side2 = 0; side2 < 2; side2++)
				{
					Vector3 from = Vector3.zero;
					Vector3 to = Vector3.zero;
					int next = (axis + 1) % 3;
					int last = (axis + 2) % 3;
					from[axis] = -0.002f;
					to[axis] = 1.002f;
					from[next] = (to[next] = ((side1 == 0) ? (-0.002f) : 1.002f));
					from[last] = (to[last] = ((side2 == 0) ? (-0.002f) : 1.002f));
					AddBox(outlineVerts, outlineTris, Vector3.Min(from, to) - Vector3.one * 0.015f, Vector3.Max(from, to) + Vector3.one * 0.015f);
				}
			}
		}
		Mesh mesh = new Mesh
		{
			name = "hnr_dungeon_outline"
		};
		mesh.SetVertices(outlineVerts);
		// The vertex colours are all white, so the material colour (black at 0.4 alpha) decides
		// the tint.
		List<Color> colors = new List<Color>();
		foreach (Vector3 vertex in outlineVerts)
		{
			colors.Add(Color.white);
		}
		mesh.SetColors(colors);
		mesh.SetTriangles(outlineTris, 0);
		mesh.RecalculateBounds();
		GameObject outlineObject = new GameObject("BlockOutline");
		outlineObject.transform.SetParent(stage, worldPositionStays: false);
		outlineObject.AddComponent<MeshFilter>().sharedMesh = (fullOutline = mesh);
		MeshRenderer renderer = outlineObject.AddComponent<MeshRenderer>();
		renderer.sharedMaterial = new Material(Shader.Find("Sprites/Default"))
		{
			name = "hnr_dungeon_outline",
			color = new Color(0f, 0f, 0f, 0.4f),
			renderQueue = 3001
		};
		renderer.shadowCastingMode = ShadowCastingMode.Off;
		Shader shader = Shader.Find("UI/Default");
		// The see-through overlay is built only when the UI/Default shader can be found. Without
		// it, `outlineFace` is left unset.
		if (shader != null)
		{
			List<Vector3> faceVerts = new List<Vector3>();
			List<int> faceTris = new List<int>();
			// These four bars frame a square at y=0.502 around the origin. The child is offset by
			// 0.5 so the frame sits on the top face of the outlined cell.
			AddBox(faceVerts, faceTris, new Vector3(-0.502f, 0.502f, -0.502f) - Vector3.one * 0.015f, new Vector3(0.502f, 0.502f, -0.502f) + Vector3.one * 0.015f);
			AddBox(faceVerts, faceTris, new Vector3(-0.502f, 0.502f, 0.502f) - Vector3.one * 0.015f, new Vector3(0.502f, 0.502f, 0.502f) + Vector3.one * 0.015f);
			AddBox(faceVerts, faceTris, new Vector3(-0.502f, 0.502f, -0.502f) - Vector3.one * 0.015f, new Vector3(-0.502f, 0.502f, 0.502f) + Vector3.one * 0.015f);
			AddBox(faceVerts, faceTris, new Vector3(0.502f, 0.502f, -0.502f) - Vector3.one * 0.015f, new Vector3(0.502f, 0.502f, 0.502f) + Vector3.one * 0.015f);
			Mesh faceMesh = new Mesh
			{
				name = "hnr_dungeon_outline_face"
			};
			faceMesh.SetVertices(faceVerts);
			List<Color> faceColors = new List<Color>();
			foreach (Vector3 vertex in faceVerts)
			{
				faceColors.Add(Color.white);
			}
			faceMesh.SetColors(faceColors);
			faceMesh.SetTriangles(faceTris, 0);
			faceMesh.RecalculateBounds();
			GameObject through = new GameObject("Through")
			{
				layer = outlineObject.layer
			};
			through.transform.SetParent(outlineObject.transform, worldPositionStays: false);
			through.transform.localPosition = Vector3.one * 0.5f;
			through.AddComponent<MeshFilter>().sharedMesh = faceMesh;
			MeshRenderer throughRenderer = through.AddComponent<MeshRenderer>();
			Material material = new Material(shader)
			{
				name = "hnr_dungeon_outline_through",
				color = new Color(1f, 1f, 1f, 0.45f),
				renderQueue = 3002
			};
			// 5 is `CompareFunction.Greater`, so this mesh draws only where it lies behind depth
			// already written, showing the frame through blocks. Queue 3002 draws it after the
			// outline.
			material.SetFloat("unity_GUIZTestMode", 5f);
			throughRenderer.sharedMaterial = material;
			throughRenderer.shadowCastingMode = ShadowCastingMode.Off;
			outlineFace = through.transform;
		}
		outline = outlineObject.transform;
		// Stays hidden until a block is targeted.
		outlineObject.SetActive(value: false);
		// Loads one crack texture per slot in `stages`, numbered from 0.
		for (int i = 0; i < stages.Length; i++)
		{
			stages[i] = MCData.Gui($"block_destroy_stage_{i}.png");
		}
		GameObject crumbleObject = new GameObject("Crumble");
		crumbleObject.transform.SetParent(stage, worldPositionStays: false);
		// Scaled slightly larger than a block so the crack overlay does not z-fight with the
		// block's faces. Queue 2999 draws it before the outline.
		crumbleObject.transform.localScale = Vector3.one * 1.004f;
		crumbleObject.AddComponent<MeshFilter>().sharedMesh = Cube();
		MeshRenderer crumbleRenderer = crumbleObject.AddComponent<MeshRenderer>();
		Material sharedMaterial = (crumbleMat = new Material(Shader.Find("Sprites/Default"))
		{
			name = "hnr_dungeon_crumble",
			renderQueue = 2999
		});
		crumbleRenderer.sharedMaterial = sharedMaterial;
		crumbleRenderer.shadowCastingMode = ShadowCastingMode.Off;
		crumble = crumbleObject.transform;
		crumbleObject.SetActive(value: false);
	}

	/// <summary>
	/// Appends six quads, 24 vertices and 36 indices per call. The winding of each face is flipped
	/// when needed so that its front side points along its direction.
	/// </summary>
	private static void AddBox(List<Vector3> v, List<int> t, Vector3 min, Vector3 max)
	{
		Vector3 center = (min + max) * 0.5f;
		Vector3 half = (max - min) * 0.5f;
		Vector3[] dirs = Dirs;
		foreach (Vector3 dir in dirs)
		{
			// For the ±y faces the usual up vector would be parallel to the face direction, so
			// forward is used as the second axis instead.
			Vector3 up = ((Mathf.Abs(dir.y) > 0.5f) ? Vector3.forward : Vector3.up);
			Vector3 right = Vector3.Scale(Vector3.Cross(dir, up), half);
			Vector3 upScaled = Vector3.Scale(up, half);
			Vector3 faceCenter = center + Vector3.Scale(dir, half);
			int start = v.Count;
			v.Add(faceCenter - right - upScaled);
			v.Add(faceCenter + right - upScaled);
			v.Add(faceCenter + right + upScaled);
			v.Add(faceCenter - right + upScaled);
			// If the normal implied by the vertex order agrees with `dir`, the order is kept.
			// Otherwise both triangles are reversed.
			if (Vector3.Dot(Vector3.Cross(v[start + 1] - v[start], v[start + 2] - v[start]), dir) >= 0f)
			{
				t.AddRange(new int[6]
				{
					start,
					start + 1,
					start + 2,
					start,
					start + 2,
					start + 3
				});
			}
			else
			{
				t.AddRange(new int[6]
				{
					start,
					start + 2,
					start + 1,
					start,
					start + 3,
					start + 2
				});
			}
		}
	}

	/// <summary>
	/// Builds the mesh once and shares it through the static field.
	/// </summary>
	private static Mesh Cube()
	{
		if (cube != null)
		{
			return cube;
		}
		return cube = CommandBlock.Cube(0, 0, 0, 1);
	}

	/// <summary>
	/// The emerald block is always placeable and null never is. Any other id is placeable only if
	/// it appears in `MCData.Blocks`.
	/// </summary>
	private static bool Placeable(string id)
	{
		if (!(id == EmeraldBlock))
		{
			if (id != null)
			{
				return MCData.Blocks.ContainsKey(id);
			}
			return false;
		}
		return true;
	}

	private static string PlaceableId(Item it)
	{
		if (it is null)
		{
			return null;
		}
		// The emerald block is recognised by its prefab name before the generic item-id lookup.
		if (it.prefabName == "Item_EmeraldBlock")
		{
			return EmeraldBlock;
		}
		string id = MCItems.IdOf(it);
		if (!Placeable(id))
		{
			return null;
		}
		return id;
	}

	/// <summary>
	/// Bedrock and Safety share one definition and the emerald block has its own. Any other id is
	/// mapped through `SignItemOf` before lookup, and null is passed on as null.
	/// </summary>
	private static MCItemDef Def(string id)
	{
		if (IsBedrock(id))
		{
			return BedrockDef;
		}
		if (!(id == EmeraldBlock))
		{
			return MCData.Def((id == null) ? null : SignItemOf(id));
		}
		return EmeraldDef;
	}

	private static bool IsBedrock(string id)
	{
		if (!(id == Bedrock))
		{
			return id == Safety;
		}
		return true;
	}

	/// <summary>
	/// Unlike the merged hub terrain, each raised block becomes its own GameObject and is recorded
	/// in `cells`.
	/// </summary>
	private void Raise(Vector3Int c, string id, string state)
	{
		PutOutSoul(c);
		Vector3 offset = Vector3.zero;
		Mesh mesh;
		Material material;
		if (id == EmeraldBlock)
		{
			mesh = Cube();
			material = Mat(emeraldTex);
			// The shared cube is shifted by half a block, whereas block-model meshes are placed at
			// the cell corner.
			offset = Vector3.one * 0.5f;
		}
		else
		{
			// An unknown id returns here before anything is created or recorded, though
			// `PutOutSoul` has already run.
			if (!MCData.Blocks.TryGetValue(id, out var def))
			{
				return;
			}
			mesh = MCWorld.MeshFor(def, state, PaletteAt(c));
			material = Mat(MCData.Atlas);
		}
		GameObject block = new GameObject(id)
		{
			layer = layer
		};
		block.transform.SetParent(stage, worldPositionStays: false);
		block.transform.localPosition = (Vector3)c + offset;
		block.AddComponent<MeshFilter>().sharedMesh = mesh;
		MeshRenderer renderer = block.AddComponent<MeshRenderer>();
		renderer.sharedMaterial = material;
		renderer.shadowCastingMode = ShadowCastingMode.Off;
		renderer.receiveShadows = false;
		cells[c] = new Cell
		{
			id = id,
			state = state,
			go = block
		};
		if (OnIsland(c))
		{
			islandBuilt.Add(c);
		}
		// Keeps `topY` one above the highest raised block. `PickUp` scans up to this value.
		topY = Mathf.Max(topY, c.y + 1);
		Track(c, id);
		Dress(c, cells[c]);
	}

	private static bool InSafe(int x, int z, int k)
	{
		// At depth 0, anything closer than `SafeLeast` is always safe. Lower layers use the worn
		// radius scaled by `SafeTaper[k]`, and no layer past the end of that table is safe.
		float dist = Mathf.Sqrt(x * x + z * z);
		if (k == 0 && dist < SafeLeast)
		{
			return true;
		}
		if (k < SafeTaper.Length)
		{
			return dist <= (SafeRadius - SafeWorn * SafeEdge(Mathf.Atan2(z, x))) * SafeTaper[k];
		}
		return false;
	}

	private static bool Reserved(Vector3Int c)
	{
		return InSafe(c.x, c.z, 0);
	}

	private static Func<float, float> Worn(int seed, int places)
	{
		System.Random rng = new System.Random(seed);
		float[] bump = new float[places];
		for (int i = 0; i < places; i++)
		{
			bump[i] = (float)rng.NextDouble();
		}
		// One full turn is split into `places` segments. Neighbouring random values are blended
		// with smoothstep, and the modulo makes 2π join back to 0. With 16 places, a = π/4 gives
		// at = 2, t = 0, so the result is `bump[2]`.
		return delegate(float a)
		{
			float at = Mathf.Repeat(a / (MathF.PI * 2f), 1f) * places;
			int index = (int)at;
			float t = at - index;
			return Mathf.Lerp(bump[index % places], bump[(index + 1) % places], t * t * (3f - 2f * t));
		};
	}

	private Texture2D FaceTex(string id)
	{
		if (id == Bedrock)
		{
			return bedrockTex;
		}
		if (id == Safety)
		{
			return safetyTex;
		}
		if (id == EmeraldBlock)
		{
			return emeraldTex;
		}
		if (faceTex.TryGetValue(id, out var tex))
		{
			return tex;
		}
		tex = null;
		try
		{
			if (MCData.Blocks.TryGetValue(id, out var def) && MCData.Atlas != null && def.states != null && def.states.Length != 0)
			{
				// Takes the first quad with a full set of UVs. A side-facing quad (|n.y| < 0.5)
				// replaces a top or bottom one, so a side face wins whenever the block has one.
				MCQuad side = null;
				MCQuad[] quads = def.states[0].quads ?? new MCQuad[0];
				foreach (MCQuad quad in quads)
				{
					if (quad != null && quad.uv != null && quad.uv.Length >= 8 && (side == null || (quad.n != null && Mathf.Abs(quad.n[1]) < 0.5f && side.n != null && Mathf.Abs(side.n[1]) >= 0.5f)))
					{
						side = quad;
					}
				}
				if (side != null)
				{
					// Converts the quad's UV bounds into a pixel rectangle at least 1×1. For
					// example, u from 0.25 to 0.3125 on a 256-wide atlas gives x = 64 and a width
					// of 16.
					float uMin = Mathf.Min(side.uv[0], side.uv[2], side.uv[4], side.uv[6]);
					float uMax = Mathf.Max(side.uv[0], side.uv[2], side.uv[4], side.uv[6]);
					float vMin = Mathf.Min(side.uv[1], side.uv[3], side.uv[5], side.uv[7]);
					float vMax = Mathf.Max(side.uv[1], side.uv[3], side.uv[5], side.uv[7]);
					Texture2D atlas = Readable(MCData.Atlas);
					int x = Mathf.RoundToInt(uMin * atlas.width);
					int y = Mathf.RoundToInt(vMin * atlas.height);
					int width = Mathf.Max(1, Mathf.RoundToInt((uMax - uMin) * atlas.width));
					int height = Mathf.Max(1, Mathf.RoundToInt((vMax - vMin) * atlas.height));
					Texture2D face = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false);
					face.filterMode = FilterMode.Point;
					face.wrapMode = TextureWrapMode.Clamp;
					face.name = "hnr_dungeon_" + id;
					tex = face;
					tex.SetPixels(atlas.GetPixels(x, y, width, height));
					tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
					// `Readable` may hand back a separate copy. Only that copy is destroyed here.
					if (atlas != MCData.Atlas)
					{
						Object.Destroy(atlas);
					}
				}
			}
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning($"[dungeon] {id}'s look: {ex.Message}");
		}
		// A null result is cached too, so a block whose texture failed is not retried.
		faceTex[id] = tex;
		return tex;
	}

	/// <summary>
	/// Loads the clips one after another: four each of wood and stone dig sounds, six each of wood
	/// and grass steps, four grass dig sounds and one tool-break sound.
	/// </summary>
	private IEnumerator LoadHubSounds()
	{
		for (int i = 1; i <= 4; i++)
		{
			yield return ClipAt(MCData.SoundPath("dig_wood" + i), delegate(AudioClip c)
			{
				digWood.Add(c);
			}, false);
			yield return ClipAt(MCData.SoundPath("dig_stone" + i), delegate(AudioClip c)
			{
				digStone.Add(c);
			}, false);
		}
		for (int j = 1; j <= 6; j++)
		{
			yield return Clip("step_wood" + j + ".ogg", delegate(AudioClip c)
			{
				stepWood.Add(c);
			});
			yield return ClipAt(MCData.SoundPath("step_grass" + j), delegate(AudioClip c)
			{
				stepGrass.Add(c);
			}, false);
		}
		for (int k = 1; k <= 4; k++)
		{
			yield return ClipAt(MCData.SoundPath("dig_grass" + k), delegate(AudioClip c)
			{
				digGrass.Add(c);
			}, false);
		}
		yield return Clip("tool_break.ogg", delegate(AudioClip c)
		{
			toolBreak = c;
		});
	}

	private static string SoundKind(string id)
	{
		// The order of checks matters. Anything that matches none of the named groups and is not
		// axe-mineable, including an id without a definition, falls back to stone.
		if (id == EmeraldBlock)
		{
			return "metal";
		}
		if (id == Gravel || id == "dirt" || id == "mud" || id == "muddy_mangrove_roots")
		{
			return Gravel;
		}
		if (id == "grass_block" || id == "moss_block" || id == "pale_moss_block" || IsLeaves(id) || IsPlant(id))
		{
			return "grass";
		}
		if (!(Def(id)?.Mineable("axe") ?? false))
		{
			return "stone";
		}
		return "wood";
	}

	private void BlockSound(string id, int what)
	{
		if (PlayType(id, what, null, 1f))
		{
			return;
		}
		// Reached only when `PlayType` found no specific sound; each id is logged once.
		if (id != null && soundMissLogged.Add(id))
		{
			Plugin.Log.LogInfo($"[dungeon] no Minecraft sound for {id} ({blockSoundType.Count} blocks known): the generic one");
		}
		if (what == SoundFall)
		{
			return;
		}
		// The place sound reuses the break clips. A fall has no fallback and stays silent.
		if (what == SoundPlace)
		{
			what = SoundBreak;
		}
		string kind = SoundKind(id);
		List<AudioClip> clips = ((what == SoundBreak) ? ((kind == "wood") ? digWood : ((kind == Gravel) ? digGravel : ((kind == "grass") ? digGrass : digStone))) : ((kind == "wood") ? stepWood : ((kind == Gravel) ? stepGravel : ((!(kind == "grass")) ? steps : stepGrass))));
		if (clips.Count != 0)
		{
			float kindFactor = ((kind == "metal") ? 1.5f : 1f);
			// Metal multiplies pitch by 1.5, so an emerald hit plays at 0.75 and an emerald break
			// at 1.2. Steps play at pitch 1 and volume 0.15.
			float pitch = kindFactor * ((what == SoundBreak) ? 0.8f : ((what == SoundHit) ? 0.5f : 1f));
			float volume = ((what == SoundBreak) ? 1f : ((what == SoundHit) ? 0.25f : 0.15f));
			PlayLoose(clips[UnityEngine.Random.Range(0, clips.Count)], volume, pitch);
		}
	}

	private string Under()
	{
		// Reads the cell 0.2 below the feet.
		Vector3Int below = new Vector3Int(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y - 0.2f), Mathf.FloorToInt(pos.z));
		if (!cells.TryGetValue(below, out var cell))
		{
			return null;
		}
		return cell.id;
	}

	private void TurnView(float dt, bool input)
	{
		float x = Input.mousePosition.x;
		float y = Input.mousePosition.y;
		// While the middle button is held, a drag across the full screen width turns the view 180°
		// and the full height tilts it 110°. `viewSpin` keeps a smoothed turn rate in degrees per
		// second.
		if (input && Input.GetMouseButton(2))
		{
			if (dragging)
			{
				float turn = -(x - dragX) / Mathf.Max(Screen.width, 1) * 180f;
				viewYaw += turn;
				tilt = Mathf.Clamp(tilt - (y - dragY) / Mathf.Max(Screen.height, 1) * 110f, TiltDown, TiltUp);
				viewSpin = Mathf.Lerp(viewSpin, turn / Mathf.Max(dt, 0.0001f), 0.5f);
			}
			// Nothing turns on the first held frame, because `dragging` is still false and `dragX`
			// and `dragY` only now describe the current press.
			dragging = true;
		}
		else
		{
			// On release, a spin under 30°/s is dropped. A faster one keeps turning and decays to
			// 5% of its rate after one second.
			if (dragging && Mathf.Abs(viewSpin) < 30f)
			{
				viewSpin = 0f;
			}
			dragging = false;
			viewYaw += viewSpin * dt;
			viewSpin *= Mathf.Pow(0.05f, dt);
		}
		dragX = x;
		dragY = y;
		if (input && Ctrl && Input.mouseScrollDelta.y != 0f)
		{
			// Each wheel step moves zoom by 0.125 whatever its size, and only while Ctrl is
			// held.
			zoom = Mathf.Clamp01(zoom - Mathf.Sign(Input.mouseScrollDelta.y) * 0.125f);
		}
		// Each shown value eases toward its target independently of frame rate. The view closes
		// 99% of the gap per second, zoom 99.8%.
		viewShown += (viewYaw - viewShown) * (1f - Mathf.Pow(0.01f, dt));
		tiltShown += (tilt - tiltShown) * (1f - Mathf.Pow(0.01f, dt));
		zoomShown += (zoom - zoomShown) * (1f - Mathf.Pow(0.002f, dt));
	}

	/// <summary>
	/// True while either Ctrl key is held.
	/// </summary>
	internal static bool Ctrl
	{
		get
		{
			if (!Input.GetKey(KeyCode.LeftControl))
			{
				return Input.GetKey(KeyCode.RightControl);
			}
			return true;
		}
	}

	/// <summary>
	/// Steps the ray through the grid one cell at a time. `next` holds the ray parameter at the
	/// next boundary on each axis and `delta` the parameter needed to cross one whole cell.
	/// </summary>
	private bool Pick(Vector3 o, Vector3 d, out Vector3Int hit, out Vector3Int normal, out float dist)
	{
		hit = (normal = Vector3Int.zero);
		dist = 0f;
		Vector3Int cell = Vector3Int.FloorToInt(o);
		Vector3Int step = Vector3Int.zero;
		Vector3 next = Vector3.zero;
		Vector3 delta = Vector3.zero;
		for (int i = 0; i < 3; i++)
		{
			// An axis the ray barely moves along is given infinite distances, so it is never
			// chosen as the next step.
			if (Mathf.Abs(d[i]) < 1E-06f)
			{
				next[i] = float.MaxValue;
				delta[i] = float.MaxValue;
				continue;
			}
			step[i] = ((d[i] > 0f) ? 1 : (-1));
			delta[i] = 1f / Mathf.Abs(d[i]);
			next[i] = ((d[i] > 0f) ? (cell[i] + 1 - o[i]) : (o[i] - cell[i])) * delta[i];
		}
		float travelled = 0f;
		// The walk stops after 512 cells or once 90 is travelled, whichever comes first.
		// Cut cells are passed through.
		for (int j = 0; j < 512 && travelled < 90f; j++)
		{
			if (cells.TryGetValue(cell, out var found) && !cut.Contains(cell))
			{
				// A full cell is hit at its entry point, with the normal of the boundary just
				// crossed (zero if the ray started inside it). Other cells are tested against
				// their outline boxes in cell-local coordinates.
				if (Full(found))
				{
					hit = cell;
					dist = travelled;
					return true;
				}
				if (RayBoxes(OutlineOf(found), o - (Vector3)cell, d, out var boxDist, out var dir))
				{
					hit = cell;
					normal = dir;
					dist = boxDist;
					return true;
				}
			}
			// Advances along whichever axis reaches its boundary first. On a tie, z wins over x
			// and y, and y wins over z only when strictly smaller.
			int axis = (next.x < next.y) ? ((next.x < next.z) ? 0 : 2) : ((next.y < next.z) ? 1 : 2);
			travelled = next[axis];
			next[axis] += delta[axis];
			cell[axis] += step[axis];
			normal = Vector3Int.zero;
			normal[axis] = -step[axis];
		}
		return false;
	}

	/// <summary>
	/// Handles a downward ray from above the player's head height. It meets the plane `y = ceiling`
	/// and returns the lowest filled cell in that column, up to `topY`. For example, pos.y = 0 and
	/// Height = 1.8 give ceiling = ceil(1.55) = 2.
	/// </summary>
	private bool PickUp(Vector3 o, Vector3 d, out Vector3Int hit, out Vector3Int normal, out float dist)
	{
		hit = (normal = Vector3Int.zero);
		dist = 0f;
		int ceiling = Mathf.CeilToInt(pos.y + Height - 0.25f);
		if (d.y > -0.0001f || o.y <= ceiling)
		{
			return false;
		}
		Vector3 cross = o + d * ((ceiling - o.y) / d.y);
		int x = Mathf.FloorToInt(cross.x);
		int z = Mathf.FloorToInt(cross.z);
		for (int y = ceiling; y < topY; y++)
		{
			if (cells.ContainsKey(new Vector3Int(x, y, z)))
			{
				hit = new Vector3Int(x, y, z);
				normal = Vector3Int.down;
				dist = (y - o.y) / d.y;
				return true;
			}
		}
		return false;
	}

	private bool Within(Vector3 eye, Vector3Int c, Vector3Int n, Vector3 hit)
	{
		Vector3 facing = n;
		Vector3 center = (Vector3)c + Vector3.one * 0.5f + facing * 0.5f;
		// The eye must lie in front of the face's plane, otherwise the face is turned away.
		if (Vector3.Dot(facing, eye - center) <= 0f)
		{
			return false;
		}
		Vector3 up = ((n.x != 0) ? Vector3.up : Vector3.right);
		Vector3 side = Vector3.Cross(facing, up);
		Vector3[] points = new Vector3[6]
		{
			hit,
			center,
			center + (up + side) * 0.4f,
			center + (up - side) * 0.4f,
			center - (up + side) * 0.4f,
			center - (up - side) * 0.4f
		};
		foreach (Vector3 point in points)
		{
			// Any of six points (the hit, the face centre, four diagonal offsets of 0.4) within
			// Reach and with a clear line makes the face reachable. The 0.01 push keeps the target
			// just outside block c.
			if ((point - eye).magnitude <= Reach && Clear(eye, point + facing * 0.01f, c))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Among the faces not covered by a neighbouring cell and reachable from the eye, picks the one
	/// whose centre is nearest `at`. Returns false if no face qualifies.
	/// </summary>
	private bool SeenFace(Vector3 eye, Vector3Int c, Vector3 at, out Vector3Int face)
	{
		face = Vector3Int.zero;
		float best = float.MaxValue;
		Vector3Int[] faces = Faces;
		foreach (Vector3Int dir in faces)
		{
			Vector3 center = (Vector3)c + Vector3.one * 0.5f + (Vector3)dir * 0.5f;
			float sqrMagnitude = (center - at).sqrMagnitude;
			if (sqrMagnitude < best && !cells.ContainsKey(c + dir) && Within(eye, c, dir, center))
			{
				best = sqrMagnitude;
				face = dir;
			}
		}
		return best < float.MaxValue;
	}

	private bool Clear(Vector3 eye, Vector3 to, Vector3Int except)
	{
		Vector3 ray = to - eye;
		float length = ray.magnitude;
		// A segment of near-zero length counts as clear.
		if (length < 0.0001f)
		{
			return true;
		}
		ray /= length;
		// Samples every 0.05 along the segment, starting one step out from the eye and stopping
		// before the end point.
		for (float step = 0.05f; step < length; step += 0.05f)
		{
			if (SolidAt(eye + ray * step, except))
			{
				return false;
			}
		}
		return true;
	}
}
