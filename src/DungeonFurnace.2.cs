/*
 * Simulates a three-slot smelter (input 0, fuel 1, result 2) at a grid cell, one Tick at a time,
 * and saves or loads it as a one-line JSON record. Tick burns fuel and advances cooking toward the
 * recipe chosen by RecipeFor, then calls Smelt when progress reaches cookTotal. Both smelting and
 * fuel use remove one unit through Take. The blast flag selects blasting recipes and halves fuel
 * time. Advance replays many ticks at once, and slots that fail to load keep their raw text and
 * report Locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved;

internal sealed class DungeonFurnace
{
	[Serializable]
	private class Saved
	{
		public int x;

		public int y;

		public int z;

		public int lit;

		public int litMax;

		public int cook;

		public int cookMax;

		public string facing;

		public string[] items;
	}

	internal const int Input = 0;

	internal const int Fuel = 1;

	internal const int Result = 2;

	internal readonly List<Item>[] slots = new List<Item>[3] { new List<Item>(), new List<Item>(), new List<Item>() };

	private readonly string[] kept = new string[3];

	internal string facing = "north";

	internal Vector3Int cell;

	internal bool onIsland;

	internal bool removed;

	internal bool blast;

	internal int litTime;

	internal int litDuration;

	internal int cookProgress;

	internal int cookTotal = 200;

	/// <summary>
	/// Id of the input seen on the previous Tick; a change resets cooking.
	/// </summary>
	private string lastInput;

	internal Action changed;

	internal bool Lit => litTime > 0;

	internal float LitProgress
	{
		get
		{
			if (!Lit)
			{
				return 0f;
			}
			// Fraction of the current fuel still left; a zero litDuration falls back to 200 so the
			// division stays defined.
			return (float)litTime / (float)((litDuration > 0) ? litDuration : 200);
		}
	}

	internal float BurnProgress
	{
		get
		{
			if (cookTotal <= 0 || cookProgress <= 0)
			{
				return 0f;
			}
			return Mathf.Clamp01((float)cookProgress / (float)cookTotal);
		}
	}

	private static Item Top(List<Item> s)
	{
		if (s.Count <= 0)
		{
			return null;
		}
		return s[0];
	}

	internal static MCSmelt RecipeFor(Item it, bool blast)
	{
		string text = ((it != null) ? MCItems.IdOf(it) : null);
		if (string.IsNullOrEmpty(text))
		{
			return null;
		}
		string kind = (blast ? "blasting" : "smelting");
		foreach (MCSmelt r in MCData.Smelting)
		{
			// A recipe's input field is a comma-separated id list, and the first recipe in
			// MCData.Smelting with the right kind and an exact id match wins.
			if (r.kind == kind && Array.IndexOf((r.input ?? "").Split(','), text) >= 0)
			{
				return r;
			}
		}
		return null;
	}

	private MCSmelt RecipeFor(Item it)
	{
		return RecipeFor(it, blast);
	}

	internal static int BurnTime(Item it)
	{
		if (it == null)
		{
			return 0;
		}
		return MCItems.DefOf(it)?.fuel ?? 0;
	}

	internal static bool IsFuel(Item it)
	{
		return BurnTime(it) > 0;
	}

	internal static bool CanSmelt(Item it, bool blast)
	{
		return RecipeFor(it, blast) != null;
	}

	private static int MaxStack(Item it)
	{
		return Mathf.Max(1, MCItems.DefOf(it)?.stack ?? 1);
	}

	private bool CanBurn(MCSmelt r)
	{
		if (Top(slots[0]) == null || r == null)
		{
			return false;
		}
		Item item = Top(slots[2]);
		if (item == null)
		{
			return true;
		}
		if (MCItems.IdOf(item) != r.result)
		{
			return false;
		}
		// Example: with a max stack of 64 and a recipe count of 1, a result of 63 still fits (64 ≤
		// 64), but 64 blocks smelting.
		return MinerInv.Count(item) + Mathf.Max(1, r.count) <= MaxStack(item);
	}

	internal bool Tick()
	{
		bool lit = Lit;
		if (Lit)
		{
			litTime--;
		}
		Item item = Top(slots[1]);
		Item item2 = Top(slots[0]);
		string text = ((item2 != null) ? MCItems.IdOf(item2) : null);
		MCSmelt mCSmelt = ((item2 != null) ? RecipeFor(item2) : null);
		// Swapping the input restarts cooking at 0, with the new recipe's time or 200.
		if (text != lastInput)
		{
			lastInput = text;
			cookTotal = ((mCSmelt != null && mCSmelt.time > 0) ? mCSmelt.time : 200);
			cookProgress = 0;
		}
		if (Lit || (item != null && item2 != null))
		{
			if (!Lit && CanBurn(mCSmelt))
			{
				// Blasting halves fuel, so a burn time of 300 lights for 150 ticks.
				litDuration = (litTime = (blast ? (BurnTime(item) / 2) : BurnTime(item)));
				// Fuel is consumed only if ignition gave a positive time, so an item worth zero
				// stays put.
				if (Lit)
				{
					Take(1);
				}
			}
			if (Lit && CanBurn(mCSmelt))
			{
				// Progress gains one per tick while lit and smeltable; on reaching cookTotal it
				// restarts and one item is produced.
				if (++cookProgress >= cookTotal)
				{
					cookProgress = 0;
					cookTotal = ((mCSmelt.time > 0) ? mCSmelt.time : 200);
					Smelt(mCSmelt);
				}
			}
			else
			{
				cookProgress = 0;
			}
		}
		else if (!Lit && cookProgress > 0)
		{
			// Unlit with nothing to restart, progress decays by 2 per tick, e.g. 5 → 3 → 1 → 0,
			// never below 0.
			cookProgress = Mathf.Clamp(cookProgress - 2, 0, cookTotal);
		}
		// True only on ticks where the furnace went from lit to unlit or back.
		return lit != Lit;
	}

	private void Take(int slot)
	{
		Item item = Top(slots[slot]);
		if (item == null)
		{
			return;
		}
		int num = MinerInv.Count(item);
		if (num > 1)
		{
			MCItems.SetCount(item, num - 1);
			return;
		}
		slots[slot].Clear();
		// Burning the last lava bucket leaves an empty bucket in the fuel slot.
		if (slot == 1 && MCItems.IdOf(item) == "lava_bucket")
		{
			Item item2 = MCItems.Create("bucket", 1);
			if (item2 != null)
			{
				slots[slot].Add(item2);
			}
		}
	}

	private void Smelt(MCSmelt r)
	{
		Item it = Top(slots[2]);
		int num = Mathf.Max(1, r.count);
		if (it == null)
		{
			Item item = MCItems.Create(r.result, num);
			if (item != null)
			{
				slots[2].Add(item);
			}
		}
		else
		{
			// CanBurn already confirmed the stack has room for num more.
			MCItems.SetCount(it, MinerInv.Count(it) + num);
		}
		Take(0);
	}

	internal void Advance(long ticks)
	{
		// Caps catch-up work at 864000 ticks per call.
		ticks = Math.Min(ticks, 864000L);
		for (long i = 0L; i < ticks; i++)
		{
			// Stops early once nothing can change: unlit, no progress, and either no fuel or no
			// smeltable input with room for the result.
			if (!Lit && cookProgress == 0 && (Top(slots[1]) == null || !CanBurn(RecipeFor(Top(slots[0])))))
			{
				break;
			}
			Tick();
		}
	}

	internal void Settle()
	{
		Inventory instance = Inventory.instance;
		for (int i = 0; i < slots.Length; i++)
		{
			Item item = Top(slots[i]);
			if ((item == null) || !((instance != null && (instance.bagItems.Contains(item) || MinerInv.HandHolding(item) >= 0)) || item.GetDropObject(false) != null))
			{
				continue;
			}
			Item clone = item.GetClone(null, false);
			clone.data.RemoveAll((string d) => d != null && d.StartsWith("mcslot:"));
			slots[i][0] = clone;
			MinerInv.Discard(item);
		}
		changed?.Invoke();
	}

	internal string Save()
	{
		Saved saved = new Saved
		{
			x = cell.x,
			y = cell.y,
			z = cell.z,
			facing = facing,
			lit = litTime,
			litMax = litDuration,
			cook = cookProgress,
			cookMax = cookTotal,
			items = new string[3]
		};
		for (int i = 0; i < 3; i++)
		{
			saved.items[i] = kept[i] ?? "";
			Item item = Top(slots[i]);
			if (item != null)
			{
				try
				{
					saved.items[i] = JsonUtility.ToJson(item.GetSaveInfo());
				}
				catch (Exception ex)
				{
					Plugin.Log.LogWarning((object)("[furnace] keeping slot " + i + ": " + ex.Message));
				}
			}
		}
		return JsonConvert.SerializeObject(saved);
	}

	internal static DungeonFurnace Load(string line)
	{
		Saved saved;
		try
		{
			saved = JsonConvert.DeserializeObject<Saved>(line);
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning((object)("[furnace] unreadable: " + ex.Message));
			return null;
		}
		if (saved == null)
		{
			return null;
		}
		DungeonFurnace dungeonFurnace = new DungeonFurnace
		{
			cell = new Vector3Int(saved.x, saved.y, saved.z),
			facing = (string.IsNullOrEmpty(saved.facing) ? "north" : saved.facing),
			litTime = saved.lit,
			litDuration = saved.litMax,
			cookProgress = saved.cook,
			cookTotal = ((saved.cookMax > 0) ? saved.cookMax : 200)
		};
		for (int i = 0; i < 3 && saved.items != null && i < saved.items.Length; i++)
		{
			if (string.IsNullOrEmpty(saved.items[i]))
			{
				continue;
			}
			Item item = null;
			try
			{
				item = Item.CreateFromSaveInfo(JsonUtility.FromJson<SaveableInfo>(saved.items[i]));
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning((object)("[furnace] slot " + i + ": " + ex.Message));
			}
			if (item != null)
			{
				dungeonFurnace.slots[i].Add(item);
			}
			else
			{
				dungeonFurnace.kept[i] = saved.items[i];
			}
		}
		// Matches lastInput to the loaded input, so the first Tick does not wipe the restored
		// cookProgress.
		dungeonFurnace.lastInput = ((Top(dungeonFurnace.slots[0]) != null) ? MCItems.IdOf(Top(dungeonFurnace.slots[0])) : null);
		return dungeonFurnace;
	}

	internal bool Locked(int i)
	{
		return kept[i] != null;
	}

	internal IEnumerable<Item> Contents()
	{
		List<Item>[] array = slots;
		foreach (List<Item> s in array)
		{
			foreach (Item item in s)
			{
				yield return item;
			}
		}
	}
}
