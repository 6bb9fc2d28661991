/*
 * Holds the confirm, loading and legend pages. The confirm page offers to continue or start over a
 * mode's saved run. The loading page shows during the frames before Update starts the run. The
 * legend page scrolls a story from legend.txt up the screen and returns to the title once it has
 * passed.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved {
    public partial class HNRMenu {

        /// <summary>
        /// Heights of the bands above and below each framed page's content.
        /// </summary>
        private const float Header = 33f, Footer = 36f;

        private void DrawConfirm(Event e) {
            Backdrop(0.24f);
            // With no mode to confirm, the page returns to the world list.
            if (confirmMode == null) { GoTo(Screen.NewWorld); return; }
            var existing = SavedOf(confirmMode);
            // The buttons sit at least 130 units down, and lower on tall screens.
            float y = Mathf.Max(130, H / 6f + 96);
            // When SavedOf finds the run, it can be continued. When it finds nothing, for example
            // for a competitive mode, the page only asks whether to start over.
            if (existing != null) {
                // A kept run: take it back, or start over in its place.
                if (e.type == EventType.Repaint)
                {
                    Centered("Continue your world?", 70, Color.white);
                    Centered("You have a run of " + ModeName(confirmMode) + " saved, as " + existing.who.name + ".", 90, new Color(0.63f, 0.63f, 0.63f));
                    Centered("Starting over will erase it.", 102, new Color(0.63f, 0.63f, 0.63f));
                }
                if (Button(new Rect(W / 2 - 155, y, 150, 20), "Continue", true)) TakeUp(existing);
                // Start Over keeps confirmMode, so Load treats this as a new run of the same mode.
                if (Button(new Rect(W / 2 + 5, y, 150, 20), "Start Over", true)) Load();
                if (Button(new Rect(W / 2 - 75, y + 24, 150, 20), "Cancel", true)) { confirmMode = null; GoTo(Screen.NewWorld); }
                return;
            }
            if (e.type == EventType.Repaint)
            {
                Centered("Start a new world?", 70, Color.white);
                Centered("You have a saved run of " + ModeName(confirmMode) + ".", 90, new Color(0.63f, 0.63f, 0.63f));
                Centered("Starting over will erase it.", 102, new Color(0.63f, 0.63f, 0.63f));
            }
            if (Button(new Rect(W / 2 - 155, y, 150, 20), "Yes", true)) Load();
            if (Button(new Rect(W / 2 + 5, y, 150, 20), "Cancel", true)) { confirmMode = null; GoTo(Screen.NewWorld); }
        }

        private void DrawLoading() {
            Backdrop(0.20f);
            // Repaint only; Update does the actual work.
            if (Event.current.type != EventType.Repaint) return;
            Centered(continuing != null ? "Loading world..." : "Loading terrain...", H / 2 - 20, Color.white);
            // Names the saved run's character when continuing, and the selected character
            // otherwise.
            string secondLine = "as " + (continuing != null ? continuing.who.name : HNRCharacters.Selected.name);
            Centered(secondLine, H / 2 - 6, new Color(0.63f, 0.63f, 0.63f));
        }

        // ================================================================
        // Legend: the story, scrolling up under the title
        // ================================================================

        private float legendScroll, legendTarget;
        /// <summary>
        /// legendScroll is the eased offset and legendTarget where it is heading; legendDone makes
        /// the return to the title happen once.
        /// </summary>
        private bool legendDone;
        private List<(string, Color)> legend;

        // legend.txt, wrapped: "#" lines are skipped, "H " and "M " lines are spoken
        // lines in their speaker's colour, {NAME} is the chosen character.
        private List<(string, Color)> LegendLines() {
            var lines = new List<(string, Color)>();
            string path = Path.Combine(Dir, "legend.txt");
            // Without the file, the legend is a single "..." line.
            string[] raw = File.Exists(path) ? File.ReadAllLines(path) : new[] { "..." };
            var who = HNRCharacters.Selected;
            // callName is used in place of the name when it is set.
            string name = who.callName ?? who.name;
            foreach (string line in raw) {
                if (line.StartsWith("#")) continue;
                string text = line.TrimEnd().Replace("{NAME}", name);
                Color col = Telling;
                if (text.StartsWith("H ")) { col = HerobrineSays; text = text.Substring(2); }
                else if (text.StartsWith("M ")) { col = MotherSays; text = text.Substring(2); }
                // Empty lines are kept as blank entries, each leaving a 12-unit gap.
                if (text.Length == 0) { lines.Add(("", col)); continue; }
                string cur = "";
                foreach (string word in text.Split(' ')) {
                    string next = cur.Length == 0 ? word : cur + " " + word;
                    // Words wrap at 256 units, the width of the column the page draws them in.
                    if (MCFont.Width(next) > 256 && cur.Length > 0) {
                        lines.Add((cur, col));
                        cur = word;
                    } else cur = next;
                }
                if (cur.Length > 0) lines.Add((cur, col));
            }
            return lines;
        }

        private void DrawLegend(Event e) {
            if (legend == null) legend = LegendLines();
            // The title's height per unit of width, or 0.31 when the title is missing.
            float titleH = title != null ? (float)title.height / title.width : 0.31f;
            // The total scroll distance: the start below the screen, the title, a gap, 12 px per
            // line, and 21 px more, so the last line gets past the 20 px above the top where the
            // page returns.
            float length = H + 50f + 256f * titleH + 40f + legend.Count * 12f + 21f;
            if (e.type == EventType.ScrollWheel) {
                // The wheel moves the target 12 units per wheel unit, clamped to the full length.
                legendTarget = Mathf.Clamp(legendTarget + e.delta.y * 12f, 0f, length);
                e.Use();
            }
            if (e.type == EventType.Repaint) {
                // Space speeds it up, with Ctrl even more.
                bool fast = Input.GetKey(KeyCode.Space);
                bool faster = fast && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
                float dt = Time.unscaledDeltaTime;
                // The target creeps up 10 units a second: 5 times faster with Space, and 15 times
                // with Ctrl as well. The drawn offset eases after it at rate 10.
                legendTarget = Mathf.Min(length, legendTarget + dt * 20f * 0.5f * (faster ? 15f : fast ? 5f : 1f));
                legendScroll = Mathf.Lerp(legendScroll, legendTarget, 1f - Mathf.Exp(-10f * dt));
            }
            float titleY = H + 50f - legendScroll;
            float textY = titleY + 256f * titleH + 40f;
            // This check runs on every event, before the repaint-only drawing.
            if (textY + legend.Count * 12f < -20f && !legendDone) {
                legendDone = true;
                GoTo(Screen.Title);
            }
            if (e.type != EventType.Repaint) return;

            var ground = Ground;
            if (ground != null) {
                // The ground scrolls at half the text's speed, wrapping every 32-unit tile.
                float d = legendScroll * 0.5f % 32f;
                GUI.color = new Color(0.2f, 0.2f, 0.2f, 1f);
                GUI.DrawTextureWithTexCoords(new Rect(0f, -d, W, H + 32f), ground, new Rect(0f, 0f, W / 32f, (H + 32f) / 32f));
                GUI.color = Color.white;
            }
            GUI.DrawTexture(new Rect(-W * 0.1f, -H * 0.1f, W * 1.2f, H * 1.2f), vignette);

            // Lines fade in at the bottom edge and out at the top.
            float edge = Mathf.Max(30f, H * 0.2f);
            float Seen(float top, float r) =>
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((top + r) / edge)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((H - top) / edge));
            // Each of the first edge rows at the top and bottom gets a black line with alpha 0.9 *
            // k^2, darkening toward the screen edge.
            for (int i = 0; i < edge; i++) {
                float k = 1f - i / edge;
                MCAssets.Fill(0f, i, W + 1f, 1f, new Color(0f, 0f, 0f, k * k * 0.9f));
                MCAssets.Fill(0f, H - 1f - i, W + 1f, 1f, new Color(0f, 0f, 0f, k * k * 0.9f));
            }
            float x = Mathf.Floor(W / 2f - 128f);
            float th = 256f * titleH;
            if (title != null && titleY < H && titleY + th > 0f) {
                // The title fades by its centre, using half its height as its reach.
                GUI.color = new Color(1f, 1f, 1f, Seen(titleY + th * 0.5f, th * 0.5f));
                GUI.DrawTexture(new Rect(x, Mathf.Floor(titleY), 256f, th), title);
                GUI.color = Color.white;
            }
            for (int i = 0; i < legend.Count; i++) {
                float ly = Mathf.Floor(textY + i * 12f);
                // Off-screen and blank lines are skipped; blank ones still take up their 12 units.
                if (ly < -12f || ly > H || legend[i].Item1.Length == 0) continue;
                Color col = legend[i].Item2;
                col.a = Seen(ly, 8f);
                if (col.a > 0.01f) MCFont.Draw(legend[i].Item1, x, ly, col, true);
            }
        }
    }
}
