using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // popbob the troll. a row of trollface hearts of his own, each one popping and being reborn on its own clock.
    // while they are lit they take a hit before he does.
    internal static class BobHearts
    {
        // one per cell, each on its own clock, so they pop one at a time rather than all at once
        private const int Count = 5;
        /// <summary>
        /// Each heart is rerolled every 4 to 6 seconds; a hit or a reroll makes it glitch for 0.35
        /// s.
        /// </summary>
        private const float JumpMin = 4f, JumpMax = 6f, GlitchTime = 0.35f;
        private static readonly float[] value = new float[Count];    // 0..2, in half hearts
        private static readonly float[] nextJump = new float[Count];
        private static readonly float[] glitchUntil = new float[Count];
        internal const float Points = 10f;

        private static Texture2D full, half, container, glitch;
        private static bool artTried;

        internal static bool Is(ENT_Player pl)
        { return pl != null && pl == ENT_Player.playerObject && HNRCharacters.IdOf(pl) == "popbob"; }

        // the hearts take what they can of a hit, from the last one back; what is left over is dealt normally
        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        [HarmonyPriority(Priority.Low)]
        private static class ShieldPatch
        {
            /// <summary>
            /// Runs late so that, if another prefix has already cancelled the hit, the hearts take
            /// nothing from it.
            /// </summary>
            private static bool Prefix(ENT_Player __instance, Damageable.DamageInfo info, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                if (info == null || info.amount <= 0f || __instance.dead || __instance.maxHealth <= 0f || !Is(__instance)) return true;

                // Damage converted to half hearts out of 20 for full health, e.g. 15 damage on 100
                // max health is 3 half hearts.
                float hearts = info.amount * 20f / __instance.maxHealth;
                float took = 0f;
                for (int i = Count - 1; i >= 0 && hearts > 0f; i--)
                {
                    float use = Mathf.Min(value[i], hearts);
                    if (use <= 0f) continue;
                    value[i] -= use; hearts -= use; took += use;
                    glitchUntil[i] = Time.time + GlitchTime;
                }
                if (took > 0f) Plugin.Log.LogInfo(string.Format("[bob] the trollfaces took {0:0.#} of it, {1:0.#} left for him", took, hearts));
                // The small margin absorbs float rounding so an all-but-absorbed hit is dropped
                // entirely.
                if (hearts <= 0.0001f) return false;

                // Converted back with Points (10) rather than the 20 used above, so the leftover
                // is dealt at double: 1 half heart left on 100 max health deals 10, not 5.
                info.amount = hearts * __instance.maxHealth / Points;
                return true;
            }
        }

        [HarmonyPatch(typeof(ENT_Player), "Heal")]
        private static class HealPatch
        {
            private static void Prefix(ENT_Player __instance, ref float amount)
            { if (amount > 0f && Is(__instance)) amount *= 2f; }
        }

        internal static void Tick(ENT_Player pl)
        {
            float now = Time.time;
            for (int i = 0; i < Count; i++)
            {
                if (now < nextJump[i]) continue;
                nextJump[i] = now + UnityEngine.Random.Range(JumpMin, JumpMax);
                // The integer overload excludes 3, so each heart becomes 0, 1 or 2 half hearts.
                value[i] = UnityEngine.Random.Range(0, 3);
                glitchUntil[i] = now + GlitchTime;
            }
        }

        internal static void Draw(int slot, float x, float y)
        {
            if (full == null && !artTried)
            {
                // Set before loading so missing files are looked for only once, not every frame.
                artTried = true;
                string dir = Path.Combine(HNRMenu.Dir, "characters", "popbob");
                full = MinerPickaxe.Load(Path.Combine(dir, "heart_troll_full.png"));
                half = MinerPickaxe.Load(Path.Combine(dir, "heart_troll_half.png"));
                container = MinerPickaxe.Load(Path.Combine(dir, "heart_troll_container.png"));
                glitch = MinerPickaxe.Load(Path.Combine(dir, "heart_troll_glitch.png"));
            }
            // Apart from a hit or reroll, each heart also glitches at random on about 0.6% of
            // frames.
            bool glitching = Time.time < glitchUntil[slot] || UnityEngine.Random.value < 0.006f;
            if (glitching) { x += UnityEngine.Random.Range(-1, 2); y += UnityEngine.Random.Range(-1, 2); }
            MCAssets.Blit(container, x, y, 9f, 9f);
            // a glitching heart shows a random sprite for the frame, shifted off its cell by a pixel
            if (glitching && UnityEngine.Random.value < 0.5f)
            { MCAssets.Blit(UnityEngine.Random.value < 0.5f ? glitch : UnityEngine.Random.value < 0.5f ? full : half, x, y, 9f, 9f); return; }
            // The small bias stops float noise just above a whole step from rounding up to the
            // next sprite.
            int steps = Mathf.CeilToInt(value[slot] - 0.001f);
            if (steps >= 2) MCAssets.Blit(full, x, y, 9f, 9f);
            else if (steps == 1) MCAssets.Blit(half, x, y, 9f, 9f);
        }
    }
}
