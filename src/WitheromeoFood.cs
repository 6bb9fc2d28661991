using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // What Witheromeo can eat and what each meal is worth: an item (worth its matter), a carcass
    // the barnacle hook counts as food, or a creature alive that is a roach or small enough.
    internal static class WitheromeoFood
    {
        /// <summary>
        /// A carcass meal carries no item or creature; an item meal may carry a live creature found
        /// on or around it.
        /// </summary>
        internal enum Kind { Item, Carcass, Creature }

        /// <summary>
        /// Points per meal: a bloodbug is Beans, a hook-tagged greater carcass is Creature doubled
        /// (6), a lesser one is LesserCarcass (2).
        /// </summary>
        internal const float Beans = 6f, LesserCarcass = 2f, Creature = 3f, Dose = 1f;

        // a lesser carcass counts a third of a greater one: organic two, inorganic half
        internal const float Organic = 2f, Inorganic = 0.5f, FoodDefault = 4f;
        /// <summary>
        /// The worth of anything the recipe tables never reach; a null id also gets it.
        /// </summary>
        private const double Unknown = 0.5;

        // a meal heals 5% of the eater's max health per point it was worth
        internal sealed class Meal { internal Kind kind; internal GameObject go; internal Item item;
            internal Denizen creature; internal float points; internal string name; }

        /// <summary>
        /// Empty until Survey finds a hook, so before that no tagged body counts as food.
        /// </summary>
        private static string[] foodTags = new string[0], lesserTags = new string[0], blacklistTags = new string[0];
        private static readonly MethodInfo AltarPickup = AccessTools.Method(typeof(ENV_ArtifactDevice), "OnPickup");

        // an item eaten off an artifact altar is unparented and handed to the altar's own pickup,
        // as if it had been taken by hand
        internal static void TakenFromAltar(Meal m)
        {
            try
            {
                // Only an item meal can sit on an altar; carcasses and creatures leave here.
                if (m == null || m.kind != Kind.Item || m.go == null) return;
                var obj = m.go.GetComponent<Item_Object>();
                if (TakeOffAltar(obj))
                    Plugin.Log.LogInfo("[witheromeo] " + obj.name + " eaten off its altar: the others gone");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[witheromeo] altar: " + e.Message); }
        }

        // Takes an item off the artifact altar it sits on, as if by hand (an Archie pull uses it
        // too); false when it sits on none. A failure throws to the caller.
        internal static bool TakeOffAltar(Item_Object obj)
        {
            var dev = obj != null ? obj.GetComponentInParent<ENV_ArtifactDevice>() : null;
            if (dev == null || AltarPickup == null) return false;
            // Unparented first so the altar's pickup sees the object as free, keeping its
            // world position.
            obj.transform.SetParent(null, true);
            AltarPickup.Invoke(dev, new object[] { obj });
            return true;
        }

        // the food, lesser food and never-food tags, read from the first grappling hook among the item prefabs
        internal static void Survey(List<CL_AssetManager.WKDatabaseHolder> holders)
        {
            try
            {
                foreach (var db in holders)
                {
                    // A holder, database or prefab list may be missing; such a holder is skipped
                    // rather than ending the survey.
                    if (db?.database?.itemPrefabs == null) continue;
                    foreach (var go in db.database.itemPrefabs)
                    {
                        var it = go != null ? go.GetComponent<Item_Object>()?.itemData : null;
                        var h = it?.handItemAsset as HandItem_GrapplingHook;
                        if (h == null) continue;
                        // A hook with a null tag list yields an empty one, so later Length checks
                        // and joins never meet null.
                        foodTags = h.foodTags ?? new string[0];
                        lesserTags = h.lesserFoodTags ?? new string[0];
                        blacklistTags = h.foodBlacklistTags ?? new string[0];
                        Plugin.Log.LogInfo("[witheromeo] the hook eats: [" + string.Join(", ", foodTags) +
                            "], less [" + string.Join(", ", lesserTags) + "], never [" + string.Join(", ", blacklistTags) + "]");
                        // Only the first hook counts; any later hook's tags are never read.
                        return;
                    }
                }
                // Reached only when no prefab in any holder had a hook, so all three tag lists
                // keep their last value.
                Plugin.Log.LogWarning("[witheromeo] no barnacle hook found: carcasses not known");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[witheromeo] hook survey: " + e.Message); }
        }

        // the meal a collider belongs to: an item, a bloodbug, a living roach or small creature,
        // or a body the hook's tags call food; anything else is no meal
        internal static Meal Of(Collider c)
        {
            if (c == null) return null;
            var obj = c.GetComponentInParent<Item_Object>();
            if (obj != null && obj.itemData != null && obj.gameObject.activeInHierarchy)
            {
                var it = obj.itemData;
                // Held-in-locker items and the three special items are never food.
                if (it.HasTag("inLocker") || WitherSkull.Is(it) || CuprumUnlock.Is(it) || UnitHead.Is(it)) return null;
                // A stack counts at least one, so an item reporting zero still gives one piece's
                // worth.
                int n = Mathf.Max(1, MinerInv.Count(it));
                var alive = obj.GetComponentInChildren<Denizen>() ?? obj.GetComponentInParent<Denizen>();
                // A dead creature inside an item is dropped, so only a live one rides along with
                // the meal.
                if (alive != null && alive.dead) alive = null;
                return new Meal { kind = Kind.Item, go = obj.gameObject, item = it,
                    creature = alive, points = PointsOf(it) * n, name = it.prefabName + (n > 1 ? " x" + n : "") };
            }
            // a bloodbug is food dead or alive
            var bb = c.GetComponentInParent<Denizen>() as DEN_Bloodbug;
            // Checked before the general creature rule so a bloodbug counts dead or alive and
            // always gives 6 points.
            if (bb != null && bb.gameObject.activeInHierarchy)
                return bb.dead
                    ? new Meal { kind = Kind.Carcass, go = bb.gameObject, points = Creature * 2f, name = bb.name }
                    : new Meal { kind = Kind.Creature, go = bb.gameObject, creature = bb, points = Creature * 2f, name = bb.name };
            // alive: only a roach or something small; a bigger one is no meal
            var den = c.GetComponentInParent<Denizen>();
            // A roach passes even at zero health; anything else must still have health to be eaten
            // alive.
            if (den != null && !den.dead && (den.health > 0 || den is DEN_Roach))
                return (Small(den) || den is DEN_Roach)
                    ? new Meal { kind = Kind.Creature, go = den.gameObject, creature = den, points = CreaturePoints(den), name = den.name }
                    : null;
            var tagger = c.GetComponentInParent<ObjectTagger>();
            // A never-food tag or any part of a player rules the body out before the food tags are
            // weighed.
            if (tagger != null && !tagger.HasTagInList(blacklistTags) && tagger.GetComponentInParent<ENT_Player>() == null)
            {
                // The greater tags win when a body carries both kinds.
                if (foodTags.Length > 0 && tagger.HasTagInList(foodTags))
                    return new Meal { kind = Kind.Carcass, go = tagger.gameObject, points = Creature * 2f, name = tagger.name };
                if (lesserTags.Length > 0 && tagger.HasTagInList(lesserTags))
                    return new Meal { kind = Kind.Carcass, go = tagger.gameObject, points = LesserCarcass, name = tagger.name };
            }
            return null;
        }

        private static bool Has(string s, params string[] keys)
        {
            // Case-insensitive substring match: "roach" also matches "Roach_Large".
            foreach (string k in keys) if (s.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        private static bool Rho(Item it) { return it != null && it.prefabName != null && Has(it.prefabName, "RhoStone"); }

        // a thing's matter, in units where an iron ingot is one: reckoned once from the game's
        // recipe tables; whatever stays unknown counts half
        internal static double Matter(string id)
        {
            if (id == null) return Unknown;
            // The tables are reckoned lazily on the first lookup and kept for the rest of the
            // session.
            if (matter == null) Reckon();
            double v;
            if (matter.TryGetValue(id, out v)) return v;
            // a netherite piece missing from the tables is its diamond twin plus an ingot
            return id.StartsWith("netherite_", StringComparison.Ordinal)
                ? Matter("diamond_" + id.Substring("netherite_".Length)) + Raw["netherite_ingot"] : Unknown;
        }
        private static Dictionary<string, double> matter;

        // raw itself: an ore is two of it, unrefined, and as an ingot it is one
        private static readonly Dictionary<string, double> Raw = new Dictionary<string, double> {
            { "iron_ingot", 1 }, { "gold_ingot", 1 }, { "copper_ingot", 1 }, { "iron_nugget", 1.0 / 9 }, { "gold_nugget", 1.0 / 9 }, { "copper_nugget", 1.0 / 9 },
            { "raw_iron", 1 }, { "raw_gold", 1 }, { "raw_copper", 1 }, { "diamond", 1 }, { "netherite_ingot", 8 },
            { "coal", 1 }, { "charcoal", 1 }, { "flint", 0.5 }, { "stone", 1 }, { "cobblestone", 1 }, { "deepslate", 1 }, { "cobbled_deepslate", 1 }, { "tuff", 1 },
            { "andesite", 1 }, { "diorite", 1 }, { "granite", 1 }, { "calcite", 1 }, { "dripstone_block", 1 },
            { "netherrack", 1 }, { "blackstone", 1 }, { "basalt", 1 }, { "end_stone", 1 }, { "obsidian", 1 },
            { "gravel", 1 }, { "dirt", 1 }, { "mud", 1 }, { "grass_block", 1.25 }, { "snow", 0.25 },
            { "nether_bricks", 1 },
            { "coal_ore", 2 }, { "deepslate_coal_ore", 2 }, { "iron_ore", 2 }, { "deepslate_iron_ore", 2 }, { "gold_ore", 2 }, { "deepslate_gold_ore", 2 }, { "copper_ore", 4.5 }, { "deepslate_copper_ore", 4.5 }, { "diamond_ore", 2 }, { "deepslate_diamond_ore", 2 }, { "nether_gold_ore", 13.0 / 9 }, { "gilded_blackstone", 4.0 / 3 },
            { "oak_log", 2 }, { "birch_log", 2 }, { "spruce_log", 2 }, { "jungle_log", 2 }, { "acacia_log", 2 }, { "cherry_log", 2 }, { "mangrove_log", 2 }, { "pale_oak_log", 2 },
            { "oak_leaves", 0.5 }, { "birch_leaves", 0.5 }, { "spruce_leaves", 0.5 }, { "jungle_leaves", 0.5 }, { "acacia_leaves", 0.5 }, { "cherry_leaves", 0.5 }, { "mangrove_leaves", 0.5 }, { "pale_oak_leaves", 0.5 },
            { "oak_sapling", 0.5 }, { "birch_sapling", 0.5 }, { "spruce_sapling", 0.5 }, { "jungle_sapling", 0.5 }, { "acacia_sapling", 0.5 }, { "cherry_sapling", 0.5 }, { "pale_oak_sapling", 0.5 }, { "mangrove_propagule", 0.5 }, { "mangrove_roots", 1 }, { "muddy_mangrove_roots", 2 }, { "moss_block", 2 }, { "pale_moss_block", 2 }, { "pale_hanging_moss", 0.5 }, { "vine", 0.5 }, { "short_grass", 0.25 }, { "fern", 0.25 }, { "tall_grass", 0.5 }, { "large_fern", 0.5 }, { "bush", 0.5 },
            { "firefly_bush", 0.5 }, { "dandelion", 0.5 }, { "poppy", 0.5 }, { "blue_orchid", 0.5 }, { "allium", 0.5 }, { "azure_bluet", 0.5 }, { "red_tulip", 0.5 }, { "orange_tulip", 0.5 }, { "white_tulip", 0.5 }, { "pink_tulip", 0.5 }, { "oxeye_daisy", 0.5 }, { "cornflower", 0.5 }, { "lily_of_the_valley", 0.5 }, { "open_eyeblossom", 0.5 }, { "closed_eyeblossom", 0.5 }, { "sunflower", 1 }, { "lilac", 1 }, { "rose_bush", 1 }, { "peony", 1 }, { "pink_petals", 0.25 }, { "wildflowers", 0.25 }, { "lily_pad", 0.5 }, { "resin_clump", 1 },
            { "rotten_flesh", 4 }, { "spider_eye", 2 }, { "bone", 2 }, { "string", 0.5 }, { "gunpowder", 0.5 }, { "arrow", 0.25 },
            { "water_bucket", 3 }, { "lava_bucket", 4 }
        };

        private static void Reckon()
        {
            // Starts from the raw values, which Learn never overwrites.
            matter = new Dictionary<string, double>(Raw);
            try
            {
                // Each pass can only value recipes whose inputs are already known, so values
                // spread outward one step per pass; it stops early once a pass learns nothing,
                // with 40 as a cap.
                for (int pass = 0; pass < 40; pass++)
                {
                    bool moved = false;
                    foreach (var rec in MCData.Crafting)
                    {
                        // Results named "wk:" are game kit items, valued separately below, never
                        // from the stock recipes.
                        if (rec == null || rec.result == null || rec.cells == null || rec.result.StartsWith("wk:")) continue;
                        double sum = 0; bool known = true;
                        foreach (string cell in rec.cells)
                        {
                            // Empty cells are gaps in the grid and add nothing.
                            if (string.IsNullOrEmpty(cell)) continue;
                            double m = Least(cell);
                            // One unknown input leaves the whole recipe for a later pass.
                            if (double.IsNaN(m)) { known = false; break; }
                            sum += m;
                        }
                        // Split over the output count, at least one: 9 nuggets from an ingot of 1
                        // give 1/9 each.
                        if (known) moved |= Learn(rec.result, sum / Math.Max(1, rec.count));
                    }
                    foreach (var s in MCData.Smelting)
                    {
                        if (s == null || s.result == null) continue;
                        double m = Least(s.input);
                        if (!double.IsNaN(m)) moved |= Learn(s.result, m / Math.Max(1, s.count));
                    }
                    foreach (var c in MCData.Stonecutting)
                    {
                        if (c == null || c.result == null) continue;
                        double m = Least(c.input);
                        if (!double.IsNaN(m)) moved |= Learn(c.result, m / Math.Max(1, c.count));
                    }
                    if (!moved) break;
                }
                // a kit item that crafts alone into a stock thing is worth all it makes
                foreach (var rec in MCData.Crafting)
                {
                    double m;
                    if (rec?.cells == null || rec.cells.Length != 1 || rec.cells[0] == null ||
                        !rec.cells[0].StartsWith("wk:") || rec.result == null || rec.result.StartsWith("wk:")) continue;
                    // A kit item naming a roach is left unpriced here.
                    if (rec.cells[0].IndexOf("Roach", StringComparison.Ordinal) >= 0) continue;
                    if (matter.TryGetValue(rec.result, out m))
                        foreach (string k in rec.cells[0].Split(',')) matter[k] = m * Math.Max(1, rec.count);
                }
                Plugin.Log.LogInfo(string.Format("[witheromeo] matter reckoned: {0} things (an iron ingot {1:0.##}, its nugget {2:0.###}, a block of gold {3:0.##}, oak planks {4:0.##}, an iron pickaxe {5:0.##}, a rebar {6:0.##})",
                    matter.Count, Matter("iron_ingot"), Matter("iron_nugget"), Matter("gold_block"), Matter("oak_planks"), Matter("iron_pickaxe"), Matter("wk:Item_Rebar")));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[witheromeo] reckoning matter: " + e.Message); }
        }
        private static double Least(string cell)
        {
            // NaN marks "no alternative known yet", which the reckoning treats as unknown.
            double m = double.NaN;
            if (cell != null)
                foreach (string k in cell.Split(','))
                {
                    double v;
                    if (matter.TryGetValue(k, out v) && (double.IsNaN(m) || v < m)) m = v;
                }
            return m;
        }
        // a raw value never moves; a known one gives way only to a cheaper make, so a thing
        // lands on its cheapest way to be made rather than the first one the file lists
        private static bool Learn(string id, double v)
        {
            double cur;
            // The 1e-9 slack keeps rounding noise from counting as a cheaper make, which would
            // keep the passes going.
            if (Raw.ContainsKey(id) || (matter.TryGetValue(id, out cur) && cur <= v + 1e-9)) return false;
            matter[id] = v;
            return true;
        }

        // an item's worth in points: a used item or a Rho stone is worth only a scrap
        internal static float PointsOf(Item it)
        {
            // One scrap is 0.5 points.
            if (it == null || it.used || Rho(it)) return FoodDefault / 8f;
            if (Emeralds.Is(it))
                return it.prefabName == "Item_EmeraldBlock" ? 9f : Dose;
            // a pickaxe is worth its stock twin's matter; an unbreakable one, or one without a twin, a dose
            var tier = MinerPickaxe.TierOf(it);
            if (tier != null) return tier.unbreakable || tier.mcId == null ? Dose : (float)Matter(tier.mcId);
            // a thing with a stock id is worth its matter
            string id = MCItems.IdOf(it);
            if (id != null) return (float)Matter(id);
            // Priced as an iron nugget plus a stick: about 0.11 plus the stick's reckoned matter.
            if (AdaptedHook.Is(it)) return (float)(Matter("iron_nugget") + Matter("stick"));
            if (EnderPearl.Is(it)) return Organic;
            // A third of gunpowder plus a quarter, e.g. (0.5 + 0.25) / 3 = 0.25.
            if (Firework.Is(it)) return (float)((Matter("gunpowder") + 0.25) / 3.0);
            if (Enchants.IsBook(it) || GuideBook.Is(it)) return Dose;
            // an upgrade template: a diamond's worth
            if (SmithingTemplate.Is(it)) return (float)Matter("diamond");
            // a salvaged piece is worth what it salvages to, when that is known
            string salv = MinerSalvage.IdOf(it);
            if (salv != null && salv.IndexOf("Roach", StringComparison.Ordinal) < 0)
            {
                double m = Matter(salv);
                // Matter gives the unknown half for anything absent, so only a salvage id actually
                // in the table is used.
                if (matter.ContainsKey(salv)) return (float)m;
            }
            // everything else: its food value, else a food's or a buff's worth, else organic or
            // inorganic by its tag and name
            var hand = it.handItemAsset;
            int food; float power;
            // A food's own hunger value counts as its points, ahead of the flat default.
            if (hand != null && MCSurvival.FoodOf(hand, out food, out power)) return food;
            if (hand is HandItem_Food) return FoodDefault;
            if (hand is HandItem_Buff) return Dose;
            string name = it.prefabName ?? "";
            // The name words decide only when the item has no food tag.
            return it.HasTag("food") || Has(name, "roach", "meat", "flesh", "organ", "grub", "slug", "bone", "egg") ? Organic : Inorganic;
        }

        // edible alive: a roach, or something small - the bloodbug, or anything no wider than 1.1
        // that isn't one of the unmoved below
        private static readonly string[] Unmovable = { "Turret", "Deathwall", "DeathFloor", "EngravedDoor", "Face", "Teeth",
            "Barnacle", "Remains", "LadderNightmare", // structural parts of the level prefab
            "Mother", "RatKing", "Hunter", "HadalDiver", // unique bosses, not food
            "Apparition", "Pseudopod",
            "Buddy" };
        /// <summary>
        /// Unlike Of, this never lets a dead creature through, and a roach needs no health check.
        /// </summary>
        internal static bool Edible(Denizen den) { return den != null && !den.dead && (den is DEN_Roach || Small(den)); }
        private static bool Small(Denizen den)
        {
            if (den is DEN_Bloodbug) return true;
            string t = den.GetType().Name;
            // Checked on the type name, case-insensitively, before any size is measured.
            foreach (string k in Unmovable) if (t.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            Bounds b = new Bounds(); bool any = false;
            foreach (var r in den.GetComponentsInChildren<Renderer>())
            {
                // Disabled and effect renderers are left out so trails and particles do not make a
                // creature look bigger.
                if (!r.enabled || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            // A creature with no visible renderer is never small; otherwise its largest side must
            // be at most 1.1.
            return any && Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) <= 1.1f;
        }
        private static float CreaturePoints(Denizen den)
        {
            bool bloodbug = den is DEN_Bloodbug || Has(den.name, "bloodbug");
            // A bloodbug by type or name is worth 6, a roach 2, anything else 3.
            return bloodbug ? Beans : (Has(den.name, "roach") ? Organic : Creature);
        }

        // a meal heals by its points, and an item runs its eat effects once per piece
        internal static void Eaten(ENT_Player pl, Meal m)
        {
            if (pl == null || pl.dead || m == null) return;
            // 20 points heal the eater's full max health; one point heals 5%.
            pl.Heal(m.points * pl.maxHealth / 20f);
            if (m.kind == Kind.Item && m.item != null && !m.item.used && !Rho(m.item))
                foreach (int _ in new int[Mathf.Clamp(MinerInv.Count(m.item), 1, 64)]) Effects(pl, m.item.handItemAsset);
            Plugin.Log.LogInfo(string.Format("[witheromeo] ate {0}: +{1:0.#} points", m.name, m.points));
        }

        // an item eaten runs its hand item's eat effects and buffs on the eater
        private static void Effects(ENT_Player pl, HandItem hand)
        {
            try
            {
                var cl = CL_GameManager.gMan;
                // Buffs go to the game manager's local player, so without one nothing runs.
                if (cl?.localPlayer == null) return;
                // a food's buff is initialized only when the food asks for it; a buff item's primary
                // and secondary buffs always are. Each is a copy, so the asset's own stays untouched
                if (hand is HandItem_Food fd)
                {
                    pl.AddGripStrength(fd.gripAmountAdded, false, false);
                    pl.OnEat("food");
                    // A buff is copied by a JSON round trip; if that throws, the asset's own buff
                    // is used instead.
                    var copy = Copy(fd.buff);
                    if (copy != null) { if (fd.useBuff) copy.Initialize(); cl.localPlayer.Buff(copy); }
                }
                else if (hand is HandItem_Buff bu)
                {
                    if (!string.IsNullOrEmpty(bu.onEatType)) pl.OnEat(bu.onEatType);
                    var copy = Copy(bu.buff);
                    if (copy != null) { copy.Initialize(); cl.localPlayer.Buff(copy); }
                    if (bu.useSecondaryBuffs && bu.secondaryBuffs != null)
                        foreach (var s in bu.secondaryBuffs)
                        {
                            var c = Copy(s);
                            if (c != null) { c.Initialize(); cl.localPlayer.Buff(c); }
                        }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[witheromeo] eaten's effects: " + e.Message); }
        }
        private static BuffContainer Copy(BuffContainer b)
        {
            if (b == null) return null;
            try { return JsonUtility.FromJson<BuffContainer>(JsonUtility.ToJson(b)); }
            catch { return b; }
        }
    }
}
