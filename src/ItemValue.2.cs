/*
 * Converts items into worth measured in ingots. Unit checks an item's kind in a fixed order:
 * emeralds first, then a gate that returns null for anything it does not recognise, then bound
 * items, fixed prices, and finally tools and armour priced through Made from the material tables.
 * Stack multiplies the unit worth by the pile count and floors it. OfferToRho turns that number
 * into an item tag plus a matching altar sacrifice entry. BazaarPatch overwrites item worth for
 * the duration of the barterer's scan and puts the old values back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using HarmonyLib;

namespace HerobrineNotRemoved;

/// <summary>A thing's worth scales with its material: an iron ingot is one, a nugget one ninth, a block of gold nine.
/// Tools and armour are worth the material they take. Rho's altar and the bazaar both count by it.</summary>
internal static class ItemValue
{
    /// <summary>
    /// Worth of a netherite ingot; Made also adds it on top of the diamond cost for netherite gear.
    /// </summary>
    private const double NetheriteIngot = 6.0;

    /// <summary>
    /// Keyed by the id from MCItems.IdOf; an id that is recognised but missing from this table is
    /// worth 0, not null.
    /// </summary>
    private static readonly Dictionary<string, double> Materials = new Dictionary<string, double>
    {
        { "iron_ingot", 1.0 },
        { "iron_nugget", 1.0 / 9.0 },
        { "gold_ingot", 1.0 },
        { "gold_nugget", 1.0 / 9.0 },
        { "gold_block", 9.0 },
        { "copper_ingot", 0.5 },
        { "copper_nugget", 1.0 / 18.0 },
        { "diamond", 3.0 },
        { "netherite_ingot", NetheriteIngot },
        { "shield", 1.0 },
        { "bucket", 3.0 },
        { "water_bucket", 3.0 },
        { "lava_bucket", 3.0 },
        { "flint_and_steel", 1.0 },
    };

    /// <summary>
    /// Keyed by the text before the first underscore of a gear id; a prefix not listed here, other
    /// than netherite, makes Made return 0.
    /// </summary>
    private static readonly Dictionary<string, double> Material = new Dictionary<string, double>
    {
        { "copper", 0.5 }, { "golden", 1.0 }, { "iron", 1.0 }, { "diamond", 3.0 },
    };

    /// <summary>
    /// Armour suffix and units taken, e.g. iron_chestplate is 8 × 1.0 = 8.
    /// </summary>
    private static readonly (string suffix, int takes)[] ArmorKinds =
    {
        ("_helmet", 5), ("_chestplate", 8), ("_leggings", 7), ("_boots", 4),
    };

    /// <summary>Units of material a tool of this kind takes.</summary>
    private static int ToolTakes(MinerPickaxe.Kind k) => k switch
    {
        MinerPickaxe.Kind.Pickaxe or MinerPickaxe.Kind.Axe => 3,
        MinerPickaxe.Kind.Sword or MinerPickaxe.Kind.Hoe => 2,
        _ => 1,
    };

    /// <summary>
    /// Netherite gear costs its diamond version plus one ingot, e.g. a netherite pickaxe is 3 × 3 +
    /// 6 = 15.
    /// </summary>
    private static double Made(string material, int takes) =>
        material == "netherite" ? Material["diamond"] * takes + NetheriteIngot
        : Material.TryGetValue(material, out double m) ? m * takes : 0.0;

    /// <summary>Worth of one item in its own pile, in ingots. Null for things this scale does not count.</summary>
    internal static double? Unit(Item it)
    {
        if (it == null) return null;
        // Handled ahead of the gate: an emerald block counts 9, any other emerald item counts 1.
        if (Emeralds.Is(it)) return it.prefabName == "Item_EmeraldBlock" ? 9 : 1;
        // Anything none of these checks recognises returns null, which Stack and its callers read
        // as "not counted".
        if (MinerPickaxe.TierOf(it) == null && MCItems.IdOf(it) == null && !SmithingTemplate.Is(it) && !GuideBook.Is(it)
            && !CommandBlock.Is(it) && !FlintSteel.Is(it) && !LehBag.Is(it) && !Enchants.IsBook(it) && !AdaptedHook.Is(it)
            && it.prefabName != "Item_GoldenBeans" && it.prefabName != "Item_GoldenBeans_Eaten"
            && !EnderPearl.Is(it) && !Endermite.Is(it) && !Firework.Is(it) && !UnitHead.Is(it) && !UnitHead.IsBone(it)
            && !CuprumUnlock.Is(it) && !WitherSkull.Is(it)) return null;
        // Bound items are worth nothing, whatever their kind.
        if (it.HasTag("hnr_bound")) return 0;
        if (SmithingTemplate.Is(it)) return 2;
        if (Firework.Is(it)) return 1;
        if (Endermite.Is(it) || UnitHead.Is(it) || UnitHead.IsBone(it) || CuprumUnlock.Is(it) || WitherSkull.Is(it)) return 0;
        // Scales with remaining uses, e.g. 3 uses gives 5.0 × 3 / 3 = 5.
        if (EnderPearl.Is(it)) return 5.0 * EnderPearl.UsesOf(it) / 3;
        if (Enchants.IsBook(it)) return 1;
        // Equal to 1/9, the same as a nugget in Materials.
        if (AdaptedHook.Is(it)) return 0.1111111111111111;
        if (it.prefabName == "Item_GoldenBeans") return 0.8888888888888888;
        if (it.prefabName == "Item_GoldenBeans_Eaten") return 0.1111111111111111;
        MinerPickaxe.Tier tier = MinerPickaxe.TierOf(it);
        // An unbreakable tier is worth 0; otherwise material times units, e.g. an iron axe gives
        // 1.0 × 3 = 3.
        if (tier != null) return tier.unbreakable ? 0 : Made(tier.material, ToolTakes(tier.kind));
        string id = MCItems.IdOf(it);
        if (id != null)
        {
            foreach (var (suffix, takes) in ArmorKinds)
                if (id.EndsWith(suffix)) return Made(id.Substring(0, id.IndexOf('_')), takes);
            return Materials.TryGetValue(id, out double u) ? u : 0;
        }
        return 0;
    }

    /// <summary>Whole worth of a pile of it, or null when it does not count.</summary>
    internal static int? Stack(Item it)
    {
        double? unit = Unit(it);
        // The 1e-6 keeps float error from flooring a whole amount down, e.g. nine nuggets at 9 ×
        // (1/9); eight nuggets give 0.888… and floor to 0.
        return unit == null ? null : (int)System.Math.Floor(unit.Value * MCItems.Count(it) + 1e-6);
    }

    /// <summary>Tags a counted pile with its worth so the altar takes it for that; false when the pile is worth
    /// nothing.</summary>
    internal static bool OfferToRho(ENV_RhoAltar altar, Item_Object o)
    {
        Item it = o.itemData;
        // Emeralds are accepted untouched.
        if (Emeralds.Is(it)) return true;
        int? stack = Stack(it);
        // Uncounted piles, or an altar with no "tool" sacrifice, are accepted without a worth tag.
        if (stack == null || altar.sacrifices == null || !altar.sacrifices.Exists(s => s.itemTag == "tool")) return true;
        // Counted but worth nothing after flooring: refused.
        if (stack.Value <= 0) return false;
        string tag = "hnr_worth_" + stack.Value;
        if (it.itemTags == null) it.itemTags = new List<string>();
        // Removes earlier worth tags so a re-offered pile carries only one, and puts the new tag
        // first.
        it.itemTags.RemoveAll(t => t.StartsWith("hnr_worth_"));
        it.itemTags.Insert(0, tag);
        // One sacrifice entry per distinct worth, added on first need and reused afterwards; its
        // value is the stack worth.
        if (!altar.sacrifices.Exists(s => s.itemTag == tag))
            altar.sacrifices.Insert(0, new ENV_RhoAltar.SacrificeTag
            {
                name = tag, itemTag = tag, value = stack.Value,
                directPayment = new List<GameObject>(), payEvent = new UnityEvent(),
            });
        Plugin.Log.LogInfo($"[value] Rho takes {MinerItems.Name(it)} x{MCItems.Count(it)} for {stack.Value}");
        return true;
    }

    [HarmonyPatch(typeof(ENV_Barterer), "ScanForItems")]
    private static class BazaarPatch
    {
        /// <summary>
        /// Collects items already handled in this scan, so an item hit by several colliders is
        /// changed only once; cleared at the start of each scan.
        /// </summary>
        private static readonly HashSet<Item> seen = new HashSet<Item>();
        private static readonly Overlaps inZone = new Overlaps();

        /// <summary>
        /// __state records each changed item with its old worth, and stays null when nothing
        /// changes.
        /// </summary>
        private static void Prefix(ENV_Barterer __instance, out List<(Item item, int worth)> __state)
        {
            __state = null;
            try
            {
                // Does nothing unless HnrMachines.Run is set and the barterer has an input zone.
                if (!HnrMachines.Run || __instance.inputZone == null) return;
                BoxCollider box = __instance.inputZone;
                seen.Clear();
                int total = inZone.Box(box, (int)__instance.mask);
                for (int i = 0; i < total; i++)
                {
                    Item it = inZone[i].GetComponent<Item_Object>()?.itemData;
                    if (it == null || !seen.Add(it) || it.HasTag("unpurchased")) continue;
                    int? stack = Stack(it);
                    int pile = MCItems.Count(it);
                    // Single piles outside the scale keep their own worth; other piles get the
                    // stack worth, or per-item worth times the count, e.g. 4 at 3 gives 12.
                    if (stack == null && pile <= 1) continue;
                    (__state ??= new List<(Item, int)>()).Add((it, it.worth));
                    it.worth = stack ?? it.worth * pile;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[value] bazaar: " + e.Message); }
        }

        /// <summary>
        /// Harmony runs a finalizer even when the scan throws, so the old worths are always
        /// restored.
        /// </summary>
        private static void Finalizer(List<(Item item, int worth)> __state)
        {
            if (__state == null) return;
            foreach ((Item item, int worth) in __state) item.worth = worth;
        }
    }
}
