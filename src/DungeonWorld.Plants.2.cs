/*
 * Grows plants in the block world: bonemealing grass scatters short grass and biome-dependent
 * flowers nearby, sapling ids map to tree kinds, and Sparkle flings glint particles over a cell.
 * CatchUpGrowth estimates how much growth each sapling missed since islandLeft or mineLeft,
 * drawing event counts from Poisson and advancing saplings until they turn into trees.
 * GrassBonemeal, Poisson and GrowGauss all draw from the shared growRng, so changing the order of
 * calls changes every later random outcome.
 */
using System.Collections.Generic;
using UnityEngine;
#nullable enable
namespace HerobrineNotRemoved
{
public partial class DungeonWorld : MonoBehaviour
{
	private void GrassBonemeal(Vector3Int c)
	{
		bool onIsland = OnIsland(c);
		int palette = PaletteAt(c);
		// Only a palette from 1 to Biomes.Length-1 names a biome; 0 (returned for island cells) or
		// an out-of-range value falls back to plains.
		string biome = ((palette > 0 && palette < MCData.Biomes.Length) ? MCData.Biomes[palette].name : "plains");
		for (int attempt = 0; attempt < 128; attempt++)
		{
			Vector3Int spot = c + Vector3Int.up;
			bool reachable = true;
			// Random walk of attempt/16 hops, so attempts 0-15 test only the cell above c and
			// attempts 112-127 take 7 hops; every hop must land on grass_block in a cell that is
			// not full.
			for (int hop = 0; hop < attempt / 16 && reachable; hop++)
			{
				// The y step is nonzero only when the second draw is 2: integer division turns
				// -1*1/2 into 0, while -1*2/2 gives -1.
				spot += new Vector3Int(growRng.Next(3) - 1, (growRng.Next(3) - 1) * growRng.Next(3) / 2, growRng.Next(3) - 1);
				if (!IdAt(spot + Vector3Int.down, "grass_block") || FullAt(spot))
				{
					reachable = false;
				}
			}
			// The spot must be free of cells, fluids and fires, unreserved, on the same side of
			// the island as c, and no higher than y 48.
			if (reachable && !cells.ContainsKey(spot) && !fluids.ContainsKey(spot) && !fires.ContainsKey(spot) && !Reserved(spot) && OnIsland(spot) == onIsland && spot.y <= 48 && IdAt(spot + Vector3Int.down, "grass_block"))
			{
				// One attempt in eight tries a flower; a null from FlowerOf, as in mangrove_swamp,
				// still yields short_grass.
				string chosen = ((growRng.Next(8) != 0) ? "short_grass" : (FlowerOf(biome, growRng) ?? "short_grass"));
				string plant = chosen;
				// Bed plants get a random facing and a flower_amount of 1 to 4.
				Raise(spot, plant, (!IsBed(plant)) ? StateOf(plant) : ("facing=" + Sides[growRng.Next(4)] + ",flower_amount=" + (1 + growRng.Next(4))));
				Record(spot);
			}
		}
	}

	/// <summary>
	/// Picks uniformly from the biome's list, so the doubled wildflowers entry makes it half of
	/// birch-forest picks; returns null for mangrove_swamp.
	/// </summary>
	private static string FlowerOf(string biome, System.Random rng)
	{
		string[] choices;
		switch (biome)
		{
		case "flower_forest":
			choices = SmallFlowers;
			break;
		case "forest":
			choices = new string[3] { "dandelion", "poppy", "lily_of_the_valley" };
			break;
		case "birch_forest":
		case "old_growth_birch_forest":
			choices = new string[4] { "wildflowers", "wildflowers", "dandelion", "poppy" };
			break;
		case "swamp":
			choices = new string[1] { "blue_orchid" };
			break;
		case "cherry_grove":
			choices = new string[1] { "pink_petals" };
			break;
		case "pale_garden":
			choices = new string[2] { "closed_eyeblossom", "open_eyeblossom" };
			break;
		case "mangrove_swamp":
			choices = null;
			break;
		case "plains":
			choices = new string[9] { "dandelion", "poppy", "azure_bluet", "oxeye_daisy", "cornflower", "red_tulip", "orange_tulip", "white_tulip", "pink_tulip" };
			break;
		default:
			choices = new string[2] { "dandelion", "poppy" };
			break;
		}
		string[] flowers = choices;
		if (flowers == null)
		{
			return null;
		}
		return flowers[rng.Next(flowers.Length)];
	}

	/// <summary>
	/// Returns null for any id not listed.
	/// </summary>
	private static string SaplingTree(string sapling)
	{
		return sapling switch
		{
			"oak_sapling" => "oak", 
			"birch_sapling" => "birch", 
			"spruce_sapling" => "spruce", 
			"jungle_sapling" => "jungle_tree_no_vine", 
			"acacia_sapling" => "acacia", 
			"cherry_sapling" => "cherry", 
			"mangrove_propagule" => "mangrove", 
			_ => null, 
		};
	}

	private void Sparkle(Vector3Int c)
	{
		Texture2D glintTex = UnitHead.GlintTex;
		if (!((Object)glintTex == (Object)null))
		{
			for (int i = 0; i < 15; i++)
			{
				Vector3 pos = new Vector3((float)c.x + Random.value, (float)c.y + Random.value, (float)c.z + Random.value);
				Vector3 vel = Random.insideUnitSphere * 0.02f + Vector3.up * 0.02f;
				Fling(glintTex, pos, vel, 0.05f * Random.Range(0.4f, 1f), 1f, Random.Range(10, 40));
			}
		}
	}

	private void CatchUpGrowth(double islandLeft, double mineLeft)
	{
		List<Vector3Int> saplings = new List<Vector3Int>();
		foreach (Vector3Int item in growing)
		{
			if (cells.TryGetValue(item, out var value) && IsSapling(value.id))
			{
				saplings.Add(item);
			}
		}
		int treesGrown = 0;
		foreach (Vector3Int spot in saplings)
		{
			double leftAt = (OnIsland(spot) ? islandLeft : mineLeft);
			// Skipped when leftAt is negative or clockIn has not moved past it.
			if (leftAt < 0.0 || clockIn <= leftAt)
			{
				continue;
			}
			// For example, 4096 units elapsed give 4096*20*3/4096 = 60 expected events.
			double expected = (clockIn - leftAt) * 20.0 * 3.0 / 4096.0;
			if (!cells.TryGetValue(spot, out var cell) || !IsSapling(cell.id))
			{
				continue;
			}
			if (cell.id == "mangrove_propagule" && Prop(cell.state, "hanging") == "true")
			{
				// A hanging propagule ripens at most 4 times and stops early once its cell is no
				// longer a propagule.
				for (int steps = System.Math.Min(Poisson(expected), 4); steps > 0 && cells.TryGetValue(spot, out cell) && cell.id == "mangrove_propagule"; steps--)
				{
					Ripen(spot, cell);
				}
				continue;
			}
			// Each stage uses one seventh of the events, capped at 12; the sapling counts as grown
			// when Advance replaces it.
			for (int stages = System.Math.Min(Poisson(expected / 7.0), 12); stages > 0; stages--)
			{
				if (!cells.TryGetValue(spot, out cell) || !IsSapling(cell.id))
				{
					break;
				}
				Advance(spot, cell);
				if (!cells.TryGetValue(spot, out cell) || !IsSapling(cell.id))
				{
					treesGrown++;
					break;
				}
			}
		}
		if (treesGrown > 0)
		{
			Plugin.Log.LogInfo((object)$"[woods] {treesGrown} tree(s) grew while away");
		}
	}

	private int Poisson(double lambda)
	{
		if (lambda <= 0.0)
		{
			return 0;
		}
		// For large lambda a rounded normal approximation is used, clamped at 0.
		if (lambda > 30.0)
		{
			return System.Math.Max(0, (int)System.Math.Round(lambda + System.Math.Sqrt(lambda) * GrowGauss()));
		}
		// Multiplies uniform draws until the product falls to e^-lambda or below; the draws taken
		// minus one is the sample.
		double limit = System.Math.Exp(0.0 - lambda);
		double product = 1.0;
		int count = 0;
		do
		{
			count++;
			product *= growRng.NextDouble();
		}
		while (product > limit);
		return count - 1;
	}

	private double GrowGauss()
	{
		// NextDouble can return 0, so 1 - NextDouble keeps Log finite in this Box-Muller step.
		double u1 = 1.0 - growRng.NextDouble();
		double u2 = growRng.NextDouble();
		return System.Math.Sqrt(-2.0 * System.Math.Log(u1)) * System.Math.Sin(System.Math.PI * 2.0 * u2);
	}

	private int PaletteAt(Vector3Int c)
	{
		if (!OnIsland(c))
		{
			return minePalette;
		}
		return 0;
	}
}
}
#nullable disable
