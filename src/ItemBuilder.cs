/*
 * Registers the mod's custom items into the game's asset databases, at most once per successful
 * run. It picks the first database holder that has an item prefab list and passes it to each
 * item's register routine in a fixed order. Each routine also gets the full database list and the
 * transform of a shared hidden holder object. Every routine runs through Step, so one that throws
 * is logged and the rest still run. If the databases are not ready, or no holder has a prefab
 * list, the method returns early and a later call tries again.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

internal static class ItemBuilder
{
    /// <summary>
    /// Set only after the whole sequence has run, so an early return leaves it false and the next
    /// call retries.
    /// </summary>
    private static bool done;

    internal static void EnsureRegistered()
    {
        if (done) return;

        var databases = GameCompat.Databases;
        if (databases == null || databases.Count == 0)
        {
            Plugin.Log.LogWarning("asset databases not ready; trinket not registered.");
            return;
        }

        // The two surveys run before any holder is made. They are skipped on a retry only if a
        // full run has already finished.
        Step("combat fatigue survey", () => CombatFatigue.Survey(databases));
        Step("witheromeo food survey", () => WitheromeoFood.Survey(databases));

        // The holder is inactive, so prefabs parented under it stay inactive in the hierarchy, and
        // DontDestroyOnLoad keeps it across scene loads.
        var holder = new GameObject("HerobrineNotRemovedPrefabs");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        CL_AssetManager.WKDatabaseHolder db = null;

        // The first holder with a non-null itemPrefabs list wins; null entries and holders with no
        // database are skipped.
        foreach (var h in databases)
            if (h?.database?.itemPrefabs != null)
            {
                db = h;
                break;
            }

        if (db == null)
        {
            Plugin.Log.LogWarning("no writable database; trinkets not registered.");
            // Destroyed here because each retry creates a new holder, so an unused one would
            // otherwise be left behind.
            UnityEngine.Object.Destroy(holder);
            return;
        }

        var parent = holder.transform;
        // Most steps get the list, the chosen db and the parent. Wither bones, shield and aiding
        // runes get no db, and trinket icons gets only the list.
        Step("pickaxe", () => MinerPickaxe.Register(databases, db, parent));
        Step("discs", () => MinerDisc.Register(databases, db, parent));
        Step("minecraft items", () => MCItems.Register(databases, db, parent));
        Step("command block", () => CommandBlock.Register(databases, db, parent));
        Step("lorlador op", () => LorladorOp.Register(databases, db, parent));
        Step("guide book", () => GuideBook.Register(databases, db, parent));
        Step("cuprum unlock", () => CuprumUnlock.Register(databases, db, parent));
        Step("ender pearl", () => EnderPearl.Register(databases, db, parent));
        Step("relic bundle", () => RelicBundle.Register(databases, db, parent));
        Step("totem", () => Totem.Register(databases, db, parent));
        Step("ender eye", () => EnderEye.Register(databases, db, parent));
        Step("endermite", () => Endermite.Register(databases, db, parent));
        Step("firework", () => Firework.Register(databases, db, parent));
        Step("wither bones", () => WBones.Register(databases, parent));
        Step("smithing template", () => SmithingTemplate.Register(databases, db, parent));
        Step("torch", () => Torch.Register(databases, db, parent));
        Step("archie staff", () => ArchieStaff.Register(databases, db, parent));
        Step("maze soul", () => MazeSoul.Register(databases, db, parent));
        Step("floppy maze", () => FloppyMaze.Register(databases, db, parent));
        Step("trolly disk", () => TrollyDisk.Register(databases, db, parent));
        Step("emeralds", () => Emeralds.Register(databases, db, parent));
        Step("leh bag", () => LehBag.Register(databases, db, parent));
        Step("chaos", () => TrolordChaos.Register(databases, db, parent));
        Step("unit head", () => UnitHead.Register(databases, db, parent));
        Step("wither skull", () => WitherSkull.Register(databases, db, parent));
        Step("trinket icons", () => TrinketIcons.Build(databases));
        Step("golden beans", () => GoldenBeans.Register(databases, db, parent));
        Step("flint and steel", () => FlintSteel.Register(databases, db, parent));
        Step("shield", () => MCShield.Register(databases, parent));
        Step("adapted hook", () => AdaptedHook.Register(databases, db, parent));
        Step("enchanted book", () => Enchants.Register(databases, db, parent));
        Step("aiding runes", () => AidingRunes.Register(databases, parent));
        Step("brian_killer", () => BrianKiller.Register(databases, db, parent));
        Step("miner", () => MinerBuilder.Register(databases, db, parent));

        // Reached even when some steps logged errors, so those steps are not run again on later
        // calls.
        done = true;
        Plugin.Log.LogInfo("Trinkets registered in database '" + db.id + "'.");
    }

    /// <summary>
    /// Catches every exception so one failing item cannot stop the rest. Whatever a step did before
    /// throwing is left in place.
    /// </summary>
    private static void Step(string what, Action a)
    {
        try { a(); } catch (Exception e) { Plugin.Log.LogError(what + " register failed: " + e); }
    }
}
