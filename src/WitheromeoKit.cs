using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Witheromeo's body: its status effects, a quarter off damage it didn't deal itself,
    // encumbrance at 0.7, and jump and claw-climb at 0.8. Meals: WitheromeoFood.cs.
    internal static class WitheromeoKit
    {
        /// <summary>
        /// Gravity and Grip are declared here but no patch in this file reads them.
        /// </summary>
        internal const float Gravity = 0.1f, Walk = 0.7f, Jump = 0.8f, Climb = 0.8f, Guard = 0.75f, Grip = 0.8f;
        internal const string SelfTag = "witheromeo_self";
        /// <summary>
        /// Only the local player, and only while the mod toggle is on and the character is
        /// Witheromeo.
        /// </summary>
        internal static bool On(ENT_Player pl) { return ModToggle.On && pl != null && pl == ENT_Player.playerObject && Witheromeo.Is(pl); }

        // the status effects shown for the character, their icons in its own folder
        internal static readonly MCEffect Deformed = new MCEffect { id = "witheromeo_deformed", name = "Deformed",
            about = new[] { "Cannot wear armor." }, iconFile = Path.Combine("..", "hnr", "characters", "witheromeo", "effect_deformed.png"), harmful = true };
        internal static readonly MCEffect Heavy = new MCEffect { id = "witheromeo_heavy", name = "Heavy",
            about = new[] { "The world pulls it down harder.", "It walks, jumps and climbs slower." },
            iconFile = Path.Combine("..", "hnr", "characters", "witheromeo", "effect_heavy.png"), harmful = true };
        internal static readonly MCEffect Storm = new MCEffect { id = "witheromeo_storm", name = "Wither Storm",
            about = new[] { "It can fly at the cost of its essence.", "It cannot regenerate on its own.", "It must consume mass to heal." },
            iconFile = Path.Combine("..", "hnr", "characters", "witheromeo", "effect_storm.png"), harmful = false };

        // a quarter off any damage it didn't deal itself, run early so later prefixes see the reduced amount
        [HarmonyPatch(typeof(ENT_Player), "Damage"), HarmonyPriority(Priority.High)]
        private static class GuardPatch
        {
            static void Prefix(ENT_Player __instance, Damageable.DamageInfo info)
            {
                if (info == null || info.amount <= 0f || !On(__instance)) return;
                // Damage it dealt itself, or damage tagged as its own, passes through whole.
                if (info.sourceEntity == __instance || (info.tags != null && info.tags.Contains(SelfTag))) return;
                // A hit of 20 lands as 15.
                info.amount *= Guard;
            }
        }
        // the encumbrance figure scaled while it is the local player
        [HarmonyPatch(typeof(Inventory), "GetEncumberance")]
        private static class WalkPatch
        {
            /// <summary>
            /// Scales the inventory's encumbrance result, so it applies whenever the local player
            /// is Witheromeo, whatever inventory asks.
            /// </summary>
            static void Postfix(ref float __result) { if (On(ENT_Player.playerObject)) __result *= Walk; }
        }
        // a jump at 0.8 of its height, the height put back afterwards
        [HarmonyPatch(typeof(ENT_Player), "Jump")]
        private static class JumpPatch
        {
            static void Prefix(ENT_Player __instance, out float __state)
            {
                // -1 marks "not changed", so the postfix restores the height only when the prefix
                // altered it.
                __state = -1f;
                if (On(__instance)) { __state = __instance.jumpHeight; MCEffects.ScaleJump(__instance, Jump); }
            }
            /// <summary>
            /// Putting the height back keeps each jump at 0.8 of the stored height instead of
            /// shrinking it jump after jump.
            /// </summary>
            static void Postfix(ENT_Player __instance, float __state) { if (__state >= 0f) MCEffects.RestoreJump(__instance); }
        }
        // a claw-climb: the velocity change made while hanging and the returned value both at 0.8
        [HarmonyPatch(typeof(ENT_Player), "Hang")]
        private static class ClimbPatch
        {
            static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");
            /// <summary>
            /// The velocity before Hang is kept so only the change Hang makes is scaled.
            /// </summary>
            static void Prefix(ENT_Player __instance, out Vector3 __state) { __state = Vel(__instance); }
            static void Postfix(ENT_Player __instance, Vector3 __state, ref Vector3 __result)
            {
                if (!On(__instance)) return;
                // Only Hang's own velocity change shrinks: a change of 5 becomes 4, and the prior
                // velocity is left alone.
                Vel(__instance) = __state + (Vel(__instance) - __state) * Climb;
                __result *= Climb;
            }
        }
    }
}
