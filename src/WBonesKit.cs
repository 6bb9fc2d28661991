using System;
using HarmonyLib;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// W. Bones as a body: a wither skeleton never hungers, heals as the game heals, is let be by
    /// the undead, is spared the Wither's curse and tires a little faster on a wall; a sword in his
    /// hand hits harder than any other tool, and guards while it charges (SwordGuard).
    /// </summary>
    internal static class WBonesKit
    {
        /// <summary>How much harder his blows land with a sword.</summary>
        internal const float SwordMelee = 1.25f;

        /// <summary>Only the local player, while the mod is on and he wears W. Bones's perk.</summary>
        internal static bool Is(ENT_Player pl) =>
            ModToggle.On && pl != null && pl == ENT_Player.playerObject && pl.HasPerk(MinerBuilder.WBonesPerkId);

        internal static readonly MCEffect Undead = new MCEffect
        {
            id = "wbones_undead", name = "Undead",
            about = new[] { "Never hungers; the undead leave him be.", "The Wither's curse passes him by.",
                "Climbing tires him a little faster." },
            iconFile = "undead.png", harmful = false,
        };

        internal static readonly MCEffect AncientTactics = new MCEffect
        {
            id = "ancient_tactics", name = "Ancient Tactics",
            about = new[] { "A sword in his hand hits harder,", "and held back, it guards him from the front." },
            iconFile = "ancient_tactics.png", harmful = false,
        };

        /// <summary>
        /// The item whose melee blow is landing now, set for the length of the game's Hit, so the
        /// damage it makes (MCEffects' melee scaling) knows what dealt it. Null between blows.
        /// </summary>
        internal static Item SwingingItem;

        /// <summary>His blows with a sword land SwordMelee times as hard; anything else, or anyone else, as is.</summary>
        internal static float MeleeScale(ENT_Player pl, Item weapon)
        {
            if (weapon == null || !Is(pl)) return 1f;
            bool sword = MinerPickaxe.TierOf(weapon)?.kind == MinerPickaxe.Kind.Sword
                || MCData.Def(MCItems.IdOf(weapon))?.tool == "sword";
            return sword ? SwordMelee : 1f;
        }

        [HarmonyPatch(typeof(HandItem_Melee), "Hit")]
        private static class Swinging
        {
            private static void Prefix(HandItem_Melee __instance) => SwingingItem = __instance != null ? __instance.item : null;
            private static Exception Finalizer(Exception __exception) { SwingingItem = null; return __exception; }
        }
    }
}
