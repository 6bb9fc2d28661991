using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Rewired;
using UnityEngine;

namespace HerobrineNotRemoved;

// The knight starts in copper: sword, spear and full armour that he can never put down.
internal static class KnightKit
{
    private const string BoundKey = "knightbound";

    /// <summary>
    /// Indexes into MinerInv.Slots. The order of entries here is also the order of homeCount.
    /// </summary>
    private static readonly (string name, int slot)[] Set =
    {
        ("copper_boots", 36), ("copper_leggings", 37),
        ("copper_chestplate", 38), ("copper_helmet", 39),
    };

    // The suit is heavy: jumping and the ladder pay for it.
    internal const float Heavy = 0.825f;

    /// <summary>
    /// Limits Tick to one full check per second of unscaled time.
    /// </summary>
    private static float nextCheck;
    /// <summary>
    /// True while a Dress pass runs, so only one pass runs at a time. Redress clears it when the
    /// pass ends.
    /// </summary>
    private static bool dressing;

    internal static bool IsBound(Item it)
    {
        // Only a data string of exactly "1" under BoundKey counts. The spear is bound by
        // EnderChest but never gets this key, so Tick leaves it alone.
        return it != null && MCItems.Data(it, BoundKey) == "1";
    }

    // Gives the copper sword and a bound copper spear, then puts the armour on.
    internal static void Grant()
    {
        MinerPickaxe.GrantTier("copper_sword", null);
        var spear = MinerPickaxe.TierByMcId("copper_spear");
        if (spear?.obj != null && Inventory.instance != null)
        {
            var sp = EnderChest.Bind(spear.obj.itemData.GetClone(null, false));
            MinerPickaxe.SetUses(sp, spear.maxUses, spear);
            Inventory.instance.AddItemToInventoryScreen(new Vector3(0, 0, 1), sp, true, false, true);
        }
        // armour is worn once the inventory is up; the sword and spear above are carried loose
        if (Plugin.Instance != null && !dressing)
        {
            // Set before the coroutine starts, so a later Grant or Tick cannot start a second
            // pass.
            dressing = true;
            Plugin.Instance.StartCoroutine(Redress());
        }
    }

    // Puts the bound armour on its slots once the inventory is up. Bounded, so it never
    // waits forever.
    private static IEnumerator Dress()
    {
        // Waits at most 15 s for the inventory. Then it waits another 0.4 s, and if the inventory
        // is still inactive it gives up; Redress still clears dressing.
        var deadline = Time.time + 15f;
        while (Time.time < deadline && !(MinerInv.Active && Inventory.instance != null))
        {
            yield return null;
        }
        yield return new WaitForSeconds(0.4f);
        if (!MinerInv.Active) yield break;
        MinerInv.Rebuild();
        var put = 0;
        foreach (var pc in Set)
        {
            var cur = MinerInv.Slots[pc.slot];
            // Any bound item already on the slot is kept, whatever its id.
            if (cur.Count > 0 && IsBound(cur[0])) continue;
            var obj = MCItems.PrefabOf(pc.name);
            if (obj == null) continue;
            if (cur.Count > 0) // an unbound item in the way goes back into the bag
            {
                // Copied so the slot can be emptied before the items are put back with slot -1.
                var held = new List<Item>(cur);
                cur.Clear();
                foreach (var h in held) MinerInv.Insert(h, -1, false);
            }
            var it = EnderChest.Bind(obj.itemData.GetClone(null, false));
            MCItems.InitDurability(it);
            it.SetFirstDataStringsofType(BoundKey, "1");
            if (MinerInv.Insert(it, pc.slot, false) == 0)
                put++;
        }
        MinerInv.RetagAll();
        MinerInv.Sync();
        Plugin.Log.LogInfo($"[knight] copper armour on ({put} piece(s)), bound");
    }

    // Unequipping is the one way the slot reopens: the armour comes back next pass.
    internal static void Tick()
    {
        // Skipped while dressing, so Tick does not move pieces while Dress is placing them.
        if (dressing || Time.unscaledTime < nextCheck || !MinerInv.Active) return;
        nextCheck = Time.unscaledTime + 1f;
        var pl = ENT_Player.playerObject;
        if (pl == null || pl.dead || HNRCharacters.IdOf(pl) != "knight") return;
        if (MinerInvUI.Open || Maze.IsMode(CL_GameManager.gamemode)) return;
        // This check runs first so that Rebuild and the full scan happen only when something is
        // out of place.
        if (AllHome()) return; // the settled state: nothing to look for
        MinerInv.Rebuild();
        var dirty = false;
        var worn = false;
        for (var k = 0; k < Set.Length; k++)
        {
            var id = Set[k].name;
            var home = Set[k].slot;
            var at = MinerInv.Slots[home];
            var atHome = at.Count > 0 && IsBound(at[0]) && MCItems.IdOf(at[0]) == id;
            // Scans backwards so that RemoveAt does not skip the next entry.
            for (var s = 0; s < 52; s++)
            {
                if (s == home) continue;
                var list = MinerInv.Slots[s];
                for (var i = list.Count - 1; i >= 0; i--)
                {
                    var c = list[i];
                    if (!IsBound(c) || MCItems.IdOf(c) != id) continue;
                    list.RemoveAt(i); // off its own slot: put it back
                    dirty = true;
                    // Only the first stray copy goes home, and only into an empty slot. Any extra
                    // copies are discarded so the piece appears once.
                    if (!atHome && at.Count == 0)
                    {
                        at.Add(c);
                        atHome = true;
                    }
                    else
                    {
                        MinerInv.Discard(c);
                    }
                }
            }
            // A bound piece being carried is discarded rather than returned. If a slot is left
            // without its piece, Redress makes a new one.
            for (var i = MinerInv.Carried.Count - 1; i >= 0; i--)
                if (IsBound(MinerInv.Carried[i]))
                {
                    MinerInv.Discard(MinerInv.Carried[i]);
                    MinerInv.Carried.RemoveAt(i);
                    dirty = true;
                }
            if (!atHome) worn = true;
        }
        if (dirty)
        {
            MinerInv.RetagAll();
            MinerInv.Sync();
            Plugin.Log.LogInfo("[knight] bound armour put back");
        }
        if (worn && Plugin.Instance != null)
        {
            dressing = true;
            Plugin.Instance.StartCoroutine(Redress());
        }
    }

    /// <summary>
    /// Reused buffer, reset on each call. Entry k counts Set[k] found on its own slot.
    /// </summary>
    private static readonly int[] homeCount = new int[4];

    // True when each bound piece sits on its own slot exactly once and no bound piece is
    // anywhere else, so Tick has nothing to do.
    private static bool AllHome()
    {
        var inv = Inventory.instance;
        if (inv == null || inv.bagItems == null) return false;
        for (var i = 0; i < homeCount.Length; i++) homeCount[i] = 0;
        // Hand items are checked here. Bag items held in a hand are skipped below so they are not
        // counted twice.
        for (var h = MinerInv.HandCount() - 1; h >= 0; h--)
            if (!Fine(MinerInv.HandItem(h))) return false;
        foreach (var it in inv.bagItems)
            if (it != null && MinerInv.HandHolding(it) < 0 && !Fine(it)) return false;
        // Zero means the piece is missing and two means a duplicate. Either way the state is not
        // settled.
        for (var i = 0; i < homeCount.Length; i++)
            if (homeCount[i] != 1) return false;
        return true; // each on its own slot exactly once
    }

    // An armour slot must hold its own bound piece, not in use; a bound piece must not be
    // anywhere else.
    private static bool Fine(Item it)
    {
        if (it == null || it.hasBeenDestroyed) return true;
        var s = MinerInv.GetTag(it);
        var bound = IsBound(it);
        var id = bound ? MCItems.IdOf(it) : null;
        for (var k = 0; k < Set.Length; k++)
            if (s == Set[k].slot)
            {
                // A piece on its own slot that is tagged inuse also counts as out of place.
                if (!bound || id != Set[k].name || it.HasTag("inuse")) return false;
                homeCount[k]++;
                return true;
            }
            else if (bound && id == Set[k].name)
            {
                return false;
            }
        return true; // anything else: allowed
    }

    private static IEnumerator Redress()
    {
        yield return Dress();
        dressing = false;
    }

    // Only for the local player while the heavy armour effect is on.
    private static bool HeavyOn(ENT_Player pl)
    {
        return pl != null && pl == ENT_Player.playerObject && MCEffects.Has(pl, MCEffects.HeavyArmor);
    }

    // Encumbrance is scaled by the same factor while the suit is on.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEncumberance))]
    private static class HeavyWalk
    {
        private static void Postfix(ref float __result)
        {
            var pl = ENT_Player.playerObject;
            if (HeavyOn(pl))
                __result *= Heavy;
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "Jump")]
    private static class HeavyJump
    {
        private static void Prefix(ENT_Player __instance, out float __state)
        {
            // -1 means nothing changed, so Postfix restores the height only when Prefix lowered
            // it. For example, a height of 2 becomes 1.65 for the duration of Jump.
            __state = -1f;
            if (!HeavyOn(__instance)) return;
            __state = __instance.jumpHeight;
            MCEffects.ScaleJump(__instance, Heavy);
        }

        private static void Postfix(ENT_Player __instance, float __state)
        {
            if (__state >= 0f)
                MCEffects.RestoreJump(__instance);
        }
    }

    // the climb is slowed by the same factor
    [HarmonyPatch(typeof(ENT_Player), "Hang")]
    private static class HeavyClimb
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<ENT_Player, Vector3> Vel =
            HarmonyLib.AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");

        private static void Prefix(ENT_Player __instance, out Vector3 __state)
        {
            __state = Vel(__instance);
        }

        private static void Postfix(ENT_Player __instance, Vector3 __state,
            ref Vector3 __result)
        {
            if (!HeavyOn(__instance)) return;
            // Only the change Hang made to vel is scaled. For example, if y goes from 0 to 4, it
            // ends at 3.3.
            Vel(__instance) = __state + (Vel(__instance) - __state) * Heavy;
            __result *= Heavy;
        }
    }
}
