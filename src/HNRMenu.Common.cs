/*
 * Small types and state shared by the menu's pages: the rows read from the game's mode buttons,
 * the per-square spring state of the picker windows, and the mode page's turn animation and
 * labels.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved {
    public partial class HNRMenu {

        private sealed class ModeRow { internal M_Gamemode mode; internal string category, name, hint; internal string[] lines; internal bool unlocked; }
        /// <summary>
        /// scale and scaleVel form a spring that AdvWindow integrates; shake decays toward zero and
        /// drives a sideways wobble.
        /// </summary>
        private sealed class Hung { internal float scaleVel, shake, scale = 1f; }
        private readonly List<Hung> cHung = new List<Hung>(), rHung = new List<Hung>();

        // When each taken curse was first shown in the loadout line, for its pop.
        private readonly Dictionary<string, float> takenAt = new Dictionary<string, float>();
        /// <summary>
        /// Scratch list used by RunLine to drop entries from takenAt without changing it while it
        /// is enumerated.
        /// </summary>
        private readonly List<string> takenGone = new List<string>();
        /// <summary>
        /// Identifies the hovered square across both windows as keyBase + index; -1 when nothing is
        /// hovered.
        /// </summary>
        private int advHoverKey = -1;

        // The mode icon's turn and bounce.
        private float mFlip = 1f, mScale = 1f;
        /// <summary>
        /// -1 means not yet synced, and DrawMode then starts on the chosen side without a turn.
        /// </summary>
        private int mShown = -1;
        private const float FlipTime = 0.34f;
        private static readonly string[] RunModeName = { "Normal", "Hardcore" };
        private static readonly string[] RunModeAbout = { "The regular experience.", "You wont survive." };
        private static readonly Color HardRed = new Color(1f, 0.33f, 0.33f);
        /// <summary>
        /// One reusable array for the mode tip, filled just before each use.
        /// </summary>
        private static readonly string[] mTipLines = new string[2];
    }
}
