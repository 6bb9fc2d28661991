/*
 * Keeps a per-run bonus of up to two heart points for the local player, stored in a game flag and
 * drawn as troll hearts. Grant sets the flag and fills the bonus. Tick rerolls it every four to
 * six TrollClock seconds, Feed tops it up, and the Harmony prefix on ENT_Player.Damage spends it
 * before health. Each change opens a short glitch window that Draw hands to BobHearts.DrawTroll.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    internal static class CheatersBlessing
    {
        internal const string Id = "cheaters_blessing";
        internal const string Title = "Cheater's Blessing";
        private const string Flag = "hnr-cheaters-blessing";

        /// <summary>
        /// JumpMin and JumpMax bound the TrollClock seconds between rerolls; GlitchTime is in
        /// unscaled seconds.
        /// </summary>
        private const float JumpMin = 4f, JumpMax = 6f, GlitchTime = .35f;

        /// <summary>
        /// Bonus in heart units on a scale where maxHealth counts as 20, kept between 0 and 2.
        /// </summary>
        private static float value = 2f;
        private static float nextJump;
        private static float glitchUntil;
        private static int onFrame = -1;
        private static bool on;

        private static Texture2D icon;
        internal static Texture2D Icon => icon != null
            ? icon : icon = MinerPickaxe.Load(Path.Combine(Relics.Dir, Id, "icon.png"));

        internal static bool On {
            get {
                // The flag lookup runs at most once per frame, and any exception reads as off.
                if (onFrame != Time.frameCount) {
                    onFrame = Time.frameCount;
                    try { on = MinerInv.Active && CL_GameManager.HasActiveFlag(Flag, false); }
                    catch { on = false; }
                }
                return on;
            }
        }

        internal static bool Mine(ENT_Player pl) {
            // Only the local player object counts.
            if (pl == null || pl != ENT_Player.playerObject || !On) return false;
            string id = HNRCharacters.IdOf(pl);       // bobs keep their hearts
            return id != "popbob" && id != "twisted_bob";
        }

        internal static void Grant() {
            try { CL_GameManager.SetGameFlag(Flag, true, "", false, false); }
            catch (Exception e) { Plugin.Log.LogWarning("[blessing] flag: " + e.Message); }
            // Stamping this frame makes On return true for the rest of the frame without querying
            // the flag again.
            on = true; onFrame = Time.frameCount;
            value = 2f;
            nextJump = TrollClock.Now + UnityEngine.Random.Range(JumpMin, JumpMax);
            glitchUntil = Time.unscaledTime + GlitchTime;
            Plugin.Log.LogInfo("[blessing] the run is blessed: one trollface more");
        }

        /// <summary>
        /// An unknown id, or one whose `his` is not "her", gets EffectHis.
        /// </summary>
        internal static MCEffect EffectOf(string id) =>
            HNRCharacters.All.Find(c => c.id == id)?.his == "her"
                ? EffectHer : EffectHis;

        internal static readonly MCEffect EffectHis = new MCEffect {
            id = "chaotic_heart", name = "Chaotic Heart",
            about = new[] { "One of his hearts is." }, iconFile = "glitched_hearts.png", chaotic = true
        };
        internal static readonly MCEffect EffectHer = new MCEffect {
            id = "chaotic_heart", name = "Chaotic Heart",
            about = new[] { "One of her hearts is." }, iconFile = "glitched_hearts.png", chaotic = true
        };

        internal static void Tick(ENT_Player pl) {
            if (!Mine(pl)) return;
            float now = TrollClock.Now;
            // The second test also reschedules when nextJump is more than JumpMax ahead, for
            // example after TrollClock has gone back.
            if (now >= nextJump || nextJump > now + JumpMax) {
                nextJump = now + UnityEngine.Random.Range(JumpMin, JumpMax);
                // The int overload excludes its maximum, so the bonus becomes 0, 1 or 2.
                value = UnityEngine.Random.Range(0, 3);
                glitchUntil = Time.unscaledTime + GlitchTime;
            }
        }

        internal static void Feed(float points) {
            // Does nothing once the bonus is full; the Min keeps a top-up from going past 2.
            if (!Mine(ENT_Player.playerObject) || points <= 0f || value >= 2f) return;
            value = Mathf.Min(2f, value + points);
            glitchUntil = Time.unscaledTime + GlitchTime;
        }

        internal static void Draw(float x, float y)
            => BobHearts.DrawTroll(value, glitchUntil, x, y);

        /// <summary>For the run: the troll hearts soak first, any way they
        ///   hurt — blows on the trollface, never on the player's health.</summary>
        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        [HarmonyPriority(Priority.Low + 1)]
        private static class ShieldPatch
        {
            private static bool Prefix(ENT_Player __instance, Damageable.DamageInfo info, bool __runOriginal) {
                // If an earlier prefix already skipped the original, it stays skipped.
                if (!__runOriginal) return false;
                if (info == null || info.amount <= 0f || __instance.dead
                    || __instance.maxHealth <= 0f || !Mine(__instance))
                    return true;
                if (info.tags != null && info.tags.Contains("hnr_wither_sickness"))
                    return true;                       // the player's health counts this
                float frac = info.amount * 20f / __instance.maxHealth;
                float soak = Mathf.Min(value, frac);
                if (soak <= 0f) return true;
                value -= soak; frac -= soak;
                glitchUntil = Time.unscaledTime + GlitchTime;
                // When the hit is fully absorbed, BobHearts.Felt is called and the original is
                // skipped, so health is untouched.
                if (frac <= 1e-4f) { BobHearts.Felt(__instance, info); return false; }
                info.amount = frac * __instance.maxHealth / 20f;
                return true;
            }
        }
    }
}
