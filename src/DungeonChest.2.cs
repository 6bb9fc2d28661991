/*
 * Stores a 27-slot container at a grid cell, along with its lid animation state, and turns it into
 * and back from a one-line JSON record. Each slot is a list, and its first entry counts as the
 * slot's item. A slot whose saved item cannot be rebuilt keeps its raw text and reports Locked, so
 * the next Save writes that text back unchanged.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved;

internal sealed class DungeonChest
{
	[Serializable]
	private class Saved
	{
		public int x;

		public int y;

		public int z;

		public string[] items;
	}

	internal const int Size = 27;

	internal readonly List<Item>[] slots = new List<Item>[27];

	/// <summary>
	/// Raw saved text for slots whose item failed to load; null means the slot is free.
	/// </summary>
	private readonly string[] kept = new string[27];

	internal Vector3Int cell;

	internal bool onIsland;

	internal bool removed;

	internal Action changed;

	internal Action shut;

	internal float openness;

	internal float oOpenness;

	internal float posed;

	internal bool shouldBeOpen;

	internal Transform lid;

	internal Vector3 hinge;

	internal Vector3 hingeAxis;

	internal DungeonChest()
	{
		for (int i = 0; i < 27; i++)
		{
			slots[i] = new List<Item>();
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

	internal void TickLid()
	{
		oOpenness = openness;
		// Steps 0.1 per call toward 1 or 0, so a full swing takes ten calls; oOpenness keeps the
		// value from before the step.
		openness = (shouldBeOpen ? Mathf.Min(openness + 0.1f, 1f) : Mathf.Max(openness - 0.1f, 0f));
	}

	internal void Settle()
	{
		Inventory instance = Inventory.instance;
		for (int i = 0; i < 27; i++)
		{
			Item item = Top(slots[i]);
			// Only a top item that is also in the player's bag, in a hand, or present as a dropped
			// object is replaced.
			if ((item == null) || !((instance != null && (instance.bagItems.Contains(item) || MinerInv.HandHolding(item) >= 0)) || item.GetDropObject(false) != null))
			{
				continue;
			}
			Item clone = item.GetClone(null, false);
			// The clone loses every data entry starting with "mcslot:" and takes the slot, then
			// the original is discarded, so the chest no longer shares that instance.
			clone.data.RemoveAll((string d) => d != null && d.StartsWith("mcslot:"));
			slots[i][0] = clone;
			MinerInv.Discard(item);
		}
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

	internal string Save()
	{
		Saved saved = new Saved
		{
			x = cell.x,
			y = cell.y,
			z = cell.z,
			items = new string[27]
		};
		for (int i = 0; i < 27; i++)
		{
			// Starts from the kept text, so a locked slot, or one whose item throws while
			// serializing, still saves what it had.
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
					Plugin.Log.LogWarning((object)("[chest] keeping slot " + i + ": " + ex.Message));
				}
			}
		}
		return JsonConvert.SerializeObject(saved);
	}

	internal static DungeonChest Load(string line)
	{
		Saved saved;
		try
		{
			saved = JsonConvert.DeserializeObject<Saved>(line);
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning((object)("[chest] unreadable: " + ex.Message));
			return null;
		}
		if (saved == null)
		{
			return null;
		}
		DungeonChest dungeonChest = new DungeonChest
		{
			cell = new Vector3Int(saved.x, saved.y, saved.z)
		};
		// A missing or short items array leaves the remaining slots empty; entries past 27 are
		// ignored.
		for (int i = 0; i < 27 && saved.items != null && i < saved.items.Length; i++)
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
				Plugin.Log.LogWarning((object)("[chest] slot " + i + ": " + ex.Message));
			}
			if (item != null)
			{
				dungeonChest.slots[i].Add(item);
			}
			else
			{
				dungeonChest.kept[i] = saved.items[i];
			}
		}
		return dungeonChest;
	}
}
