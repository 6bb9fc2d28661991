/*
 * Draws the new-world page: the tabs, a wheel-scrolled list of the current tab's modes, and the
 * Playing-as and Cancel buttons. Each row shows the mode's art, its description, and either its
 * saved run or its lock hint. Clicking an unlocked mode stores it as confirmMode, then either
 * opens the confirm page when a save exists or goes on through Load.
 */
using System.Linq;
using UnityEngine;

namespace HerobrineNotRemoved {
    public partial class HNRMenu {

        private void DrawNewWorld(Event e) {
            Backdrop(0.24f);
            // The mode list is re-read each time the page opens.
            if (rows == null || Time.unscaledTime - openedAt < 0.02f) rows = CollectModes();
            Frame("");
            float a = WidgetAlpha;
            DrawTabs(a);
            // The list fades in again after a tab switch.
            float ta = a * Mathf.Clamp01((Time.unscaledTime - tabAt) / 0.2f);
            var shown = rows.FindAll(r => TabOf(r) == worldTab);
            // Category headers only where the tab holds more than one category.
            bool sep = worldTab != 0 && shown.Select(r => r.category).Distinct().Count() > 1;
            // Non-campaign tabs begin with a note line.
            bool note = worldTab != 0;

            const float rowW = 270f;
            float x = Mathf.Floor(W / 2 - rowW / 2);
            const float top = 37f;
            float bottom = H - Footer - 2f;
            // The height sum must match the drawing: 16 for the note, 22 per category header and
            // 38 per row. For example, the note plus five rows under two headers give 16 + 44 +
            // 190 = 250.
            float total = note ? 16f : 0f;
            string last = null;
            foreach (var r in shown) {
                if (sep && r.category != last) { total += 22f; last = r.category; }
                total += 38f;
            }
            float maxScroll = Mathf.Max(0, total - (bottom - top));
            // The wheel works anywhere across the list band, moving 12 units per wheel unit.
            if (e.type == EventType.ScrollWheel && new Rect(0, top, W, bottom - top).Contains(new Vector2(mx, my))) {
                listScroll = Mathf.Clamp(listScroll + e.delta.y * 12, 0, maxScroll);
                e.Use();
            }
            listScroll = Mathf.Clamp(listScroll, 0, maxScroll);

            GUI.BeginClip(new Rect(0, top, W, bottom - top));
            float yy = -listScroll;
            // The list is drawn inside a clip that starts at top, so the pointer is shifted into
            // its coordinates. overL limits hover to the list band.
            float mxL = mx, myL = my - top;
            bool overL = my >= top && my <= bottom;
            if (note) {
                if (e.type == EventType.Repaint) {
                    string msg = "Achievements are not made in these worlds.";
                    MCFont.Draw(msg, Mathf.Floor(W / 2 - MCFont.Width(msg) / 2f), yy + 4, new Color(0.63f, 0.63f, 0.63f, ta), true);
                }
                yy += 16f;
            }
            if (shown.Count == 0 && e.type == EventType.Repaint) {
                string none = "Nothing here yet.";
                MCFont.Draw(none, Mathf.Floor(W / 2 - MCFont.Width(none) / 2f), yy + 12, new Color(0.63f, 0.63f, 0.63f, ta), true);
            }
            last = null;
            foreach (var r in shown) {
                if (sep && r.category != last) {
                    last = r.category;
                    if (e.type == EventType.Repaint) {
                        // The category between two rules.
                        string cat = r.category.ToUpperInvariant();
                        float cw = MCFont.Width(cat);
                        float ry0 = yy + 11f;
                        MCAssets.Fill(x, ry0, rowW / 2 - cw / 2 - 8, 1, new Color(0.6f, 0.6f, 0.6f, 0.6f * ta));
                        MCAssets.Fill(W / 2 + cw / 2 + 8, ry0, rowW / 2 - cw / 2 - 8, 1, new Color(0.6f, 0.6f, 0.6f, 0.6f * ta));
                        MCFont.Draw(cat, Mathf.Floor(W / 2 - cw / 2), ry0 - 4, new Color(1, 1, 0.33f, ta), true);
                    }
                    yy += 22f;
                }
                var cell = new Rect(x, yy, rowW, 36f);
                bool hov = overL && cell.Contains(new Vector2(mxL, myL));
                var save = r.unlocked ? SavedOf(r.mode) : null;
                // Rows wholly outside the band are skipped.
                if (e.type == EventType.Repaint && yy + 36f > 0f && yy < bottom - top) {
                    if (hov) {
                        MCAssets.Fill(cell.x - 1f, cell.y - 1f, cell.width + 2f, cell.height + 2f, new Color(0.5f, 0.5f, 0.5f, ta));
                        MCAssets.Fill(cell.x, cell.y, cell.width, cell.height, new Color(0f, 0f, 0f, ta));
                    }
                    var art = new Rect(cell.x + 2f, cell.y + 2f, 32f, 32f);
                    var sprite = r.mode.capsuleArt;
                    if (sprite != null && sprite.texture != null) {
                        // The centred square of the mode's capsule art.
                        var tr = sprite.textureRect;
                        // textureRect locates the sprite in its atlas. For example, a 64x32 sprite
                        // at (0, 0) in a 256x256 texture gives side 32 and u starting at 16/256.
                        float side = Mathf.Min(tr.width, tr.height);
                        var uv = new Rect((tr.x + (tr.width - side) / 2f) / sprite.texture.width, (tr.y + (tr.height - side) / 2f) / sprite.texture.height,
                            side / sprite.texture.width, side / sprite.texture.height);
                        // Locked modes are drawn darkened.
                        GUI.color = r.unlocked ? new Color(1f, 1f, 1f, ta) : new Color(0.35f, 0.35f, 0.35f, ta);
                        GUI.DrawTextureWithTexCoords(art, sprite.texture, uv);
                    } else MCAssets.Fill(art.x, art.y, 32f, 32f, new Color(0.2f, 0.2f, 0.2f, ta));
                    // The join overlay marks a hovered unlocked row and lights up when the pointer
                    // is on the art itself.
                    if (hov && r.unlocked && join != null) {
                        GUI.color = new Color(1f, 1f, 1f, ta);
                        MCAssets.Fill(art.x, art.y, 32f, 32f, new Color(0.63f, 0.63f, 0.63f, 0.5f * ta));
                        bool overArt = art.Contains(new Vector2(mxL, myL));
                        GUI.DrawTexture(art, overArt ? joinHover : join);
                    }
                    GUI.color = Color.white;
                    MCFont.Draw(r.name, cell.x + 36f, cell.y + 1f, r.unlocked ? new Color(1f, 1f, 1f, ta) : new Color(0.55f, 0.55f, 0.55f, ta), false);
                    if (r.unlocked) {
                        // With a saved run, only the first description line shows, so the saved
                        // line still fits in the 36-unit row.
                        int descLines = save != null ? Mathf.Min(1, r.lines.Length) : r.lines.Length;
                        for (int i = 0; i < descLines; i++)
                            MCFont.Draw(r.lines[i], cell.x + 36f, cell.y + 12f + i * 10, new Color(0.5f, 0.5f, 0.5f, ta), false);
                        if (save != null) {
                            string saved = "Saved as " + save.who.name + (save.area.Length > 0 ? ", " + Clean(save.area) : "");
                            // The saved line is cut to a single line of 230 units.
                            MCFont.Draw(Wrap(saved, 230f, 1).FirstOrDefault() ?? saved, cell.x + 36f, cell.y + 12f + descLines * 10, new Color(1f, 1f, 0.33f, ta), false);
                        }
                    } else {
                        MCFont.Draw("Locked", cell.x + 36f, cell.y + 12f, new Color(1f, 0.33f, 0.33f, ta), false);
                        if (r.hint.Length > 0)
                            MCFont.Draw(Wrap(r.hint, 230f, 1).FirstOrDefault() ?? "", cell.x + 36f, cell.y + 22f, new Color(0.5f, 0.5f, 0.5f, ta), false);
                    }
                }
                // The confirm page is used only when HNRStart.HasSave reports a save for the mode.
                if (hov && clicked && r.unlocked) { Play(click); confirmMode = r.mode; if (HNRStart.HasSave(r.mode)) GoTo(Screen.Confirm); else Load(); }
                yy += 38f;
            }
            GUI.EndClip();

            if (maxScroll > 0f && e.type == EventType.Repaint) {
                float sx = x + rowW + 6f;
                float sh = bottom - top;
                // The thumb is at least 32 tall.
                float thumb = Mathf.Max(32f, sh * (sh / total));
                float ty = top + (sh - thumb) * (listScroll / maxScroll);
                MCAssets.Fill(sx, top, 6f, sh, new Color(0f, 0f, 0f, a));
                MCAssets.Fill(sx, ty, 6f, thumb, new Color(0.5f, 0.5f, 0.5f, a));
                MCAssets.Fill(sx, ty, 5f, thumb - 1f, new Color(0.75f, 0.75f, 0.75f, a));
            }

            var who = HNRCharacters.Selected;
            float by = H - Footer + 8f;
            // The left button names the current character and opens the character page.
            if (Button(new Rect(W / 2f - 154f, by, 150f, 20f), "Playing as: " + who.name, true)) GoTo(Screen.Characters);
            if (Button(new Rect(W / 2f + 4f, by, 150f, 20f), "Cancel", true)) GoTo(Screen.Title);
        }
    }
}
