/*
 * Draws the title page: the title with its tilted splash, a Continue button for the newest saved
 * run, the page buttons, and the selected character's card beside them when it fits. TitleUp lets
 * other code ask whether this page is open and settled on screen.
 */
using UnityEngine;

namespace HerobrineNotRemoved {
    public partial class HNRMenu {

        // ================================================================
        // Screens
        // ================================================================
        internal static bool TitleUp => instance != null
                                        && instance.screen == Screen.Title && instance.fade <= 0.001f && instance.fadeTarget <= 0f
                                        && Time.unscaledTime - instance.openedAt >= 1.2f;

        private void DrawTitle(Event e) {
            Backdrop(0.34f);
            float a = WidgetAlpha;
            // 0.31 is the aspect used when the title is missing.
            float titleH = title != null ? (float)title.height / title.width : 0.31f;
            float top = Mathf.Clamp(H * 0.06f, 8f, 24f);

            var newest = Newest();
            float resume = newest != null ? 24f : 0f;

            // The title takes whatever room the buttons below leave it.
            float tw = Mathf.Min(256f, W - 40f, (H - top - 40f - 124f - resume - 10f) / titleH);
            // Example with the fallback aspect, H = 270 and no saved run: top is 16.2, and (270 -
            // 16.2 - 40 - 124 - 10) / 0.31 ≈ 257, so the 256 cap applies. The title is never
            // narrower than 120.
            tw = Mathf.Max(tw, 120f);
            float th = tw * titleH;
            float hintTop = top + th + 40f;

            float baseX = Mathf.Floor(W / 2 - 100);
            if (e.type == EventType.Repaint && title != null) {
                GUI.color = new Color(1, 1, 1, a);
                GUI.DrawTexture(new Rect(Mathf.Floor(W / 2 - tw / 2), top, tw, th), title);
                // The splash text pulses, tilted at the title's corner.
                float s = 1.8f - Mathf.Abs(Mathf.Sin(Time.unscaledTime % 1f * Mathf.PI * 2f)) * 0.1f;
                // |sin| peaks twice a second, so the splash swings between scales 1.7 and 1.8. It
                // is then shrunk to fit about 100 units (at most 0.75) and scaled with the title's
                // size between 0.6 and 1.
                s *= Mathf.Min(100f / (MCFont.Width(splash) + 32f), 0.75f) * Mathf.Clamp(tw / 256f, 0.6f, 1f);
                var m = GUI.matrix;
                var pivot = new Vector2(W / 2 + tw * 0.44f, top + th - 2);
                // The matrix rotates by -20 degrees around a point near the title's lower right.
                // The text is centred on that point, and the old matrix is then restored.
                GUI.matrix = m * Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, -20), new Vector3(s, s, 1));
                MCFont.Draw(splash, -MCFont.Width(splash) / 2f, -4, new Color(1, 1, 0, a), true);
                GUI.matrix = m;
                GUI.color = Color.white;
            }

            // The most recent saved run, named with its mode where that fits.
            if (newest != null) {
                string line = "Continue as " + newest.who.name;
                // The mode name is added only outside the campaign, and only when the whole line
                // fits in 190 units.
                if (!HNRStart.IsCampaign(newest.mode) && MCFont.Width("Continue " + ModeName(newest.mode) + " as " + newest.who.name) <= 190)
                    line = "Continue " + ModeName(newest.mode) + " as " + newest.who.name;
                if (Button(new Rect(baseX, hintTop, 200, 20), line, true)) TakeUp(newest);
                hintTop += 24f;
            }

            if (Button(new Rect(baseX, hintTop, 200, 20), "New World", true)) GoTo(Screen.NewWorld);
            if (Button(new Rect(baseX, hintTop + 24, 200, 20), "Characters", true)) GoTo(Screen.Characters);
            if (Button(new Rect(baseX, hintTop + 48, 200, 20), "Achievements", true)) GoTo(Screen.Achievements);
            if (Button(new Rect(baseX, hintTop + 72, 200, 20), "Legend", true)) GoTo(Screen.Legend);
            // This button sits 32 below the previous one rather than 24.
            if (Button(new Rect(baseX, hintTop + 104, 200, 20), "Back to White Knuckle", true)) GoTo(Screen.Closed);

            if (e.type == EventType.Repaint)
                MCFont.Draw("4.0.2", 2, H - 10, new Color(1, 1, 1, a), true);

            // The selected character's card beside the buttons, where there is room.
            var hero = HNRCharacters.Selected;
            float pw = 108f, ph = Mathf.Round(pw * 0.706f);
            // A 76x108 card, centred on the 124-unit button stack and placed left of the buttons.
            // It is skipped when it would come within 4 units of the left edge.
            var r = new Rect(baseX - ph - 12, Mathf.Floor(hintTop + (124 - pw) / 2), ph, pw);
            if (r.x >= 4 && e.type == EventType.Repaint) DrawCard(r, hero, a, false, false);
        }
    }
}
