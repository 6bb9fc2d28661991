using UnityEngine;

namespace HerobrineNotRemoved
{
    // the thing's Q: swaps which of its two arms is up. usable once the arms
    // are built and outside a dungeon; the icon shows the arm that is set.
    internal class ThingSwap : Ability
    {
        private static Texture2D inner, outer;

        /// <summary>
        /// Offered only while the arms are built and no dungeon is running.
        /// </summary>
        internal override bool Of(ENT_Player pl) => ThingArms.Built && !Dungeon.Active;

        /// <summary>
        /// The two textures load on first use and are cached, so only the icon for the arm
        /// currently set is ever read from disk.
        /// </summary>
        internal override Texture2D Icon => ThingArms.Set == 1
            ? (outer != null ? outer : outer = CharTex("thing", "ability_outer.png"))
            : (inner != null ? inner : inner = CharTex("thing", "ability_inner.png"));

        internal override float Cooling => ThingArms.Cooling;

        internal override bool Use(ENT_Player pl) => ThingArms.Swap();
    }
}
