/*
 * Turns the hammer prefab into a family of voxel-meshed tools: pickaxes, swords, axes, shovels and
 * hoes, plus tier data for spears and discs. It also decides what each melee hit does. At
 * registration, LoadAssets reads textures, sprites and pivot and shard JSON from the asset folder,
 * and RegisterTier clones the hammer for each tier, giving it a voxel mesh, material, hand sprite
 * and damage bonus. LoadSounds fills the clip arrays separately. A Harmony postfix on
 * HandItem_Melee.Hit sends hits to AfterHit, which hurts storms, mobs or Herobrine, mines blocks
 * and wears the tool. A charged pickaxe or hoe swing on a plain surface instead lodges the head
 * through LodgeAt, keeping per-hand state in the lodges and pulls arrays until Release clears it.
 * Start-of-run patches and GrantFor/GrantTier swap the starting hammer for one of these tools.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
    // A pickaxe you can MINE WITH. Charged swing that connects with a block or
    // wall sticks the head in and you hang off it until you jump or let go.
    internal static class MinerPickaxe
    {
        /// <summary>
        /// Added to every registered tool's itemTags in RegisterTier, next to the inherited
        /// "hammer" tag.
        /// </summary>
        internal const string Tag = "minerpickaxe";
        /// <summary>
        /// Data-string key that holds an item's remaining uses as text. SetUses writes it and Uses
        /// parses it, both with the invariant culture so a comma-decimal locale cannot break the
        /// round trip.
        /// </summary>
        internal const string UsesKey = "pickuses";
        /// <summary>
        /// Edge length of the world voxel object and lodged head. RegisterTier also sizes the
        /// replacement box collider from it, at 0.8 times this, giving 0.48 by 0.48.
        /// </summary>
        internal const float WorldSize = 0.6f;
        /// <summary>
        /// Wear charges: BiteCost is taken by LodgeAt when the head sticks. The swing and sword
        /// costs are taken by AfterHit. There they are combined as the larger of the base cost and
        /// StrongSwingCost on a charged swing, then scaled by MCEffects.WearScale inside Wear.
        /// </summary>
        internal const float BiteCost = 0.75f;
        internal const float SwingCost = 0.25f;
        internal const float StrongSwingCost = 0.5f;
        internal const float SwordHitCost = 0.25f;
        internal const float SwordWallCost = 0.5f;
        internal const float SpearWear = 0.25f;
        internal const string UmbrellaId = "umbrella";

        /// <summary>
        /// Built from the stone pickaxe texture by LoadAssets. It is the fallback mesh for any tier
        /// or kind without its own, and Register refuses to add tools while it is null.
        /// </summary>
        internal static Mesh VoxelMesh;
        internal static Mesh SwordMesh;
        /// <summary>
        /// The first sprite material found on a Hand_SpriteController while cloning hand assets in
        /// RegisterTier; later tiers leave it unchanged.
        /// </summary>
        internal static Material HandMat;
        internal static AudioClip Break;
        /// <summary>
        /// StickBottom and Tip are measured by MeasureDrawing in the stone texture's unit space,
        /// where the texture spans -0.5 to 0.5 on each axis. MakeLodgedVisual uses them to aim the
        /// head and place the grip.
        /// </summary>
        internal static Vector3 StickBottom;
        internal static Vector3 Tip;
        /// <summary>
        /// Looks borrowed by FindArtifactLooks from the glove and craft cube prefabs. Shimmer,
        /// Float and the FloatBody and FloatWiggle accessors read them, and each stays null when
        /// its source was not found.
        /// </summary>
        private static Material gloveWorldMat;
        private static Material gloveHandMat;
        private static Rigidbody cubeBody;
        private static Component cubeWiggle;
        // The craft cube's body and wiggle, which floating things copy; null when it wasn't found.
        internal static Rigidbody FloatBody => cubeBody;
        internal static Component FloatWiggle => cubeWiggle;

        /// <summary>
        /// Length of the pulls and lodges arrays. SlotOf turns any hand slot outside 0 to Slots-1
        /// into -1, so callers index the arrays only after checking for a non-negative slot.
        /// </summary>
        internal const int Slots = 4;
        /// <summary>
        /// Cleared by FreshStartPatch on each fresh start and read by NoStartingHammerPatch. Here
        /// nothing sets it to true.
        /// </summary>
        internal static bool KitStart;
        /// <summary>
        /// freshStart is true only while M_Gamemode.StartFreshGamemode runs. resumedScene holds the
        /// scene handle of the last session-save load, or 0. NewRun combines the two.
        /// </summary>
        private static bool freshStart;
        private static int resumedScene;

        /// <summary>
        /// Mining speed for a material key. Tier.Speed passes stats before material, so the
        /// "diamodn" pickaxe with stats "diamond" gets 8 and "rho" with stats "stone" gets 4. Any
        /// key not listed, such as "trident", falls to 1.
        /// </summary>
        internal static float SpeedOf(string material)
        {
            switch (material)
            {
                case "wooden": return 2f;
                case "stone": return 4f;
                case "copper": return 5f;
                case "iron": return 6f;
                case "diamond": return 8f;
                case "golden": return 12f;
                case "netherite": return 9f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Harvest level for a material key. Wooden and golden fall to the default 0. The
        /// umbrella's stats "iron" gives 2.
        /// </summary>
        internal static int LevelOf(string material)
        {
            switch (material)
            {
                case "stone": return 1;
                case "copper": return 1;
                case "iron": return 2;
                case "diamond": return 3;
                case "netherite": return 4;
                default: return 0;
            }
        }

        /// <summary>
        /// Linear scan that returns the first tier whose mcId matches, or null. Without an explicit
        /// id, mcId is material plus "_" plus the lowercased kind, for example "iron_pickaxe".
        /// </summary>
        internal static Tier TierByMcId(string id)
        {
            for (int i = 0; i < Tiers.Count; i++)
                if (Tiers[i].mcId == id) return Tiers[i];
            return null;
        }

        /// <summary>
        /// Reads by position: index 1 of Tiers is the Stone Pickaxe entry. Reordering the list
        /// changes which tier the starting grant, the voxel mesh and the stick measurements come
        /// from.
        /// </summary>
        internal static Tier Stone
        {
            get { return Tiers[1]; }
        }

        internal static Tier TierByKey(string key)
        {
            for (int i = 0; i < Tiers.Count; i++)
                if (Tiers[i].key == key) return Tiers[i];
            return null;
        }

        /// <summary>
        /// Identifies a tool by its prefabName, which RegisterTier sets to tier.prefab. Items
        /// cloned from a registered tool therefore resolve back to their tier, while a null item or
        /// any other prefab gives null.
        /// </summary>
        internal static Tier TierOf(Item item)
        {
            if (item == null) return null;
            string prefab = item.prefabName;
            for (int i = 0; i < Tiers.Count; i++)
                if (Tiers[i].prefab == prefab) return Tiers[i];
            return null;
        }

        private static string Dir
        {
            get { return Path.Combine(Plugin.AssetDir, "miner"); }
        }

        /// <summary>
        /// Returns null for a missing file or an image that fails to decode, destroying the unused
        /// texture in the second case. Callers treat null as "art missing".
        /// </summary>
        internal static Texture2D Load(string path)
        {
            if (!File.Exists(path)) return null;
            // The 2x2 size is only a placeholder; LoadImage replaces it with the decoded image's
            // size. Point filtering and clamping keep each texel a hard-edged block.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(File.ReadAllBytes(path)))
            {
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = Path.GetFileNameWithoutExtension(path);
            return tex;
        }

        /// <summary>
        /// A null texture yields a null sprite, so a missing file passes straight through to the
        /// tier fields that Register later checks.
        /// </summary>
        internal static Sprite MakeSprite(Texture2D t, Vector2 pivot, float ppu, string name)
        {
            if (t == null) return null;
            var sprite = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), pivot, ppu);
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// Optional broken-apart art for a tier. Both shards.json and the main texture must exist,
        /// and the set must list at least one shard. Then the held sprite is replaced by the main
        /// texture and each shard sprite is stored with its offset from the pivot and its layer.
        /// </summary>
        private static void LoadShards(Tier tier, string dir, Vector2 pivot)
        {
            string json = Path.Combine(dir, "shards.json");
            Texture2D main = Load(Path.Combine(dir, "Item_Hands_Pickaxe_main.png"));
            if (!File.Exists(json) || main == null) return;
            var shardSet = JsonConvert.DeserializeObject<ShardSet>(File.ReadAllText(json));
            // Converts canvas pixels, with y measured down from the top, into sprite units at 100
            // pixels per unit relative to the pivot. Example: canvas 64x64, pivot (0.5, 0.5),
            // point (32, 16) gives ((32-32)/100, (64-16-32)/100) = (0, 0.16).
            Vector2 Local(float cx, float cy)
            {
                return new Vector2((cx - pivot.x * shardSet.canvas_w) / 100f,
                    (shardSet.canvas_h - cy - pivot.y * shardSet.canvas_h) / 100f);
            }
            // Local is first called only after this guard, so it never runs against a null set.
            if (shardSet?.shards == null || shardSet.shards.Length == 0) return;
            // Overwrites the held sprite LoadAssets made from Item_Hands_Pickaxe.png; the pieces
            // are drawn over this main image.
            tier.held = MakeSprite(main, pivot, 100f, "miner_pickaxe_held_" + tier.key);
            tier.shardCentre = Local(shardSet.centre_x, shardSet.centre_y);
            tier.shards = new List<(Sprite, Vector2, int)>();
            foreach (var shard in shardSet.shards)
            {
                Texture2D tex = Load(Path.Combine(dir, shard.file));
                // Shard files that fail to load are skipped, so the logged count is the number
                // actually loaded, not the number listed.
                if (tex != null)
                    tier.shards.Add((MakeSprite(tex, new Vector2(0.5f, 0.5f), 100f, "miner_shard_" + tier.key + "_" + shard.file),
                        Local(shard.cx, shard.cy), shard.layer));
            }
            Plugin.Log.LogInfo(string.Format("[pickaxe] {0}: {1} loose shard(s)", tier.key, tier.shards.Count));
        }

        /// <summary>
        /// Runs in three passes. First it reads one pivot per kind, then it loads each tier's
        /// textures and sprites, and finally it builds meshes. Mesh building needs the stone
        /// texture and every donor texture already loaded.
        /// </summary>
        internal static void LoadAssets()
        {
            // Reads pivot.json from a kind's folder and falls back to the given default when the
            // file is missing or parses to null.
            Vector2 Pivot(string folder, Vector2 fallback)
            {
                string path = Path.Combine(Dir, folder, "pivot.json");
                if (!File.Exists(path)) return fallback;
                var info = JsonUtility.FromJson<PivotInfo>(File.ReadAllText(path));
                if (info == null) return fallback;
                return new Vector2(info.pivot_x, info.pivot_y);
            }

            var pivots = new Dictionary<Kind, Vector2>();
            // Every tier of a kind shares one Folder, so the pivot is read once per kind. Pickaxes
            // get a different fallback y from the other kinds.
            foreach (var tier in Tiers)
                if (!pivots.ContainsKey(tier.kind))
                    pivots[tier.kind] = Pivot(tier.Folder, new Vector2(0.4516f, tier.kind == Kind.Pickaxe ? 0.4297f : 0.3716f));

            foreach (var tier in Tiers)
            {
                Vector2 pivot = pivots[tier.kind];
                // "trident_plain" has no folder of its own and reuses the trident's art.
                string dir = Path.Combine(Dir, tier.Folder, tier.material == "trident_plain" ? "trident" : tier.material);
                tier.tex = Load(Path.Combine(dir, "texture.png"));
                Texture2D heldTex = Load(Path.Combine(dir, "Item_Hands_Pickaxe.png"));
                tier.held = MakeSprite(heldTex, pivot, 100f, "miner_pickaxe_held_" + tier.key);
                LoadShards(tier, dir, pivot);
                tier.charge = MakeSprite(Load(Path.Combine(dir, "Item_Hands_Pickaxe_Charge.png")), pivot, 100f, "miner_pickaxe_charge_" + tier.key);
                Texture2D iconTex = Load(Path.Combine(dir, "pickaxe_icon.png"));
                // Icons use 400 pixels per unit. For corrupt tiers that is scaled by width/64, so
                // a 128-wide icon gets 800 and covers the same area as a 64-wide one.
                tier.icon = MakeSprite(iconTex, new Vector2(0.5f, 0.5f),
                    400f * (iconTex != null && tier.corrupt ? iconTex.width / 64f : 1f), "miner_pickaxe_icon_" + tier.key);
                if (tier.material == "rho")
                    RhoBlade.LoadFrames(dir, pivot, tier);
                // Only the stone pickaxe's held art is measured; every other tier shares the
                // resulting HeldCentre and HeldHeight.
                if (tier == Stone && heldTex != null)
                    MeasureHeld(heldTex, pivot);
            }

            // Without the stone texture, VoxelMesh stays null and StickBottom, StickUp, TipSide
            // and Tip keep their defaults.
            if (Stone.tex != null)
            {
                VoxelMesh = BuildVoxelMesh(Stone.tex, 0);
                MeasureDrawing(Stone.tex);
            }
            // Pickaxes share VoxelMesh. Every other kind takes its mesh from the first tier of
            // that kind, in Tiers order, that has a texture, and a kind with none is left out of
            // kindMesh.
            kindMesh[Kind.Pickaxe] = VoxelMesh;
            foreach (Kind kind in Enum.GetValues(typeof(Kind)))
            {
                if (kind == Kind.Pickaxe) continue;
                Tier donor = Tiers.Find(t => t.kind == kind && t.tex != null);
                if (donor != null)
                    kindMesh[kind] = BuildVoxelMesh(donor.tex, 0);
            }
            kindMesh.TryGetValue(Kind.Sword, out SwordMesh);
            foreach (var tier in Tiers)
            {
                // Tiers whose kind has no mesh fall back to VoxelMesh.
                tier.mesh = kindMesh.TryGetValue(tier.kind, out var mesh) ? mesh : VoxelMesh;
                // Shimmering tiers get a mesh from their own texture. Corrupt ones pass 16 texels,
                // fixing the cell at 1/16 unit: a 32-wide texture then spans 2 units instead of
                // the usual 1.
                if (tier.Shimmers && tier.tex != null)
                    tier.mesh = BuildVoxelMesh(tier.tex, tier.corrupt ? 16 : 0);
            }
            foreach (var tier in Tiers)
                Plugin.Log.LogInfo(string.Format("[pickaxe] {0}: tex={1} held={2} charge={3} icon={4}",
                    tier.key, tier.tex != null, tier.held != null, tier.charge != null, tier.icon != null));
            Plugin.Log.LogInfo(string.Format("[pickaxe] mesh {0} verts", VoxelMesh != null ? VoxelMesh.vertexCount : 0));
        }

        internal static IEnumerator LoadSounds()
        {
            var dig = new List<AudioClip>();
            for (int i = 1; i <= 4; i++)
            {
                string path = Path.Combine(Dir, "sounds", "stone_dig" + i + ".ogg");
                if (!File.Exists(path)) continue;
                // The request is disposed by the using block once its clip has been taken.
                using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                {
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                        dig.Add(HnrClip.Named(request));
                }
            }
            // Dig holds up to four clips, stone_dig1 to stone_dig4. LodgeAt picks one at random
            // when it is non-empty.
            Dig = dig.ToArray();

            string breakPath = Path.Combine(Dir, "sounds", "tool_break.ogg");
            if (File.Exists(breakPath))
            {
                using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + breakPath, AudioType.OGGVORBIS))
                {
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                        Break = HnrClip.Named(request);
                }
            }

            var swing = new List<AudioClip>();
            var heavy = new List<AudioClip>();
            // Sword swing clips are sweep1 to sweep7 and heavy ones are strong1 to strong6, both
            // under sounds/sword.
            for (int i = 1; i <= 7; i++)
            {
                string path = Path.Combine(Dir, "sounds", "sword", "sweep" + i + ".ogg");
                if (!File.Exists(path)) continue;
                using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                {
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                        swing.Add(HnrClip.Named(request));
                }
            }
            for (int i = 1; i <= 6; i++)
            {
                string path = Path.Combine(Dir, "sounds", "sword", "strong" + i + ".ogg");
                if (!File.Exists(path)) continue;
                using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                {
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                        heavy.Add(HnrClip.Named(request));
                }
            }
            SwordSwing = swing.ToArray();
            SwordHeavy = heavy.ToArray();

            var stone = new List<AudioClip>();
            var spear = new List<AudioClip>();
            // Each tuple names a file stem, how many numbered files to try and the list to fill.
            // Here that is stone_hit1 to stone_hit6 and spear_impact1 to spear_impact4 directly
            // under sounds.
            var groups = new (string name, int count, List<AudioClip> into)[]
            {
                ("stone_hit", 6, stone),
                ("spear_impact", 4, spear),
            };
            foreach (var group in groups)
            {
                for (int n = 1; n <= group.count; n++)
                {
                    string path = Path.Combine(Dir, "sounds", group.name + n + ".ogg");
                    if (!File.Exists(path)) continue;
                    using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                    {
                        yield return request.SendWebRequest();
                        if (request.result == UnityWebRequest.Result.Success)
                            group.into.Add(HnrClip.Named(request));
                    }
                }
            }
            StoneHit = stone.ToArray();
            SpearImpact = spear.ToArray();
            Plugin.Log.LogInfo(string.Format("[pickaxe] sounds: dig {0}, break {1}, sword swing {2}, heavy {3}, stone hit {4}, spear impact {5}",
                Dig.Length, Break != null, SwordSwing.Length, SwordHeavy.Length, StoneHit.Length, SpearImpact.Length));
        }

        /// <summary>
        /// Extrudes a texture into texel cubes one cell deep, centred on the origin. Every opaque
        /// texel gets front and back quads, while side quads are added only where the neighbour is
        /// transparent or outside the image, so faces between adjacent solid texels are never
        /// built. An isolated single texel gives six quads, 24 vertices and 12 triangles.
        /// </summary>
        internal static Mesh BuildVoxelMesh(Texture2D t, int texels = 0)
        {
            int w = t.width;
            int h = t.height;
            Color32[] px = t.GetPixels32();
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var norms = new List<Vector3>();
            var tris = new List<int>();

            bool Solid(int x, int y)
            {
                // Out-of-range coordinates count as empty, which gives border texels their outer
                // side faces.
                return x >= 0 && y >= 0 && x < w && y < h && px[y * w + x].a > 0;
            }

            // Appends four corners sharing one normal and one UV, then two triangles: (start,
            // start+1, start+2) and (start, start+2, start+3). Corner order decides which side
            // faces out.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Vector2 uv)
            {
                int start = verts.Count;
                verts.Add(a);
                verts.Add(b);
                verts.Add(c);
                verts.Add(d);
                for (int i = 0; i < 4; i++)
                {
                    uvs.Add(uv);
                    norms.Add(normal);
                }
                tris.Add(start);
                tris.Add(start + 1);
                tris.Add(start + 2);
                tris.Add(start);
                tris.Add(start + 2);
                tris.Add(start + 3);
            }

            // With texels at 0 the cell is 1/width, so the whole texture spans exactly one unit; a
            // positive texels value fixes the cell size independently of width.
            float cell = 1f / (texels > 0 ? texels : w);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (!Solid(x, y)) continue;
                    // Each face samples the centre of its own texel, so with point filtering the
                    // whole cube takes that pixel's colour.
                    var uv = new Vector2((x + 0.5f) / w, (y + 0.5f) / h);
                    // Example for w=16 and texels 0: texel 0 spans x -0.5 to -0.4375 and texel 15
                    // ends at 0.5.
                    float x0 = (x - w / 2f) * cell;
                    float x1 = x0 + cell;
                    float y0 = (y - h / 2f) * cell;
                    float y1 = y0 + cell;
                    float zBack = -cell * 0.5f;
                    float zFront = cell * 0.5f;
                    Quad(new Vector3(x0, y0, zBack), new Vector3(x0, y1, zBack), new Vector3(x1, y1, zBack), new Vector3(x1, y0, zBack), Vector3.back, uv);
                    Quad(new Vector3(x1, y0, zFront), new Vector3(x1, y1, zFront), new Vector3(x0, y1, zFront), new Vector3(x0, y0, zFront), Vector3.forward, uv);
                    if (!Solid(x - 1, y))
                        Quad(new Vector3(x0, y0, zFront), new Vector3(x0, y1, zFront), new Vector3(x0, y1, zBack), new Vector3(x0, y0, zBack), Vector3.left, uv);
                    if (!Solid(x + 1, y))
                        Quad(new Vector3(x1, y0, zBack), new Vector3(x1, y1, zBack), new Vector3(x1, y1, zFront), new Vector3(x1, y0, zFront), Vector3.right, uv);
                    if (!Solid(x, y + 1))
                        Quad(new Vector3(x0, y1, zBack), new Vector3(x0, y1, zFront), new Vector3(x1, y1, zFront), new Vector3(x1, y1, zBack), Vector3.up, uv);
                    if (!Solid(x, y - 1))
                        Quad(new Vector3(x0, y0, zFront), new Vector3(x0, y0, zBack), new Vector3(x1, y0, zBack), new Vector3(x1, y0, zFront), Vector3.down, uv);
                }
            }

            // RecalculateBounds is needed because the vertices are set directly.
            var mesh = new Mesh { name = "MinerPickaxeVoxels" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(norms);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Finds the bounding box of opaque pixels in the held sprite and turns it into a centre
        /// offset from the pivot and a height, both at 100 pixels per unit. Example: a 64x64 image,
        /// pivot (0.5, 0.5), opaque x 10..41 and y 20..51 give centre ((26-32)/100, (36-32)/100) =
        /// (-0.06, 0.04) and height 0.32.
        /// </summary>
        private static void MeasureHeld(Texture2D t, Vector2 pivot)
        {
            if (t == null) return;
            Color32[] px = t.GetPixels32();
            int w = t.width;
            int h = t.height;
            int minX = w, maxX = -1, minY = h, maxY = -1;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (px[y * w + x].a > 0)
                    {
                        minX = Mathf.Min(minX, x);
                        maxX = Mathf.Max(maxX, x);
                        minY = Mathf.Min(minY, y);
                        maxY = Mathf.Max(maxY, y);
                    }
                }
            }
            // maxX still at -1 means no opaque pixel was seen; the defaults are kept.
            if (maxX < 0) return;
            HeldCentre = new Vector3(((minX + maxX + 1) * 0.5f - pivot.x * w) / 100f,
                ((minY + maxY + 1) * 0.5f - pivot.y * h) / 100f, 0f);
            HeldHeight = (maxY - minY + 1) / 100f;
        }

        /// <summary>
        /// Reads the head's geometry from the stone texture. Opaque pixels whose red exceeds blue
        /// by more than 12 count as stick, and the rest as head. The two stick pixels farthest
        /// apart give StickBottom and the direction StickUp, TipSide is StickUp turned a quarter
        /// turn, and Tip is the head pixel reaching farthest along TipSide. The pairwise search is
        /// quadratic in the number of stick pixels.
        /// </summary>
        private static void MeasureDrawing(Texture2D t)
        {
            int w = t.width;
            int h = t.height;
            // Maps a pixel centre into -0.5..0.5, matching VoxelMesh's one-unit span. For w=16,
            // x=0 gives 0.5/16 - 0.5 = -0.46875.
            Vector3 Local(int x, int y)
            {
                return new Vector3((x + 0.5f) / w - 0.5f, (y + 0.5f) / h - 0.5f, 0f);
            }

            Color32[] px = t.GetPixels32();
            var stick = new List<Vector2Int>();
            var solid = new List<Vector2Int>();
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    if (c.a == 0) continue;
                    solid.Add(new Vector2Int(x, y));
                    if (c.r > c.b + 12)
                        stick.Add(new Vector2Int(x, y));
                }
            }
            // With fewer than two stick pixels there is no direction, so every stick and tip value
            // keeps its default.
            if (stick.Count < 2) return;

            // These starting picks are always replaced, because best starts at -1 and the first
            // pair compared (a with itself) scores 0.
            Vector2Int bottom = stick[0];
            Vector2Int top = stick[1];
            float best = -1f;
            foreach (var a in stick)
            {
                foreach (var b in stick)
                {
                    float d = (a - b).sqrMagnitude;
                    if (d > best)
                    {
                        best = d;
                        bottom = a;
                        top = b;
                    }
                }
            }
            // Keeps bottom as the lower pixel, so StickUp points upward in the image.
            if (bottom.y > top.y)
            {
                Vector2Int swap = top;
                top = bottom;
                bottom = swap;
            }
            StickBottom = Local(bottom.x, bottom.y);
            StickUp = (Local(top.x, top.y) - StickBottom).normalized;
            // (x, y) becomes (y, -x). The default StickUp (-0.7071, 0.7071) gives (0.7071,
            // 0.7071), which equals the default TipSide.
            TipSide = new Vector3(StickUp.y, -StickUp.x, 0f);

            float far = float.MinValue;
            foreach (var p in solid)
            {
                // Stick pixels are excluded, so Tip is always a head pixel.
                if (stick.Contains(p)) continue;
                float along = Vector3.Dot(Local(p.x, p.y), TipSide);
                if (along > far)
                {
                    far = along;
                    Tip = Local(p.x, p.y);
                }
            }
        }

        /// <summary>
        /// A null tier falls back to Stone, and a tier without a mesh to VoxelMesh. The material
        /// comes from tier.mat, which RegisterTier fills.
        /// </summary>
        internal static GameObject MakeVoxelObject(string name, float size, Tier tier)
        {
            var go = new GameObject(name);
            tier = tier ?? Stone;
            go.AddComponent<MeshFilter>().sharedMesh = tier.mesh ?? VoxelMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = tier.mat;
            go.transform.localScale = Vector3.one * size;
            return go;
        }

        /// <summary>
        /// A non-tool or null item reports 0. A tool whose uses string does not parse reports full
        /// uses, so a freshly cloned tool without the key counts as new.
        /// </summary>
        internal static float Uses(Item item)
        {
            Tier tier = TierOf(item);
            if (item == null || tier == null) return 0f;
            if (!float.TryParse(MCItems.Data(item, UsesKey), NumberStyles.Float, Inv, out float uses))
                return tier.maxUses;
            return uses;
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped: 4.5 gives "4.5", 3 gives "3", 4.123
        /// gives "4.12".
        /// </summary>
        internal static string Fmt(float n)
        {
            return n.ToString("0.##", Inv);
        }

        /// <summary>
        /// Unbreakable tiers always store maxUses and show the bare title. Otherwise a value within
        /// 0.001 of the maximum snaps to it, anything else is rounded to three decimals and clamped
        /// at 0, and the count is appended to the name. Example with max 10: 9.9995 becomes "10"
        /// and the name "Stone Pickaxe (10)", while 4.12345 is stored as "4.123" and shown as
        /// "(4.12)".
        /// </summary>
        internal static void SetUses(Item item, float n, Tier tier = null)
        {
            tier = tier ?? TierOf(item);
            if (item == null || tier == null) return;
            if (tier.unbreakable)
            {
                item.SetFirstDataStringsofType(UsesKey, tier.maxUses.ToString("0.###", Inv));
                item.itemName = tier.title;
                return;
            }
            n = n >= tier.maxUses - 0.001f ? tier.maxUses : Mathf.Max(0f, Mathf.Round(n * 1000f) / 1000f);
            item.SetFirstDataStringsofType(UsesKey, n.ToString("0.###", Inv));
            item.itemName = tier.title + " (" + Fmt(n) + ")";
        }

        /// <summary>
        /// IsPickaxe accepts only the pickaxe kind. IsMinerTool below accepts any entry in Tiers,
        /// including spears and discs.
        /// </summary>
        internal static bool IsPickaxe(Item item)
        {
            return TierOf(item)?.kind == Kind.Pickaxe;
        }

        internal static bool IsMinerTool(Item item)
        {
            return TierOf(item) != null;
        }

        /// <summary>
        /// Subtracts the cost scaled by MCEffects.WearScale, floors the result at 0 and writes it
        /// back. At 0.001 or below the tool breaks where the swing landed. Example: stone pickaxe
        /// at 10, cost 0.5, scale 1 leaves 9.5.
        /// </summary>
        internal static void Wear(Item item, Vector3 at, float cost)
        {
            Tier tier = TierOf(item);
            if (tier == null || tier.unbreakable) return;
            float left = Mathf.Max(0f, Uses(item) - cost * MCEffects.WearScale(item));
            SetUses(item, left, tier);
            Plugin.Log.LogInfo("[pickaxe] " + tier.key + " swing landed (" + Fmt(left) + " left)");
            if (left <= 0.001f)
                BreakPick(item, at);
        }

        /// <summary>
        /// Case-insensitive prefab name search. Holders are searched in list order and the first
        /// match wins; holders without a database or prefab list are skipped.
        /// </summary>
        internal static GameObject FindItem(List<CL_AssetManager.WKDatabaseHolder> holders, string name)
        {
            foreach (var holder in holders)
            {
                if (holder?.database?.itemPrefabs == null) continue;
                foreach (var prefab in holder.database.itemPrefabs)
                    if (prefab != null && prefab.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        return prefab;
            }
            return null;
        }

        /// <summary>
        /// LoadAssets runs first because the checks below need VoxelMesh and the tier art.
        /// FindArtifactLooks must come before RegisterTier, which copies the glove and cube looks.
        /// When the hammer or VoxelMesh is missing it returns before anything is added, spears
        /// included.
        /// </summary>
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            LoadAssets();
            GameObject hammer = FindItem(holders, "Item_Hammer");
            FindArtifactLooks(holders);
            if (hammer == null || VoxelMesh == null)
            {
                Plugin.Log.LogWarning("[pickaxe] hammer donor or voxel mesh missing; pickaxes skipped");
                return;
            }
            foreach (var tier in Tiers)
            {
                // Spears and discs are thrown, and registered by MinerSpear and MinerDisc.
                if (tier.kind == Kind.Spear || tier.kind == Kind.Disc) continue;
                // Tiers without texture, held sprite or mesh are skipped one by one, and an
                // exception in one tier is logged without stopping the rest.
                if (tier.tex == null || tier.held == null || tier.mesh == null)
                {
                    Plugin.Log.LogWarning("[pickaxe] " + tier.key + ": art missing, skipped");
                    continue;
                }
                try
                {
                    RegisterTier(hammer, tier, target, container);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("[pickaxe] " + tier.key + ": " + e);
                }
            }
            MinerSpear.Register(holders, target, container);
            // Called once after every tool prefab has been added to the target database.
            target.RefreshDictionary();
        }

        /// <summary>
        /// Takes the glove's world material, the material of its hand sprite named
        /// Item_Hands_EVAGlove (the last match wins), the craft cube's Rigidbody, and its first
        /// component whose type is named UT_Wiggle. The component is found by type name, not a
        /// typed lookup.
        /// </summary>
        private static void FindArtifactLooks(List<CL_AssetManager.WKDatabaseHolder> holders)
        {
            GameObject glove = FindItem(holders, "Item_Artifact_EVAGlove");
            if (glove != null)
            {
                gloveWorldMat = glove.GetComponent<Renderer>()?.sharedMaterial;
                HandItem handAsset = glove.GetComponent<Item_Object>()?.itemData?.handItemAsset;
                if (handAsset != null)
                {
                    foreach (var sr in handAsset.GetComponentsInChildren<SpriteRenderer>(true))
                        if (sr.gameObject.name == "Item_Hands_EVAGlove")
                            gloveHandMat = sr.sharedMaterial;
                }
            }
            GameObject cube = FindItem(holders, "Item_Artifact_CraftCube");
            if (cube != null)
            {
                cubeBody = cube.GetComponent<Rigidbody>();
                foreach (var component in cube.GetComponentsInChildren<Component>(true))
                {
                    if (component != null && component.GetType().Name == "UT_Wiggle")
                    {
                        cubeWiggle = component;
                        break;
                    }
                }
            }
            Plugin.Log.LogInfo(string.Format("[pickaxe] delta look: world {0}, hand {1}; float: body {2}, wiggle {3}",
                gloveWorldMat != null, gloveHandMat != null, cubeBody != null, cubeWiggle != null));
        }

        /// <summary>
        /// Copies every shader property whose name starts with "_Shimmer" from one material to
        /// another, but only where the target has it too. Colours, vectors and textures go by type,
        /// and every other type is copied as a float. A null material or shader on either side does
        /// nothing.
        /// </summary>
        internal static void Shimmer(Material to, Material from, Texture noise)
        {
            if (to == null || from == null || from.shader == null) return;
            for (int i = 0; i < from.shader.GetPropertyCount(); i++)
            {
                string name = from.shader.GetPropertyName(i);
                if (!name.StartsWith("_Shimmer") || !to.HasProperty(name)) continue;
                switch (from.shader.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color:
                        to.SetColor(name, from.GetColor(name));
                        break;
                    case ShaderPropertyType.Vector:
                        to.SetVector(name, from.GetVector(name));
                        break;
                    case ShaderPropertyType.Texture:
                        to.SetTexture(name, from.GetTexture(name));
                        break;
                    default:
                        to.SetFloat(name, from.GetFloat(name));
                        break;
                }
            }
            if (noise != null && to.HasProperty("_Noise"))
                to.SetTexture("_Noise", noise);
        }

        /// <summary>
        /// Recolours each _Shimmer colour to its brightest channel v as (v, 0.1v, 0.07v), keeping
        /// alpha. Example: (0.2, 0.8, 1, 0.5) becomes (1, 0.1, 0.07, 0.5).
        /// </summary>
        private static void Redden(Material m)
        {
            if (m == null || m.shader == null) return;
            for (int i = 0; i < m.shader.GetPropertyCount(); i++)
            {
                string name = m.shader.GetPropertyName(i);
                if (name.StartsWith("_Shimmer") && m.shader.GetPropertyType(i) == ShaderPropertyType.Color)
                {
                    Color c = m.GetColor(name);
                    float v = c.maxColorComponent;
                    m.SetColor(name, new Color(v, v * 0.1f, v * 0.07f, c.a));
                }
            }
        }

        /// <summary>
        /// Makes a dropped tool hover. It turns off gravity on the root Rigidbody and copies the
        /// craft cube's drag values. Then it adds the cube's wiggle component type to the voxel
        /// child and copies its public instance fields by reflection, skipping any field that fails
        /// to set.
        /// </summary>
        private static void Float(GameObject go, GameObject body)
        {
            var rb = go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.useGravity = false;
                if (cubeBody != null)
                {
                    rb.drag = cubeBody.drag;
                    rb.angularDrag = cubeBody.angularDrag;
                }
            }
            if (cubeWiggle != null && body != null)
            {
                Component wiggle = body.AddComponent(cubeWiggle.GetType());
                foreach (FieldInfo field in cubeWiggle.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    try { field.SetValue(wiggle, field.GetValue(cubeWiggle)); } catch { }
                }
            }
        }

        /// <summary>
        /// Clones the hammer prefab under the container and rebuilds it as this tier's tool. It
        /// replaces its identity, tags, uses, renderers, collider and hand asset, then adds it to
        /// the database. Because the clone keeps the "hammer" tag, IsHammer has to rule out
        /// registered tools through TierOf.
        /// </summary>
        private static void RegisterTier(GameObject hammer, Tier tier, CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            GameObject go = UnityEngine.Object.Instantiate(hammer, container);
            go.name = tier.prefab;
            var obj = go.GetComponent<Item_Object>();
            Item data = obj.itemData;
            data.prefabName = tier.prefab;
            data.itemAsset = obj;
            data.allowCosmetics = false;
            if (data.itemTags == null) data.itemTags = new List<string>();
            if (!data.itemTags.Contains("hammer")) data.itemTags.Add("hammer");
            if (!data.itemTags.Contains(Tag)) data.itemTags.Add(Tag);
            // The data list starts empty and then receives only the uses entry, plus the "mcench"
            // entry for corrupt tiers.
            data.data = new List<string>();
            SetUses(data, tier.maxUses, tier);
            if (tier.corrupt)
                data.SetFirstDataStringsofType("mcench", "twisted");
            // The clone's upDirection is set to Vector3.back instead of the hammer's own.
            data.upDirection = Vector3.back;
            if (tier.icon != null) data.normalSprite = tier.icon;
            tier.obj = obj;

            // The first renderer material found becomes the base for tier.mat. All inherited
            // renderers are then disabled, so only the voxel child added below draws. Without one,
            // a Standard-shader material is made.
            Material baseMat = null;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (baseMat == null && r.sharedMaterial != null) baseMat = r.sharedMaterial;
                r.enabled = false;
            }
            // The copy gets this tier's texture at unit scale and zero offset, and white tint
            // where the shader has _Color.
            tier.mat = baseMat != null ? new Material(baseMat) : new Material(Shader.Find("Standard"));
            tier.mat.name = "MinerPickaxe_" + tier.key;
            tier.mat.mainTexture = tier.tex;
            tier.mat.mainTextureScale = Vector2.one;
            tier.mat.mainTextureOffset = Vector2.zero;
            if (tier.mat.HasProperty("_Color")) tier.mat.color = Color.white;

            // Inherited colliders are removed immediately and replaced by one thin box, 0.48 by
            // 0.48 by 0.09.
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(col);
            go.AddComponent<BoxCollider>().size = new Vector3(WorldSize * 0.8f, WorldSize * 0.8f, 0.09f);

            GameObject voxels = MakeVoxelObject("PickaxeVoxels", WorldSize, tier);
            voxels.transform.SetParent(go.transform, false);
            voxels.layer = go.layer;
            // Shimmering tiers take the glove's shimmer values and noise texture, "rho" then has
            // them reddened, and Float makes the dropped item hover.
            if (tier.Shimmers)
            {
                Texture noise = gloveWorldMat != null && gloveWorldMat.HasProperty("_Noise") ? gloveWorldMat.GetTexture("_Noise") : null;
                Shimmer(tier.mat, gloveWorldMat, noise);
                if (tier.material == "rho") Redden(tier.mat);
                Float(go, voxels);
            }

            // Each tier gets its own copy of the hand asset. Sprites carrying
            // Hand_SpriteController are the hand itself and are left alone. The Item_Hands_Hammer
            // sprite gets a per-tier material copy with _StaminaAmount set to 0, plus shimmer and
            // reddening like the world material.
            if (data.handItemAsset != null)
            {
                GameObject hand = UnityEngine.Object.Instantiate(data.handItemAsset.gameObject, container);
                hand.name = "Item_Hands_MinerPickaxe_" + tier.key;
                foreach (var sr in hand.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (sr.sharedMaterial == null) continue;
                    if (sr.GetComponent<Hand_SpriteController>() != null)
                    {
                        if (HandMat == null) HandMat = sr.sharedMaterial;
                    }
                    else if (sr.sprite != null && sr.sprite.name == "Item_Hands_Hammer")
                    {
                        var heldMat = new Material(sr.sharedMaterial) { name = "Item_Pickaxe_Material" };
                        if (heldMat.HasProperty("_StaminaAmount")) heldMat.SetFloat("_StaminaAmount", 0f);
                        if (tier.Shimmers)
                            Shimmer(heldMat, gloveHandMat, gloveWorldMat != null && gloveWorldMat.HasProperty("_Noise") ? gloveWorldMat.GetTexture("_Noise") : null);
                        if (tier.material == "rho") Redden(heldMat);
                        sr.sharedMaterial = heldMat;
                        tier.heldMat = heldMat;
                    }
                }
                // These components are added in this order, and PickaxeHandFX.Swap runs after all
                // of them.
                hand.AddComponent<PickaxeHandFX>().tierKey = tier.key;
                MCToolMelee.Adopt(hand, tier);
                if (tier.shards != null)
                {
                    // Multiplying every sorting order by ten leaves free values between existing
                    // layers; orders 1 and 2 become 10 and 20, with 11 to 19 unused.
                    foreach (var sr in hand.GetComponentsInChildren<SpriteRenderer>(true))
                        sr.sortingOrder *= 10;
                    hand.AddComponent<PickaxeShards>().tierKey = tier.key;
                }
                if (tier.material == "rho")
                    hand.AddComponent<RhoBladeHand>();
                PickaxeHandFX.Swap(hand, tier);

                // Adds the tier's bonus to both normal and charged damage. Example: iron sword,
                // mcDamage 6, bonus (6-1)*0.25 = 1.25.
                var melee = hand.GetComponent<HandItem_Melee>();
                if (melee != null)
                {
                    Plugin.Log.LogInfo("[pickaxe] " + tier.key + ": damage " + Fmt(melee.damage) + "/" + Fmt(melee.chargeAttackDamage) + " + " + Fmt(tier.damageBonus));
                    melee.damage += tier.damageBonus;
                    melee.chargeAttackDamage += tier.damageBonus;
                }
                // A non-spatial AudioSource that does not play on awake. It takes the mixer group
                // of the first other source in the hand that has one.
                var source = hand.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                foreach (var other in hand.GetComponentsInChildren<AudioSource>(true))
                {
                    if (other != source && other.outputAudioMixerGroup != null)
                    {
                        source.outputAudioMixerGroup = other.outputAudioMixerGroup;
                        break;
                    }
                }
                // The item now points at the cloned hand, not the hammer's.
                data.handItemAsset = hand.GetComponent<HandItem>();
            }
            target.database.itemPrefabs.Add(go);
            Plugin.Log.LogInfo("[pickaxe] registered " + tier.title + " (" + Fmt(tier.maxUses) + "): spawnitem " + tier.prefab);
        }

        /// <summary>
        /// Releases every lodge whose surface is the given transform or one of its children. It
        /// passes byGame false, so the hand is also dropped.
        /// </summary>
        internal static void ReleaseOn(Transform gone)
        {
            for (int i = 0; i < lodges.Length; i++)
            {
                Lodge lodge = lodges[i];
                if (lodge == null || lodge.surface == null) continue;
                if (lodge.surface == gone || lodge.surface.IsChildOf(gone))
                    Release(i, false);
            }
        }

        internal static int SlotOf(ENT_Player.Hand h)
        {
            int slot = ThingArms.Slot(h);
            if (slot < 0 || slot >= Slots) return -1;
            return slot;
        }

        internal static bool IsPulling(ENT_Player.Hand h)
        {
            int slot = SlotOf(h);
            return slot >= 0 && pulls[slot] != null;
        }

        /// <summary>
        /// Clears the slot only when it still holds this effect, so a finishing older pull cannot
        /// wipe out a newer one.
        /// </summary>
        internal static void EndPull(int slot, PickaxePullFX fx)
        {
            if (slot >= 0 && slot < Slots && pulls[slot] == fx)
                pulls[slot] = null;
        }

        /// <summary>
        /// Clamped to 0..1. Example: 0.5 gives 1 - 0.5^3 = 0.875.
        /// </summary>
        internal static float EaseOutCubic(float x)
        {
            x = Mathf.Clamp01(x);
            float inv = 1f - x;
            return 1f - inv * inv * inv;
        }

        /// <summary>
        /// Clamped input, output 0 at x=0 and 1 at x=1, rising above 1 in between. Example: x=0.8
        /// gives t=-0.2 and 1 - 0.0216 + 0.0681 = about 1.046.
        /// </summary>
        internal static float EaseOutBack(float x)
        {
            x = Mathf.Clamp01(x);
            float t = x - 1f;
            return 1f + 2.70158f * t * t * t + 1.70158f * t * t;
        }

        /// <summary>
        /// World position of the held item's hand sprite bounds centre, or else the item's own
        /// position. The fallback is used only when there is no hand item or GetHandItem throws.
        /// </summary>
        private static Vector3 HeldPoint(ENT_Player.Hand hand, Vector3 fallback)
        {
            HandItem item = null;
            try { item = hand.GetHandItem(); } catch { }
            if (item == null) return fallback;
            foreach (var sr in item.GetComponentsInChildren<SpriteRenderer>(true))
                if (sr.GetComponent<Hand_SpriteController>() != null)
                    return sr.bounds.center;
            return item.transform.position;
        }

        /// <summary>
        /// Frees a locked hand only when its slot is lodged, at least two frames have passed since
        /// the lodge, and the fire button shows neither Pressed nor Up this frame.
        /// </summary>
        internal static void Unlock(ENT_Player.Hand h)
        {
            int slot = SlotOf(h);
            Lodge lodge = slot >= 0 ? lodges[slot] : null;
            if (lodge == null || !h.lockHand || Time.frameCount <= lodge.frame + 1) return;
            InputManager.ButtonInput button = InputManager.GetButton(h.fireButton);
            if (button != null && (button.Pressed || button.Up)) return;
            h.lockHand = false;
        }

        internal static bool IsLodged(ENT_Player.Hand h)
        {
            int slot = SlotOf(h);
            return slot >= 0 && lodges[slot] != null;
        }

        /// <summary>
        /// Writes the melee item's private charge fields back to idle through field refs: not
        /// charging, not charged enough, no start audio, start time at positive infinity. It also
        /// clears both Animator charge flags. A failure is logged as a warning.
        /// </summary>
        internal static void StopCharge(HandItem_Melee melee)
        {
            try
            {
                IsChargingRef(melee) = false;
                ChargedEnoughRef(melee) = false;
                ChargeAudioRef(melee) = false;
                ChargeStartRef(melee) = float.PositiveInfinity;
                if (melee.anim != null)
                {
                    melee.anim.SetBool("Charging", false);
                    melee.anim.SetBool("Charged", false);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[pickaxe] stop charge: " + e.Message);
            }
        }

        /// <summary>
        /// Sticks the head into a surface and hangs the hand from it. The hit must come from hand
        /// id 0 or 1 with a valid slot, a fake handhold from ThingArms for that id, and a tool with
        /// uses left; otherwise it returns without change. Order matters here. The lodge is stored
        /// before StopCharge and GrabHold run, and the bite cost is charged last.
        /// </summary>
        private static void LodgeAt(HandItem_Melee melee, RaycastHit hit)
        {
            ENT_Player pl = ENT_Player.playerObject;
            ENT_Player.Hand hand = melee.hand;
            int slot = SlotOf(hand);
            if (pl == null || hand == null || hand.id < 0 || hand.id > 1 || slot < 0) return;
            CL_Handhold[] fakes = ThingArms.FakesOf(hand);
            if (fakes == null || fakes.Length <= hand.id || fakes[hand.id] == null)
            {
                Plugin.Log.LogWarning("[pickaxe] no fake handhold for hand " + hand.id);
                return;
            }
            Item item = melee.item;
            Tier tier = TierOf(item);
            float uses = Uses(item);
            if (tier == null || uses <= 0.001f) return;

            CL_Handhold hold = fakes[hand.id];
            // The grip point is computed by MakeLodgedVisual and then used for the handhold, the
            // ThingArms records and GrabHold.
            GameObject visual = MakeLodgedVisual(hit, pl, tier, out Vector3 grip);
            if (Enchants.Any(item))
                EnchantedBody.On(visual).Of = item;

            Transform[] hits = ThingArms.HitsOf(hand);
            Vector3[] poss = ThingArms.PossOf(hand);
            if (hits != null) hits[hand.id] = hit.collider.transform;
            // The grip is stored in the hit collider's local space, next to that collider in the
            // hit array.
            if (poss != null) poss[hand.id] = hit.collider.transform.InverseTransformPoint(grip);
            hold.transform.position = grip;
            hold.transform.rotation = Quaternion.identity;
            hold.gameObject.SetActive(true);

            var lodge = new Lodge
            {
                hand = hand,
                item = item,
                hold = hold,
                visual = visual,
                normal = hit.normal,
                surface = hit.collider.transform,
            };
            // Any pull still running in this slot is finished before the new lodge takes over.
            if (pulls[slot] != null) pulls[slot].Finish();
            Transform cam = pl.cam != null ? pl.cam.transform : null;
            Vector3 held = HeldPoint(hand, grip);
            // With no camera, heldLocal stays zero and PickaxeGripHand.Create receives null
            // instead.
            lodge.heldLocal = cam != null ? cam.InverseTransformPoint(held) : Vector3.zero;
            lodge.grip = PickaxeGripHand.Create(hand, hold.transform, cam != null ? lodge.heldLocal : (Vector3?)null);
            visual.AddComponent<PickaxeThunk>();
            lodge.crack = LodgeCrack.Create(hit, hand, 3);
            // Stored before StopCharge and GrabHold, so IsLodged already reports true while they
            // run.
            lodges[slot] = lodge;
            StopCharge(melee);
            try
            {
                hand.GrabHold(hold.transform, grip, null);
                hand.lockHand = true;
                // The frame is recorded only if GrabHold succeeds. Unlock compares against it and
                // waits at least two frames before it will free the hand.
                lodge.frame = Time.frameCount;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[pickaxe] GrabHold: " + e.Message);
            }

            // Uses the uses value read before lodging. Example: 0.75 bite cost on a stone pickaxe
            // at 10 leaves 9.25. A worn-out tool is not broken here; Release breaks it once uses
            // are at 0.001 or below.
            float left = Mathf.Max(0f, uses - BiteCost * MCEffects.WearScale(item));
            SetUses(item, left, tier);
            PlayAt(Dig.Length != 0 ? Dig[UnityEngine.Random.Range(0, Dig.Length)] : null, hit.point, 0.9f);
            try { CL_CameraControl.Shake.Invoke(0.02f); } catch { }
            Plugin.Log.LogInfo("[pickaxe] " + tier.key + " bit into " + hit.collider.name + " (" + Fmt(left) + " left)");
        }

        /// <summary>
        /// Builds the lodged head on the Ignore Raycast layer. It is turned so the stick hangs away
        /// from the surface and the tip sits 0.03 inside it, then softly parented to the hit
        /// collider. The grip output is a point on the stick, scaled by WorldSize.
        /// </summary>
        private static GameObject MakeLodgedVisual(RaycastHit hit, ENT_Player pl, Tier tier, out Vector3 grip)
        {
            GameObject go = MakeVoxelObject("MinerPickaxe_Lodged", WorldSize, tier);
            go.layer = LayerMask.NameToLayer("Ignore Raycast");
            Vector3 normal = hit.normal.normalized;
            Vector3 eye = pl != null && pl.cam != null ? pl.cam.transform.position : hit.point + normal;
            // Downward is world down flattened onto the surface. On floors and ceilings, where its
            // squared length is under 0.09 (length 0.3), the direction toward the eye is used
            // instead, and Vector3.forward is the last fallback.
            Vector3 down = Vector3.ProjectOnPlane(Vector3.down, normal);
            if (down.sqrMagnitude < 0.09f)
                down = Vector3.ProjectOnPlane(eye - hit.point, normal);
            if (down.sqrMagnitude < 0.0001f)
                down = Vector3.ProjectOnPlane(Vector3.forward, normal);
            down.Normalize();

            // Both vectors are unit length, since 0.6^2 + 0.8^2 = 1, and at right angles: (0.6n +
            // 0.8d)·(-0.8n + 0.6d) = -0.48 + 0.48 = 0.
            Vector3 up = -(normal * 0.6f + down * 0.8f).normalized;
            Vector3 side = (-normal * 0.8f + down * 0.6f).normalized;
            // LookRotation makes the second argument local y, so want sends y to side. art does
            // the same with TipSide and StickUp. rot = want * inverse(art) therefore carries
            // TipSide onto side and StickUp onto up.
            Quaternion want = Quaternion.LookRotation(Vector3.Cross(up, side), side);
            Quaternion art = Quaternion.LookRotation(Vector3.Cross(StickUp, TipSide), TipSide);
            Quaternion rot = want * Quaternion.Inverse(art);
            go.transform.rotation = rot;
            go.transform.localScale = Vector3.one * WorldSize;
            // Rotated Tip is subtracted so the drawn tip lands on the hit point, sunk 0.03 along
            // the normal.
            go.transform.position = hit.point - normal * 0.03f - rot * (Tip * WorldSize);
            grip = go.transform.position + rot * ((StickBottom + StickUp * 0.09375f) * WorldSize);

            var soft = go.AddComponent<UT_SoftParent>();
            try { soft.Initialize(hit.collider.transform); } catch { }
            return go;
        }

        internal static void Release(int handId, bool byGame)
        {
            Release(handId, byGame, false);
        }

        internal static void Release(ENT_Player.Hand h, bool byGame, bool itemGone = false)
        {
            int slot = SlotOf(h);
            if (slot >= 0) Release(slot, byGame, itemGone);
        }

        /// <summary>
        /// Clears the slot before anything else, so a repeated call for the same slot returns at
        /// once. It unlocks the hand, drops it unless the game released it, and clears the
        /// ThingArms hit. Then one of three endings follows: item gone, worn out with a break, or a
        /// pull effect started from the lodged head.
        /// </summary>
        internal static void Release(int handId, bool byGame, bool itemGone)
        {
            Lodge lodge = lodges[handId];
            if (lodge == null) return;
            lodges[handId] = null;
            if (lodge.crack != null) UnityEngine.Object.Destroy(lodge.crack);

            ENT_Player pl = ENT_Player.playerObject;
            try
            {
                lodge.hand.lockHand = false;
                // byGame means the game already let go, so only a release by this code drops the
                // hand.
                if (!byGame) lodge.hand.DropHand(true);
            }
            catch { }
            if (pl != null && lodge.hand != null)
            {
                Transform[] hits = ThingArms.HitsOf(lodge.hand);
                if (hits != null && lodge.hand.id >= 0 && lodge.hand.id < hits.Length)
                    hits[lodge.hand.id] = null;
            }
            if (lodge.hold != null) lodge.hold.gameObject.SetActive(false);
            // Break position is the lodged head, or else the player, or else the origin.
            Vector3 at = lodge.visual != null ? lodge.visual.transform.position
                : pl != null ? pl.transform.position : Vector3.zero;

            if (itemGone)
            {
                if (lodge.visual != null) UnityEngine.Object.Destroy(lodge.visual);
                if (lodge.grip != null) HandReturnFX.Begin(lodge.hand, lodge.grip, lodge.normal);
                return;
            }
            if (Uses(lodge.item) <= 0.001f)
            {
                if (lodge.visual != null) UnityEngine.Object.Destroy(lodge.visual);
                BreakPick(lodge.item, at);
                if (lodge.grip != null) HandReturnFX.Begin(lodge.hand, lodge.grip, lodge.normal);
                return;
            }
            if (pulls[handId] != null) pulls[handId].Finish();
            pulls[handId] = PickaxePullFX.Begin(lodge.hand, lodge.visual, lodge.grip, lodge.normal);
        }

        /// <summary>
        /// Plays the break clip and scatters shards at the given point, then destroys the item
        /// unless it is already destroyed. A null or unknown item shatters as Stone.
        /// </summary>
        private static void BreakPick(Item item, Vector3 at)
        {
            Tier tier = TierOf(item) ?? Stone;
            PlayAt(Break, at, 1f);
            Shatter(at, tier);
            Plugin.Log.LogInfo("[pickaxe] the " + tier.title.ToLowerInvariant() + " broke");
            try
            {
                if (item != null && !item.hasBeenDestroyed)
                    item.Destroy(true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[pickaxe] destroy: " + e.Message);
            }
        }

        private static void Shatter(Vector3 at, Tier tier)
        {
            if (tier.tex == null || tier.mat == null) return;
            Shatter(at, Vector3.zero, tier.tex, tier.mat, 0.052500002f, 14);
        }

        /// <summary>
        /// Spawns count small cubes without colliders. Each is coloured from a random pixel, with
        /// up to 20 draws to find an opaque one, and the last draw is kept even if transparent.
        /// Cubes are spread up to half a unit either way along 'along' plus a random offset inside
        /// a 0.08 radius. Each gets its own material, handed to PickaxeShard as ownMat, and an
        /// upward-biased launch velocity.
        /// </summary>
        internal static void Shatter(Vector3 at, Vector3 along, Texture2D tex, Material mat, float size, int count)
        {
            if (tex == null || mat == null) return;
            Color32[] px = tex.GetPixels32();
            for (int n = 0; n < count; n++)
            {
                Color32 colour;
                int tries = 0;
                do
                {
                    colour = px[UnityEngine.Random.Range(0, px.Length)];
                    if (colour.a != 0) break;
                } while (++tries < 20);

                GameObject bit = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(bit.GetComponent<Collider>());
                bit.layer = LayerMask.NameToLayer("Ignore Raycast");
                bit.transform.position = at + along * UnityEngine.Random.Range(-0.5f, 0.5f) + UnityEngine.Random.insideUnitSphere * 0.08f;
                bit.transform.localScale = Vector3.one * size;
                var bitMat = new Material(mat) { mainTexture = null, color = colour };
                bit.GetComponent<Renderer>().sharedMaterial = bitMat;
                var shard = bit.AddComponent<PickaxeShard>();
                shard.velocity = (UnityEngine.Random.insideUnitSphere + Vector3.up * 0.8f) * 1.6f;
                shard.ownMat = bitMat;
            }
        }

        internal static void PlayBreak(Vector3 at)
        {
            PlayAt(Break, at, 1f);
        }

        /// <summary>
        /// Logs the audio clip groups of every UT_AudioClipHandler in a hand, then each melee hit
        /// effect's tag, audio sets, effect object components and module count. Errors become one
        /// warning.
        /// </summary>
        private static void DumpHandAudio(GameObject hand)
        {
            try
            {
                foreach (var handler in hand.GetComponentsInChildren<UT_AudioClipHandler>(true))
                    foreach (var group in handler.groups)
                        foreach (var audioSet in group.audioSets)
                            Plugin.Log.LogInfo("[pickaxe-audio] " + handler.name + " " + group.name + ":" + audioSet.name + " = " +
                                string.Join(",", audioSet.clips.ConvertAll(c => c != null ? c.name : "null")));

                var melee = hand.GetComponent<HandItem_Melee>();
                if (melee != null)
                {
                    foreach (var effect in melee.hitEffects)
                    {
                        string fx = effect.hitEffect == null ? "-"
                            : effect.hitEffect.name + " [" + string.Join(",", Array.ConvertAll(effect.hitEffect.GetComponentsInChildren<Component>(true), c => c.GetType().Name)) + "]";
                        Plugin.Log.LogInfo(string.Format("[pickaxe-audio] hitEffect tag {0} set {1} last {2} fx {3} modules {4}",
                            effect.tag, effect.hitAudioSet, effect.lasthitAudioSet, fx, effect.hitEffectModules?.Count ?? 0));
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[pickaxe-audio] " + e.Message);
            }
        }

        /// <summary>
        /// An empty array plays nothing; otherwise one clip is picked at random.
        /// </summary>
        internal static void PlayOneOf(AudioClip[] clips, Vector3 at, float vol, float pitch)
        {
            if (clips.Length != 0)
                AudioManager.PlaySound(clips[UnityEngine.Random.Range(0, clips.Length)], at, vol, pitch, 1f, false, 1f, null, "");
        }

        private static void PlayAt(AudioClip clip, Vector3 at, float vol)
        {
            if (clip != null)
                AudioSource.PlayClipAtPoint(clip, at, vol);
        }

        /// <summary>
        /// Runs after each patched melee hit, with charged also true when the flag is still set
        /// afterwards. Checks go in order and the first match returns: Wither storm, mob,
        /// Herobrine, a non-tool item, a non-biting tool, and finally a pickaxe or hoe that either
        /// bites or is refused. Wear is the larger of the base cost and StrongSwingCost when
        /// charged. A sword hit costs 0.25 uncharged and 0.5 charged, as does a pickaxe swing. Any
        /// exception is logged as an error.
        /// </summary>
        internal static void AfterHit(HandItem_Melee melee, bool charged)
        {
            try
            {
                if (melee == null || !ModToggle.On) return;
                RaycastHit hit = HitRef(melee);
                bool hasHit = HasHitRef(melee) && hit.collider != null;
                MCBlock block = hasHit ? hit.collider.GetComponentInParent<MCBlock>() : null;
                charged = charged || ChargedRef(melee);
                Tier tier = TierOf(melee.item);

                WitherStorm storm = hasHit ? WitherStorm.Of(hit.collider) : null;
                if (storm != null)
                {
                    ENT_Player pl = ENT_Player.playerObject;
                    WitherStorm.Blow(melee, storm, charged, (charged ? melee.chargeAttackDamage : melee.damage) * MCEffects.MeleeScale(pl, null));
                    Enchants.Leech(melee, charged);
                    if (tier != null)
                        Wear(melee.item, hit.point, Mathf.Max(tier.kind == Kind.Sword ? SwordHitCost : SwingCost, charged ? StrongSwingCost : 0f));
                    return;
                }

                MCMob mob = hasHit ? hit.collider.GetComponentInParent<MCMob>() : null;
                if (mob != null)
                {
                    ENT_Player pl = ENT_Player.playerObject;
                    mob.Hurt((charged ? melee.chargeAttackDamage : melee.damage) * MCEffects.MeleeScale(pl, null),
                        pl != null ? pl.transform.position : melee.transform.position);
                    Enchants.Leech(melee, charged);
                    if (tier != null)
                        Wear(melee.item, hit.point, Mathf.Max(tier.kind == Kind.Sword ? SwordHitCost : SwingCost, charged ? StrongSwingCost : 0f));
                    return;
                }

                Herobrine herobrine = hasHit ? hit.collider.GetComponentInParent<Herobrine>() : null;
                if (herobrine != null)
                {
                    // A banished Herobrine takes no damage, gives no leech and causes no wear, but
                    // still ends the handling here.
                    if (!herobrine.Banished)
                    {
                        ENT_Player pl = ENT_Player.playerObject;
                        herobrine.Hurt((charged ? melee.chargeAttackDamage : melee.damage) * MCEffects.MeleeScale(pl, null),
                            pl != null ? pl.transform.position : melee.transform.position, true);
                        // Leech and the charged "rho" blast are both skipped when Herobrine
                        // recorded a block on this frame.
                        if (herobrine.blockedFrame != Time.frameCount)
                            Enchants.Leech(melee, charged);
                        if ((tier != null && tier.material == "rho") & charged && herobrine.blockedFrame != Time.frameCount)
                        {
                            herobrine.Blast(pl != null ? pl.transform.position : melee.transform.position, 1.4f);
                            HerobrineFX.RhoStrike(herobrine, hit.point, pl != null ? pl.transform.position : melee.transform.position);
                        }
                        if (tier != null)
                        {
                            float cost = tier.kind == Kind.Sword ? SwordHitCost : SwingCost;
                            if (charged) cost = Mathf.Max(cost, StrongSwingCost);
                            Wear(melee.item, hit.point, cost);
                        }
                    }
                    return;
                }

                // A melee item that is not one of these tools can still mine a block, but takes no
                // wear here.
                if (tier == null)
                {
                    if (block != null)
                        MCWorld.Mine(block, melee.item, charged);
                    return;
                }

                string reason = null;
                ObjectTagger tagger = HitTaggerRef(melee);
                // Mining runs before the bite checks, so a block broken by this swing stops the
                // head from sticking.
                bool brokeBlock = block != null && MCWorld.Mine(block, melee.item, charged);

                // Swords, axes and shovels wear only when something was hit. A sword pays 0.25 on
                // a creature and 0.5 on anything else; the other kinds pay SwingCost. A charged
                // swing raises either cost to at least 0.5.
                if (!tier.Bites)
                {
                    if (hasHit)
                    {
                        bool creature = (tagger != null && tagger.HasTag("Damageable")) || hit.collider.GetComponentInParent<GameEntity>() != null;
                        if (creature)
                            Enchants.Leech(melee, charged);
                        float cost = tier.kind == Kind.Sword ? (creature ? SwordHitCost : SwordWallCost) : SwingCost;
                        if (charged) cost = Mathf.Max(cost, StrongSwingCost);
                        Wear(melee.item, hit.point, cost);
                    }
                    return;
                }

                // The first matching reason blocks the bite. The creature and handhold tests apply
                // only when no block was struck, but the trader test applies to blocks too.
                if (!hasHit)
                    reason = "hit nothing";
                else if (IsLodged(melee.hand))
                    reason = "this hand is already on the pick";
                else if (!charged)
                    reason = "swing was not fully charged";
                else if (brokeBlock)
                    reason = "the block it struck broke";
                else if (block == null && tagger != null && (tagger.HasTag("Damageable") || tagger.HasTag("Handhold")))
                    reason = "target is a creature or a handhold (" + hit.collider.name + ")";
                else if (block == null && (hit.collider.GetComponentInParent<CL_Handhold>() != null || hit.collider.GetComponentInParent<GameEntity>() != null))
                    reason = "target belongs to a handhold or an entity (" + hit.collider.name + ")";
                else if (hit.collider.GetComponentInParent<Testificate>() != null || hit.collider.GetComponent<TestificateReach>() != null || hit.collider.GetComponent<EmeraldSlot>() != null)
                    reason = "target is the Bazaar's trader or its emerald slot (" + hit.collider.name + ")";

                if (reason != null)
                {
                    Plugin.Log.LogInfo("[pickaxe] no bite: " + reason);
                    // A refused bite still costs a swing's wear, except after a miss or when this
                    // hand already hangs from the pick.
                    if (hasHit && !IsLodged(melee.hand))
                        Wear(melee.item, hit.point, charged ? StrongSwingCost : SwingCost);
                    return;
                }
                LodgeAt(melee, hit);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[pickaxe] hit: " + e);
            }
        }

        /// <summary>
        /// False for a null collider, for any collider tagged Damageable, Handhold, Button or
        /// Entity, and for one under a Herobrine, MCMob, GameEntity, WitherStorm, CL_Handhold or
        /// Damageable. True otherwise.
        /// </summary>
        internal static bool PlainSurface(RaycastHit hit, ObjectTagger tagger)
        {
            if (hit.collider == null) return false;
            if (tagger != null && (tagger.HasTag("Damageable") || tagger.HasTag("Handhold") || tagger.HasTag("Button") || tagger.HasTag("Entity")))
                return false;
            return hit.collider.GetComponentInParent<Herobrine>() == null
                && hit.collider.GetComponentInParent<MCMob>() == null
                && hit.collider.GetComponentInParent<GameEntity>() == null
                && hit.collider.GetComponentInParent<WitherStorm>() == null
                && hit.collider.GetComponentInParent<CL_Handhold>() == null
                && hit.collider.GetComponentInParent<Damageable>() == null;
        }

        /// <summary>
        /// Gives a stone pickaxe at full uses, bound through EnderChest.Bind, into the inventory
        /// screen. Only on a new run does it also remove existing hammers and start the delayed
        /// sweep. It does nothing without an inventory or a registered stone tool.
        /// </summary>
        internal static void GrantFor(ENT_Player pl)
        {
            Inventory inv = Inventory.instance;
            if (inv == null || Stone.obj == null) return;
            int taken = NewRun ? TakeHammers(inv) : 0;
            Item pick = EnderChest.Bind(Stone.obj.itemData.GetClone(null, false));
            SetUses(pick, Stone.maxUses, Stone);
            inv.AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), pick, true, false, true);
            Plugin.Log.LogInfo(string.Format("[pickaxe] {0} hammer(s) taken, stone pickaxe given", taken));
            if (NewRun && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(SweepStartingHammer());
        }

        /// <summary>
        /// Grants a full-uses clone of the tier with that mcId, optionally enchanted. The log label
        /// is the lowercase title with the enchant title in brackets.
        /// </summary>
        internal static void GrantTier(string mcId, string enchant = null)
        {
            Tier tier = TierByMcId(mcId);
            if (tier?.obj == null)
            {
                Plugin.Log.LogWarning("[pickaxe] no " + mcId + " to start with");
                return;
            }
            Item clone = tier.obj.itemData.GetClone(null, false);
            SetUses(clone, tier.maxUses, tier);
            if (enchant != null)
                Enchants.Add(clone, enchant);
            GrantInstead(clone, tier.title.ToLowerInvariant() + (enchant != null ? " (" + Enchants.Title(enchant) + ")" : ""));
        }

        /// <summary>
        /// Shared grant path: binds the clone, takes hammers and schedules the sweep only on a new
        /// run, then adds the clone. A null inventory or clone does nothing.
        /// </summary>
        internal static void GrantInstead(Item clone, string what)
        {
            Inventory inv = Inventory.instance;
            if (inv == null || clone == null) return;
            EnderChest.Bind(clone);
            int taken = NewRun ? TakeHammers(inv) : 0;
            inv.AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), clone, true, false, true);
            Plugin.Log.LogInfo(string.Format("[pickaxe] {0} hammer(s) taken, {1} given", taken, what));
            if (NewRun && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(SweepStartingHammer());
        }

        /// <summary>
        /// True only while a fresh gamemode start runs without a session save queued. If a session
        /// save was loaded earlier, it also requires the game manager's scene to differ from that
        /// loaded scene.
        /// </summary>
        private static bool NewRun
        {
            get
            {
                if (!freshStart || CL_SaveManager.loadSessionSaveOnLoad) return false;
                if (resumedScene != 0 && CL_GameManager.gMan != null)
                    return (int)CL_GameManager.gMan.gameObject.scene.handle != resumedScene;
                return true;
            }
        }

        /// <summary>
        /// Checks again after waits of 0.25, 0.75, 1.5 and 3 seconds, that is at about 0.25, 1, 2.5
        /// and 5.5 seconds in total. This catches a starting hammer added after the grant, and
        /// MinerInv is synced whenever one is taken.
        /// </summary>
        private static IEnumerator SweepStartingHammer()
        {
            foreach (float wait in new[] { 0.25f, 0.75f, 1.5f, 3f })
            {
                yield return new WaitForSeconds(wait);
                Inventory inv = Inventory.instance;
                if (inv == null) continue;
                int taken = TakeHammers(inv);
                if (taken > 0)
                {
                    Plugin.Log.LogInfo(string.Format("[pickaxe] starting hammer taken ({0}), late", taken));
                    MinerInv.Sync();
                }
            }
        }

        /// <summary>
        /// Registered tools carry the "hammer" tag too, so the TierOf check keeps them from being
        /// taken.
        /// </summary>
        private static bool IsHammer(Item i)
        {
            return i != null && !i.hasBeenDestroyed && i.HasTag("hammer") && TierOf(i) == null;
        }

        /// <summary>
        /// Collects hammers from the bag, both hands and every pocket pouch before destroying any,
        /// so no list is changed while it is scanned. Held hammers go through DestroyItemInHand,
        /// and the rest are removed from the bag and destroyed. A failure on one hammer is ignored,
        /// and the returned count is the number found.
        /// </summary>
        private static int TakeHammers(Inventory inv)
        {
            var hammers = new List<Item>();
            void Scan(List<Item> list)
            {
                if (list == null) return;
                foreach (var item in list)
                    if (IsHammer(item)) hammers.Add(item);
            }

            Scan(inv.bagItems);
            if (inv.itemHands != null)
                foreach (var hand in inv.itemHands)
                    if (IsHammer(hand?.currentItem)) hammers.Add(hand.currentItem);
            if (inv.pockets != null)
                foreach (var pocket in inv.pockets)
                    Scan(pocket?.pouch?.pouchItems);

            foreach (var hammer in hammers)
            {
                try
                {
                    int hand = MinerInv.HandHolding(hammer);
                    if (hand >= 0)
                        inv.DestroyItemInHand(hand);
                    else
                    {
                        inv.bagItems.Remove(hammer);
                        hammer.Destroy(true);
                    }
                }
                catch { }
            }
            return hammers.Count;
        }

        /// <summary>
        /// Order matters. Stone reads index 1, the TierBy lookups and TierOf return the first
        /// match, and each kind's shared mesh comes from its first textured entry. Arguments are
        /// kind, material, title, prefab, maximum uses, damage value and an optional mcId. stats
        /// replaces the material for Speed and Level, and "umbrella" is plain, so it does not
        /// shimmer although unbreakable.
        /// </summary>
        internal static readonly List<Tier> Tiers = new List<Tier>
        {
            new Tier(Kind.Pickaxe, "wooden", "Wooden Pickaxe", "Item_MinerPickaxe_Wooden", 4.5f, 2f),
            new Tier(Kind.Pickaxe, "stone", "Stone Pickaxe", "Item_MinerPickaxe", 10f, 3f),
            new Tier(Kind.Pickaxe, "copper", "Copper Pickaxe", "Item_MinerPickaxe_Copper", 14.5f, 3f),
            new Tier(Kind.Pickaxe, "iron", "Iron Pickaxe", "Item_MinerPickaxe_Iron", 19f, 4f),
            new Tier(Kind.Pickaxe, "golden", "Golden Pickaxe", "Item_MinerPickaxe_Golden", 2.5f, 2f),
            new Tier(Kind.Pickaxe, "diamond", "Diamond Pickaxe", "Item_MinerPickaxe_Diamond", 119f, 5f),
            new Tier(Kind.Pickaxe, "netherite", "Netherite Pickaxe", "Item_MinerPickaxe_Netherite", 155f, 6f),
            new Tier(Kind.Sword, "wooden", "Wooden Sword", "Item_MinerSword_Wooden", 4.5f, 4f),
            new Tier(Kind.Sword, "stone", "Stone Sword", "Item_MinerSword_Stone", 10f, 5f),
            new Tier(Kind.Sword, "copper", "Copper Sword", "Item_MinerSword_Copper", 14.5f, 5f),
            new Tier(Kind.Sword, "iron", "Iron Sword", "Item_MinerSword_Iron", 19f, 6f),
            new Tier(Kind.Sword, "golden", "Golden Sword", "Item_MinerSword_Golden", 2.5f, 4f),
            new Tier(Kind.Sword, "diamond", "Diamond Sword", "Item_MinerSword_Diamond", 119f, 7f),
            new Tier(Kind.Sword, "netherite", "Netherite Sword", "Item_MinerSword_Netherite", 155f, 8f),
            new Tier(Kind.Axe, "wooden", "Wooden Axe", "Item_MinerAxe_Wooden", 4.5f, 7f),
            new Tier(Kind.Axe, "stone", "Stone Axe", "Item_MinerAxe_Stone", 10f, 9f),
            new Tier(Kind.Axe, "copper", "Copper Axe", "Item_MinerAxe_Copper", 14.5f, 9f),
            new Tier(Kind.Axe, "iron", "Iron Axe", "Item_MinerAxe_Iron", 19f, 9f),
            new Tier(Kind.Axe, "golden", "Golden Axe", "Item_MinerAxe_Golden", 2.5f, 7f),
            new Tier(Kind.Axe, "diamond", "Diamond Axe", "Item_MinerAxe_Diamond", 119f, 9f),
            new Tier(Kind.Axe, "netherite", "Netherite Axe", "Item_MinerAxe_Netherite", 155f, 10f),
            new Tier(Kind.Shovel, "wooden", "Wooden Shovel", "Item_MinerShovel_Wooden", 4.5f, 0.5f),
            new Tier(Kind.Shovel, "stone", "Stone Shovel", "Item_MinerShovel_Stone", 10f, 0.5f),
            new Tier(Kind.Shovel, "copper", "Copper Shovel", "Item_MinerShovel_Copper", 14.5f, 0.5f),
            new Tier(Kind.Shovel, "iron", "Iron Shovel", "Item_MinerShovel_Iron", 19f, 0.5f),
            new Tier(Kind.Shovel, "golden", "Golden Shovel", "Item_MinerShovel_Golden", 2.5f, 0.5f),
            new Tier(Kind.Shovel, "diamond", "Diamond Shovel", "Item_MinerShovel_Diamond", 119f, 0.5f),
            new Tier(Kind.Shovel, "netherite", "Netherite Shovel", "Item_MinerShovel_Netherite", 155f, 0.5f),
            new Tier(Kind.Hoe, "wooden", "Wooden Hoe", "Item_MinerHoe_Wooden", 2.5f, 1f),
            new Tier(Kind.Hoe, "stone", "Stone Hoe", "Item_MinerHoe_Stone", 6f, 1.5f),
            new Tier(Kind.Hoe, "copper", "Copper Hoe", "Item_MinerHoe_Copper", 8.5f, 1.5f),
            new Tier(Kind.Hoe, "iron", "Iron Hoe", "Item_MinerHoe_Iron", 11.5f, 2f),
            new Tier(Kind.Hoe, "golden", "Golden Hoe", "Item_MinerHoe_Golden", 1.5f, 1f),
            new Tier(Kind.Hoe, "diamond", "Diamond Hoe", "Item_MinerHoe_Diamond", 71f, 2.5f),
            new Tier(Kind.Hoe, "netherite", "Netherite Hoe", "Item_MinerHoe_Netherite", 93f, 3f),
            new Tier(Kind.Pickaxe, "diamodn", "Diamodn Pciaxe", "Item_MinerPickaxe_Diamodn", 999f, 15f) { stats = "diamond", unbreakable = true },
            new Tier(Kind.Sword, "diamodn", "Diamodn Sowrd", "Item_MinerSword_Diamodn", 119f, 7f) { stats = "diamond", corrupt = true },
            new Tier(Kind.Sword, "rho", "Blessed Stone Sword", "Item_MinerSword_Rho", 999f, 30f) { stats = "stone", unbreakable = true },
            new Tier(Kind.Spear, "wooden", "Wooden Spear", "Item_MinerSpear_Wooden", 1.125f, 3f),
            new Tier(Kind.Spear, "stone", "Stone Spear", "Item_MinerSpear_Stone", 2.5f, 4f),
            new Tier(Kind.Spear, "copper", "Copper Spear", "Item_MinerSpear_Copper", 3.625f, 4f),
            new Tier(Kind.Spear, "iron", "Iron Spear", "Item_MinerSpear_Iron", 4.75f, 5f),
            new Tier(Kind.Spear, "golden", "Golden Spear", "Item_MinerSpear_Golden", 0.625f, 3f),
            new Tier(Kind.Spear, "diamond", "Diamond Spear", "Item_MinerSpear_Diamond", 29.75f, 6f),
            new Tier(Kind.Spear, "netherite", "Netherite Spear", "Item_MinerSpear_Netherite", 38.75f, 7f),
            new Tier(Kind.Spear, "trident", "Trident", "Item_MinerSpear_Trident", 999f, 9f, "trident") { unbreakable = true },
            new Tier(Kind.Spear, "trident_plain", "Trident", "Item_MinerSpear_TridentPlain", 999f, 9f, "trident_plain") { unbreakable = true },
            // The thrown discs (MinerDisc): four ingots each, the metal's own wear, a spear's blow.
            new Tier(Kind.Disc, "copper", "Copper Disc", "Item_MinerDisc_Copper", 14.5f, 4f),
            new Tier(Kind.Disc, "iron", "Iron Disc", "Item_MinerDisc_Iron", 19f, 5f),
            new Tier(Kind.Disc, "golden", "Golden Disc", "Item_MinerDisc_Golden", 2.5f, 3f),
            new Tier(Kind.Disc, "diamond", "Diamond Disc", "Item_MinerDisc_Diamond", 119f, 6f),
            new Tier(Kind.Disc, "netherite", "Netherite Disc", "Item_MinerDisc_Netherite", 155f, 7f),
            new Tier(Kind.Spear, "umbrella", "Umbrella", "Item_MinerSpear_Umbrella", 999f, 5f, "umbrella")
            {
                stats = "iron",
                unbreakable = true,
                plain = true,
                artScale = 0.8f,
                dungeonStats = "wooden",
                dungeonGrip = new Vector2(-0.265625f, 0.265625f),
            },
        };

        /// <summary>
        /// Shared mesh per kind, filled by LoadAssets.
        /// </summary>
        private static readonly Dictionary<Kind, Mesh> kindMesh = new Dictionary<Kind, Mesh>();
        /// <summary>
        /// Start empty so the Length checks before picking a clip work before LoadSounds finishes.
        /// </summary>
        internal static AudioClip[] SwordSwing = new AudioClip[0];
        internal static AudioClip[] SwordHeavy = new AudioClip[0];
        internal static AudioClip[] Dig = new AudioClip[0];
        internal static AudioClip[] StoneHit = new AudioClip[0];
        internal static AudioClip[] SpearImpact = new AudioClip[0];
        /// <summary>
        /// Defaults used until MeasureHeld and MeasureDrawing replace them. The default TipSide
        /// equals the default StickUp turned by MeasureDrawing's rule.
        /// </summary>
        internal static Vector3 HeldCentre = new Vector3(0f, 0.45f, 0f);
        internal static float HeldHeight = 2f;
        internal static Vector3 StickUp = new Vector3(-0.7071f, 0.7071f, 0f);
        internal static Vector3 TipSide = new Vector3(0.7071f, 0.7071f, 0f);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Field refs to the private fields of HandItem_Melee and ENT_Player named in each string,
        /// used for reading and writing them directly.
        /// </summary>
        internal static readonly AccessTools.FieldRef<HandItem_Melee, bool> HasHitRef = AccessTools.FieldRefAccess<HandItem_Melee, bool>("hasHit");
        internal static readonly AccessTools.FieldRef<HandItem_Melee, RaycastHit> HitRef = AccessTools.FieldRefAccess<HandItem_Melee, RaycastHit>("hit");
        internal static readonly AccessTools.FieldRef<HandItem_Melee, bool> ChargedRef = AccessTools.FieldRefAccess<HandItem_Melee, bool>("isChargedAttack");
        internal static readonly AccessTools.FieldRef<HandItem_Melee, ObjectTagger> HitTaggerRef = AccessTools.FieldRefAccess<HandItem_Melee, ObjectTagger>("hitTagger");
        internal static readonly AccessTools.FieldRef<ENT_Player, Transform[]> GrabHitRef = AccessTools.FieldRefAccess<ENT_Player, Transform[]>("grabAnywhereHit");
        internal static readonly AccessTools.FieldRef<ENT_Player, Vector3[]> GrabPosRef = AccessTools.FieldRefAccess<ENT_Player, Vector3[]>("grabAnywherePosition");
        /// <summary>
        /// Both arrays are indexed by SlotOf's slot. A null entry means that slot has no pull or no
        /// lodge.
        /// </summary>
        private static readonly PickaxePullFX[] pulls = new PickaxePullFX[Slots];
        private static readonly Lodge[] lodges = new Lodge[Slots];
        internal static readonly AccessTools.FieldRef<HandItem_Melee, bool> IsChargingRef = AccessTools.FieldRefAccess<HandItem_Melee, bool>("isCharging");
        private static readonly AccessTools.FieldRef<HandItem_Melee, bool> ChargedEnoughRef = AccessTools.FieldRefAccess<HandItem_Melee, bool>("hasChargedEnough");
        private static readonly AccessTools.FieldRef<HandItem_Melee, bool> ChargeAudioRef = AccessTools.FieldRefAccess<HandItem_Melee, bool>("hasPlayedChargeStartAudio");
        private static readonly AccessTools.FieldRef<HandItem_Melee, float> ChargeStartRef = AccessTools.FieldRefAccess<HandItem_Melee, float>("chargeStartTime");

        /// <summary>
        /// Fixed identity and stats per tool, plus art and prefab fields that LoadAssets and
        /// RegisterTier fill in and later code reads.
        /// </summary>
        internal sealed class Tier
        {
            internal readonly Kind kind;
            internal readonly string key;
            internal readonly string material;
            internal readonly string title;
            internal readonly string prefab;
            internal readonly string mcId;
            internal readonly float maxUses;
            internal readonly float damageBonus;
            internal readonly float mcDamage;
            internal Texture2D tex;
            internal Sprite held;
            internal Sprite charge;
            internal Sprite icon;
            internal Material mat;
            internal Material heldMat;
            internal Mesh mesh;
            internal Item_Object obj;
            internal string stats;
            internal List<(Sprite, Vector2, int)> shards;
            internal Vector2 shardCentre;
            internal bool unbreakable;
            internal bool corrupt;
            internal bool plain;
            internal string dungeonStats;
            internal Vector2 dungeonGrip;

            internal bool Shimmers
            {
                // && binds before ||, so this is (unbreakable and not plain) or corrupt. The
                // "diamodn" pair, "rho" and both tridents shimmer; the umbrella does not.
                get { return unbreakable && !plain || corrupt; }
            }

            internal float artScale = 1f;

            /// <summary>
            /// The key is the bare material for pickaxes and "kind_material" otherwise, such as
            /// "sword_stone". damageBonus is (mcDamage - 1) * 0.25: a netherite axe at 10 gets
            /// 2.25, and a shovel at 0.5 gets -0.125.
            /// </summary>
            internal Tier(Kind kind, string material, string title, string prefab, float maxUses, float mcDamage, string mcId = null)
            {
                this.kind = kind;
                this.material = material;
                key = (kind == Kind.Pickaxe ? "" : kind.ToString().ToLowerInvariant() + "_") + material;
                this.mcId = mcId ?? material + "_" + kind.ToString().ToLowerInvariant();
                this.title = title;
                this.prefab = prefab;
                this.maxUses = maxUses;
                this.mcDamage = mcDamage;
                damageBonus = (mcDamage - 1f) * 0.25f;
            }

            /// <summary>
            /// Lowercase plural of the kind, for example "pickaxes" or "axes", naming the asset
            /// subfolder.
            /// </summary>
            internal string Folder
            {
                get { return kind.ToString().ToLowerInvariant() + "s"; }
            }

            internal float Speed
            {
                get { return SpeedOf(stats ?? material); }
            }

            internal int Level
            {
                get { return LevelOf(stats ?? material); }
            }

            internal string ToolName
            {
                get { return kind.ToString().ToLowerInvariant(); }
            }

            /// <summary>
            /// Only pickaxes and hoes can stick into surfaces; AfterHit gives the other kinds plain
            /// wear.
            /// </summary>
            internal bool Bites
            {
                get { return kind == Kind.Pickaxe || kind == Kind.Hoe; }
            }
        }

        /// <summary>
        /// Field names match the keys in shards.json; cx and cy are canvas pixels measured from the
        /// top.
        /// </summary>
        [Serializable]
        private class ShardInfo
        {
            public string file;
            public float cx;
            public float cy;
            public int layer;
        }

        [Serializable]
        private class ShardSet
        {
            public int canvas_w;
            public int canvas_h;
            public float centre_x;
            public float centre_y;
            public ShardInfo[] shards;
        }

        /// <summary>
        /// Read through JsonUtility, which fills public fields of a serializable class.
        /// </summary>
        [Serializable]
        private class PivotInfo
        {
            public float pivot_x;
            public float pivot_y;
        }

        /// <summary>
        /// Per-hand hang state. frame is the frame GrabHold succeeded on, heldLocal is the
        /// camera-local held point, and surface is the transform ReleaseOn matches against.
        /// </summary>
        private class Lodge
        {
            internal ENT_Player.Hand hand;
            internal Item item;
            internal CL_Handhold hold;
            internal GameObject visual;
            internal PickaxeGripHand grip;
            internal int frame;
            internal Vector3 heldLocal;
            internal Vector3 normal;
            internal Transform surface;
            internal GameObject crack;
        }

        [HarmonyPatch(typeof(HandItem_Melee), "Hit")]
        private static class HitPatch
        {
            /// <summary>
            /// Captures the charged flag before Hit runs and passes it to the postfix through
            /// __state; any exception leaves it false.
            /// </summary>
            static void Prefix(HandItem_Melee __instance, out bool __state)
            {
                __state = false;
                try { if (__instance != null) __state = MinerPickaxe.ChargedRef(__instance); } catch { }
            }

            static void Postfix(HandItem_Melee __instance, bool __state)
            {
                // MCToolMelee hands are skipped entirely.
                if (__instance is MCToolMelee) return;
                MinerPickaxe.AfterHit(__instance, __state);
            }
        }

        [HarmonyPatch(typeof(CL_Handhold), "GetJumpMult")]
        private static class StrongHoldPatch
        {
            /// <summary>
            /// Multiplies a handhold's jump multiplier by the jump factor of every lodged item
            /// hanging from that same hold.
            /// </summary>
            static void Postfix(CL_Handhold __instance, ref float __result)
            {
                for (int i = 0; i < lodges.Length; i++)
                {
                    if (lodges[i] != null && lodges[i].hold == __instance && lodges[i].item != null)
                        __result *= Enchants.JumpFactor(lodges[i].item);
                }
            }
        }

        [HarmonyPatch(typeof(ENT_Player), "Jump")]
        private static class JumpPatch
        {
            /// <summary>
            /// A jump by the player releases every lodge with byGame false, so the hands are
            /// dropped as well.
            /// </summary>
            static void Postfix(ENT_Player __instance)
            {
                if (__instance != ENT_Player.playerObject) return;
                for (int i = 0; i < lodges.Length; i++)
                    if (lodges[i] != null)
                        Release(i, false);
            }
        }

        [HarmonyPatch(typeof(CL_SaveManager), "Start")]
        private static class ResumePatch
        {
            /// <summary>
            /// Records the scene handle when a session save is about to load, and 0 otherwise;
            /// NewRun compares against it.
            /// </summary>
            static void Prefix(CL_SaveManager __instance)
            {
                resumedScene = CL_SaveManager.loadSessionSaveOnLoad && __instance != null
                    ? (int)__instance.gameObject.scene.handle
                    : 0;
            }
        }

        [HarmonyPatch(typeof(M_Gamemode), "StartFreshGamemode")]
        private static class FreshStartPatch
        {
            /// <summary>
            /// freshStart stays true only while StartFreshGamemode runs. The finalizer clears it
            /// even when the method throws.
            /// </summary>
            static void Prefix()
            {
                KitStart = false;
                freshStart = true;
            }

            static void Finalizer()
            {
                freshStart = false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "LoadItemsIntoBag")]
        private static class NoStartingHammerPatch
        {
            /// <summary>
            /// Strips hammers from the starting list only during a fresh start with KitStart set.
            /// </summary>
            static void Prefix(List<Item> itemList)
            {
                if (!freshStart || !KitStart || itemList == null) return;
                int removed = itemList.RemoveAll(IsHammer);
                if (removed > 0)
                    Plugin.Log.LogInfo(string.Format("[pickaxe] starting hammer left out ({0})", removed));
            }
        }

        /// <summary>
        /// Explicit values per kind; Folder and ToolName use the lowercased names.
        /// </summary>
        internal enum Kind
        {
            Pickaxe = 0,
            Sword = 1,
            Axe = 2,
            Shovel = 3,
            Hoe = 4,
            Spear = 5,
            Disc = 6,
        }
    }
}
