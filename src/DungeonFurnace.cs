using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// A furnace the dungeon keeps: one input, one fuel and one result slot, and an arrow that fills
    /// while it cooks, one step per game tick. A blast furnace cooks blasting recipes and burns its
    /// fuel for half as long. Items the save cannot rebuild keep their saved words untouched.
    /// </summary>
    internal sealed class DungeonFurnace
    {
        internal const int Input = 0, Fuel = 1, Result = 2;

        internal Vector3Int cell;
        internal readonly List<Item>[] slots = new List<Item>[] { new List<Item>(), new List<Item>(), new List<Item>() };
        private readonly string[] kept = new string[3];

        internal string facing = "north";
        internal Action changed;
        internal bool onIsland;
        internal bool removed;
        internal bool blast;
        // Ticks of fuel left, and how long the current fuel burns in all.
        internal int litTime, litDuration;
        // Ticks cooked so far, and how many the recipe needs.
        internal int cookProgress;
        internal int cookTotal = 200;
        // The input the cook progress belongs to; a different one starts it over.
        private string lastInput;
        internal bool Lit => litTime > 0;
        /// <summary>
        /// Falls back to 200 when no duration was recorded, so lit time loaded without a max still
        /// gives a ratio.
        /// </summary>
        internal float LitProgress => Lit ? (float)litTime / (litDuration > 0 ? litDuration : 200) : 0f;
        internal float BurnProgress => cookTotal > 0 && cookProgress > 0 ? Mathf.Clamp01((float)cookProgress / cookTotal) : 0f;

        private static Item Top(List<Item> s) => s.Count > 0 ? s[0] : null;

        internal static MCSmelt RecipeFor(Item it, bool blast)
        {
            string id = it != null ? MCItems.IdOf(it) : null;
            if (string.IsNullOrEmpty(id)) return null;
            // A recipe's input may list several ids, comma separated.
            string kind = blast ? "blasting" : "smelting";
            // The first recipe of the right kind whose input list holds the id wins. A blast
            // furnace never falls back to smelting recipes.
            foreach (MCSmelt r in MCData.Smelting)
                if (r.kind == kind && (r.input ?? "").Split(',').Contains(id))
                    return r;
            return null;
        }
        private MCSmelt RecipeFor(Item it) => RecipeFor(it, blast);

        /// <summary>
        /// An item with no definition or no fuel value burns 0 and is not fuel.
        /// </summary>
        internal static int BurnTime(Item it) => it == null ? 0 : MCItems.DefOf(it)?.fuel ?? 0;

        internal static bool IsFuel(Item it) => BurnTime(it) > 0;

        internal static bool CanSmelt(Item it, bool blast) => RecipeFor(it, blast) != null;

        private static int MaxStack(Item it) => Mathf.Max(1, MCItems.DefOf(it)?.stack ?? 1);

        /// <summary>Whether the recipe's result fits in the result slot's stack right now.</summary>
        private bool CanBurn(MCSmelt r)
        {
            if (Top(slots[Input]) == null || r == null) return false;
            Item res = Top(slots[Result]);
            if (res == null) return true;
            // The result slot must hold the same id and have room for the whole yield. With a 64
            // stack and a count of 1, 63 fits and 64 doesn't.
            return MCItems.IdOf(res) == r.result && MinerInv.Count(res) + Mathf.Max(1, r.count) <= MaxStack(res);
        }

        /// <summary>One tick of cooking; true when the furnace went lit or unlit.</summary>
        internal bool Tick()
        {
            bool was = Lit;
            // Fuel burns down every tick, whether or not anything cooks.
            if (Lit) litTime--;
            var fuel = Top(slots[Fuel]);
            Item inp = Top(slots[Input]);
            string id = inp != null ? MCItems.IdOf(inp) : null;
            MCSmelt r = inp != null ? RecipeFor(inp) : null;
            // The input id changed, including to or from empty, so progress restarts at the new
            // recipe's time, or 200 when it has none.
            if (id != lastInput)
            {
                lastInput = id;
                cookTotal = r != null && r.time > 0 ? r.time : 200;
                cookProgress = 0;
            }
            // Unless fuel is burning or there is both fuel and input, progress falls by 2 a tick
            // instead: 100 cooked ticks empty in 50.
            if (Lit || fuel != null && inp != null)
            {
                if (!Lit && CanBurn(r))
                {
                    // The fuel is taken only once there is something to burn. A blast furnace burns
                    // the same fuel half as long.
                    litTime = litDuration = blast ? BurnTime(fuel) / 2 : BurnTime(fuel);
                    // For example, a burn time of 1600 gives 800 in a blast furnace. Fuel worth 0,
                    // or 1 in a blast furnace, lights nothing and is not taken.
                    if (Lit) Take(Fuel);
                }
                // Lit but unable to burn, with no recipe or a full result slot, drops progress to
                // zero at once.
                if (Lit && CanBurn(r))
                {
                    // cookTotal is reloaded from the recipe, so the next item cooks for the same
                    // time.
                    if (++cookProgress >= cookTotal)
                    {
                        cookProgress = 0;
                        cookTotal = r.time > 0 ? r.time : 200;
                        Smelt(r);
                    }
                }
                else cookProgress = 0;
            }
            else if (!Lit && cookProgress > 0)
                // Out of fuel, the arrow backs off rather than snapping to empty.
                cookProgress = Mathf.Clamp(cookProgress - 2, 0, cookTotal);
            // True only when the lit state flips, not on every change of progress.
            return Lit != was;
        }

        private void Take(int slot)
        {
            Item it = Top(slots[slot]);
            if (it == null) return;
            int c = MinerInv.Count(it);
            // A stack shrinks by one, and the last one empties the slot.
            if (c > 1) { MCItems.SetCount(it, c - 1); return; }
            slots[slot].Clear();
            // A burned lava bucket leaves an empty bucket behind.
            if (slot == Fuel && MCItems.IdOf(it) == "lava_bucket")
            {
                // If the bucket can't be created, the fuel slot is left empty.
                var bucket = MCItems.Create("bucket");
                if (bucket != null) slots[slot].Add(bucket);
            }
        }

        private void Smelt(MCSmelt r)
        {
            Item res = Top(slots[Result]);
            int n = Mathf.Max(1, r.count);
            if (res == null)
            {
                Item o = MCItems.Create(r.result, n);
                if (o != null) slots[Result].Add(o);
            }
            else MCItems.SetCount(res, MinerInv.Count(res) + n);
            // The input is taken only after the result has been added.
            Take(Input);
        }

        /// <summary>Catches up on ticks spent away, capped, stopping early once there is nothing left
        /// to do.</summary>
        internal void Advance(long ticks)
        {
            // Capped at 864000 ticks however long the time away was.
            ticks = Math.Min(ticks, 864000L);
            for (long t = 0; t < ticks; t++)
            {
                // Stops once unlit, with no progress and unable to light: no fuel, or input that
                // can't burn into the result slot. Leftover progress keeps ticking so it winds
                // down.
                if (!Lit && cookProgress == 0 && (Top(slots[Fuel]) == null || !CanBurn(RecipeFor(Top(slots[Input]))))) break;
                Tick();
            }
        }

        /// <summary>A slot's item that is also in the player's bag, in a hand or dropped in the world is
        /// replaced by a clean copy, and the other one discarded.</summary>
        internal void Settle()
        {
            Inventory inv = Inventory.instance;
            for (int s = 0; s < slots.Length; s++)
            {
                Item top = Top(slots[s]);
                if (top == null) continue;
                bool punt = inv != null && (inv.bagItems.Contains(top) || MinerInv.HandHolding(top) >= 0) || top.GetDropObject() != null;
                if (!punt) continue;
                Item keep = top.GetClone();
                keep.data.RemoveAll(d => d != null && d.StartsWith("mcslot:"));
                slots[s][0] = keep; MinerInv.Discard(top);
            }
            // changed is invoked on every call, even when no slot moved.
            changed?.Invoke();
        }

        internal string Save()
        {
            var s = new Saved { x = cell.x, y = cell.y, z = cell.z, facing = facing, lit = litTime, litMax = litDuration, cook = cookProgress, cookMax = cookTotal, items = new string[slots.Length] };
            for (int i = 0; i < slots.Length; i++)
            {
                // Starts from the kept text, as in the chest, so a slot that couldn't be rebuilt
                // or failed to write keeps its saved form.
                s.items[i] = kept[i] ?? "";
                Item top = Top(slots[i]);
                if (top == null) continue;
                try { s.items[i] = UnityEngine.JsonUtility.ToJson(top.GetSaveInfo()); }
                catch (Exception e) { Plugin.Log.LogWarning($"[furnace] keeping slot {i}: {e.Message}"); }
            }
            return JsonConvert.SerializeObject(s);
        }

        internal static DungeonFurnace Load(string line)
        {
            Saved s;
            try { s = JsonConvert.DeserializeObject<Saved>(line); }
            catch (Exception e) { Plugin.Log.LogWarning($"[furnace] unreadable: {e.Message}"); return null; }
            if (s == null) return null;
            // A cookMax of 0 or less falls back to 200, and a missing facing falls back to north.
            var f = new DungeonFurnace
            {
                cell = new Vector3Int(s.x, s.y, s.z),
                facing = string.IsNullOrEmpty(s.facing) ? "north" : s.facing,
                litTime = s.lit, litDuration = s.litMax,
                cookProgress = s.cook, cookTotal = s.cookMax > 0 ? s.cookMax : 200,
            };
            for (int i = 0; i < f.slots.Length && s.items != null && i < s.items.Length; i++)
            {
                if (string.IsNullOrEmpty(s.items[i])) continue;
                Item it = null;
                try { it = Item.CreateFromSaveInfo(UnityEngine.JsonUtility.FromJson<SaveableInfo>(s.items[i])); }
                catch (Exception e) { Plugin.Log.LogWarning($"[furnace] slot {i}: {e.Message}"); }
                if (it != null) f.slots[i].Add(it); else f.kept[i] = s.items[i];
            }
            // Set from the loaded input so the first Tick keeps the saved progress instead of
            // resetting it.
            f.lastInput = Top(f.slots[Input]) != null ? MCItems.IdOf(Top(f.slots[Input])) : null;
            return f;
        }

        internal bool Locked(int i) => kept[i] != null;

        internal IEnumerable<Item> Contents()
        {
            for (int s = 0; s < slots.Length; s++)
                foreach (Item it in slots[s])
                    yield return it;
        }

        /// <summary>
        /// The field names are the saved keys, so renaming one stops older saves from loading it.
        /// </summary>
        [Serializable] private class Saved { public int x, y, z, lit, litMax, cook, cookMax; public string facing; public string[] items; }
    }
}
