/*
 * Keeps fixed spear stats per material name and turns ticks of use into a set of 0..1 weights for
 * the charge animation. Of finds an item's tier and returns null for non-spear tiers and for tiers
 * Trident.IsKey accepts. For the rest, it looks the stats up by dungeonStats, then stats, then
 * material, in that order. ChargeAt places its stage thresholds from those stats and shapes them
 * with P and the easing functions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>The spear's stats per material and its charge curve.</summary>
    internal static class MCSpears
    {
        internal const float ReachMin = 2f, ReachMax = 4.5f;
        internal const float HitMargin = 0.125f;
        internal const float Forward = 0.38f;

        /// <summary>
        /// Swing divides ticks by 20, so iron's 19 gives 0.95. UseTicks adds the delay to the
        /// damage stage, so iron's is 12 + 225 = 237.
        /// </summary>
        internal sealed class Stats
        {
            internal bool wood;
            internal float damage, multiplier;
            internal int swingTicks;

            // The charge's stages, in ticks, and the speeds each one needs.
            internal int delayTicks, dismountTicks, knockbackTicks, damageTicks;
            internal float dismountSpeed, knockbackSpeed, damageSpeed;
            internal int UseTicks => delayTicks + damageTicks;
            internal float Swing => swingTicks / 20f;
        }

        /// <summary>
        /// Knockback and damage speeds are the same for every material, 5.1 and 4.6. The argument
        /// order puts dismountSpeed before the knockback ticks, matching the table's columns.
        /// </summary>
        private static Stats S(bool wood, float damage, float multiplier, int swing,
            int delay, int dismount, float dismountSpeed, int knockback, int damageTicks) =>
            new Stats {
                wood = wood, damage = damage, multiplier = multiplier, swingTicks = swing,
                delayTicks = delay, dismountTicks = dismount, dismountSpeed = dismountSpeed,
                knockbackTicks = knockback, knockbackSpeed = 5.1f,
                damageTicks = damageTicks, damageSpeed = 4.6f,
            };

        /// <summary>
        /// Null for a null material or one the table lacks, such as "leather".
        /// </summary>
        internal static Stats OfMaterial(string material) =>
            material != null && Table.TryGetValue(material, out Stats s) ? s : null;

        internal static Stats Of(Item it)
        {
            MinerPickaxe.Tier t = MinerPickaxe.TierOf(it);
            return t is { kind: MinerPickaxe.Kind.Spear } && !Trident.IsKey(t.key)
                ? OfMaterial(t.dungeonStats ?? t.stats ?? t.material) : null;
        }

        // ------------------------------------------------------------------ the charge curve

        internal static float P(float x, float a, float b) => Mathf.Clamp01((x - a) / (b - a));
        internal static float InQuad(float x) => x * x;
        internal static float InOutSine(float x) => -(Mathf.Cos(Mathf.PI * x) - 1) / 2;
        internal static float OutCubic(float x) => 1 - (1 - x) * (1 - x) * (1 - x);
        internal static float OutCirc(float x) => Mathf.Sqrt(1 - (x - 1) * (x - 1));
        internal static float InCirc(float x) => 1 - Mathf.Sqrt(1 - x * x);
        internal static float OutBack(float x)
        {
            const float c1 = 1.70158f, c3 = c1 + 1;
            float k = x - 1;
            return 1 + c3 * k * k * k + c1 * k * k;
        }
        /// <summary>
        /// The ends are special-cased so exactly 0 and 1 come back. The Pow form alone gives about
        /// 0.0005 at x = 0, since 2^-10 / 2 is about 0.0005.
        /// </summary>
        internal static float InOutExpo(float x) =>
            x == 0 ? 0 : x == 1 ? 1 : x < 0.5f ? Mathf.Pow(2, 20 * x - 10) / 2 : (2 - Mathf.Pow(2, -20 * x + 10)) / 2;
        internal static float InOutElastic(float x)
        {
            // Same guard as InOutExpo: returning x keeps the ends exact, where the scaled sine
            // alone would only come near them.
            if (x == 0 || x == 1) return x;
            const float c5 = 2 * Mathf.PI / 4.5f;
            float s = Mathf.Sin((20 * x - 11.125f) * c5);
            return x < 0.5f ? -(Mathf.Pow(2, 20 * x - 10) * s) / 2 : Mathf.Pow(2, -20 * x + 10) * s / 2 + 1;
        }

        internal struct Charge
        {
            internal float raise,
                raiseStart, raiseMiddle, raiseEnd,
                sway,
                lower,
                raiseBack,
                intensity, slow, fast;
        }

        /// <summary>
        /// Every threshold is offset by the delay. For iron: mid 12, settle 62, back 147, falter
        /// 237. So raise fills over ticks 0..12 and sway over 42..62. Lower reads ticks - 20
        /// against 107..147, so it eases over ticks 127..167. RaiseBack fills over 232..237.
        /// </summary>
        internal static Charge ChargeAt(Stats s, float ticks)
        {
            int mid = s.delayTicks, settle = s.dismountTicks + mid,
                back = s.knockbackTicks + mid, falter = s.damageTicks + mid;
            var c = new Charge
            {
                raise = P(ticks, 0, mid),
                sway = P(ticks, settle - 20, settle),
                lower = OutCubic(InOutElastic(P(ticks - 20, back - 40, back))),
                raiseBack = P(ticks, falter - 5, falter),
            };
            // Splits the raise into three back-to-back sub-phases, breaking at 0.5 and 0.8 of it,
            // each running 0..1.
            c.raiseStart = P(c.raise, 0, .5f);
            c.raiseMiddle = P(c.raise, .5f, .8f);
            c.raiseEnd = P(c.raise, .8f, 1);
            // Intensity climbs to 2 as sway completes and drops back to 0 as raiseBack completes.
            // Slow and fast are sines at 19 and 30 degrees per tick, scaled by it.
            c.intensity = 2 * OutCirc(c.sway) - 2 * InCirc(c.raiseBack);
            c.slow = Mathf.Sin(ticks * 19 * Mathf.Deg2Rad) * c.intensity;
            c.fast = Mathf.Sin(ticks * 30 * Mathf.Deg2Rad) * c.intensity;
            return c;
        }

        private static readonly Dictionary<string, Stats> Table = new Dictionary<string, Stats>
        {
        { "wooden", S(true, 1f, 0.7f, 13, 15, 100, 14f, 200, 300) },
        { "stone", S(false, 2f, 0.82f, 15, 14, 90, 13f, 180, 275) },
        { "copper", S(false, 2f, 0.82f, 17, 13, 80, 12f, 165, 250) },
        { "iron", S(false, 3f, 0.95f, 19, 12, 50, 11f, 135, 225) },
        { "emerald", S(false, 3.5f, 1.01f, 20, 11, 55, 10.5f, 132, 212) },
        { "golden", S(false, 1f, 0.7f, 19, 14, 70, 13f, 170, 275) },
        { "diamond", S(false, 4f, 1.075f, 21, 10, 60, 10f, 130, 200) },
        { "netherite", S(false, 5f, 1.2f, 23, 8, 50, 9f, 110, 175) },
        };
    }
}
