/*
 * Turns block data into Unity scene objects for the hub and handles the player's interaction with
 * those blocks: building meshes from collected geometry, raising single cells, ray picking,
 * right-click use, digging with a crack overlay, block sounds and the drag-to-turn camera. Most
 * methods share the cells dictionary keyed by integer cell position, and new objects are parented
 * under stage. BuildAim must run before Dig, because Dig toggles the crumble object and swaps
 * textures on crumbleMat and from stages, all of which BuildAim creates. Pick, SeenFace, Within
 * and Clear together decide which cell and face the player aims at. Dig and Break then remove the
 * cell and apply drops, tool wear and neighbour updates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// For each material/sheet pair collected in sheets, bakes one mesh and one renderer object
        /// under stage, all named with the given name. It then empties sheets, so the next batch of
        /// geometry starts fresh and a second call with nothing added creates nothing.
        /// </summary>
        private void Flush(string name)
        {
            foreach (KeyValuePair<Material, Sheet> pair in sheets)
            {
                // 32-bit indices let a single sheet go past the 65,535 vertices that 16-bit
                // indices can address.
                Mesh mesh = new Mesh { name = "hnr_dungeon_" + name, indexFormat = IndexFormat.UInt32 };
                mesh.SetVertices(pair.Value.v);
                mesh.SetNormals(pair.Value.n);
                mesh.SetUVs(0, pair.Value.uv);
                mesh.SetTriangles(pair.Value.t, 0);
                mesh.RecalculateBounds();
                GameObject gameObject = new GameObject(name);
                // Passing false keeps the object's local transform, so the vertex positions are
                // read in stage space.
                gameObject.transform.SetParent(stage, false);
                gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer meshRenderer = (MeshRenderer)gameObject.AddComponent(typeof(MeshRenderer));
                meshRenderer.sharedMaterial = pair.Key;
                meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            }

            sheets.Clear();
        }

        /// <summary>
        /// Builds three hidden overlays under stage: a 12-bar wireframe cube that marks the aimed
        /// cell, an optional see-through square on its top face, and a crack cube shown while
        /// digging. It also loads the crack stage textures into stages.
        /// </summary>
        private void BuildAim()
        {
            List<Vector3> list = new List<Vector3>();
            List<int> list2 = new List<int>();
            // i is the axis an edge runs along; j and num pick the low or high side on the other
            // two axes, giving 3 × 2 × 2 = 12 cube edges.
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 2; j++)
                    for (int num = 0; num < 2; num++)
                    {
                        Vector3 vector = Vector3.zero;
                        Vector3 vector2 = Vector3.zero;
                        // num2 and num3 are the two other axes in cyclic order. For example, i = 1
                        // gives axes 2 and 0.
                        int num2 = (i + 1) % 3;
                        int num3 = (i + 2) % 3;
                        vector[i] = -0.002f;
                        vector2[i] = 1.002f;
                        // Worked case i = 0, j = 0, num = 1: the corners are (-0.002, -0.002,
                        // 1.002) and (1.002, -0.002, 1.002), an edge along x at the bottom-back of
                        // the cell.
                        vector[num2] = (vector2[num2] = ((j == 0) ? (-0.002f) : 1.002f));
                        vector[num3] = (vector2[num3] = ((num == 0) ? (-0.002f) : 1.002f));
                        // Padding both ends by 0.015 turns each edge line into a bar 0.03 thick
                        // that overhangs the corners slightly, so adjacent bars meet.
                        AddBox(list, list2, Vector3.Min(vector, vector2) - Vector3.one * 0.015f,
                               Vector3.Max(vector, vector2) + Vector3.one * 0.015f);
                    }

            Mesh mesh = new Mesh { name = "hnr_dungeon_outline" };
            mesh.SetVertices(list);
            // White vertex colours leave the tint to the material colour, black at 0.4 alpha.
            List<Color> list3 = new List<Color>();
            foreach (Vector3 _ in list)
            {
                list3.Add(Color.white);
            }

            mesh.SetColors(list3);
            mesh.SetTriangles(list2, 0);
            mesh.RecalculateBounds();
            GameObject gameObject = new GameObject("BlockOutline");
            gameObject.transform.SetParent(stage, false);
            // The same mesh is also stored in fullOutline, so other code can reach the full
            // wireframe.
            gameObject.AddComponent<MeshFilter>().sharedMesh = (fullOutline = mesh);
            MeshRenderer meshRenderer = (MeshRenderer)gameObject.AddComponent(typeof(MeshRenderer));
            meshRenderer.sharedMaterial = new Material(Shader.Find("Sprites/Default"))
                                              {
                                                  name = "hnr_dungeon_outline", color = new Color(0f, 0f, 0f, 0.4f),
                                                  renderQueue = 3001
                                              };
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            Shader shader = Shader.Find("UI/Default");
            // Without the UI/Default shader the see-through child is never built, and outlineFace
            // is left unassigned here.
            if (shader != null)
            {
                List<Vector3> list4 = new List<Vector3>();
                List<int> list5 = new List<int>();
                // These four bars all lie at y = 0.502. Two run along x at z = ±0.502 and two run
                // along z at x = ±0.502, which traces the top-face square of a cube centred on the
                // origin.
                AddBox(list4, list5, new Vector3(-0.502f, 0.502f, -0.502f) - Vector3.one * 0.015f,
                       new Vector3(0.502f, 0.502f, -0.502f) + Vector3.one * 0.015f);
                AddBox(list4, list5, new Vector3(-0.502f, 0.502f, 0.502f) - Vector3.one * 0.015f,
                       new Vector3(0.502f, 0.502f, 0.502f) + Vector3.one * 0.015f);
                AddBox(list4, list5, new Vector3(-0.502f, 0.502f, -0.502f) - Vector3.one * 0.015f,
                       new Vector3(-0.502f, 0.502f, 0.502f) + Vector3.one * 0.015f);
                AddBox(list4, list5, new Vector3(0.502f, 0.502f, -0.502f) - Vector3.one * 0.015f,
                       new Vector3(0.502f, 0.502f, 0.502f) + Vector3.one * 0.015f);
                Mesh mesh2 = new Mesh { name = "hnr_dungeon_outline_face" };
                mesh2.SetVertices(list4);
                List<Color> list6 = new List<Color>();
                foreach (Vector3 _ in list4)
                {
                    list6.Add(Color.white);
                }

                mesh2.SetColors(list6);
                mesh2.SetTriangles(list5, 0);
                mesh2.RecalculateBounds();
                GameObject gameObject2 = new GameObject("Through") { layer = gameObject.layer };
                gameObject2.transform.SetParent(gameObject.transform, false);
                // The bars are centred on the origin, so this half-cell offset moves them onto a
                // cell spanning 0 to 1 in the parent's space.
                gameObject2.transform.localPosition = Vector3.one * 0.5f;
                gameObject2.AddComponent<MeshFilter>().sharedMesh = mesh2;
                MeshRenderer meshRenderer2 = (MeshRenderer)gameObject2.AddComponent(typeof(MeshRenderer));
                Material material = new Material(shader)
                                        {
                                            name = "hnr_dungeon_outline_through", color = new Color(1f, 1f, 1f, Outline),
                                            renderQueue = 3002
                                        };
                // The value 5 is CompareFunction.Greater, so the square draws only where something
                // nearer has already been drawn, showing the outline through occluding blocks.
                material.SetFloat("unity_GUIZTestMode", 5f);
                meshRenderer2.sharedMaterial = material;
                meshRenderer2.shadowCastingMode = ShadowCastingMode.Off;
                outlineFace = gameObject2.transform;
            }

            outline = gameObject.transform;
            // The outline starts hidden; creating it does not show it.
            gameObject.SetActive(false);
            for (int k = 0; k < stages.Length; k++)
            {
                // Each slot k loads block_destroy_stage_k.png; Dig later indexes these slots
                // clamped to 0 to 9.
                stages[k] = MCData.Gui("block_destroy_stage_" + k + ".png");
            }

            GameObject gameObject3 = new GameObject("Crumble");
            gameObject3.transform.SetParent(stage, false);
            // The crack cube is scaled by CrackY around its own origin.
            gameObject3.transform.localScale = Vector3.one * CrackY;
            gameObject3.AddComponent<MeshFilter>().sharedMesh = Cube();
            MeshRenderer meshRenderer3 = (MeshRenderer)gameObject3.AddComponent(typeof(MeshRenderer));
            Material material2 = new Material(Shader.Find("Sprites/Default"))
                                     { name = "hnr_dungeon_crumble", renderQueue = 2999 };
            // crumbleMat is kept so Dig can swap in the current crack stage texture without a
            // renderer lookup.
            Material sharedMaterial = (crumbleMat = material2);
            meshRenderer3.sharedMaterial = sharedMaterial;
            meshRenderer3.shadowCastingMode = ShadowCastingMode.Off;
            crumble = gameObject3.transform;
            gameObject3.SetActive(false);
        }

        /// <summary>
        /// Appends one quad per entry in Dirs for the box between min and max. Each quad adds four
        /// vertices and two triangles, offset by the vertex count at the time of the call, so
        /// several boxes can share one vertex and index list.
        /// </summary>
        private static void AddBox(List<Vector3> v, List<int> t, Vector3 min, Vector3 max)
        {
            // vector is the box centre and vector2 its half extents. Each face centre is the
            // centre pushed out by the direction scaled by those extents.
            Vector3 vector = (min + max) * 0.5f;
            Vector3 vector2 = (max - min) * 0.5f;
            foreach (Vector3 vector3 in Dirs)
            {
                // For up- or down-facing directions the helper axis becomes forward, so the cross
                // product below never uses two parallel vectors and collapses to zero.
                Vector3 vector4 = ((Mathf.Abs(vector3.y) > 0.5f) ? Vector3.forward : Vector3.up);
                Vector3 vector5 = Vector3.Scale(Vector3.Cross(vector3, vector4), vector2);
                Vector3 vector6 = Vector3.Scale(vector4, vector2);
                Vector3 vector7 = vector + Vector3.Scale(vector3, vector2);
                int count = v.Count;
                v.Add(vector7 - vector5 - vector6);
                v.Add(vector7 + vector5 - vector6);
                v.Add(vector7 + vector5 + vector6);
                v.Add(vector7 - vector5 + vector6);
                // The geometric normal of the first triangle is compared with the face direction,
                // and the triangle order is reversed when they disagree. Every quad therefore
                // winds the same way relative to its outward direction, whatever handedness the
                // basis above produced.
                if (Vector3.Dot(Vector3.Cross(v[count + 1] - v[count], v[count + 2] - v[count]), vector3) >= 0f)
                {
                    t.AddRange(new int[6]
                                   {
                                       count, count + 1, count + 2, count, count + 2,
                                       count + 3
                                   });
                }
                else
                {
                    t.AddRange(new int[6]
                                   {
                                       count, count + 2, count + 1, count, count + 3,
                                       count + 2
                                   });
                }
            }
        }

        /// <summary>
        /// Builds the shared unit cube once and caches it in a static. The Unity null test also
        /// treats a destroyed mesh as missing, so it gets rebuilt in that case.
        /// </summary>
        private static Mesh Cube()
        {
            return !(cube != null) ? (cube = CommandBlock.Cube(0, 0, 0, 1)) : cube;
        }

        /// <summary>
        /// EmeraldBlock is accepted even though it is not in MCData.Blocks. A null id matches only
        /// if it equals EmeraldBlock.
        /// </summary>
        private static bool Placeable(string id)
        {
            return id == EmeraldBlock
                   || (id != null && MCData.Blocks.ContainsKey(id));
        }

        /// <summary>
        /// Maps an inventory item to the block id it would place, or returns null. The emerald
        /// prefab is matched by name before the general item-to-id lookup.
        /// </summary>
        private static string PlaceableId(Item it)
        {
            if (it == null)
            {
                return null;
            }

            if (it.prefabName == "Item_EmeraldBlock")
            {
                return EmeraldBlock;
            }

            string text = MCItems.IdOf(it);
            if (!Placeable(text))
            {
                return null;
            }

            return text;
        }

        /// <summary>
        /// Bedrock and Safety share BedrockDef and the emerald block uses EmeraldDef. Every other
        /// id is converted through SignItemOf before the MCData lookup, and a null id is passed on
        /// as null.
        /// </summary>
        private static MCItemDef Def(string id)
        {
            if (!IsBedrock(id))
            {
                if (!(id == EmeraldBlock))
                {
                    return MCData.Def(id == null ? null : SignItemOf(id));
                }

                return EmeraldDef;
            }

            return BedrockDef;
        }

        private static bool IsBedrock(string id)
        {
            return id == Bedrock || id == Safety;
        }

        /// <summary>
        /// Creates the scene object for one cell and records it in cells. PutOutSoul runs before
        /// the id is checked, so it still runs for an id that is neither the emerald block nor in
        /// MCData.Blocks, and in that case no cell is added.
        /// </summary>
        private void Raise(Vector3Int c, string id, string state)
        {
            PutOutSoul(c);
            Mesh mesh;
            Material material;
            Vector3 zero = Vector3.zero;
            if (id == EmeraldBlock)
            {
                mesh = Cube();
                material = Mat(emeraldTex);
                // The shared cube mesh is placed with a half-cell offset, while atlas block meshes
                // are placed at the cell corner c. The crack cube in Dig uses the same half-cell
                // offset.
                zero = Vector3.one * 0.5f;
            }
            else if (MCData.Blocks.TryGetValue(id, out var value))
            {
                // The block mesh depends on the state string and on the palette at this position,
                // so the same id can look different in different places.
                mesh = MCWorld.MeshFor(value, state, PaletteAt(c));
                material = Mat(MCData.Atlas);
            }
            else
            {
                return;
            }

            GameObject gameObject = new GameObject(id) { layer = layer };
            gameObject.transform.SetParent(stage, false);
            gameObject.transform.localPosition = c + zero;
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer meshRenderer = (MeshRenderer)gameObject.AddComponent(typeof(MeshRenderer));
            meshRenderer.sharedMaterial = material;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            // The assignment overwrites any earlier entry for c.
            cells[c] = new Cell { id = id, state = state, go = gameObject };
            if (OnIsland(c))
            {
                islandBuilt.Add(c);
            }

            // topY is one above the highest raised cell and is only ever raised here. PickUp uses
            // it as the upper bound of its column scan.
            topY = Mathf.Max(topY, c.y + 1);
            Track(c, id);
            // Dress runs last so it receives the cell just stored, together with its game object.
            Dress(c, cells[c]);
        }

        /// <summary>
        /// Tests whether column (x, z) is inside the safe zone for layer k. Layer 0 always includes
        /// a core within 2.1 of the origin. Otherwise the limit is SafeRadius minus 1.1 times an
        /// angle-dependent edge term, scaled by SafeTaper[k], and any k past the end of SafeTaper
        /// is outside. Example: x = 1, z = 1 gives a distance of about 1.41, which is below 2.1, so
        /// it is inside at k = 0.
        /// </summary>
        private static bool InSafe(int x, int z, int k)
        {
            float num = Mathf.Sqrt(x * x + z * z);
            if (k == 0 && num < 2.1f)
            {
                return true;
            }

            return k < SafeTaper.Length
                   && num <= (SafeRadius - 1.1f * SafeEdge(Mathf.Atan2(z, x))) * SafeTaper[k];
        }

        /// <summary>
        /// Only layer 0 is checked, so the cell height c.y has no effect.
        /// </summary>
        private static bool Reserved(Vector3Int c)
        {
            return InSafe(c.x, c.z, 0);
        }

        /// <summary>
        /// Returns a seeded, smooth periodic function of an angle in radians. places random values
        /// in 0 to 1 are spaced evenly around the circle and neighbours are smoothstepped, so the
        /// same seed always gives the same edge shape. places must be at least 1, because the
        /// modulo below divides by it.
        /// </summary>
        private static Func<float, float> Worn(int seed, int places)
        {
            System.Random random = new System.Random(seed);
            float[] bump = new float[places];
            for (int i = 0; i < places; i++)
            {
                bump[i] = (float)random.NextDouble();
            }

            return delegate(float a)
                   {
                       // Repeat maps any angle into one turn. Example with places = 8: a = π/2
                       // gives 0.25 × 8 = 2, so bump[2] exactly. a = -π/2 wraps to 0.75 and gives
                       // bump[6].
                       float num = Mathf.Repeat(a / 6.2831855f, 1f)
                                   * places;
                       int num2 = (int)num;
                       float num3 = num - num2;
                       float t = num3 * num3 * (3f - 2f * num3);
                       // Taking (num2 + 1) modulo places blends the last bump back into the first,
                       // so the value is continuous across 2π.
                       return Mathf.Lerp(bump[num2 % places], bump[(num2 + 1) % places], t);
                   };
        }

        /// <summary>
        /// Returns a small texture showing one face of a block, cached per id in faceTex. Bedrock,
        /// safety and emerald return their fixed textures. Other ids have a face cropped out of the
        /// atlas.
        /// </summary>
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

            if (faceTex.TryGetValue(id, out var value))
            {
                return value;
            }

            try
            {
                MCQuad mCQuad = null;
                if (MCData.Blocks.TryGetValue(id, out var value2)
                    && MCData.Atlas != null && value2.states != null && value2.states.Length != 0)
                {
                    foreach (MCQuad mCQuad2 in value2.states[0].quads ?? new MCQuad[0])
                    {
                        // The first quad with a full UV set is taken. It is replaced only when it
                        // faces up or down (|n.y| ≥ 0.5) and the candidate faces sideways, so a
                        // side face wins over a top or bottom face, and once a side face is held
                        // it is kept.
                        if (mCQuad2?.uv != null && mCQuad2.uv.Length >= 8
                            && (mCQuad == null || mCQuad2.n != null && Mathf.Abs(mCQuad2.n[1]) < 0.5f
                                               && mCQuad?.n != null && Mathf.Abs(mCQuad.n[1]) >= 0.5f))
                        {
                            mCQuad = mCQuad2;
                        }
                    }
                }

                value = null;
                if (mCQuad != null)
                {
                    // The UV bounds become pixel rectangles. Example: u from 0.25 to 0.3125 on a
                    // 1024-wide atlas gives x = 256 and width = 64. Width and height are at least
                    // 1, so a degenerate quad still yields one pixel.
                    float num = Mathf.Min(mCQuad.uv[0], mCQuad.uv[2], mCQuad.uv[4], mCQuad.uv[6]);
                    float num2 = Mathf.Max(mCQuad.uv[0], mCQuad.uv[2], mCQuad.uv[4], mCQuad.uv[6]);
                    float num3 = Mathf.Min(mCQuad.uv[1], mCQuad.uv[3], mCQuad.uv[5], mCQuad.uv[7]);
                    float num4 = Mathf.Max(mCQuad.uv[1], mCQuad.uv[3], mCQuad.uv[5], mCQuad.uv[7]);
                    // GetPixels needs a CPU-readable texture. When Readable hands back a separate
                    // copy, that copy is destroyed once the pixels are taken, and the atlas itself
                    // is never destroyed.
                    Texture2D texture2D = Readable(MCData.Atlas);
                    int x = Mathf.RoundToInt(num * texture2D.width);
                    int y = Mathf.RoundToInt(num3 * texture2D.height);
                    int width = Mathf.Max(1, Mathf.RoundToInt((num2 - num) * texture2D.width));
                    int height = Mathf.Max(1, Mathf.RoundToInt((num4 - num3) * texture2D.height));
                    value = new Texture2D(width, height, TextureFormat.RGBA32, false)
                                {
                                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                                    name = "hnr_dungeon_" + id
                                };
                    value.SetPixels(texture2D.GetPixels(x, y, width, height));
                    value.Apply(false, false);
                    if (texture2D != MCData.Atlas)
                    {
                        Destroy(texture2D);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged.
                Plugin.Log.LogWarning("[dungeon] " + id + "'s look: " + ex.Message);
            }

            // A null result is cached too, so an id with no usable face is not tried again.
            faceTex[id] = value;
            return value;
        }

        /// <summary>
        /// Coroutine that fills the hub's dig, step and tool-break clip lists by yielding each
        /// loader in turn. The callbacks append in load order, so each list's contents depend on
        /// which loads succeed. Wood steps are loaded by file name with Clip, while the rest go
        /// through MCData.SoundPath.
        /// </summary>
        private IEnumerator LoadHubSounds()
        {
            for (int i = 1; i <= 4; i++)
            {
                yield return ClipAt(MCData.SoundPath("dig_wood" + i), delegate(AudioClip c) { digWood.Add(c); },
                                    false);
                yield return ClipAt(MCData.SoundPath("dig_stone" + i), delegate(AudioClip c) { digStone.Add(c); },
                                    false);
            }

            for (int i = 1; i <= 6; i++)
            {
                yield return Clip("step_wood" + i + ".ogg", delegate(AudioClip c) { stepWood.Add(c); });
                yield return ClipAt(MCData.SoundPath("step_grass" + i), delegate(AudioClip c) { stepGrass.Add(c); },
                                    false);
            }

            for (int i = 1; i <= 4; i++)
            {
                yield return ClipAt(MCData.SoundPath("dig_grass" + i), delegate(AudioClip c) { digGrass.Add(c); },
                                    false);
            }

            yield return Clip("tool_break.ogg", delegate(AudioClip c) { toolBreak = c; });
        }

        /// <summary>
        /// Chooses a sound family for a block. The emerald block is "metal", gravel and soil-like
        /// ids share Gravel, grassy blocks, leaves and plants are "grass", and axe-mineable blocks
        /// are "wood". Everything else, including ids with no def, falls through to "stone".
        /// </summary>
        private static string SoundKind(string id)
        {
            if (!(id == EmeraldBlock))
            {
                if (id == Gravel || id == "dirt" || id == "mud" || id == "muddy_mangrove_roots")
                {
                    return Gravel;
                }

                if (id == "grass_block" || id == "moss_block" || id == "pale_moss_block" || IsLeaves(id)
                    || IsPlant(id))
                {
                    return "grass";
                }

                if (Def(id)?.Mineable("axe") ?? false)
                {
                    return "wood";
                }

                return "stone";
            }

            return "metal";
        }

        /// <summary>
        /// Plays a block sound for an action code. PlayType gets the first chance. Code 4 is
        /// dropped if PlayType did not handle it, and code 3 is played as 0.
        /// </summary>
        private void BlockSound(string id, int what)
        {
            if (PlayType(id, what, null)
                || what == 4)
            {
                return;
            }

            if (what == 3)
            {
                what = 0;
            }

            string text = SoundKind(id);
            // Code 0 uses the dig lists and every other code uses the step lists. "metal" matches
            // none of the named families, so it falls through to digStone or steps.
            List<AudioClip> list = ((what != 0)
                                        ? ((!(text == "wood")) ? ((!(text == Gravel)) ? ((!(text == "grass"))
                                                                                              ? steps
                                                                                              : stepGrass)
                                                                                                : stepGravel)
                                                                                               : stepWood)
                                        :
                                        ((!(text == "wood"))
                                             ? ((!(text == Gravel)) ? ((!(text == "grass")) ? digStone : digGrass)
                                                                     : digGravel)
                                             : digWood));
            if (list.Count != 0)
            {
                // Pitch is 1.5× for metal, times 0.5 for code 1 or 0.8 for code 0. Volume is 0.25
                // for code 1, 1 for code 0 and 0.15 otherwise. Example: breaking the emerald block
                // plays at pitch 1.2 and full volume.
                float num = ((text == "metal") ? 1.5f : 1f) * ((what == 1) ? 0.5f : ((what == 0) ? 0.8f : 1f));
                float volume = ((what == 1) ? 0.25f : ((what == 0) ? 1f : 0.15f));
                PlayLoose(list[UnityEngine.Random.Range(0, list.Count)], volume, num);
            }
        }

        /// <summary>
        ///     What the owner's feet stand on, for the step sound.
        /// </summary>
        private string Under()
        {
            // Sampling 0.2 below the feet reads the block being stood on. Example: pos.y = 3.0
            // floors 2.8 to 2, the cell just under a player standing on its top at y = 3.
            Vector3Int c = new Vector3Int(Mathf.FloorToInt(pos.x),
                                          Mathf.FloorToInt(pos.y - 0.2f), Mathf.FloorToInt(pos.z));
            if (!cells.TryGetValue(c, out var value))
            {
                return null;
            }

            return value.id;
        }

        /// <summary>
        ///     The watching: middle drag looks around, scroll turns third person.
        /// </summary>
        private void TurnView(float dt, bool input)
        {
            // The mouse position is read every call and stored in dragX and dragY, so the first
            // held frame has a fresh baseline instead of a stale one.
            float x = UnityEngine.Input.mousePosition.x;
            float y = UnityEngine.Input.mousePosition.y;
            if (input && UnityEngine.Input.GetMouseButton(2))
            {
                if (dragging)
                {
                    // Dragging across the full screen width turns 180 degrees of yaw. Dragging
                    // across the full height tilts 110 degrees, clamped between TiltDown and 40.
                    float num = (0f - (x - dragX))
                                / Mathf.Max(Screen.width, 1) * 180f;
                    viewYaw += num;
                    tilt = Mathf.Clamp(tilt - (y - dragY) / Mathf.Max(Screen.height, 1)
                                                            * 110f, TiltDown, 40f);
                    // viewSpin is a smoothed yaw speed in degrees per second; dt is floored so a
                    // zero-length frame cannot divide by zero.
                    viewSpin = Mathf.Lerp(viewSpin, num / Mathf.Max(dt, 0.0001f), 0.5f);
                }

                dragging = true;
            }
            else
            {
                // On release a slow drag stops dead, while a faster one keeps coasting and loses
                // 95% of its speed per second.
                if (dragging && Mathf.Abs(viewSpin) < TomeOpenFor)
                {
                    viewSpin = 0f;
                }

                dragging = false;
                viewYaw += viewSpin * dt;
                viewSpin *= Mathf.Pow(0.05f, dt);
            }

            dragX = x;
            dragY = y;
            if (input && Ctrl && UnityEngine.Input.mouseScrollDelta.y != 0f)
            {
                // Each Ctrl+scroll notch moves zoom by 0.125 within 0 to 1, and scrolling up
                // lowers it.
                zoom = Mathf.Clamp01(zoom - Mathf.Sign(UnityEngine.Input.mouseScrollDelta.y) * 0.125f);
            }

            // The shown values chase their targets frame-rate independently. 1 − 0.01^dt closes
            // 99% of the gap per second; for example, dt = 0.5 closes 90%.
            viewShown += (viewYaw - viewShown) * (1f - Mathf.Pow(0.01f, dt));
            tiltShown += (tilt - tiltShown) * (1f - Mathf.Pow(0.01f, dt));
            zoomShown += (zoom - zoomShown) * (1f - Mathf.Pow(FollowWalk, dt));
        }

        internal static bool Ctrl => UnityEngine.Input.GetKey(KeyCode.LeftControl)
                                     || UnityEngine.Input.GetKey(KeyCode.RightControl);

        /// <summary>
        ///     Ray march over the hub cubes.
        /// </summary>
        private bool Pick(Vector3 o, Vector3 d, out Vector3Int hit, out Vector3Int normal, out float dist)
        {
            hit = normal = Vector3Int.zero;
            dist = 0f;
            // Grid traversal: vector3Int2 is the step sign per axis, zero2 is the ray length per
            // cell crossed on that axis, and zero is the length to the next boundary on that axis.
            // Lengths are in multiples of d.
            Vector3Int vector3Int = Vector3Int.FloorToInt(o);
            Vector3Int vector3Int2 = Vector3Int.zero;
            Vector3 zero = Vector3.zero;
            Vector3 zero2 = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                // An axis the ray barely moves along is given infinite distances, so it is never
                // chosen for a step.
                if (Mathf.Abs(d[i]) < 1E-06f)
                {
                    zero[i] = float.MaxValue;
                    zero2[i] = float.MaxValue;
                    continue;
                }

                vector3Int2[i] = ((d[i] > 0f) ? 1 : (-1));
                zero2[i] = 1f / Mathf.Abs(d[i]);
                // Worked case: o = (0.5, 0.5, 0.5) and d = (1, 0, 0) give zero.x = 0.5, so the
                // first step enters x = 1 at length 0.5.
                zero[i] = ((d[i] > 0f) ? (vector3Int[i] + 1 - o[i]) : (o[i] - vector3Int[i])) * zero2[i];
            }

            float num = 0f;
            // The march gives up after 512 cells or once the distance reaches LayerOneAt. Cells
            // listed in cut are passed through as if empty.
            for (int j = 0; j < 512 && num < LayerOneAt; j++)
            {
                if (cells.TryGetValue(vector3Int, out var value) && !cut.Contains(vector3Int))
                {
                    // A full cell hits at its entry distance, with the normal of the last axis
                    // stepped. If the starting cell is full, the normal is zero and the distance
                    // 0.
                    if (Full(value))
                    {
                        hit = vector3Int;
                        dist = num;
                        return true;
                    }

                    // A partial cell is tested against its outline boxes in cell-local
                    // coordinates, which supply their own normal and distance.
                    if (RayBoxes(OutlineOf(value), o - vector3Int, d, out var dist2, out var normal2))
                    {
                        hit = vector3Int;
                        normal = normal2;
                        dist = dist2;
                        return true;
                    }
                }

                // The axis with the nearest boundary is stepped; ties go to z, or to y over z.
                int index = ((zero.x < zero.y)
                                 ? ((!(zero.x < zero.z)) ? 2 : 0)
                                 : ((!(zero.y < zero.z)) ? 2 : 1));
                num = zero[index];
                zero[index] += zero2[index];
                vector3Int[index] += vector3Int2[index];
                normal = Vector3Int.zero;
                // The normal points against the step, so entering a cell while moving +x reports
                // its -x face.
                normal[index] = -vector3Int2[index];
            }

            return false;
        }

        private bool PickUp(Vector3 o, Vector3 d, out Vector3Int hit, out Vector3Int normal, out float dist)
        {
            hit = normal = Vector3Int.zero;
            dist = 0f;
            // num is the first whole level at or above head height minus 0.25.
            int num = Mathf.CeilToInt(pos.y + Height - 0.25f);
            // Used only when the ray points downward and starts above that level. It finds where
            // the ray crosses level num and scans that column upward to topY for the first
            // occupied cell, reporting it with a downward normal.
            if (!(d.y > -0.0001f)
                && !(o.y <= num))
            {
                Vector3 vector3 = o + d * (((float)num - o.y) / d.y);
                int num2 = Mathf.FloorToInt(vector3.x);
                int num3 = Mathf.FloorToInt(vector3.z);
                for (int i = num; i < topY; i++)
                {
                    if (cells.ContainsKey(new Vector3Int(num2, i, num3)))
                    {
                        hit = new Vector3Int(num2, i, num3);
                        normal = Vector3Int.down;
                        // The distance is the ray length to the plane y = i in multiples of d.
                        dist = ((float)i - o.y) / d.y;
                        return true;
                    }
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Decides whether face n of cell c can be reached from eye. The eye must be on the open
        /// side of the face plane. Then at least one of six sample points — the hit point, the face
        /// centre and four points 0.4 along the face diagonals — must lie within Reach and have a
        /// clear line from the eye.
        /// </summary>
        private bool Within(Vector3 eye, Vector3Int c, Vector3Int n, Vector3 hit)
        {
            Vector3 vector = n;
            Vector3 vector2 = (Vector3)c + Vector3.one * 0.5f + vector * 0.5f;
            if (Vector3.Dot(vector, eye - vector2) <= 0f)
            {
                return false;
            }

            // Faces along x use up as their first in-face axis and all others use right; the cross
            // product with the normal gives the second axis.
            Vector3 vector3 = ((n.x != 0) ? Vector3.up : Vector3.right);
            Vector3 vector4 = Vector3.Cross(vector, vector3);
            Vector3[] array = new Vector3[6]
                                  {
                                      hit, vector2,
                                      vector2 + (vector3 + vector4) * 0.4f,
                                      vector2 + (vector3 - vector4) * 0.4f,
                                      vector2 - (vector3 + vector4) * 0.4f,
                                      vector2 - (vector3 - vector4) * 0.4f
                                  };
            foreach (Vector3 vector5 in array)
            {
                if ((vector5 - eye).magnitude <= Reach
                    && Clear(eye, vector5 + vector * 0.01f, c))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Not the hit face: the open, unobstructed face the character is actually looking at.
        /// </summary>
        private bool SeenFace(Vector3 eye, Vector3Int c, Vector3 at, out Vector3Int face)
        {
            face = Vector3Int.zero;
            float num = float.MaxValue;
            Vector3Int[] faces = Faces;
            // Faces whose neighbour cell is occupied are skipped. Among reachable faces, the one
            // whose centre is nearest to at wins, and false with a zero face means none qualified.
            foreach (Vector3Int vector3Int in faces)
            {
                Vector3 vector = (Vector3)c + Vector3.one * 0.5f + (Vector3)vector3Int * 0.5f;
                float sqrMagnitude = (vector - at).sqrMagnitude;
                if (sqrMagnitude < num && !cells.ContainsKey(c + vector3Int) && Within(eye, c, vector3Int, vector))
                {
                    num = sqrMagnitude;
                    face = vector3Int;
                }
            }

            return num < float.MaxValue;
        }

        /// <summary>
        ///     A ray across two cells' empty space, nothing else between them.
        /// </summary>
        private bool Clear(Vector3 eye, Vector3 to, Vector3Int except)
        {
            Vector3 vector = to - eye;
            float magnitude = vector.magnitude;
            if (magnitude < 0.0001f)
            {
                return true;
            }

            vector /= magnitude;
            // Samples every 0.05 from the eye up to, but not including, the target. The cell
            // except is ignored, so the target block cannot block its own line.
            for (float num = 0.05f; num < magnitude; num += 0.05f)
            {
                if (SolidAt(eye + vector * num, except))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Right-click handling. Holding the button repeats an action every 4 units of useClock,
        /// which drains at DeathTicks per second, while a fresh press acts at once. Releasing
        /// resets the clock.
        /// </summary>
        private void Use(float dt, bool input)
        {
            bool flag = input && UnityEngine.Input.GetMouseButton(1);
            bool flag2 = input && UnityEngine.Input.GetMouseButtonDown(1);
            if (!flag)
            {
                useClock = 0f;
                return;
            }

            useClock -= dt * DeathTicks;
            if (Charging)
            {
                return;
            }

            if (Using)
            {
                return;
            }

            if (!flag2 && useClock > 0f)
            {
                return;
            }

            // The clock is rearmed before anything is tried, so a hold with nothing to do still
            // waits the full interval.
            useClock = 4f;
            if (aimCrack)
            {
                // When aiming at a crack, only a fresh press with aimOk counts, and it sets
                // leaving.
                if (flag2 && aimOk)
                {
                    clickTaken = true;
                    attackTime = 0f;
                    leaving = true;
                }

                return;
            }

            Cell value = null;
            bool flag3 = aimBlock && aimOk && cells.TryGetValue(aimCell, out value);
            // Sneaking with an item in the selected slot or slot 40 skips the block's own
            // interaction, so the held item is used on it.
            bool flag4 =
                sneaking && (Top(MinerInv.Selected) != null || Top(40) != null);
            if (flag3 && !flag4 && UseBlock(aimCell, value, flag2))
            {
                return;
            }

            // The selected slot is tried first and slot 40 second. The first action that succeeds
            // ends the whole loop, so slot 40 acts only when the main hand did nothing.
            for (int i = 0; i < 2; i++)
            {
                int num = ((i == 0) ? MinerInv.Selected : 40);
                Item item = Top(num);
                if (Bucket(num, item, flag2))
                {
                    return;
                }

                if (FlintSteel.Is(item) || FlintSteel.IsPlain(item))
                {
                    if (UseFlint(item, num, flag2))
                    {
                        return;
                    }
                }

                if (flag3 && UseBoneMeal(aimCell, value, item, num))
                {
                    return;
                }

                // Placing needs an aimed block; otherwise PlaceableId is never consulted.
                string text = (flag3 ? PlaceableId(item) : null);
                if (text != null)
                {
                    clickTaken = true;
                    Place(aimCell, aimFace, text, item, num);
                    return;
                }

                if (MCSpears.Of(item) != null)
                {
                    clickTaken = true;
                    Lower(item, i == 0);
                    return;
                }

                // A main-hand food while not full, or copper for a copper-bodied player, ends the
                // loop here without any action, so slot 40 is not tried.
                if (i == 0 && ((Edible(item) && !MCSurvival.Full(ENT_Player.playerObject))
                               || (CuprumBody.Is(ENT_Player.playerObject)
                                   && CuprumBody.IsCopper(item))))
                {
                    return;
                }

                if (IsShield(item))
                {
                    clickTaken = true;
                    RaiseShield(item, i == 0);
                    return;
                }

                if (Trident.IsAny(item))
                {
                    clickTaken = true;
                    RaiseTrident(item, i == 0);
                    return;
                }
            }
        }

        /// <summary>
        /// Advances digging at a fixed rate of DeathTicks ticks per second, possibly several ticks
        /// in one frame. It keeps the crack overlay in step with the progress.
        /// </summary>
        private void Dig(float dt, bool held)
        {
            // Letting go or moving the aim to another cell throws away all progress.
            if (!held || (digging && digCell != aimCell))
            {
                digging = false;
                digProgress = 0f;
                digTicks = 0;
            }

            if (!held)
            {
                digClock = 0f;
            }
            else
            {
                if (attackTime < 0f)
                {
                    attackTime = 0f;
                }

                digClock += dt * DeathTicks;
                while (digClock >= 1f)
                {
                    digClock -= 1f;
                    // After a break, digDelay holds off the next 5 ticks before a new dig can
                    // start.
                    if (digDelay > 0)
                    {
                        digDelay--;
                        continue;
                    }

                    if (!digging)
                    {
                        digging = true;
                        digCell = aimCell;
                        digProgress = 0f;
                        digTicks = 0;
                    }

                    if (!cells.TryGetValue(digCell, out var value))
                    {
                        digging = false;
                        break;
                    }

                    // A hard cell gains no progress, but it still plays sounds and raises dust
                    // below.
                    float num = (value.hard ? 0f : Progress(value.id));
                    // A hit sound plays on ticks 0, 4, 8 and so on of each dig.
                    if (digTicks % 4 == 0)
                    {
                        BlockSound(value.id, 1);
                    }

                    digTicks++;
                    HitDust(digCell, aimFace, value.id);
                    if (num <= 0f)
                    {
                        continue;
                    }

                    digProgress += num;
                    if (digProgress >= 1f)
                    {
                        Break(digCell);
                        digging = false;
                        digProgress = 0f;
                        digDelay = 5;
                        break;
                    }
                }
            }

            // The crack shows only once progress is above zero, so hard or unbreakable cells never
            // show one.
            bool flag = digging && digProgress > 0f;
            if (crumble.gameObject.activeSelf != flag)
            {
                crumble.gameObject.SetActive(flag);
            }

            if (flag)
            {
                crumble.localPosition = (Vector3)digCell + Vector3.one * 0.5f;
                // The crack stage index is progress scaled by LowestPitch, clamped to slots 0 to
                // 9.
                crumbleMat.mainTexture =
                    stages[Mathf.Clamp((int)(digProgress * LowestPitch), 0, 9)];
            }
        }

        /// <summary>
        /// Returns the progress one tick adds. A negative hardness or a missing def gives 0, and
        /// zero hardness gives 1, which breaks on the first tick. Otherwise tool speed / hardness /
        /// (TomeOpenFor for the proper tool, else 100). Being airborne and having eyes in water
        /// each divide by 5, so both together divide by 25. Example: speed 1, hardness 1.5 and the
        /// wrong tool give about 0.0067 per tick, or 150 ticks.
        /// </summary>
        private float Progress(string id)
        {
            MCItemDef mCItemDef = Def(id);
            if (mCItemDef == null || mCItemDef.hardness < 0f)
            {
                return 0f;
            }

            if (mCItemDef.hardness == 0f)
            {
                return 1f;
            }

            var (num, item) = MCWorld.ToolOn(mCItemDef, Top(MinerInv.Selected));
            if (!grounded)
            {
                num /= 5f;
            }

            if (EyeInWater())
            {
                num /= 5f;
            }

            return num / mCItemDef.hardness / (item ? TomeOpenFor : 100f);
        }

        /// <summary>
        /// Removes a cell the player broke. Missing, bedrock, safety and hard cells are left alone.
        /// </summary>
        private void Break(Vector3Int c)
        {
            if (!cells.TryGetValue(c, out var value) || IsBedrock(value.id) || value.hard)
            {
                return;
            }

            MCItemDef mCItemDef = Def(value.id);
            Item item = Top(MinerInv.Selected);
            // Whether the held tool suits the block is worked out before the cell is removed,
            // while its def and the held item are still current.
            bool flag = mCItemDef != null && MCWorld.ToolOn(mCItemDef, item).Item2;
            Spill(c);
            Unraise(c);
            if (value.natural)
            {
                RemeshAround(c);
            }

            BreakDust(c, value.id);
            BlockSound(value.id, 0);
            NoteBroken(c, value.id);
            // Drops come only with a suitable tool. The upper half of a door drops nothing, so a
            // two-cell door yields a single set of drops.
            if (flag && (!IsDoor(value.id) || !(Prop(value.state, "half") == "upper")))
            {
                foreach (Item item2 in Drops(value.id, value.state))
                {
                    Pop(item2, c);
                }
            }

            // Tool wear applies whenever the block has a def, even without a suitable tool.
            if (mCItemDef != null)
            {
                Wear(item, mCItemDef);
            }

            // Neighbour updates and the change notice run last, after the cell is gone and its
            // drops have spawned.
            UpdateAround(c);
            Changed(c);
        }
    }
}
