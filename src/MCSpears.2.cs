/*
 * Gives per-material spear stats and computes the charge animation. Of maps an item to a spear
 * tier and then to a material row in Table. ChargeAt turns a tick count into a set of 0–1 phase
 * values using the easing helpers below.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved;

internal static class MCSpears
{
	internal sealed class Stats
	{
		internal bool wood;

		internal float damage;

		internal float multiplier;

		internal int swingTicks;

		internal int delayTicks;

		internal int dismountTicks;

		internal int knockbackTicks;

		internal int damageTicks;

		internal float dismountSpeed;

		internal float knockbackSpeed;

		internal float damageSpeed;

		/// <summary>
		/// Swing ticks divided by 20, e.g. 13 → 0.65.
		/// </summary>
		internal float Swing => (float)swingTicks / 20f;

		/// <summary>
		/// Example: wooden gives 15 + 300 = 315.
		/// </summary>
		internal int UseTicks => delayTicks + damageTicks;
	}

	internal struct Charge
	{
		internal float raise;

		internal float raiseStart;

		internal float raiseMiddle;

		internal float raiseEnd;

		internal float sway;

		internal float lower;

		internal float raiseBack;

		internal float intensity;

		internal float slow;

		internal float fast;
	}

	internal const float ReachMin = 2f;

	internal const float ReachMax = 4.5f;

	internal const float HitMargin = 0.125f;

	internal const float Forward = 0.38f;

	/// <summary>
	/// Positional arguments follow S: wood, damage, multiplier, swing, delay, dismount ticks,
	/// dismount speed, knockback ticks, damage ticks.
	/// </summary>
	private static readonly Dictionary<string, Stats> Table = new Dictionary<string, Stats>
	{
		{ "wooden", S(true, 1f, 0.7f, 13, 15, 100, 14f, 200, 300) },
		{ "stone", S(false, 2f, 0.82f, 15, 14, 90, 13f, 180, 275) },
		{ "copper", S(false, 2f, 0.82f, 17, 13, 80, 12f, 165, 250) },
		{ "iron", S(false, 3f, 0.95f, 19, 12, 50, 11f, 135, 225) },
		{ "golden", S(false, 1f, 0.7f, 19, 14, 70, 13f, 170, 275) },
		{ "diamond", S(false, 4f, 1.075f, 21, 10, 60, 10f, 130, 200) },
		{ "netherite", S(false, 5f, 1.2f, 23, 8, 50, 9f, 110, 175) }
	};

	private static Stats S(bool wood, float damage, float multiplier, int swing, int delay, int dismount, float dismountSpeed, int knockback, int damageTicks)
	{
		return new Stats
		{
			wood = wood,
			damage = damage,
			multiplier = multiplier,
			swingTicks = swing,
			delayTicks = delay,
			dismountTicks = dismount,
			dismountSpeed = dismountSpeed,
			knockbackTicks = knockback,
			knockbackSpeed = 5.1f,
			damageTicks = damageTicks,
			damageSpeed = 4.6f
		};
	}

	internal static Stats OfMaterial(string material)
	{
		Stats value;
		if (material == null || !Table.TryGetValue(material, out value))
		{
			return null;
		}
		return value;
	}

	internal static Stats Of(Item it)
	{
		MinerPickaxe.Tier tier = MinerPickaxe.TierOf(it);
		// Non-spear tiers and trident keys get no stats.
		if (tier == null || tier.kind != MinerPickaxe.Kind.Spear || Trident.IsKey(tier.key))
		{
			return null;
		}
		// The lookup key prefers dungeonStats, then stats, then material.
		return OfMaterial(tier.dungeonStats ?? tier.stats ?? tier.material);
	}

	internal static float P(float x, float a, float b)
	{
		// Position of x between a and b, clamped to 0–1.
		return Mathf.Clamp01((x - a) / (b - a));
	}

	internal static float InQuad(float x)
	{
		return x * x;
	}

	internal static float InOutSine(float x)
	{
		return (0f - (Mathf.Cos(Mathf.PI * x) - 1f)) / 2f;
	}

	internal static float OutCubic(float x)
	{
		return 1f - (1f - x) * (1f - x) * (1f - x);
	}

	internal static float OutCirc(float x)
	{
		return Mathf.Sqrt(1f - (x - 1f) * (x - 1f));
	}

	internal static float InCirc(float x)
	{
		return 1f - Mathf.Sqrt(1f - x * x);
	}

	internal static float OutBack(float x)
	{
		float num = x - 1f;
		// Overshoots past 1 near the end: at x = 0.9 it gives about 1.014.
		return 1f + 2.70158f * num * num * num + 1.70158f * num * num;
	}

	internal static float InOutExpo(float x)
	{
		// Ends are returned exactly, since the formula alone would give 2^-10/2 at 0 rather than
		// 0.
		if (x < 0.5f)
		{
			if (x != 0f)
			{
				return Mathf.Pow(2f, 20f * x - 10f) / 2f;
			}
			return 0f;
		}
		if (x != 1f)
		{
			return (2f - Mathf.Pow(2f, -20f * x + 10f)) / 2f;
		}
		return 1f;
	}

	internal static float InOutElastic(float x)
	{
		if (x == 0f || x == 1f)
		{
			return x;
		}
		float num = Mathf.Sin((20f * x - 11.125f) * (Mathf.PI * 2f / 4.5f));
		if (x < 0.5f)
		{
			return (0f - (Mathf.Pow(2f, 20f * x - 10f) * num)) / 2f;
		}
		return Mathf.Pow(2f, -20f * x + 10f) * num / 2f + 1f;
	}

	internal static Charge ChargeAt(Stats s, float ticks)
	{
		int num = s.delayTicks;
		// Phase ends are offset by delay. For wooden (delay 15), sway ends at 115, lower at 215
		// and raiseBack at 315.
		int num2 = s.dismountTicks + num;
		int num3 = s.knockbackTicks + num;
		int num4 = s.damageTicks + num;
		Charge result = default(Charge);
		result.raise = P(ticks, 0f, num);
		result.raiseStart = P(result.raise, 0f, 0.5f);
		result.raiseMiddle = P(result.raise, 0.5f, 0.8f);
		result.raiseEnd = P(result.raise, 0.8f, 1f);
		result.sway = P(ticks, num2 - 20, num2);
		// Shifted 20 ticks later, so for wooden lower ramps over ticks 195–235.
		result.lower = OutCubic(InOutElastic(P(ticks - 20f, num3 - 40, num3)));
		result.raiseBack = P(ticks, num4 - 5, num4);
		// Rises to 2 as sway completes and returns to 0 as raiseBack completes; slow and fast
		// oscillate at 19 and 30 degrees per tick scaled by it.
		result.intensity = 2f * OutCirc(result.sway) - 2f * InCirc(result.raiseBack);
		result.slow = Mathf.Sin(ticks * 19f * (Mathf.PI / 180f)) * result.intensity;
		result.fast = Mathf.Sin(ticks * 30f * (Mathf.PI / 180f)) * result.intensity;
		return result;
	}
}
