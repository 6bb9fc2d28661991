/*
 * Defines the Unit character's id, its two status effects and a check that a player is the local
 * player playing as Unit.
 */
using System.IO;

namespace HerobrineNotRemoved
{
    // The Unit character: his two effects and the check whether the local
    // player is playing as him.
    internal static class Unit
    {
        internal const string Id = "unit";

        /// <summary>
        /// Marked not harmful, and its icon path is built from Id, so the files sit in that
        /// character's folder.
        /// </summary>
        internal static readonly MCEffect AncientResin = new MCEffect
        {
            id = "ancient_resin", name = "Ancient Resin", harmful = false,
            about = new[]
            {
                "The blade in his left hand keeps it from gripping terrain.",
                "It bites into walls and cuts down foes.",
                "It can still hold things, with help from the other hand.",
            },
            iconFile = Path.Combine("..", "hnr", "characters", Id, "effect_ancient_resin.png"),
        };

        /// <summary>
        /// Marked harmful, in contrast to AncientResin.
        /// </summary>
        internal static readonly MCEffect StiffLimbs = new MCEffect
        {
            id = "stiff_limbs", name = "Stiff Limbs", harmful = true,
            about = new[]
            {
                "Old wood was never meant to bend.",
                "Every tool feels heavy in his hands.",
            },
            iconFile = Path.Combine("..", "hnr", "characters", Id, "effect_stiff_limbs.png"),
        };

        internal const float StiffFatigue = 2f;

        /// <summary>
        /// Requires both that the player is the current ENT_Player.playerObject and that
        /// HNRCharacters.IdOf reports Id, so other players never match.
        /// </summary>
        internal static bool Is(ENT_Player pl)
        {
            return pl != null && pl == ENT_Player.playerObject && HNRCharacters.IdOf(pl) == Id;
        }
    }
}
