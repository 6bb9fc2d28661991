using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// Using minecraft items from the inventory: armour is worn, and special
    /// items open or run their own handlers.
    internal static class MCUse
    {
        ///Puts the item into the armour slot; whatever was worn there moves to the slot the
        ///item came from.
        private static void Equip(Item it, int slot)
        {
            MinerInv.Rebuild();
            List<Item> worn = MinerInv.Slots[slot];
            int from = -1;
            // Scans all 52 inventory lines to find the one holding this item; if it sits in more
            // than one, the last match wins.
            for (int s = 0; s < 52; s++)
                if (MinerInv.Slots[s].Contains(it)) from = s;
            // Nothing to do if the item is not in the inventory or is already worn in this slot.
            if (from < 0 || from == slot) return;
            // A bound item can be worn, but not taken off.
            if (worn.Count > 0 && KnightKit.IsBound(worn[0])) return;
            List<Item> line = MinerInv.Slots[from];
            // Copied before clearing, because the worn list is emptied and refilled in place.
            List<Item> displaced = new List<Item>(worn);
            worn.Clear();
            // The item leaves its line before it is worn, so it never sits in two slots at once.
            line.Remove(it);
            worn.Add(it);
            line.AddRange(displaced);
            // Tags and the synced inventory must follow every slot move, or they go stale.
            MinerInv.RetagAll();
            MinerInv.Sync();
            MinerInvUI.PlayPickup();
        }

        /// Routes the use of mod items to their own handlers; anything else
        /// falls through to vanilla.
        [HarmonyPatch(typeof(Item), "Use")]
        private static class UsePatch
        {
            /// <summary>
            /// Returning false skips vanilla Use; true lets it run. Any exception is logged and
            /// vanilla runs.
            /// </summary>
            private static bool Prefix(Item __instance)
            {
                try
                {
                    // With the inventory off, a menu open or no item, vanilla handles the use
                    // untouched.
                    if (!MinerInv.Active || MinerInvUI.AnyOpen || __instance == null) return true;
                    if (CommandBlock.Is(__instance))
                    {
                        // A broken command block aimed at a wither husk is swapped with it before
                        // the wheel logic runs.
                        if (CommandBlock.IsBroken(__instance) && MinerInv.HandHolding(__instance) >= 0)
                        {
                            var wh = WitherHusk.AimedBy(ENT_Player.playerObject, __instance);
                            if (wh != null) { LorladorOp.Swap(__instance, wh); return false; }
                        }
                        int bhand = MinerInv.HandHolding(__instance);
                        var bpl = ENT_Player.playerObject;
                        // Guards the hand index against the player's hand array before reading its
                        // fire button.
                        if (bhand >= 0 && bpl?.hands != null && bhand < bpl.hands.Length)
                        {
                            if (ItemCooldowns.Cooling(__instance)) CommandBlock.Fail();
                            else CommandWheel.Show(__instance, bpl.hands[bhand].fireButton);
                        }
                        // Command blocks never reach vanilla, even when not held or cooling.
                        return false;
                    }
                    // The Leh Bag and the Trolord's Chaos open the one screen, each with its own
                    // cooldown.
                    if (LehBag.Is(__instance) || TrolordChaos.Is(__instance))
                    {
                        if (MinerInv.HandHolding(__instance) >= 0) LehBag.Use(__instance);
                        return false;
                    }
                    if (RelicBundle.Is(__instance))
                    {
                        if (MinerInv.HandHolding(__instance) >= 0) RelicBundle.Use(__instance);
                        return false;
                    }
                    if (SmithingTemplate.Is(__instance))
                    {
                        if (MinerInv.HandHolding(__instance) >= 0) MinerInvUI.OpenSmithing(__instance);
                        return false;
                    }
                    if (Firework.Is(__instance))
                    {
                        int hh = MinerInv.HandHolding(__instance);
                        if (hh >= 0) Firework.Use(__instance, hh);
                        return false;
                    }
                    if (UnitHead.IsBone(__instance))
                    {
                        int hb = MinerInv.HandHolding(__instance);
                        if (hb >= 0) UnitHead.UseBone(__instance, hb);
                        return false;
                    }
                    if (GuideBook.Is(__instance))
                    {
                        if (MinerInv.HandHolding(__instance) >= 0) GuideBookUI.Show(__instance);
                        return false;
                    }
                    var handItem = __instance.GetHandItem();
                    // Food and buffs used from a stack: set this one aside from
                    // the rest of the stack before vanilla uses it.
                    if ((handItem is HandItem_Buff || handItem is HandItem_Food)
                        && MinerInv.Count(__instance) > 1
                        && !__instance.used)
                        MinerInv.SetAside(__instance);
                    // Items without a mod id belong to vanilla.
                    string id = MCItems.IdOf(__instance);
                    if (id == null) return true;
                    var def = MCData.Def(id);
                    int hand = MinerInv.HandHolding(__instance);
                    var pl = ENT_Player.playerObject;
                    // Unknown definitions, items not in a hand, or no player fall through to
                    // vanilla.
                    if (def == null || hand < 0 || pl == null) return true;
                    if (id == "crafting_table")
                    {
                        MinerInvUI.OpenCrafting(null);
                        return false;
                    }
                    if (def.IsArmor)
                    {
                        // While one-armed, armour use is swallowed without equipping.
                        if (!Witheromeo.OneArmed) MCUse.Equip(__instance, def.armorSlot);
                        return false;
                    }
                }
                catch (Exception e) { Plugin.Log.LogError("[mcuse] " + e); }
                return true;
            }
        }
    }
}
