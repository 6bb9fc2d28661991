/*
 * Prices mod items and Minecraft-style items in units where one iron or gold ingot is worth 1.
 * Unit works out a per-item worth from fixed tables, id suffix rules and a crafting-cost formula,
 * scaled for wear and enchantments. Stack multiplies that by the stack count and floors it.
 * OfferToRho turns the stack worth into a tag on the item and a matching sacrifice entry on the
 * Rho altar. BazaarPatch overwrites item worth values while the barterer scans its input zone, and
 * its finalizer puts the old values back.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

internal static class ItemValue
{
    /// <summary>
    /// Netherite gear costs its diamond version plus this amount; see Made.
    /// </summary>
    private const double NetheriteIngot = 6;

    /// <summary>
    /// Units of material each tool kind takes; any unlisted kind counts as 1.
    /// </summary>
    private static int ToolTakes(MinerPickaxe.Kind k) => k switch
    {
        MinerPickaxe.Kind.Pickaxe or MinerPickaxe.Kind.Axe => 3,
        MinerPickaxe.Kind.Sword or MinerPickaxe.Kind.Hoe => 2,
        MinerPickaxe.Kind.Disc => 4,
        _ => 1,
    };

    /// <summary>
    /// Exact-id prices, checked in Mc before any suffix or keyword rule.
    /// </summary>
    private static readonly Dictionary<string, double> Materials = new()
    {
        ["iron_ingot"] = 1, ["iron_nugget"] = 1.0 / 9, ["gold_ingot"] = 1, ["gold_nugget"] = 1.0 / 9,
        ["gold_block"] = 9, ["copper_ingot"] = 0.5, ["copper_nugget"] = 0.5 / 9, ["diamond"] = 3,
        ["netherite_ingot"] = NetheriteIngot, ["netherite_scrap"] = 0.5, ["shield"] = 1,
        ["bucket"] = 3, ["water_bucket"] = 3, ["lava_bucket"] = 3, ["flint_and_steel"] = 1,
        ["raw_iron"] = 1, ["iron_ore"] = 1, ["deepslate_iron_ore"] = 1, ["iron_block"] = 9,
        ["raw_gold"] = 1, ["gold_ore"] = 1, ["deepslate_gold_ore"] = 1, ["nether_gold_ore"] = 4.0 / 9,
        ["gilded_blackstone"] = 4.0 / 9,
        ["raw_copper"] = 0.5, ["copper_ore"] = 1.5, ["deepslate_copper_ore"] = 1.5,
        ["diamond_ore"] = 3, ["deepslate_diamond_ore"] = 3,
        ["coal"] = 0.25, ["charcoal"] = 0.25, ["coal_ore"] = 0.25, ["deepslate_coal_ore"] = 0.25,
        ["obsidian"] = 0.5, ["creaking_heart"] = 2, ["anvil"] = 31, ["chipped_anvil"] = 20, ["damaged_anvil"] = 10,
        ["smithing_table"] = 2, ["stonecutter"] = 1, ["blast_furnace"] = 5, ["furnace"] = 0.125,
        ["crafting_table"] = 0.0625, ["chest"] = 0.125,
        ["minecart"] = 5, ["chest_minecart"] = 5, ["furnace_minecart"] = 5, ["hopper_minecart"] = 10,
        ["shears"] = 2, ["crossbow"] = 1.5, ["bow"] = 0.375, ["fishing_rod"] = 0.25, ["lead"] = 0.25,
        ["arrow"] = 0.0625, ["armor_stand"] = 0.0625, ["painting"] = 0.0625,
        ["bowl"] = 0.015625, ["stick"] = 0.0078125,
        ["golden_apple"] = 8, ["apple"] = 1.0 / 4, ["rotten_flesh"] = 1.0 / 32, ["spider_eye"] = 1.0 / 8,
        ["bone"] = 1.0 / 8, ["bone_meal"] = 1.0 / 24, ["string"] = 1.0 / 8,
        ["gunpowder"] = 1.0 / 4, ["flint"] = 1.0 / 8,
        ["resin_clump"] = 1.0 / 8, ["resin_brick"] = 1.0 / 8, ["resin_block"] = 9.0 / 8, ["resin_bricks"] = 1.0 / 2,
        ["nether_brick"] = 1.0 / 64, ["netherrack"] = 1.0 / 128,
        ["firefly_bush"] = 1.0 / 8, ["open_eyeblossom"] = 1.0 / 8, ["closed_eyeblossom"] = 1.0 / 8,
        ["lily_pad"] = 1.0 / 32, ["end_stone"] = 1.0 / 16, ["end_stone_bricks"] = 1.0 / 16,
        ["end_stone_brick_slab"] = 1.0 / 32, ["end_stone_brick_stairs"] = 1.0 / 16, ["end_stone_brick_wall"] = 1.0 / 16,
    };
    /// <summary>
    /// Per-unit material prices for Made. Netherite, wooden, stone and chainmail are handled
    /// separately there.
    /// </summary>
    private static readonly Dictionary<string, double> Material = new()
    {
        ["copper"] = 0.5, ["golden"] = 1, ["iron"] = 1, ["emerald"] = 2, ["diamond"] = 3,
    };

    /// <summary>
    /// Fixed worths keyed as material:kind that replace the crafting formula for those tiers.
    /// </summary>
    private static readonly Dictionary<string, double> Specials = new()
    {
        ["diamodn:Pickaxe"] = 40, ["diamodn:Sword"] = 24, ["rho:Sword"] = 20, ["trident_plain:Spear"] = 15,
    };

    /// <summary>
    /// The armour material is the id prefix before its first underscore, so "iron_chestplate" is 8
    /// × 1 = 8.
    /// </summary>
    private static readonly (string suffix, int takes)[] ArmorKinds =
    {
        ("_helmet", 5), ("_chestplate", 8), ("_leggings", 7), ("_boots", 4),
    };

    private static readonly HashSet<string> Flowers = new()
    {
        "allium", "azure_bluet", "blue_orchid", "cornflower", "dandelion", "lilac", "lily_of_the_valley",
        "orange_tulip", "oxeye_daisy", "peony", "pink_tulip", "poppy", "red_tulip", "rose_bush", "sunflower",
        "white_tulip", "pink_petals", "wildflowers",
    };

    /// <summary>
    /// Null gives 0, then the exact table, then suffix rules in order, where order matters:
    /// "oak_chest_boat" also ends in "_boat" but hits the earlier 0.203125 rule. Ids matching
    /// nothing fall to a keyword rule, so no non-null id is priced 0 there, and slabs halve it:
    /// "stone_brick_slab" is 1/32 / 2 = 1/64.
    /// </summary>
    internal static double Mc(string id)
    {
        if (id == null) return 0;
        if (Materials.TryGetValue(id, out var t)) return t;
        if (Flowers.Contains(id) || id.EndsWith("_dye")) return 0.03125;
        if (id.EndsWith("_log")) return 0.0625;
        if (id.EndsWith("_planks") || id.EndsWith("_fence")) return 1.0 / 64;
        if (id.EndsWith("_fence_gate") || id.EndsWith("_door") || id.EndsWith("_sign") ||
            id.EndsWith("_sapling") || id == "mangrove_propagule") return 0.03125;
        if (id.EndsWith("_trapdoor")) return 0.046875;
        if (id.EndsWith("_chest_boat")) return 0.203125;
        if (id.EndsWith("_boat")) return 0.078125;
        if (id.EndsWith("_leaves") || id.EndsWith("grass") || id.EndsWith("fern") || id == "bush" || id == "snow")
            return 1.0 / 128;

        var block = id.Contains("polished") || id.Contains("brick") || id.Contains("tile") ||
                    id.Contains("smooth") || id.Contains("chiseled") || id.Contains("cracked") ||
                    id.Contains("mossy")
            ? 0.03125
            : 1.0 / 64;
        return id.EndsWith("_slab") ? block / 2 : block;
    }

    /// <summary>
    /// Scales worth between half and full by remaining durability, then adds 1 per enchantment. For
    /// example, worth 3 with 50 of 100 left and two enchantments gives 3 × 0.75 + 2 = 4.25. A
    /// non-positive worth returns 0 before enchantments count.
    /// </summary>
    private static double Worn(Item it, double whole)
    {
        if (whole <= 0) return 0;
        if (MinerItems.Durability(it) is (var left, var max) && max > 0) whole *= 0.5 + 0.5 * Mathf.Clamp01(left / max);
        return whole + Enchants.Of(it).Length;
    }

    /// <summary>
    /// A netherite pickaxe is 3 × 3 + 6 = 15, and a wooden one is 3/64. A material in none of the
    /// cases is worth 0.
    /// </summary>
    private static double Made(string material, int takes) => material == "netherite"
        ? Material["diamond"] * takes + NetheriteIngot
        : Material.TryGetValue(material, out var per) ? per * takes
        : material is "wooden" or "stone" or "chainmail" ? (double)takes / 64
        : 0;

    /// <summary>
    /// Adds a flat 1/64, so a wooden pickaxe is 3/64 + 1/64 = 1/16.
    /// </summary>
    private static double ToolWorth(MinerPickaxe.Tier t) =>
        Made(t.material, ToolTakes(t.kind)) + 1.0 / 64;

    /// <summary>
    /// Returns null for items outside the priced set, and callers then leave those items alone.
    /// Emeralds are priced before the guard and the bound tag, so they keep 9 for a block or 1
    /// otherwise.
    /// </summary>
    internal static double? Unit(Item it)
    {
        if (it == null) return null;
        if (Emeralds.Is(it)) return it.prefabName == "Item_EmeraldBlock" ? 9 : 1;
        if (MinerPickaxe.TierOf(it) == null && MCItems.IdOf(it) == null &&
            !SmithingTemplate.Is(it) && !GuideBook.Is(it) && !CommandBlock.Is(it) &&
            !FlintSteel.Is(it) && !LehBag.Is(it) && !TrolordChaos.Is(it) && !Enchants.IsBook(it) &&
            !AdaptedHook.Is(it) && it.prefabName != "Item_GoldenBeans" &&
            it.prefabName != "Item_GoldenBeans_Eaten" && !EnderPearl.Is(it) && !Endermite.Is(it) &&
            !Firework.Is(it) && !UnitHead.Is(it) && !UnitHead.IsBone(it) && !CuprumUnlock.Is(it) &&
            !WitherSkull.Is(it)) return null;
        if (it.HasTag("hnr_bound")) return 0;
        if (SmithingTemplate.Is(it)) return 10;
        if (Firework.Is(it)) return 1;
        if (Endermite.Is(it) || UnitHead.Is(it) || UnitHead.IsBone(it) || CuprumUnlock.Is(it) || WitherSkull.Is(it)) return 0;
        // 5/3 per remaining use, so three uses make 5.
        if (EnderPearl.Is(it)) return 5.0 * EnderPearl.UsesOf(it) / 3.0;
        if (Enchants.IsBook(it)) return 4;
        if (AdaptedHook.Is(it)) return 1.0 / 9;
        if (it.prefabName == "Item_GoldenBeans") return 8.0 / 9;
        if (it.prefabName == "Item_GoldenBeans_Eaten") return 1.0 / 9;

        if (MinerPickaxe.TierOf(it) is { } dragon)
        {
            // Unbreakable specials keep their full worth plus one per enchantment, while
            // unbreakable ordinary tiers are worth 0.
            if (Specials.TryGetValue(dragon.material + ":" + dragon.kind, out var worth))
                return dragon.unbreakable ? worth + Enchants.Of(it).Length : Worn(it, worth);
            return dragon.unbreakable ? 0 : Worn(it, ToolWorth(dragon));
        }

        if (MCItems.IdOf(it) is { } id)
        {
            foreach (var (suffix, takes) in ArmorKinds)
                if (id.EndsWith(suffix)) return Worn(it, Made(id[..id.IndexOf('_')], takes));
            if (id is "shield" or "shears" or "bow" or "crossbow" or "fishing_rod" or "flint_and_steel")
                return Worn(it, Mc(id));
            return Mc(id);
        }

        return 0;
    }

    /// <summary>
    /// The 1e-6 stops a product that should be whole, such as nine ninths, from being floored one
    /// lower by rounding error.
    /// </summary>
    internal static int? Stack(Item it)
    {
        var unit = Unit(it);
        return unit == null ? null : (int)Math.Floor(unit.Value * MCItems.Count(it) + 1e-6);
    }

    internal static bool OfferToRho(ENV_RhoAltar altar, Item_Object o)
    {
        var it = o.itemData;
        if (Emeralds.Is(it)) return true;
        var n = Stack(it);
        // Emeralds, unpriced items, and altars without a "tool" sacrifice are passed through
        // untouched; zero-worth stacks return false.
        if (n == null || altar.sacrifices == null || !altar.sacrifices.Exists(s => s.itemTag == "tool")) return true;
        if (n.Value <= 0) return false;

        var tag = "hnr_worth_" + n.Value;
        it.itemTags ??= new List<string>();
        // Old worth tags are removed first so the item carries exactly one, reflecting its current
        // count.
        it.itemTags.RemoveAll(t => t.StartsWith("hnr_worth_"));
        it.itemTags.Insert(0, tag);
        // One entry is added per distinct value, and it stays on the altar for later offerings.
        if (!altar.sacrifices.Exists(s => s.itemTag == tag))
            altar.sacrifices.Insert(0, new ENV_RhoAltar.SacrificeTag
            {
                name = tag, itemTag = tag, value = n.Value,
                directPayment = new List<GameObject>(), payEvent = new UnityEngine.Events.UnityEvent(),
            });
        Plugin.Log.LogInfo($"[value] Rho takes {MinerItems.Name(it)} x{MCItems.Count(it)} for {n.Value}");
        return true;
    }

    [HarmonyPatch(typeof(ENV_Barterer), "ScanForItems")]
    private static class BazaarPatch
    {
        /// <summary>
        /// Cleared on each scan, so an item hit through several colliders is counted once.
        /// </summary>
        private static readonly HashSet<Item> seen = new();
        private static readonly Overlaps inZone = new();

        private static void Prefix(ENV_Barterer __instance, out List<(Item item, int worth)> __state)
        {
            __state = null;
            try
            {
                if (!HnrMachines.Run || __instance.inputZone == null) return;
                var box = __instance.inputZone;
                seen.Clear();
                // Box returns how many hits were written, and only that many entries are read.
                var n = inZone.Box(box, __instance.mask);
                for (var i = 0; i < n; i++)
                {
                    var it = inZone[i].GetComponent<Item_Object>()?.itemData;
                    if (it == null || !seen.Add(it) || it.HasTag("unpurchased")) continue;
                    var value = Stack(it);
                    int count = MCItems.Count(it);
                    // Items without a price keep their own worth unless they are stacked. Stacked
                    // ones get worth × count, so 5 × 4 = 20.
                    if (value == null && count <= 1) continue;
                    (__state ??= new()).Add((it, it.worth));
                    it.worth = value ?? (int)(it.worth * count);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[value] bazaar: " + e.Message); }
        }

        /// <summary>
        /// A Harmony finalizer runs even if ScanForItems throws, so the changed worths last only
        /// for the scan.
        /// </summary>
        private static void Finalizer(List<(Item item, int worth)> __state)
        {
            if (__state == null) return;
            foreach (var (it, worth) in __state) it.worth = worth;
        }
    }
}
