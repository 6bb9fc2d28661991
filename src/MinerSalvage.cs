/*
 * Gives game items "wk:"-prefixed ids, stripping any "_Navmesh" suffix, so the salvage recipes can
 * name them. The recipes turn pitons, rebar, cans and roaches into iron, gold or diamond results.
 * It also sets stack limits and loads cached icons from the asset folder, falling back to a shared
 * icon. Two Harmony patches act only while MinerInv.Active is set. One may drop an oak plank when
 * a wooden prop is killed. The other splits matching stacks into single items before the player's
 * inventory is searched by tag.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved;

// Salvage recipes, stacking rules, item icons and plank drops from wooden props.
static class MinerSalvage
{
    /// <summary>
    /// Keyed by base prefab name, with any _Navmesh suffix removed; the value is the display name
    /// that RoachName returns.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string> roachNames
        = new()
        {
            { "Denizen_Roach_Gold", "Gold Roach" },
            { "Denizen_Roach_Platinum", "Platinum Roach" },
            { "Denizen_Roach_Lemon", "Lemon Roach" },
            { "Denizen_Roach_Flying_Ruby", "Ruby Roach" },
        };

    /// <summary>
    /// IdOf prepends this, and every recipe cell below uses the same "wk:" form so that it matches
    /// IdOf's output.
    /// </summary>
    internal const string Prefix = "wk:";
    internal const int RoachStack = 8;
    /// <summary>
    /// Stack limits keyed by base prefab name; MaxStack returns 0 for any name not listed here,
    /// which means the item does not stack.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, int> stacks = new()
    {
        { "Item_Flaregun_Ammo", 4 },
        { "Item_Emerald", 64 },
        { "Item_EmeraldBlock", 64 },
        { "Item_AdaptedHook", 16 },
        { "Item_HNR_Firework", 6 },
        { "Item_HNR_BoneMeal", 64 },
    };

    /// <summary>
    /// The kill patch drops a plank only when Random.value is below this, so about half of all
    /// wooden props drop one.
    /// </summary>
    internal const float WoodChance = 0.5f;
    /// <summary>
    /// Keyed by the full prefabName, not the base name, and null results are stored too, so a
    /// missing file is looked up on disk only once.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Texture2D> icons = new();
    static readonly string[] woodNames = { "Prop_Crate_Small", "Prop_Crate_Large", "Prop_Plank", "Prop_SupplyCrate", "Prop_FlareCrate", "Prop_ItemCrate" };
    /// <summary>
    /// Holds the prop names already logged by the kill patch, so each distinct name is logged once
    /// for as long as the process runs.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> logged = new();

    // Prefab name without any _Navmesh suffix, prefixed.
    internal static string IdOf(Item item)
    {
        // A null item or an empty prefab name gives a null id rather than a bare "wk:".
        if (item == null || string.IsNullOrEmpty(item.prefabName)) return null;
        return Prefix + Base(item.prefabName);
    }

    /// <summary>
    /// For example, "Item_Piton_Navmesh" loses its last eight characters and becomes "Item_Piton";
    /// other names are returned unchanged.
    /// </summary>
    static string Base(string prefab)
        => prefab.EndsWith("_Navmesh") ? prefab[..^"_Navmesh".Length] : prefab;

    internal static IEnumerable<MCRecipe> Recipes()
    {
        // Each shapeless recipe has one cell string, which may name several comma-separated ids.
        static MCRecipe Shapeless(string id, string cell, string result, int count)
        {
            var r = new MCRecipe();
            r.id = id;
            r.shaped = false;
            r.cells = new[] { cell };
            r.result = result;
            r.count = count;
            return r;
        }

        yield return Shapeless("wk_piton", "wk:Item_Piton,wk:Item_Piton_Holiday", "iron_nugget", 1);
        // Any of the four rebar variants gives 4 iron nuggets, where a piton gives 1.
        yield return Shapeless("wk_rebar", "wk:Item_Rebar,wk:Item_Rebar_Holiday,wk:Item_RebarRope,wk:Item_RebarRope_Holiday", "iron_nugget", 4);

        yield return Shapeless("wk_autopiton", "wk:Item_AutoPiton", "iron_ingot", 1);
        yield return Shapeless("wk_grapplepiton", "wk:Item_GrapplePiton", "iron_ingot", 1);
        // One gold roach gives 3 gold nuggets.
        yield return Shapeless("wk_roach_gold", "wk:Denizen_Roach_Gold", "gold_nugget", 3);
        // Empty cans back as a nugget: iron for the plain one, gold for the golden one.
        yield return Shapeless("wk_empty_can", "wk:Item_Beans_Eaten", "iron_nugget", 1);
        yield return Shapeless("wk_golden_can", "wk:Item_GoldenBeans_Eaten", "gold_nugget", 1);
        // A 2x2 of platinum roaches makes one diamond.
        yield return new MCRecipe
        {
            id = "wk_roach_platinum",
            shaped = true, w = 2, h = 2,
            cells = new[] { "wk:Denizen_Roach_Platinum", "wk:Denizen_Roach_Platinum", "wk:Denizen_Roach_Platinum", "wk:Denizen_Roach_Platinum" },
            result = "diamond",
            count = 1,
        };
    }

    /// <summary>
    /// Uses the base name, so _Navmesh variants of a roach count as roaches too.
    /// </summary>
    internal static bool IsRoach(Item item)
        => item != null && item.prefabName != null && roachNames.ContainsKey(Base(item.prefabName));

    internal static string RoachName(Item item)
        => IsRoach(item) ? roachNames[Base(item.prefabName)] : null;

    // Roaches always stack; other items only when listed.
    internal static int MaxStack(Item item)
    {
        // The roach check comes first, so roaches get RoachStack (8) even if they were also listed
        // in stacks.
        if (IsRoach(item)) return RoachStack;
        // For example, "Item_Emerald_Navmesh" reduces to "Item_Emerald" and gives 64, while an
        // unlisted item gives 0.
        return item != null && item.prefabName != null && stacks.TryGetValue(Base(item.prefabName), out int n) ? n : 0;
    }

    /// <summary>
    /// Checking MaxStack on a alone is enough, because equal base names give b the same limit.
    /// </summary>
    internal static bool SameKind(Item a, Item b)
        => a != null && b != null && MaxStack(a) > 0 && a.prefabName != null && b.prefabName != null
           && Base(a.prefabName) == Base(b.prefabName);

    internal static bool SplitsInWorld(Item item) => IsRoach(item);

    // Items without an icon of their own borrow a shared one.
    static string Alias(Item item)
    {
        // The checks run in order, so a name containing both "Grub" and "Bean" gets food_grub.
        // Eaten cans, with "Eaten" in the name, fall through to null. prefab is non-null here
        // because Icon checks it first.
        string prefab = item.prefabName;
        if ((item.itemAsset != null && item.itemAsset.GetComponent<DEN_SlugGrub>() != null)
            || prefab.IndexOf("Grub", StringComparison.OrdinalIgnoreCase) >= 0)
            return "food_grub";
        if (prefab.IndexOf("Bean", StringComparison.OrdinalIgnoreCase) >= 0
            && prefab.IndexOf("Eaten", StringComparison.OrdinalIgnoreCase) < 0)
            return "food_beans";
        if (prefab.StartsWith("Item_Note", StringComparison.OrdinalIgnoreCase))
            return prefab.IndexOf("Blood", StringComparison.OrdinalIgnoreCase) >= 0
                ? "Item_Note_Bloody"
                : "Item_Note_01";
        return null;
    }

    internal static Texture2D Icon(Item item)
    {
        if (item == null || item.prefabName == null) return null;
        if (!icons.TryGetValue(item.prefabName, out var tex))
        {
            string path = Path.Combine(Plugin.AssetDir, "miner", "icons",
                item.prefabName + ".png");
            // Without the item's own PNG, the alias icon path is tried; if there is no alias, the
            // missing path stays and tex becomes null.
            if (!File.Exists(path))
            {
                string alias = Alias(item);
                if (alias != null) path = Path.Combine(Plugin.AssetDir, "miner", "icons", alias + ".png");
            }
            tex = File.Exists(path) ? MinerPickaxe.Load(path) : null;
            // Point filtering draws the icon texels without blending, so small pixel icons stay
            // sharp when scaled.
            if (tex != null) tex.filterMode = FilterMode.Point;
            icons[item.prefabName] = tex;
        }
        return tex;
    }

    static bool IsWooden(CL_Prop prop, out string why)
    {
        // "(Clone)" is removed so instantiated props match the prefab names in woodNames.
        string name = prop.gameObject.name.Replace("(Clone)", "").Trim();
        why = "";
        // The Metal test runs before the prefix list, so a name that starts with a wood prefix but
        // contains "Metal" is still not wooden.
        if (name.IndexOf("Metal", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        foreach (string p in woodNames)
            if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) { why = "name"; return true; }
        // Falls back to material names, including renderers on inactive children because of the
        // true argument.
        foreach (var r in prop.GetComponentsInChildren<Renderer>(true))
            foreach (var m in r.sharedMaterials)
                if (m != null && (m.name.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0
                                  || m.name.IndexOf("plank", StringComparison.OrdinalIgnoreCase) >= 0))
                { why = "material " + m.name; return true; }
        return false;
    }

    // Props that carry Item_Object are skipped.
    [HarmonyPatch(typeof(CL_Prop), "Kill")]
    static class WoodPatch
    {
        /// <summary>
        /// Records whether the prop was alive before Kill ran, so a drop can only follow a kill
        /// that actually changed it to dead.
        /// </summary>
        static void Prefix(CL_Prop __instance, out bool __state)
            => __state = __instance != null && !__instance.dead;

        static void Postfix(CL_Prop __instance, bool __state)
        {
            try
            {
                // Skips a second Kill on an already dead prop and a Kill that left the prop alive.
                if (!__state || __instance == null || !__instance.dead) return;
                if (!MinerInv.Active || __instance.GetComponent<Item_Object>() != null) return;
                bool ok = IsWooden(__instance, out string why);
                string key = __instance.gameObject.name.Replace("(Clone)", "").Trim();
                // HashSet.Add returns false for a name it already has, so repeat kills of the same
                // prop type are not logged again.
                if (MinerSalvage.logged.Add(key))
                    Plugin.Log.LogInfo("[mcwood] " + key + ": " + (ok ? "wooden (" + why + ")" : "not wooden"));
                if (!ok || UnityEngine.Random.value >= WoodChance) return;
                // The plank spawns 0.2 units above the prop, under the same parent transform.
                var pos = __instance.transform.position + Vector3.up * 0.2f;
                MCItems.Spawn("oak_planks", 1, pos, __instance.transform.parent);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[mcwood] " + e.Message); }
        }
    }

    // Before a tag lookup on the player's inventory, split every matching
    // stack in the bag or hands into single stored items.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetItemsByTag))]
    static class ByTagPatch
    {
        static void Prefix(Inventory __instance, string itemTag)
        {
            try
            {
                // Acts only on the player's own inventory, Inventory.instance, and not for an
                // empty tag.
                if (!MinerInv.Active || string.IsNullOrEmpty(itemTag)
                    || __instance != Inventory.instance) return;
                // Matching stacks are collected first, and splitting happens only after the loop
                // over bagItems has finished.
                var held = new List<Item>();
                foreach (var it in __instance.bagItems)
                    if (it != null && !it.hasBeenDestroyed && it.HasTag(itemTag) && MinerInv.Count(it) > 1) held.Add(it);
                // Checks both hand slots, 0 and 1.
                for (int h = 0; h < 2; h++)
                {
                    var it = MinerInv.HandItem(h);
                    if (it != null && it.HasTag(itemTag) && MinerInv.Count(it) > 1) held.Add(it);
                }
                foreach (var it in held)
                {
                    // The tag is read once and copied onto each single item split off.
                    int tag = MinerInv.GetTag(it);
                    // Runs Count−1 times; a stack of 5 splits at c = 5, 4, 3 and 2, which makes
                    // four single items.
                    for (int c = MinerInv.Count(it); c > 1; c--)
                    {
                        var one = MinerInv.Split(it, 1);
                        MinerInv.SetTag(one, tag);
                        MinerInv.EnsureStored(one);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[mcinv] by tag: " + e.Message); }
        }
    }
}
