/*
 * Sizes shared by the picker windows, hover boxes and loadout line, and the picker art, which
 * LoadAdvancementArt loads once into these static fields.
 */
using UnityEngine;

namespace HerobrineNotRemoved {
    public partial class HNRMenu {

        // Sizes in the advancements layout.
        private const float LSum = 16f;
        /// <summary>
        /// Squares are AFrame wide and placed AStep apart, leaving 4 units between neighbours.
        /// </summary>
        private const float AStep = 30f;
        private const float AFrame = 26f;
        private const float APad = 8f;
        private const float ABL = 9f;
        private const float ABT = 18f;
        private const float ABR = 9f;
        private const float ABB = 9f;
        private const float AScroll = 16f;

        private static Texture2D advWindow, advNether, advEnd;
        private static Texture2D advChOn, advChOff, advGoOn, advGoOff;
        private static Texture2D advBoxOn, advBoxOff, advTitleBox;
        private static Texture2D advScroll, advScrollOff;
    }
}
