/*
 * Tracks cooldowns as start and ready times on a clock made of Time.time plus any time added
 * through Pass. Set overwrites any running cooldown for that prefab, and Fraction turns the times
 * into a remaining share that Draw uses to shade a 16-pixel icon.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    // Cooldowns are kept per item prefab, not per slot, and cleared on scene change.
    // Draw overlays a translucent column over the item's icon.
    internal static class ItemCooldowns
    {
        static readonly Dictionary<string, (float started, float ready)> cooldowns = new();
        static float dungeonTime;
        /// <summary>
        /// Time added through Pass counts toward every cooldown, so cooldowns can end sooner than
        /// real time alone would allow.
        /// </summary>
        static float Now => Time.time + dungeonTime;
        internal static void Pass(float dt) => dungeonTime += dt;

        static ItemCooldowns() => SceneManager.activeSceneChanged += (_, _) => Clear();

        internal static void Set(string prefab, float seconds)
            => cooldowns[prefab] = (Now, Now + seconds);

        // Remaining share of the cooldown, 1 fresh to 0 done; no cooldown is 0.
        internal static float Fraction(Item it)
        {
            if (it?.prefabName == null || !cooldowns.TryGetValue(it.prefabName, out (float s, float r) c))
                return 0;
            float n = Now;
            // A cooldown of 19 set at 100 gives 9.5 / 19 = 0.5 at 109.5. A time before the start
            // also counts as none, and the 0.01 floor keeps a zero-length cooldown from dividing
            // by zero.
            return n >= c.r || n < c.s ? 0 : Mathf.Clamp01((c.r - n) / Mathf.Max(0.01f, c.r - c.s));
        }

        internal static bool Cooling(Item it) => Fraction(it) > 0;
        internal static void Draw(Item it, float x, float y)
        {
            // The relic bar is drawn whether or not the item is cooling.
            RelicBundle.DrawBar(it, x, y);
            float f = Fraction(it);
            if (f <= 0) return;
            // The shade covers the lower part of the icon and shrinks downward as the cooldown
            // ends. At f = 0.5, top is y + 8 and the lower 8 pixels are shaded.
            float top = y + Mathf.Floor(16 * (1 - f));
            MCAssets.Fill(x, top, 16, y + 16 - top, new Color(1, 1, 1, 0.5f));
        }
        internal static void Clear() => cooldowns.Clear();
    }
}
