/*
 * Holds the Unit character's id and two status effects as static MCEffect values, each icon path
 * built from the id with Path.Combine. Is matches only a player that is ENT_Player.playerObject
 * and whose character id equals Id.
 */
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>The Unit character and his two effects.</summary>
    internal static class Unit
    {
        /// <summary>
        /// Both effect icon paths use this as a folder name, so changing it changes where their
        /// icons are looked for.
        /// </summary>
        internal const string Id = "unit";

        internal static readonly MCEffect AncientResin = new MCEffect
        {
            id = "ancient_resin", name = "Ancient Resin",
            about = new[] { "The blade in his left hand keeps it from gripping terrain.", "It bites into walls and cuts down foes.", "It can still hold things, with help from the other hand." },
            iconFile = Path.Combine("..", "hnr", "characters", Id, "effect_ancient_resin.png"), harmful = false,
        };

        /// <summary>
        /// Unlike AncientResin, this effect is flagged harmful.
        /// </summary>
        internal static readonly MCEffect StiffLimbs = new MCEffect
        {
            id = "stiff_limbs", name = "Stiff Limbs",
            about = new[] { "Old wood was never meant to bend.", "Every tool feels heavy in his hands." },
            iconFile = Path.Combine("..", "hnr", "characters", Id, "effect_stiff_limbs.png"), harmful = true,
        };

        internal const float StiffFatigue = 2f;
        internal static bool Is(ENT_Player pl) => pl != null && pl == ENT_Player.playerObject && HNRCharacters.IdOf(pl) == Id;
    }
}
