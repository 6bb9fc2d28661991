/*
 * Builds field-access delegates once, when the class is first used, and then reads or writes the
 * game's private fields through them. The getters return false for a null object, and SetPrimed
 * does nothing on null.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace HerobrineNotRemoved
{
    // The game's private fields - the asset databases, a gun's primed state and an item's
    // cosmetic flag - reached through one class.
    internal static class GameCompat
    {
        /// <summary>
        /// A static field, so the delegate takes no instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<CL_AssetManager.WKDatabaseHolder>> DatabasesRef =
            AccessTools.StaticFieldRefAccess<List<CL_AssetManager.WKDatabaseHolder>>(
                AccessTools.Field(typeof(CL_AssetManager), "databases"));

        internal static List<CL_AssetManager.WKDatabaseHolder> Databases => DatabasesRef();

        private static readonly AccessTools.FieldRef<HandItem_Shoot, bool> PrimedRef =
            AccessTools.FieldRefAccess<HandItem_Shoot, bool>("primed");

        internal static bool GetPrimed(HandItem_Shoot h) => h != null && PrimedRef(h);

        internal static void SetPrimed(HandItem_Shoot h, bool value)
        {
            if (h != null)
            {
                // Writes through the reference straight into the gun's private field.
                PrimedRef(h) = value;
            }
        }

        private static readonly AccessTools.FieldRef<Item, bool> CosmeticRef =
            AccessTools.FieldRefAccess<Item, bool>("isCosmetic");

        internal static bool IsCosmetic(Item i) => i != null && CosmeticRef(i);
    }
}
