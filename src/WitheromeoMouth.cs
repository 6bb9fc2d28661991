/*
 * Runs the hold-to-pick stance menu for the mouth slot. While the button is held, KeyFrame tracks
 * a scrolled choice among the stances; on release it switches to that stance unless the beam is
 * busy. KeyFrame stamps the frame it last ran, and DrawScreen closes the picker once that stamp is
 * more than two frames old. Otherwise DrawScreen draws the backdrop, the chosen name, the icon row
 * and a scroll hint.
 */
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // what the secondary ability does, under the mouth slot: hold to open
    // the stance picker, scroll to choose, let go to take it.
    internal sealed class WitheromeoMouth : Ability
    {
        internal override bool Of(ENT_Player pl) => Witheromeo.Is(pl);
        internal override Texture2D Icon => WitheromeoStances.Icon(WitheromeoStances.Current);
        internal override bool Use(ENT_Player pl) => false;   // it's a hold, not a use
        internal override bool Held => true;                  // the picker needs the button down

        private bool open;
        private int chosen;
        private int lastFrame;

        /// <summary>
        /// Returns false while the picker is closed and true while it is open, including the frame
        /// it closes on. A release or a lost hold commits the choice.
        /// </summary>
        internal override bool KeyFrame(ENT_Player pl, bool down, bool held, bool up, float wheel)
        {
            if (down && !open)
            {
                open = true;
                // open it focused on the current one
                chosen = (int)WitheromeoStances.Current;
            }
            if (!open) return false;
            lastFrame = Time.frameCount;

            int n = WitheromeoStances.Count;
            // Scrolling down steps forward and scrolling up steps back, wrapping at both ends.
            // Adding n before the second modulo undoes C#'s negative remainder: with n = 3, chosen
            // 0 and the wheel up, ((-1 % 3) + 3) % 3 = 2.
            if (wheel != 0f) chosen = ((chosen + (wheel < 0 ? 1 : -1)) % n + n) % n;

            if (up || !held)
            {
                open = false;
                WStance pick = (WStance)chosen;
                if (pick != WitheromeoStances.Current)
                {
                    if (WitheromeoBeam.Busy) Abilities.Deny();   // can't swap mid-gather
                    else { WitheromeoStances.Take(pick); Abilities.Pop(); }
                }
            }
            return true;
        }

        private static Texture2D bg, slot, selection;
        private static bool artTried;

        internal override void DrawScreen(float w, float h)
        {
            if (!open) return;
            // Closes the picker if KeyFrame has not run for more than two frames, so it cannot
            // linger once input stops reaching it.
            if (Time.frameCount - lastFrame > 2) { open = false; return; }

            if (bg == null && !artTried)
            {
                // The art is tried once only. A missing file leaves its texture null, and a null
                // backdrop is simply not drawn.
                artTried = true;
                string d = Path.Combine(HNRMenu.Dir, "characters", "witheromeo");
                bg = MinerPickaxe.Load(Path.Combine(d, "stance_bg.png"));
                slot = MinerPickaxe.Load(Path.Combine(d, "stance_slot.png"));
                selection = MinerPickaxe.Load(Path.Combine(d, "stance_selection.png"));
            }

            // centred on the screen
            int cx = (int)w / 2, cy = (int)h / 2;
            if (bg != null)
                MCAssets.Blit(bg, cx - 62, cy - 31 - 27, 0, 0, 125, 75);

            // name above the row of slots
            string title = WitheromeoStances.Names[chosen];
            MCFont.Draw(title, cx - MCFont.Width(title) / 2, cy - 31 - 20, Color.white, true);

            int n = WitheromeoStances.Count;
            // Each slot is 26 wide with a 5 pixel gap, so a row of n slots is n*31 - 5 wide. For
            // three stances that is 88, so the row starts 44 left of centre.
            int rowW = n * 31 - 5;
            for (int i = 0; i < n; i++)
            {
                int x = cx - rowW / 2 + i * 31, y = cy - 31;
                MCAssets.Blit(slot, x, y, 26, 26);
                MCAssets.Blit(WitheromeoStances.Icon((WStance)i), x + 5, y + 5, 16, 16);
                if (i == chosen) MCAssets.Blit(selection, x, y, 26, 26);
            }

            // the hint, cyan key then white verb
            const string key = "[ Scroll ]", verb = " Next";
            int kw = MCFont.Width(key), vw = MCFont.Width(verb);
            int ux = cx - (kw + vw) / 2, uy = cy + 5;
            MCFont.Draw(key, ux, uy, new Color(85 / 255f, 1f, 1f), true);
            MCFont.Draw(verb, ux + kw, uy, Color.white, true);
        }
    }
}
