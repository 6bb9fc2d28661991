using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The dungeon's chests: a 27-slot grid, the lid easing open and shut, and whatever went in
    /// staying where it was. The items are the mod's own record, reattached to the block the save named.
    /// </summary>
    internal sealed class DungeonChest
    {
        internal const int Size = 27;
        internal Vector3Int cell;
        /// <summary>
        /// Each slot is a list, but Top, Settle and Save use only its first item.
        /// </summary>
        internal readonly List<Item>[] slots = new List<Item>[27];
        // What each slot still holds in saved form: an item the save cannot rebuild now is kept exactly
        // as it was loaded and handed back on the next save, instead of being dropped from the chest.
        private readonly string[] kept = new string[27];
        internal bool onIsland;
        internal bool removed;
        internal Action changed;
        internal Action shut;

        // The lid's opening, 0..1, and what it was the tick before.
        internal float openness;
        internal float oOpenness;
        internal float posed;
        internal bool shouldBeOpen;
        internal Transform lid;
        internal UnityEngine.Vector3 hinge, hingeAxis;

        internal DungeonChest() { for (int i = 0; i < slots.Length; i++) slots[i] = new List<Item>(); }

        private static Item Top(List<Item> s) => s.Count > 0 ? s[0] : null;

        // A tenth of the way each tick, toward open or shut.
        internal void TickLid()
        {
            // At 0.1 a tick, the lid goes from shut to fully open in ten ticks.
            oOpenness = openness;
            openness = shouldBeOpen ? Mathf.Min(openness + 0.1f, 1f) : Mathf.Max(openness - 0.1f, 0f);
        }

        // A slot's item that is also in the player's bag, in a hand or dropped in the world is replaced
        // by a clean copy, and the other one discarded.
        internal void Settle()
        {
            Inventory inv = Inventory.instance;
            for (int s = 0; s < slots.Length; s++)
            {
                Item top = Top(slots[s]);
                if (top == null) continue;
                // && binds tighter than ||, so an item dropped in the world counts even when there
                // is no inventory.
                bool punt = inv != null && (inv.bagItems.Contains(top) || MinerInv.HandHolding(top) >= 0) || top.GetDropObject() != null;
                if (!punt) continue;
                Item keep = top.GetClone();
                // The copy loses its "mcslot:" entries, and the original is discarded once the
                // slot holds the copy.
                keep.data.RemoveAll(d => d != null && d.StartsWith("mcslot:"));
                slots[s][0] = keep; MinerInv.Discard(top);
            }
        }

        /// <summary>
        /// A slot is locked while it holds saved text whose item could not be rebuilt.
        /// </summary>
        internal bool Locked(int i) => kept[i] != null;

        internal IEnumerable<Item> Contents()
        {
            for (int s = 0; s < slots.Length; s++)
                foreach (Item it in slots[s])
                    yield return it;
        }

        internal string Save()
        {
            var s = new Saved { x = cell.x, y = cell.y, z = cell.z, items = new string[slots.Length] };
            for (int i = 0; i < slots.Length; i++)
            {
                // Starts from the kept text, so a slot that couldn't be rebuilt saves unchanged. A
                // live item overwrites it, and if writing the item fails, the kept text or ""
                // stays.
                s.items[i] = kept[i] ?? "";
                Item top = Top(slots[i]); if (top == null) continue;
                try { s.items[i] = UnityEngine.JsonUtility.ToJson(top.GetSaveInfo()); }
                catch (Exception e) { Plugin.Log.LogWarning($"[chest] keeping slot {i}: {e.Message}"); }
            }
            return JsonConvert.SerializeObject(s);
        }

        internal static DungeonChest Load(string line)
        {
            Saved s;
            try { s = JsonConvert.DeserializeObject<Saved>(line); }
            catch (Exception e) { Plugin.Log.LogWarning($"[chest] unreadable: {e.Message}"); return null; }
            if (s == null) return null;
            var c = new DungeonChest { cell = new Vector3Int(s.x, s.y, s.z) };
            // Saved slots past 27 are ignored, and a shorter list leaves the rest empty.
            for (int i = 0; i < Size && s.items != null && i < s.items.Length; i++)
            {
                if (string.IsNullOrEmpty(s.items[i])) continue;
                Item it = null;
                try { it = Item.CreateFromSaveInfo(UnityEngine.JsonUtility.FromJson<SaveableInfo>(s.items[i])); }
                catch (Exception e) { Plugin.Log.LogWarning($"[chest] slot {i}: {e.Message}"); }
                if (it != null) c.slots[i].Add(it); else c.kept[i] = s.items[i];
            }
            return c;
        }

        /// <summary>
        /// The field names are the saved keys, so renaming one stops older saves from loading it.
        /// </summary>
        [Serializable] private class Saved { public int x, y, z; public string[] items; }
    }
}
