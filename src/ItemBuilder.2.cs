/*
 * Registers the mod's items once per session, after the game's asset databases exist.
 * EnsureRegistered first has two subsystems survey the databases, then requires a prefab named
 * Item_Hammer before it goes on. It then makes one hidden, persistent container and picks one
 * database holder to write into. Every registrar receives the holder list, and most also receive
 * that holder and the container's transform. Registrars run in fixed groups, each inside its own
 * try/catch, so a throw in one group is logged and the groups after it still run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved;

internal static class ItemBuilder
{
    /// <summary>
    /// Set only at the very end, so every early return leaves it false and a later call tries the
    /// whole pass again.
    /// </summary>
    private static bool done;

    internal static void EnsureRegistered()
    {
        if (done) return;
        List<CL_AssetManager.WKDatabaseHolder> holders = GameCompat.Databases;
        // No databases yet: warn and return without marking done, so a later call can retry once
        // they load.
        if (holders == null || holders.Count == 0) { Plugin.Log.LogWarning("asset databases not ready; trinket not registered."); return; }
        CombatFatigue.Survey(holders);
        WitheromeoFood.Survey(holders);

        GameObject donor = null;
        // Scans holders in order and stops at the first prefab whose name matches, ignoring case;
        // holders without a prefab list are skipped.
        foreach (CL_AssetManager.WKDatabaseHolder d in holders)
        {
            if (d?.database?.itemPrefabs == null) continue;
            foreach (GameObject g in d.database.itemPrefabs)
                if (g != null && g.name.Equals("Item_Hammer", StringComparison.OrdinalIgnoreCase)) { donor = g; break; }
            if (donor != null) break;
        }
        if (donor == null) { Plugin.Log.LogWarning("Item_Hammer donor prefab not found; trinket not registered."); return; }

        GameObject container = new GameObject("HerobrineNotRemovedPrefabs");
        // Inactive container: prefabs parked under it stay inactive in the scene, so their
        // components do not run while they wait to be copied.
        container.SetActive(false);
        // Kept across scene loads so the registered prefabs outlive the scene they were built in.
        UnityEngine.Object.DontDestroyOnLoad(container);

        CL_AssetManager.WKDatabaseHolder holder = null;
        // The first holder with a non-null prefab list becomes the database that the registrars
        // add into.
        foreach (CL_AssetManager.WKDatabaseHolder d in holders)
            if (d?.database?.itemPrefabs != null) { holder = d; break; }
        if (holder == null) { Plugin.Log.LogWarning("no writable database; trinkets not registered."); return; }

        try { MinerPickaxe.Register(holders, holder, container.transform); }
        catch (Exception e) { Plugin.Log.LogError("pickaxe register failed: " + e); }
        try { MCItems.Register(holders, holder, container.transform); }
        catch (Exception e) { Plugin.Log.LogError("minecraft items register failed: " + e); }
        try { CommandBlock.Register(holders, holder, container.transform); LorladorOp.Register(holders, holder, container.transform); }
        catch (Exception e) { Plugin.Log.LogError("command block register failed: " + e); }
        // One try covers this whole run, so a throw partway skips the remaining registrars and the
        // final TrinketIcons.Build, under a single log message.
        try
        {
            GuideBook.Register(holders, holder, container.transform);
            CuprumUnlock.Register(holders, holder, container.transform);
            EnderPearl.Register(holders, holder, container.transform);
            RelicBundle.Register(holders, holder, container.transform);
            Totem.Register(holders, holder, container.transform);
            EnderEye.Register(holders, holder, container.transform);
            Endermite.Register(holders, holder, container.transform);
            Firework.Register(holders, holder, container.transform);
            WBones.Register(holders, container.transform);
            SmithingTemplate.Register(holders, holder, container.transform);
            Torch.Register(holders, holder, container.transform);
            MazeSoul.Register(holders, holder, container.transform);
            FloppyMaze.Register(holders, holder, container.transform);
            Emeralds.Register(holders, holder, container.transform);
            LehBag.Register(holders, holder, container.transform);
            UnitHead.Register(holders, holder, container.transform);
            WitherSkull.Register(holders, holder, container.transform);
            TrinketIcons.Build(holders);
        }
        catch (Exception e) { Plugin.Log.LogError("guide book register failed: " + e); }
        try { GoldenBeans.Register(holders, holder, container.transform); }
        catch (Exception e) { Plugin.Log.LogError("golden beans register failed: " + e); }
        try { FlintSteel.Register(holders, holder, container.transform); MCShield.Register(holders, container.transform); }
        catch (Exception e) { Plugin.Log.LogError("flint and steel register failed: " + e); }
        try { AdaptedHook.Register(holders, holder, container.transform); }
        catch (Exception e) { Plugin.Log.LogError("adapted hook register failed: " + e); }
        try { Enchants.Register(holders, holder, container.transform); AidingRunes.Register(holders, container.transform); }
        catch (Exception e) { Plugin.Log.LogError("enchanted book register failed: " + e); }
        try { BrianKiller.Register(holders, holder, container.transform); }
        catch (Exception e) { Plugin.Log.LogError("brian_killer register failed: " + e); }
        try { MinerBuilder.Register(holders, holder, container.transform); }
        catch (Exception e) { Plugin.Log.LogError("miner register failed: " + e); }
        // Marked done even if some groups threw, so the failed groups are not retried on later
        // calls.
        done = true;
        Plugin.Log.LogInfo("Trinkets registered in database '" + holder.id + "'.");
    }
}
