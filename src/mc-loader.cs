/*
 * Loads Minecraft-style item, block and recipe data from JSON under the plugin's asset folder into
 * static tables, then prunes everything that Essential rejects. Load runs once and must come
 * first; the lookups, state resolution and mesh building all read its tables and Atlas. Textures
 * for icons, flat items, held sprites and GUI are loaded on first request and cached by id. Block
 * states are picked by their property keys. BuildMesh turns a state's quads into a Unity mesh,
 * mirroring z and tinting quads by moving their UVs to a palette band of the atlas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Minecraft-derived item data. Coordinates: blockstate geometry is Minecraft block space;
    /// BuildMesh mirrors z (z' = 1 - z) into Unity and flips the quad winding to match.
    /// </summary>
    [Serializable] public class MCItemDef
    {
        public string id, name;
        public string tool, tier, harvest;
        public int stack, durability;
        public int armorSlot, armorDefense, fuel;
        public float speed, damage;                        // tool mining multiplier / sword damage
        public float armorToughness, armorKnockback;       // armor keys
        public float hardness;                             // mining seconds (blocks)
        public bool block, needsTool, flat, keep;
        public string[] mineable;
        /// <summary>
        /// A stack of 0 or 1 is not stackable.
        /// </summary>
        internal bool Stackable { get { return stack > 1; } }
        internal bool IsTool { get { return !string.IsNullOrEmpty(tool); } }
        /// <summary>
        /// A slot of 0 counts as armor, so entries that are not armor need a negative slot.
        /// </summary>
        internal bool IsArmor { get { return armorSlot >= 0; } }
        /// <summary>
        /// Tool kinds this item can be mined with; a null list matches no tool.
        /// </summary>
        internal bool Mineable(string toolKind) { return mineable != null && Array.IndexOf(mineable, toolKind) >= 0; }
    }

    /// <summary>
    /// v holds four xyz vertices (12 floats), uv four uv pairs (8 floats) and n one normal; t equal
    /// to 1 marks a tinted quad, and shade turns on directional shading.
    /// </summary>
    [Serializable] public class MCQuad { public float[] v, uv, n; public bool shade; public int t; }
    /// <summary>
    /// key is a comma-separated list of property=value pairs that State and StateByKey match
    /// against.
    /// </summary>
    [Serializable] public class MCState { public string key; public MCQuad[] quads; public float[] boxes; }
    [Serializable] public class MCBlockDef { public string id, item; public MCState[] states; }
    /// <summary>
    /// Each cell is a comma-separated list of accepted item ids; an empty cell is a blank slot.
    /// </summary>
    [Serializable] public class MCRecipe { public string id, result; public bool shaped; public int w, h, count; public string[] cells; }
    [Serializable] public class MCCut { public string id, input, result; public int count; }
    public class MCSmelt { public string id, kind, input, result; public int count, time; public float xp; }

    internal static class MCData
    {
        internal static readonly Dictionary<string, MCItemDef> Items = new();
        internal static readonly Dictionary<string, MCBlockDef> Blocks = new();
        /// <summary>
        /// Unlike Blocks, AllBlocks keeps every loaded block, because KeepEssentials does not prune
        /// it.
        /// </summary>
        internal static readonly Dictionary<string, MCBlockDef> AllBlocks = new();
        /// <summary>
        /// Keyed by the block's item id, or by its own id when it has none; one item can have
        /// several blocks.
        /// </summary>
        internal static readonly Dictionary<string, List<MCBlockDef>> BlocksOfItem = new();
        internal static MCRecipe[] Crafting = new MCRecipe[0];
        internal static MCSmelt[] Smelting = new MCSmelt[0];
        internal static MCCut[] Stonecutting = new MCCut[0];
        internal static Texture2D Atlas, Glow;
        internal static bool Loaded;
        /// <summary>
        /// Failed loads are cached as null too, so a missing file is looked up only once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> icons = new(), flats = new();
        private static readonly Dictionary<string, Sprite> held = new();
        private static readonly Dictionary<string, Texture2D> gui = new();
        private static Vector2 heldPivot = new(0.4516129f, 0.4296875f);

        /// <summary>
        /// Repeated names such as the oak entries collapse in the set; Load also adds every item
        /// marked keep.
        /// </summary>
        private static readonly HashSet<string> essentials = new()
        {
            "oak_log", "oak_planks", "stick", "iron_ingot", "gold_ingot", "diamond", "netherite_ingot", "cobblestone",
            "crafting_table", "iron_nugget", "gold_nugget", "copper_ingot", "copper_nugget", "shield", "furnace", "coal",
            "charcoal", "raw_iron", "raw_copper", "stone", "deepslate", "cobbled_deepslate", "tuff", "andesite", "diorite",
            "granite", "calcite", "dripstone_block", "coal_ore", "deepslate_coal_ore", "iron_ore", "deepslate_iron_ore",
            "copper_ore", "deepslate_copper_ore", "stone_bricks", "cracked_stone_bricks", "mossy_cobblestone",
            "deepslate_bricks", "cracked_deepslate_bricks", "tuff_bricks", "polished_tuff", "diamond_ore",
            "deepslate_diamond_ore", "bucket", "water_bucket", "lava_bucket", "obsidian", "oak_stairs", "oak_slab",
            "oak_fence", "oak_fence_gate", "oak_door", "oak_trapdoor", "oak_sign", "chest", "blast_furnace", "smooth_stone",
            "gold_ore", "deepslate_gold_ore", "nether_gold_ore", "gilded_blackstone", "raw_gold", "gold_block", "netherrack",
            "blackstone", "basalt", "nether_bricks", "cracked_nether_bricks", "rotten_flesh", "bone", "arrow", "gunpowder",
            "string", "spider_eye", "gravel", "flint", "flint_and_steel", "end_stone",
            "oak_log", "oak_planks", "oak_stairs", "oak_slab", "oak_fence", "oak_fence_gate", "oak_door", "oak_trapdoor", "oak_sign", "oak_leaves", "oak_sapling",
            "birch_log", "birch_planks", "birch_stairs", "birch_slab", "birch_fence", "birch_fence_gate", "birch_door", "birch_trapdoor", "birch_sign", "birch_leaves", "birch_sapling",
            "spruce_log", "spruce_planks", "spruce_stairs", "spruce_slab", "spruce_fence", "spruce_fence_gate", "spruce_door", "spruce_trapdoor", "spruce_sign", "spruce_leaves", "spruce_sapling",
            "jungle_log", "jungle_planks", "jungle_stairs", "jungle_slab", "jungle_fence", "jungle_fence_gate", "jungle_door", "jungle_trapdoor", "jungle_sign", "jungle_leaves", "jungle_sapling",
            "acacia_log", "acacia_planks", "acacia_stairs", "acacia_slab", "acacia_fence", "acacia_fence_gate", "acacia_door", "acacia_trapdoor", "acacia_sign", "acacia_leaves", "acacia_sapling",
            "cherry_log", "cherry_planks", "cherry_stairs", "cherry_slab", "cherry_fence", "cherry_fence_gate", "cherry_door", "cherry_trapdoor", "cherry_sign", "cherry_leaves", "cherry_sapling",
            "mangrove_log", "mangrove_planks", "mangrove_stairs", "mangrove_slab", "mangrove_fence", "mangrove_fence_gate", "mangrove_door", "mangrove_trapdoor", "mangrove_sign", "mangrove_leaves",
            "pale_oak_log", "pale_oak_planks", "pale_oak_stairs", "pale_oak_slab", "pale_oak_fence", "pale_oak_fence_gate", "pale_oak_door", "pale_oak_trapdoor", "pale_oak_sign", "pale_oak_leaves", "pale_oak_sapling",
            "mangrove_propagule", "grass_block", "dirt", "mud", "mangrove_roots", "muddy_mangrove_roots", "moss_carpet", "vine",
            "short_grass", "fern", "tall_grass", "large_fern", "bush", "firefly_bush", "dandelion", "poppy", "blue_orchid",
            "allium", "azure_bluet", "red_tulip", "orange_tulip", "white_tulip", "pink_tulip", "oxeye_daisy", "cornflower",
            "lily_of_the_valley", "open_eyeblossom", "closed_eyeblossom", "sunflower", "lilac", "rose_bush", "peony",
            "pink_petals", "wildflowers", "lily_pad", "moss_block", "pale_moss_block", "pale_moss_carpet", "pale_hanging_moss",
            "snow", "creaking_heart", "resin_clump", "resin_block", "resin_brick"
        };

        internal static string Dir { get { return Path.Combine(Plugin.AssetDir, "miner", "mc"); } }

        internal static void Load()
        {
            // The flag is set before any work, so a failed load is not retried and whatever loaded
            // before the failure stays.
            if (Loaded) return; Loaded = true;
            // phase records the current step, so the error log names the file or step that failed.
            var phase = "items";
            try
            {
                var iw = JsonConvert.DeserializeObject<ItemList>(File.ReadAllText(Path.Combine(Dir, "items.json")));
                if (iw?.items == null) throw new Exception("items.json read as empty");
                // Null entries and entries without an id are skipped; for a duplicate id the later
                // entry wins.
                foreach (var d in iw.items) if (d != null && d.id != null) { Items[d.id] = d; if (d.keep) essentials.Add(d.id); }

                phase = "blocks";
                var bw = JsonConvert.DeserializeObject<BlockList>(File.ReadAllText(Path.Combine(Dir, "blocks.json")));
                if (bw?.blocks == null) throw new Exception("blocks.json read as empty");
                foreach (var b in bw.blocks)
                    if (b != null && b.id != null) { Blocks[b.id] = b; AllBlocks[b.id] = b; var key = b.item ?? b.id;
                        if (!BlocksOfItem.TryGetValue(key, out var l)) BlocksOfItem[key] = l = new List<MCBlockDef>(); l.Add(b); }

                phase = "recipes";
                var rw = JsonConvert.DeserializeObject<RecipeList>(File.ReadAllText(Path.Combine(Dir, "recipes.json")));
                // A missing section becomes an empty array, so later code never sees null here.
                Crafting = rw?.crafting ?? new MCRecipe[0];
                Smelting = rw?.smelting ?? new MCSmelt[0];
                Stonecutting = rw?.stonecutting ?? new MCCut[0];

                // Pruning runs only after all three lists are loaded, since it filters the recipes
                // against the pruned items.
                phase = "essentials"; KeepEssentials();
                phase = "atlas";
                Atlas = MCAssetsLoad(Path.Combine(Dir, "atlas.png"));
                if (File.Exists(Path.Combine(Dir, "glow.png"))) Glow = MCAssetsLoad(Path.Combine(Dir, "glow.png"));
                phase = "biomes";
                var biomesPath = Path.Combine(Dir, "biomes.json");
                if (File.Exists(biomesPath))
                {
                    var bw2 = JsonConvert.DeserializeObject<BiomeList>(File.ReadAllText(biomesPath));
                    Biomes = bw2?.biomes ?? new BiomeRow[0];
                    // The band height falls back to 16 pixels when row is missing or not positive.
                    tintRow = bw2 != null && bw2.row > 0 ? bw2.row : 16;
                }
                phase = "pivot";
                var pivotPath = Path.Combine(Dir, "held", "pivot.json");
                if (File.Exists(pivotPath)) { var piv = JsonUtility.FromJson<Pivot>(File.ReadAllText(pivotPath));
                    if (piv != null) heldPivot = new Vector2(piv.pivot_x, piv.pivot_y); }
                Plugin.Log.LogInfo($"[mc] data: {Items.Count} items, {Blocks.Count} blocks, {Crafting.Length} crafting + {Smelting.Length} smelting + {Stonecutting.Length} stonecutting recipes");
            }
            catch (Exception e) { Plugin.Log.LogError($"[mc] data ({phase}): {e}"); }
        }

        /// <summary>
        /// Returns null for unknown ids and for items that pruning removed.
        /// </summary>
        internal static MCItemDef Def(string id)
        { return id != null && Items.TryGetValue(id, out var d) ? d : null; }

        // Kept items: the listed essentials plus every tool and armor piece; the rest is dropped.
        internal static bool Essential(string id)
        {
            if (id == null) return false;
            if (essentials.Contains(id)) return true;
            // Suffix match, e.g. "iron_pickaxe" passes by "_pickaxe"; "_axe" does not match
            // "pickaxe" because of the underscore.
            string[] suffix = { "_pickaxe", "_sword", "_axe", "_shovel", "_hoe", "_spear",
                                "_helmet", "_chestplate", "_leggings", "_boots" };
            foreach (var s in suffix) if (id.EndsWith(s)) return true;
            return false;
        }

        private static void KeepEssentials()
        {
            // Keys are copied first because a Dictionary cannot be changed while it is being
            // enumerated.
            foreach (var id in new List<string>(Items.Keys)) if (!Essential(id)) Items.Remove(id);
            // A block is judged by the item it maps to, not by its own id.
            foreach (var id in new List<string>(Blocks.Keys)) if (!Essential(Blocks[id].item ?? id)) Blocks.Remove(id);
            foreach (var id in new List<string>(BlocksOfItem.Keys)) if (!Essential(id)) BlocksOfItem.Remove(id);
            var crafting = new List<MCRecipe>();
            foreach (var r in Crafting)
            {
                // Netherite results are left out.
                if (!Essential(r.result) || r.result.StartsWith("netherite_")) continue;
                var ok = true;
                // Each cell's alternatives are cut down to essential ids in place, e.g.
                // "oak_planks,crimson_planks" becomes "oak_planks"; a non-empty cell left with
                // nothing drops the whole recipe.
                for (int i = 0; i < r.cells.Length && ok; i++)
                {
                    if (string.IsNullOrEmpty(r.cells[i])) continue;
                    var keep = new List<string>();
                    foreach (var c in r.cells[i].Split(','))
                        if (Essential(c)) keep.Add(c);
                    if (keep.Count == 0) ok = false; else r.cells[i] = string.Join(",", keep);
                }
                if (ok) crafting.Add(r);
            }
            // The plugin's own recipes are added after filtering, so they skip the essential
            // check.
            crafting.AddRange(MinerSalvage.Recipes());
            crafting.Add(AdaptedHook.Recipe);
            crafting.Add(GoldenBeans.Recipe);
            crafting.AddRange(Emeralds.Recipes());
            crafting.AddRange(MinerDisc.Recipes());
            crafting.Add(new MCRecipe { id = "hnr_bone_meal", shaped = false,
                cells = new[] { "bone" }, result = "wk:Item_HNR_BoneMeal", count = 3 });
            Crafting = crafting.ToArray();
            var smelting = new List<MCSmelt>();
            // Only the smelting and blasting kinds are kept; every other kind is dropped.
            foreach (var s in Smelting) if (s.kind == "smelting" || s.kind == "blasting")
            {
                if (!Essential(s.result)) continue;
                var keep = new List<string>();
                foreach (var c in (s.input ?? "").Split(',')) if (Essential(c)) keep.Add(c);
                // Like crafting cells, the input list is rewritten in place to its essential ids.
                if (keep.Count == 0) continue; s.input = string.Join(",", keep);
                smelting.Add(s);
            }
            Smelting = smelting.ToArray();
            var cuts = new List<MCCut>();
            foreach (var c in Stonecutting)
            {
                if (!Essential(c.result)) continue;
                var keep = new List<string>();
                foreach (var i in (c.input ?? "").Split(',')) if (Essential(i)) keep.Add(i);
                if (keep.Count == 0) continue; c.input = string.Join(",", keep);
                cuts.Add(c);
            }
            Stonecutting = cuts.ToArray();
        }

        /// <summary>
        /// Filled lazily from Stonecutting, so the first call must come after Load; callers get the
        /// cached list instance itself.
        /// </summary>
        private static readonly Dictionary<string, List<MCCut>> cutsOf = new();
        internal static List<MCCut> CutsOf(string input)
        {
            if (input == null) return new List<MCCut>();
            if (cutsOf.TryGetValue(input, out var list)) return list;
            list = new List<MCCut>();
            foreach (var c in Stonecutting)
                if (Array.IndexOf(c.input.Split(','), input) >= 0) list.Add(c);
            // Ordered by result name
            list.Sort((a, b) => string.CompareOrdinal(a.result, b.result));
            return cutsOf[input] = list;
        }

        /// True when the block's quads use transparent atlas pixels (alpha below 128).
        private static readonly Dictionary<string, bool> cutout = new();
        /// <summary>
        /// The result is cached per block id; an uncached call copies the whole atlas through
        /// GetPixels32, and a failure is logged and cached as false.
        /// </summary>
        internal static bool NeedsCutout(MCBlockDef b)
        {
            if (b == null || Atlas == null) return false;
            if (cutout.TryGetValue(b.id, out var v)) return v;
            v = false;
            try
            {
                var px = Atlas.GetPixels32(); int w = Atlas.width, h = Atlas.height;
                foreach (var st in b.states)
                {
                    foreach (var q in st.quads)
                    {
                        float u0 = Mathf.Min(q.uv[0], q.uv[2], q.uv[4], q.uv[6]), u1 = Mathf.Max(q.uv[0], q.uv[2], q.uv[4], q.uv[6]);
                        float v0 = Mathf.Min(q.uv[1], q.uv[3], q.uv[5], q.uv[7]), v1 = Mathf.Max(q.uv[1], q.uv[3], q.uv[5], q.uv[7]);
                        // The 0.01 nudge keeps a UV edge that lies exactly on a pixel boundary
                        // from pulling in the neighbouring pixel, e.g. u0 = 0.25 and u1 = 0.265625
                        // with w = 1024 scan columns 256 to 271.
                        int x0 = Mathf.Clamp(Mathf.FloorToInt(u0 * w + 0.01f), 0, w - 1), x1 = Mathf.Clamp(Mathf.CeilToInt(u1 * w - 0.01f), 1, w);
                        int y0 = Mathf.Clamp(Mathf.FloorToInt(v0 * h + 0.01f), 0, h - 1), y1 = Mathf.Clamp(Mathf.CeilToInt(v1 * h - 0.01f), 1, h);
                        for (int y = y0; y < y1 && !v; y++)
                            for (int x = x0; x < x1; x++)
                                if (px[y * w + x].a < 128) { v = true; break; }
                        if (v) break;
                    }
                    if (v) break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[mc] cutout check {b.id}: {e.Message}"); }
            return cutout[b.id] = v;
        }

        // ------- assets (textures load lazily)
        private static Texture2D MCAssetsLoad(string path)
        {
            if (!File.Exists(path)) return null;
            // The 2×2 size is replaced by the image's own size when LoadImage decodes the file.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(t, File.ReadAllBytes(path));
            // Point filtering without mipmaps keeps the pixel art sharp, and clamping stops atlas
            // edges from wrapping.
            t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp; t.name = Path.GetFileNameWithoutExtension(path);
            return t;
        }

        internal static Texture2D Icon(string id) { return string.IsNullOrEmpty(id) ? null :
            icons.TryGetValue(id, out var t) ? t : icons[id] = MCAssetsLoad(Path.Combine(Dir, "icons", id + ".png")); }
        internal static Texture2D Flat(string id) { return flats.TryGetValue(id, out var t) ? t : flats[id] = MCAssetsLoad(Path.Combine(Dir, "items", id + ".png")); }

        /// Held-item sprite for an MC id, pivoted at the shared held pivot.
        internal static Sprite Held(string id)
        {
            if (held.TryGetValue(id, out var s)) return s;
            var t = MCAssetsLoad(Path.Combine(Dir, "held", id + ".png"));
            // Uses 100 pixels per unit; a missing file caches a null sprite under the id.
            s = t ? Sprite.Create(t, new Rect(0, 0, t.width, t.height), heldPivot, 100f) : null;
            if (s != null) s.name = "mc_held_" + id;
            return held[id] = s;
        }
        /// <summary>
        /// The name must include the file extension, since none is added.
        /// </summary>
        internal static Texture2D Gui(string name) { return gui.TryGetValue(name, out var t) ? t : gui[name] = MCAssetsLoad(Path.Combine(Dir, "gui", name)); }
        internal static string SoundPath(string name) { return Path.Combine(Dir, "sounds", name + ".ogg"); }

        /// Best-matching state for the given properties: every listed property must agree, the most
        /// matches wins, else the first state.
        internal static MCState State(MCBlockDef b, Dictionary<string, string> props)
        {
            if (b == null || b.states == null || b.states.Length == 0) return null;
            MCState best = null; int bestScore = -1;
            foreach (var s in b.states)
            {
                int sc = 0; bool ok = true;
                foreach (var kv in s.key.Split(','))
                {
                    int i = kv.IndexOf('=');
                    if (i < 0) continue;
                    var k = kv.Substring(0, i); var v = kv.Substring(i + 1);
                    if (props != null && props.TryGetValue(k, out var have))
                    { if (have != v) { ok = false; break; } sc++; }
                }
                if (ok && sc > bestScore) { best = s; bestScore = sc; }
            }
            return best ?? b.states[0];
        }

        /// Per-block state lookup cache.
        private static readonly Dictionary<MCBlockDef, Dictionary<string, MCState>> stateCache = new();
        /// <summary>
        /// Cached by block instance and key, with null treated as ""; fallback results are cached
        /// as well.
        /// </summary>
        internal static MCState StateByKey(MCBlockDef b, string key)
        {
            if (b?.states == null) return null;
            key = key ?? "";
            if (!stateCache.TryGetValue(b, out var m)) stateCache[b] = m = new Dictionary<string, MCState>();
            if (m.TryGetValue(key, out var s)) return s;
            MCState found = null;
            foreach (var st in b.states) if (st.key == key) { found = st; break; }
            // No exact key: fall back to property matching.
            if (found == null) found = State(b, Props(key));
            return m[key] = found;
        }

        /// Biome rows from biomes.json; tintRow is the atlas height of one tint band.
        [Serializable] public class BiomeRow { public string name, water; }
        [Serializable] public class BiomeList { public int row; public BiomeRow[] biomes; }
        internal static BiomeRow[] Biomes = new BiomeRow[0];
        private static int tintRow = 16;
        internal static int BiomeIndex(string name)
        {
            // Unknown names give index 0, the same as the first biome.
            return Math.Max(0, Array.FindIndex(Biomes, b => b.name == name));
        }

        /// UV shift down to tint palette pal's band in the atlas.
        internal static float TintShift(int pal)
        {
            // Example: palette 2 with 16-pixel bands on a 1024-pixel atlas gives 32 / 1024 =
            // 0.03125; without an atlas a height of 1024 is assumed.
            return pal > 0 ? pal * tintRow / (float)(Atlas != null ? Atlas.height : 1024) : 0f;
        }

        internal static Dictionary<string, string> Props(string key)
        {
            var d = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(key))
                foreach (var kv in key.Split(','))
                {
                    int i = kv.IndexOf('=');
                    // Pairs with no '=' or an empty name are skipped; a repeated name keeps its
                    // last value.
                    if (i > 0) d[kv.Substring(0, i)] = kv.Substring(i + 1);
                }
            return d;
        }

        // ------- mesh (MC space in, Unity left-handed out: z' = 1 - z, quads re-wound to face +z')
        internal static Vector3 ToUnity(float x, float y, float z) { return new Vector3(x, y, 1f - z); }

        /// <summary>
        /// Quads with fewer than 12 vertex floats are skipped, the normal's z is negated to match
        /// the mirror, and tinted quads have their v coordinate moved down by TintShift.
        /// </summary>
        internal static Mesh BuildMesh(MCQuad[] quads, bool centred = false, int pal = 0)
        {
            float shift = TintShift(pal);
            var vs = new List<Vector3>(); var uv = new List<Vector2>(); var n = new List<Vector3>(); var c = new List<Color>(); var tris = new List<int>();
            // Centred meshes are offset by half a block on every axis.
            Vector3 sub = centred ? new Vector3(0.5f, 0.5f, 0.5f) : Vector3.zero;
            foreach (var q in quads)
            {
                if (q.v == null || q.v.Length < 12) continue;
                int o = vs.Count;
                var nn = new Vector3(q.n[0], q.n[1], -q.n[2]);
                for (int i = 0; i < 4; i++)
                {
                    vs.Add(ToUnity(q.v[i * 3], q.v[i * 3 + 1], q.v[i * 3 + 2]) - sub);
                    uv.Add(new Vector2(q.uv[i * 2], q.uv[i * 2 + 1] - (q.t == 1 ? shift : 0f)));
                    n.Add(nn);
                    // Directional shading as vertex color: 1 up, 0.5 down, 0.8 along z, 0.6 along x.
                    float sh = !q.shade ? 1f : nn.y > 0.5f ? 1f : nn.y < -0.5f ? 0.5f : Mathf.Abs(nn.z) > 0.5f ? 0.8f : 0.6f;
                    c.Add(new Color(sh, sh, sh, 1f));
                }
                // Mirroring z reverses the winding: keep the geometric normal in lockstep with it.
                var g0 = vs[o]; var g1 = vs[o + 1]; var g2 = vs[o + 2];
                // The cross product of the first two edges is compared with the stored normal; if
                // they disagree, both triangles are reversed so the face points the same way as
                // the normal.
                if (Vector3.Dot(Vector3.Cross(g1 - g0, g2 - g0), nn) > 0f)
                    tris.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
                else
                    tris.AddRange(new[] { o, o + 2, o + 1, o, o + 3, o + 2 });
            }
            var m = new Mesh { name = "mc_block" };
            // All quads go into one submesh, and with Unity's default 16-bit index format a mesh
            // holds at most 65535 vertices, about 16383 quads.
            m.SetVertices(vs); m.SetUVs(0, uv); m.SetNormals(n); m.SetColors(c); m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Bounds are in Unity space without the centring offset; with no quads the default
        /// zero-size bounds at the origin is returned.
        /// </summary>
        internal static Bounds QuadBounds(MCQuad[] quads)
        {
            bool any = false; Bounds b = default;
            foreach (var q in quads)
                for (int i = 0; i < 4; i++)
                {
                    var p = ToUnity(q.v[i * 3], q.v[i * 3 + 1], q.v[i * 3 + 2]);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            return b;
        }

        // ------- JSON shapes
        [Serializable] public class ItemList { public MCItemDef[] items; }
        [Serializable] public class BlockList { public int atlas; public MCBlockDef[] blocks; }
        [Serializable] public class RecipeList { public MCRecipe[] crafting; public MCSmelt[] smelting; public MCCut[] stonecutting; }
        [Serializable] public class Pivot { public float pivot_x, pivot_y; }
    }
}
