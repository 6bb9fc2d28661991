/*
 * Draws the achievements list and the pages that set up a new run: mode, curses and relic, and the
 * loadout line shown under the picker. Each Draw method runs once per OnGUI event. Layout and hit
 * tests run on every event, but drawing happens only on Repaint, and animations advance only when
 * the per-frame dt is above zero, which happens only on Repaint. The picker windows record their
 * hovered square in the advHover fields, and AdvHover reads them after both windows are drawn, so
 * its box paints over everything. Loaded and built textures are cached in fields and reused on
 * later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved {
    public partial class HNRMenu {

        // ================================================================
        // Achievements
        // ================================================================

        private List<Achievement> achShown;
        /// <summary>
        /// Cache key for ShownAchievements: the twisted flag, the unlocked-id list instance and its
        /// count, the achievement total and the page's opening time seen at the last rebuild. The
        /// -1 starting values force a build on first use.
        /// </summary>
        private bool achShownTwisted;
        private List<string> achShownOf;
        private int achShownUnlocked = -1, achShownAll = -1;
        private float achShownOpened = -1f;
        /// <summary>
        /// achScroll is the eased offset that is drawn; achScrollTarget is where wheel input sends
        /// it, clamped to the content height on every call.
        /// </summary>
        private float achScroll, achScrollTarget;

        // The visible list, rebuilt only when what decides it has changed.
        private List<Achievement> ShownAchievements() {
            var ids = HNRCharacters.UnlockedIds;
            // The id list is compared by reference as well as by count, so a replaced list with
            // the same number of ids still causes a rebuild.
            if (achShown == null || achShownTwisted != HNRCharacters.Twisted || !ReferenceEquals(achShownOf, ids)
                || achShownUnlocked != ids.Count || achShownAll != Achievements.All.Count || achShownOpened != openedAt) {
                // FindAll keeps the order of Achievements.All, which DrawAchievements relies on:
                // it starts a new section header each time Achievements.Section changes between
                // neighbours.
                achShown = Achievements.All.FindAll(Achievements.Visible);
                achShownTwisted = HNRCharacters.Twisted;
                achShownOf = ids;
                achShownUnlocked = ids.Count;
                achShownAll = Achievements.All.Count;
                achShownOpened = openedAt;
            }
            return achShown;
        }

        // A character's face: face.png (cropped where listed), or the head of its skin.
        private Texture2D Face(string who) {
            // Results are cached per character id in faces, null included when no art exists, so
            // each file is read at most once for the life of this component.
            if (faces.TryGetValue(who, out var tex)) return tex;
            string facePath = Path.Combine(Dir, "characters", who, "face.png");
            if (File.Exists(facePath)) {
                tex = MinerPickaxe.Load(facePath);
                // FaceCrop rects are in face.png pixels counted from the top. The bounds check
                // skips a crop that would fall outside a smaller image, and the whole face is used
                // instead.
                if (tex != null && FaceCrop.TryGetValue(who, out var crop) && crop.xMax <= tex.width && crop.yMax <= tex.height) {
                    var cut = new Texture2D(crop.width, crop.height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    // GetPixels counts rows from the bottom, so the crop's top-based row is
                    // flipped. For a 32-high image with crop y 12 and height 16 (yMax 28), reading
                    // starts at row 32 - 28 = 4.
                    cut.SetPixels(tex.GetPixels(crop.x, tex.height - crop.yMax, crop.width, crop.height));
                    cut.Apply(false);
                    tex = cut;
                }
                faces[who] = tex;
                return tex;
            }
            // Without face.png the face is built from skin.png, scaled by k = width / 64. The
            // front of the head is the 8k square at (8k, 8k), and its overlay is at (40k, 8k),
            // both counted from the top. A 128-wide skin gives k = 2 and a 16x16 face.
            var skin = MinerPickaxe.Load(Path.Combine(Dir, "characters", who, "skin.png"));
            if (skin != null) {
                int k = skin.width / 64;
                int size = 8 * k;
                tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                int sh = skin.height;
                var head = skin.GetPixels(8 * k, sh - 16 * k, size, size);
                var hat = skin.GetPixels(40 * k, sh - 16 * k, size, size);
                for (int i = 0; i < head.Length; i++) {
                    // The head pixel is forced opaque, then the overlay is blended over it by the
                    // overlay's own alpha. A transparent overlay pixel leaves the head unchanged,
                    // and an opaque one replaces it.
                    head[i].a = 1f;
                    head[i] = Color.Lerp(head[i], new Color(hat[i].r, hat[i].g, hat[i].b, 1f), hat[i].a);
                }
                tex.SetPixels(head);
                tex.Apply(false);
            }
            // If skin.png is also missing, tex is still null here and that null is cached.
            faces[who] = tex;
            return tex;
        }

        private Texture2D AchievementIcon(Achievement ach) {
            // An achievement tied to a character shows that character's face. A few fixed ids
            // borrow an item tier's icon, and all others look for ach_<id>.png in the menu folder.
            if (ach.character != null) return Face(ach.character);
            if (ach.id == "sea_gift") return MinerPickaxe.TierByMcId("trident_plain")?.icon?.texture;
            if (ach.id == "white_eyes_bane") return MinerPickaxe.TierByMcId("rho_sword")?.icon?.texture;
            if (ach.id == "rain_or_shine") return MinerPickaxe.TierByMcId("umbrella")?.icon?.texture;
            if (ach.id == "wbones_freed") return MinerPickaxe.TierByMcId("stone_sword")?.icon?.texture;
            // The lookup result is kept in achIcons whether or not the file was found, so a
            // missing file is not checked again every frame.
            if (!achIcons.TryGetValue(ach.id, out var tex)) {
                string p = Path.Combine(Dir, "ach_" + ach.id + ".png");
                tex = File.Exists(p) ? MinerPickaxe.Load(p) : null;
                achIcons[ach.id] = tex;
            }
            return tex;
        }

        /// <summary>
        /// Lays out one 38-unit row per achievement plus a 20-unit header wherever the section
        /// changes, inside a clipped, wheel-scrolled view. It then draws the count of finished
        /// achievements and the Reset and Done buttons.
        /// </summary>
        private void DrawAchievements(Event e) {
            Backdrop(0.24f);
            Frame("Achievements");
            float a = WidgetAlpha;
            float w = Mathf.Min(320f, W - 40f);
            float left = Mathf.Floor(W / 2f - w / 2f);
            float top = 45f;
            // The view is at most 320 units wide and runs from under the header to above the
            // footer. It is never less than 38 tall, so one row always fits.
            var view = new Rect(left - 2f, top - 2f, w + 4f, Mathf.Max(38f, H - Footer - 16f - top) + 2f);
            var shown = ShownAchievements();
            // This height sum must match the drawing loop below. For example, five achievements in
            // two sections give 5 * 38 + 2 * 20 = 230.
            float total = shown.Count * 38f;
            string section = null;
            foreach (var ach in shown)
                if (Achievements.Section(ach) != section) { section = Achievements.Section(ach); total += 20f; }
            // The extra 4 covers the 2-unit padding above and below the rows. A list shorter than
            // the view gives 0, and then no scrollbar is drawn.
            float maxScroll = Mathf.Max(0f, total - view.height + 4f);
            // The wheel area reaches 12 units past the view so the scrollbar strip also scrolls.
            // Each wheel unit moves the list 14 units.
            if (e.type == EventType.ScrollWheel && new Rect(view.x, view.y, view.width + 12f, view.height).Contains(new Vector2(mx, my))) {
                achScrollTarget = Mathf.Clamp(achScrollTarget + e.delta.y * 14f, 0f, maxScroll);
                e.Use();
            }
            // The target is clamped again on every call because the content can shrink after a
            // rebuild or a reset.
            achScrollTarget = Mathf.Clamp(achScrollTarget, 0f, maxScroll);
            if (e.type == EventType.Repaint) {
                // The drawn offset eases toward the target by a fraction that does not depend on
                // frame rate. At 60 fps, 1 - exp(-14/60) is about 0.21 of the remaining gap per
                // frame. Within 0.05 of the target it snaps, so the view comes fully to rest.
                achScroll = Mathf.Lerp(achScroll, achScrollTarget, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 14f));
                if (Mathf.Abs(achScroll - achScrollTarget) < 0.05f) achScroll = achScrollTarget;
            }

            // made counts finished achievements over the whole list, not just the visible rows, so
            // the loop below visits every entry even when it draws nothing.
            int made = 0;
            GUI.BeginClip(view);
            // Positions are inside the clip, so the scroll offset is subtracted from the starting
            // y; x is the 2-unit inner margin.
            float x = 2f, y = 2f - achScroll;
            section = null;
            foreach (var ach in shown) {
                if (Achievements.Section(ach) != section) {
                    section = Achievements.Section(ach);
                    // A header is drawn only when part of it can be seen. y still advances for
                    // every header, so later rows land where the height sum above expects.
                    if (e.type == EventType.Repaint && y > -20f && y < view.height) {
                        float sw = MCFont.Width(section);
                        float ry = Mathf.Floor(y + 10f) - 1f;
                        // Each rule runs from its edge to 8 units short of the centred section
                        // name, one rule on each side.
                        float rule = w / 2f - sw / 2f - 8f;
                        MCAssets.Fill(x, ry, rule, 1f, new Color(0.6f, 0.6f, 0.6f, 0.6f * a));
                        MCAssets.Fill(x + w - rule, ry, rule, 1f, new Color(0.6f, 0.6f, 0.6f, 0.6f * a));
                        MCFont.Draw(section, Mathf.Floor(x + w / 2f - sw / 2f), ry - 4f, new Color(1f, 1f, 0.33f, a), true);
                    }
                    y += 20f;
                }
                bool has = Achievements.Has(ach.id);
                // A secret achievement stays hidden until earned: its name and description show as
                // ??? and its icon is drawn as a black silhouette.
                bool hidden = ach.secret && !has;
                // OwnWay counts only for an earned achievement. Such rows use the iridescent
                // panel, frame and text instead of the usual colours.
                bool own = has && Achievements.OwnWay(ach.id);
                if (has) made++;
                // A row is skipped when it lies wholly above or below the view; 38 is the row
                // pitch.
                if (e.type == EventType.Repaint && y > -38f && y < view.height) {
                    if (own) IridescentPanel(x - 1f, y - 1f, w + 2f, 36f, a);
                    else Panel(x - 1f, y - 1f, w + 2f, 36f, a);
                    // Challenge achievements use the challenge frame art and the others use the
                    // goal art, each in an earned and an unearned version.
                    var frame = ach.challenge ? (has ? challengeOn : challengeOff) : (has ? goalOn : goalOff);
                    float fx = x + 4f, fy = y + 4f;
                    GUI.color = own ? Iridescent.Hue(0f, 0f, a) : new Color(1f, 1f, 1f, a);
                    if (frame != null) MCAssets.Blit(own ? Iridescent.Greyed(frame) : frame, fx, fy, AFrame, AFrame);
                    var icon = AchievementIcon(ach);
                    if (icon != null) {
                        GUI.color = hidden ? new Color(0f, 0f, 0f, a) : new Color(1f, 1f, 1f, a);
                        MCAssets.Blit(icon, fx + 5f, fy + 5f, 16f, 16f);
                    }
                    GUI.color = Color.white;
                    float tx = x + 36f;
                    // Earned names are magenta for challenges and green otherwise; unearned names
                    // are white.
                    var nameCol = !has ? new Color(1f, 1f, 1f, a) : ach.challenge ? new Color(1f, 0.33f, 1f, a) : new Color(0.33f, 1f, 0.33f, a);
                    var reward = HNRCharacters.All.Find(c => c.id == ach.reward);
                    var wonAs = HNRCharacters.All.Find(c => c.id == ach.character);
                    var relic = Relics.WonBy(ach.id);
                    // The reward line is chosen in this order. A character's win names that
                    // character, or shows ??? while hidden, or its own-way label. Otherwise any
                    // fixed rewardText is used. Otherwise it names the character unlocked by
                    // ach.reward plus any relic this achievement wins, or ??? while hidden or when
                    // no character matches.
                    string rewardLine = wonAs != null
                        ? (hidden ? "???" : own ? Achievements.OwnWayLabel(wonAs) : "Won as " + wonAs.name)
                        : ach.rewardText != null ? "Reward: " + ach.rewardText
                        : "Reward: " + (hidden || reward == null ? "???" : "unlocks " + reward.name + (relic != null ? ", " + relic.name : ""));
                    string state = has ? "Done" : "Not yet";
                    if (own) {
                        Iridescent.Text(ach.name, tx, y + 4f, a, 0f);
                        MCFont.Draw(ach.about, tx, y + 14f, new Color(0.63f, 0.63f, 0.63f, a), true);
                        Iridescent.Text(rewardLine, tx, y + 24f, a, 0f);
                        MCFont.Draw(state, x + w - 6f - MCFont.Width(state), y + 4f, new Color(0.33f, 1f, 0.33f, a), true);
                    } else {
                        MCFont.Draw(hidden ? "???" : ach.name, tx, y + 4f, hidden ? new Color(0.5f, 0.5f, 0.5f, a) : nameCol, true);
                        MCFont.Draw(hidden ? "???" : ach.about, tx, y + 14f, new Color(0.63f, 0.63f, 0.63f, a), true);
                        MCFont.Draw(rewardLine, tx, y + 24f, has ? new Color(1f, 0.67f, 0f, a) : new Color(0.5f, 0.5f, 0.5f, a), true);
                        MCFont.Draw(state, x + w - 6f - MCFont.Width(state), y + 4f, has ? new Color(0.33f, 1f, 0.33f, a) : new Color(0.5f, 0.5f, 0.5f, a), true);
                    }
                }
                y += 38f;
            }
            GUI.EndClip();

            // The scrollbar appears only when content overflows. The thumb length is the view's
            // share of the content, at least 24; a 200-tall view over 396 units of content gives
            // 200 * 200 / 400 = 100.
            if (maxScroll > 0f && e.type == EventType.Repaint) {
                float sx = view.xMax + 4f, sy = view.y, sh = view.height;
                float thumb = Mathf.Max(24f, sh * (sh / (total + 4f)));
                // The thumb follows the eased offset, so it slides along with the list instead of
                // jumping to the target.
                float ty = sy + (sh - thumb) * (achScroll / maxScroll);
                MCAssets.Fill(sx, sy, 6f, sh, new Color(0f, 0f, 0f, a));
                MCAssets.Fill(sx, ty, 6f, thumb, new Color(0.5f, 0.5f, 0.5f, a));
                MCAssets.Fill(sx, ty, 5f, thumb - 1f, new Color(0.75f, 0.75f, 0.75f, a));
            }
            // The count covers the whole shown list and sits 3 units under the view.
            if (e.type == EventType.Repaint)
                Centered(string.Format("{0} of {1} made", made, shown.Count), view.yMax + 3f, new Color(0.63f, 0.63f, 0.63f, a));

            // Reset asks twice.
            bool armed = Time.unscaledTime < resetArmedUntil;
            if (Button(new Rect(W / 2f - 154f, H - Footer + 8f, 150f, 20f), armed ? "Click again to reset" : "Reset Save", true)) {
                if (armed) {
                    // A confirmed reset also empties the saved-run cache and marks Newest as
                    // unread, so the title page reads the saves again instead of showing stale
                    // ones.
                    Achievements.ResetAll();
                    resetArmedUntil = -1f;
                    saves.Clear();
                    newestRead = false;
                } else resetArmedUntil = Time.unscaledTime + 3f;
            }
            if (Button(new Rect(W / 2f + 4f, H - Footer + 8f, 150f, 20f), "Done", true)) GoTo(Screen.Title);
        }

        // ================================================================
        // Curses and relics, in the advancements screen's two-window layout
        // ================================================================

        private void DrawCurses(Event e)
        {
            // Serves both the Curses and Relics screens. Curses can be toggled freely, one
            // unlocked relic can be chosen or cleared, and Start hands the choices on through
            // Load.
            Backdrop(0.20f);
            // The advancement art is static and loads on the first call. The mode icons are loaded
            // here too because RunLine shows them.
            LoadAdvancementArt();
            if (modeNormal == null)
            {
                modeNormal = MinerPickaxe.Load(Path.Combine(Dir, "mode", "normal.png"));
                modeHard = MinerPickaxe.Load(Path.Combine(Dir, "mode", "hardcore.png"));
            }
            // A chosen relic that is not unlocked is cleared before anything draws it.
            if (Relics.Chosen != null && !Relics.Unlocked(Relics.Of(Relics.Chosen))) Relics.Chosen = null;
            float a = WidgetAlpha;
            bool repaint = e.type == EventType.Repaint;
            // dt is above zero only on Repaint and is capped at 0.05 s. Animations therefore step
            // once per frame, and a long stall cannot push the springs far.
            float dt = repaint ? Mathf.Min(Time.unscaledDeltaTime, 0.05f) : 0f;
            // lTime drives the shake wobble in AdvWindow.
            lTime += dt;

            var curses = Curses.Shown;
            var relics = Relics.All;
            float btnY = H - 30f;
            float navY = btnY - 26f;
            float byMax = navY - 10f;
            float top = Mathf.Floor(H * 0.08f);
            float avail = byMax - top;
            // WindowShape sizes each window for its item count. The two windows are placed side by
            // side with a 10-unit gap, centred horizontally, and centred vertically on the taller
            // one.
            WindowShape("Curses", curses.Count, avail, out int cCols, out int cRows, out int cShown,
                        out float cw, out float ch);
            WindowShape("Relics", relics.Count, avail, out int rCols, out int rRows, out int rShown,
                        out float rw, out float rh);

            float gap = 10f;
            float groupW = cw + gap + rw;
            float groupX = Mathf.Floor(W / 2 - groupW / 2);
            float groupY = Mathf.Floor(top + Mathf.Max(0f, (avail - Mathf.Max(ch, rh)) / 2f));
            // The two windows rise in a moment apart.
            advHoverLines = null;
            // The time since the page opened drives Rise and Fade. The Relics window uses a 0.07 s
            // delay, so it arrives just after the Curses window.
            float age = Time.unscaledTime - openedAt;
            // keyBase is 0 here and 1000 for relics, so hover keys from the two windows never
            // match. Moving from a curse to the relic at the same index therefore still restarts
            // the hover box's opening.
            int hc = AdvWindow(e, "Curses", advNether, 0.62f, new Rect(groupX, groupY + Rise(age, 0f), cw, ch), curses.Count,
                     cCols, cRows, cShown, cHung, ref cScroll, ref cScrollTo, dt, a * Fade(age, 0f), repaint,
                     i => curses[i].icon?.Invoke(),
                     i => true, i => Curses.Chosen.Contains(curses[i].id),
                     advChOn, advChOff, 0, false);
            if (hc >= 0)
            {
                var c = curses[hc];
                if (clicked)
                {
                    Play(click);
                    // Remove returns whether the id was present, so one call both drops a taken
                    // curse and reports that an untaken one must be added.
                    bool takeOn = !Curses.Chosen.Remove(c.id);
                    if (takeOn) Curses.Chosen.Add(c.id);
                    // Picked kicks the square's scale spring: outward when the curse is taken,
                    // inward when it is dropped.
                    Picked(HungAt(cHung, hc), takeOn);
                }
                advHoverLines = Lines(c.name, c.about);
                advHoverTaken = Curses.Chosen.Contains(c.id);
                // AdvHover reads these fields after both windows are drawn, so the hover box
                // paints over everything.
                advHoverCurse = true; advHoverWon = true; advHoverIcon = c.icon?.Invoke();
            }
            int hr = AdvWindow(e, "Relics", advEnd, 0.42f, new Rect(groupX + cw + gap, groupY + Rise(age, 0.07f), rw, rh), relics.Count,
                     rCols, rRows, rShown, rHung, ref rScroll, ref rScrollTo, dt, a * Fade(age, 0.07f), repaint,
                     i => relics[i].icon?.Invoke(), i => Relics.Unlocked(relics[i]),
                     i => Relics.Chosen == relics[i].id, advGoOn, advGoOff, 1000, true);
            if (hr >= 0)
            {
                var r = relics[hr];
                bool won = Relics.Unlocked(r);
                if (clicked)
                {
                    var h = HungAt(rHung, hr);
                    // A locked relic cannot be chosen. Clicking it shakes its square and squashes
                    // it instead.
                    if (won)
                    {
                        Play(click);
                        // Clicking the chosen relic clears the choice, so at most one relic is
                        // chosen at a time.
                        Relics.Chosen = Relics.Chosen == r.id ? null : r.id;
                        Picked(h, Relics.Chosen == r.id);
                    }
                    else { h.shake = 1f; h.scaleVel -= 2f; }
                }
                // Locked relics show neither name nor description: only ???, plus a hint when one
                // is set.
                advHoverLines = won ? Lines(r.name, r.about)
                                    : (string.IsNullOrEmpty(r.lockedHint) ? new[] { "???" } : new[] { "???", r.lockedHint });
                advHoverTaken = Relics.Chosen == r.id;
                advHoverCurse = false; advHoverWon = won; advHoverIcon = r.icon?.Invoke();
            }

            // The loadout line: the run's mode, the taken curses, then the relic.
            var tipCol = RunLine(navY, a, repaint, out var tipTitle);

            // Start marks both steps done, so Load goes straight on to starting the run. Back
            // returns to the mode page with both the curse and mode choices undone.
            if (Button(new Rect(W / 2 - 155, btnY, 150, 20), "Start", true))
            {
                cursesChosen = true; relicsChosen = true;
                Load();
            }
            if (Button(new Rect(W / 2 + 5, btnY, 150, 20), "Back", true)) { cursesChosen = false; modeChosen = false; GoTo(Screen.Mode); }

            // Tooltips are drawn last so they cover the windows. With nothing hovered, advHoverKey
            // is reset, so the next hover opens its box from the start.
            if (repaint)
            {
                if (advHoverLines != null) AdvHover(a);
                else advHoverKey = -1;
                if (tipCol != null) LoadoutTip(tipCol, tipTitle, a);
            }
            GUI.color = Color.white;
        }

        // The windows rise into place, rounded to whole screen pixels.
        private float Rise(float since, float delay)
        {
            // k runs from 0 to 1 over GlitchFor after the delay, and e = 1 - (1 - k)^4 eases out
            // from a start 14 units low. The offset is rounded in screen pixels and then converted
            // back. For example, at scale 2 and k = 0.5: e = 0.9375, 0.0625 * 14 * 2 = 1.75, which
            // rounds to 2 screen pixels, or 1 GUI unit.
            float k = Mathf.Clamp01((since - delay) / GlitchFor);
            float e = 1f - k; e = 1f - e * e * e * e;
            return Mathf.Round((1f - e) * 14f * scale) / scale;
        }

        /// <summary>
        /// Rises linearly from 0 to 1 over 0.2 s after the delay; ages before the delay clamp to 0.
        /// </summary>
        private static float Fade(float since, float delay) { return Mathf.Clamp01((since - delay) / 0.2f); }

        // The name on a line of its own, then each line of its words.
        private static string[] Lines(string name, string[] about)
        {
            // A null about gives a single-element array that holds only the name.
            var l = new string[1 + (about != null ? about.Length : 0)];
            l[0] = name;
            for (int i = 1; i < l.Length; i++) l[i] = about[i - 1];
            return l;
        }

        private static void Picked(Hung g, bool now)
        {
            // Adds to the velocity of the square's scale spring, which AdvWindow integrates each
            // frame. +5 gives a visible bounce outward; -3 gives a smaller dip.
            g.scaleVel += now ? 5f : -3f;
        }

        /// <summary>
        /// advHoverFrame is the hovered square's layout rect. The two Drawn rects are where its
        /// frame and icon were actually painted, including spring scale and shake, so AdvHover can
        /// repaint them on top of its box.
        /// </summary>
        private Rect advHoverFrame, advHoverFrameDrawn, advHoverIconDrawn;
        private string[] advHoverLines;
        private bool advHoverTaken, advHoverCurse, advHoverWon;
        private Texture2D advHoverIcon;
        /// <summary>
        /// The time the current hover key began; AdvHover's 0.12 s opening starts from it.
        /// </summary>
        private float advHoverAt;
        private const int MaxCols = 3;          // the window's three columns of squares
        /// <summary>
        /// Only one row is shown; any further rows are reached by scrolling the window one row per
        /// wheel event.
        /// </summary>
        private const int MaxRowsShown = 1;

        /// <summary>
        /// Lets the player switch between normal and hardcore by clicking the icon or either arrow,
        /// or with the arrow or A/D keys. The icon turns edge-on, swaps at the halfway point and
        /// lands with a bounce. A red wash and a faster heartbeat mark hardcore.
        /// </summary>
        private void DrawMode(Event e)
        {
            Backdrop(0.2f);
            if (modeNormal == null)
            {
                modeNormal = MinerPickaxe.Load(Path.Combine(Dir, "mode", "normal.png"));
                modeHard = MinerPickaxe.Load(Path.Combine(Dir, "mode", "hardcore.png"));
            }
            float a = WidgetAlpha;
            bool repaint = e.type == EventType.Repaint;
            float dt = repaint ? Mathf.Min(Time.unscaledDeltaTime, 0.05f) : 0f;
            mTime += dt;

            // hot is the chosen side as an index into RunModeName: 0 for normal, 1 for hardcore.
            int hot = RunMode.ChosenHard ? 1 : 0;
            // First frame already on its side.
            if (mShown < 0) { mShown = hot; mRed = hot; }
            // Layout around the icon centre: a 62-unit hit square around the 54-unit icon, the
            // name 49 units below the centre, and the arrows 8 units clear of the name on either
            // side.
            float cx = Mathf.Floor(W / 2f), cy = Mathf.Floor(H * 0.4f);
            float nameY = cy + 27f + 22f;
            float w = MCFont.Width(RunModeName[hot]);
            var torch = new Rect(cx - 27f - 4f, cy - 27f - 4f, 62f, 62f);
            var arrL = new Rect(cx - w / 2f - 22f, nameY - 4f, 14f, 16f);
            var arrR = new Rect(cx + w / 2f + 8f, nameY - 4f, 14f, 16f);
            bool overT = torch.Contains(new Vector2(mx, my));
            bool overL = arrL.Contains(new Vector2(mx, my));
            bool overR = arrR.Contains(new Vector2(mx, my));
            bool act = clicked && (overT || overL || overR);
            // The arrow and A/D keys toggle just like a click. The matching arrow glyph flashes,
            // and the event is used so nothing else reacts to it.
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.RightArrow ||
                e.keyCode == KeyCode.A || e.keyCode == KeyCode.D)) { act = true; if (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.A) mArrowL = 1f; else mArrowR = 1f; e.Use(); }
            if (act)
            {
                Play(click);
                // Every press flips the mode, so left and right both simply switch between the two
                // sides.
                RunMode.ChosenHard = !RunMode.ChosenHard;
                hot = 1 - hot;
                mFlip = 0f;             // each press is a fresh turn, not a continuation
                if (overL) mArrowL = 1f;
                if (overR) mArrowR = 1f;
            }

            if (dt > 0f)
            {
                float prev = mFlip;
                // mFlip rises from 0 to 1 over FlipTime (0.34 s), and reaching 1 adds a kick to
                // the scale spring.
                mFlip = Mathf.Min(1f, mFlip + dt / FlipTime);
                if (prev < 1f && mFlip >= 1f) mScaleVel += 2.6f;    // a bump on landing
                float ts = overT ? 1.08f : 1f;
                // A damped spring pulls mScale toward 1.08 while hovered and toward 1 otherwise.
                // It uses stiffness 240, and the velocity decays by exp(-13 dt).
                mScaleVel += (ts - mScale) * 240f * dt;
                mScaleVel *= Mathf.Exp(-13f * dt);
                mScale += mScaleVel * dt;
                // mRed eases toward the chosen side at 2.2 per second, so the red wash takes about
                // 0.45 s to appear or fade. Arrow flashes fade out in 0.2 s.
                mRed = Mathf.MoveTowards(mRed, hot, dt * 2.2f);
                mArrowL = Mathf.MoveTowards(mArrowL, 0f, dt * 5f);
                mArrowR = Mathf.MoveTowards(mArrowR, 0f, dt * 5f);
            }
            // At the halfway point the icon is edge-on (cos(pi/2) = 0), so the picture swaps while
            // it cannot be seen.
            if (mFlip >= 0.5f) mShown = hot;

            // Non-repaint events only need the buttons, for click handling.
            if (!repaint) { DrawModeButtons(nameY); return; }

            if (mRed > 0.001f)
            {
                // Smooth softens the start and end of the wash; at full strength it is drawn at
                // 55% alpha.
                GUI.color = new Color(0.55f, 0.02f, 0.02f, a * 0.55f * Smooth(mRed));
                GUI.DrawTexture(new Rect(0, 0, W, H), Vignette());
                GUI.color = Color.white;
            }
            float p = mFlip;
            // lean = |cos(p pi)| is 1 when the icon faces front, at the start and end, and 0
            // edge-on at p = 0.5. squash keeps at least 6% width so the icon never vanishes, and
            // lift raises it by up to 12 units mid-turn.
            float lean = Mathf.Abs(Mathf.Cos(p * Mathf.PI));
            float squash = Mathf.Max(0.06f, lean);
            float lift = Mathf.Sin(p * Mathf.PI) * 12f;
            float sway = Mathf.Sin(mTime * 1.6f) * 1.5f;
            // beat cycles once per second, or 1.35 times per second on hardcore. thump combines a
            // main pulse at 0 with a weaker one at 0.22, giving a double beat that swells the icon
            // by up to 7%.
            float beat = Mathf.Repeat(mTime * (mShown == 1 ? 1.35f : 1f), 1f);
            float thump = Mathf.Max(Pulse(beat, 0f), Pulse(beat, 0.22f) * 0.6f);
            float size = 54f * mScale * (1f + 0.07f * thump);
            float iy = cy + sway - lift;
            // The shadow narrows and fades as the icon lifts. At the full 12-unit lift its width
            // is 70% and its alpha 60% of the resting values.
            float iw = 43.2f * Mathf.Lerp(0.3f, 1f, squash) * (1f - lift / 40f);
            GUI.color = new Color(1, 1, 1, a * 0.6f * (1f - lift / 30f));
            GUI.DrawTexture(new Rect(cx - iw / 2f, cy + 27f + 6f, iw, 6f), RelicShadow());
            var icon = mShown == 1 ? modeHard : modeNormal;
            // The icon darkens toward 55% brightness as it turns edge-on.
            float dim = Mathf.Lerp(0.55f, 1f, squash);
            GUI.color = new Color(dim, dim, dim, a);
            if (icon != null) GUI.DrawTexture(new Rect(cx - size * squash / 2f, iy - size / 2f, size * squash, size), icon);
            GUI.color = Color.white;
            var nameCol = mShown == 1 ? HardRed : Color.white;
            // The name fades with lean and drops by up to 3 units mid-turn, so it disappears while
            // the icon is edge-on.
            Centered(RunModeName[mShown], nameY + (1f - lean) * 3, new Color(nameCol.r, nameCol.g, nameCol.b, a * lean));
            Color dimCol = new Color(0.63f, 0.63f, 0.63f, a), hiCol = new Color(1f, 1f, 0.33f, a);
            // A fresh flash pushes each arrow 3 units outward, and hover pushes it 1 more.
            float lx = arrL.x + 4f - mArrowL * 3f - (overL ? 1f : 0f);
            float rx = arrR.x + 4f + mArrowR * 3f + (overR ? 1f : 0f);
            MCFont.Draw("<", lx, nameY, overL || mArrowL > 0f ? hiCol : dimCol, true);
            MCFont.Draw(">", rx, nameY, overR || mArrowR > 0f ? hiCol : dimCol, true);

            DrawModeButtons(nameY);
            // The tip waits until the turn has landed, so it always describes the side now shown.
            if (overT && mFlip >= 1f)
            {
                mTipLines[0] = RunModeName[hot];
                mTipLines[1] = RunModeAbout[hot];
                LoadoutTip(mTipLines, hot == 1 ? HardRed : Color.white, a);
            }
        }

        private void DrawModeButtons(float nameY)
        {
            // The buttons sit near the bottom, but never closer than 44 units below the mode name.
            float by = Mathf.Max(nameY + 44f, H - 52);
            string nextLabel = "Next";
            // Next marks the mode step done; Load then moves on to the curse page.
            if (Button(new Rect(W / 2 - 155, by, 150, 20), nextLabel, true)) { modeChosen = true; Load(); }
            if (Button(new Rect(W / 2 + 5, by, 150, 20), "Back", true))
            {
                confirmMode = null;
                // Setting mShown to -1 makes the next visit start on the chosen side without a
                // turn.
                modeChosen = false; mShown = -1;
                GoTo(Screen.NewWorld);
            }
        }

        /// <summary>
        /// Draws one window of squares and returns the index under the pointer, or -1. When dt is
        /// above zero it also advances each square's spring and shake and the window's scroll
        /// easing. Scroll state is passed by ref, so each window keeps its own.
        /// </summary>
        private int AdvWindow(Event e, string title, Texture2D bg, float bgDim, Rect win, int n, int cols, int rows, int shown,
                              List<Hung> hung, ref float scroll, ref float scrollTo, float dt, float a, bool repaint,
                              Func<int, Texture2D> icon,
                              Func<int, bool> open, Func<int, bool> taken, Texture2D frameOn, Texture2D frameOff,
                              int keyBase, bool scrollLeft)
        {
            // inner is the window minus its nine-slice border: 9 units at the sides and bottom,
            // and ABT under the title.
            var inner = new Rect(win.x + 9, win.y + ABT, win.width - 9 - 9, win.height - ABT - 9);
            // overflow is the number of rows reachable only by scrolling. scrollTo and scroll
            // count rows, not units.
            int overflow = Mathf.Max(0, rows - shown);
            if (e.type == EventType.ScrollWheel && overflow > 0 && win.Contains(new Vector2(mx, my)))
            {
                // Each wheel event moves exactly one row, in the direction of the delta, whatever
                // its size.
                scrollTo = Mathf.Clamp(scrollTo + Mathf.Sign(e.delta.y), 0, overflow);
                e.Use();
            }
            scrollTo = Mathf.Clamp(scrollTo, 0, overflow);
            if (dt > 0f)
                scroll = Mathf.Lerp(scroll, scrollTo, 1f - Mathf.Exp(-14f * dt));

            if (repaint && bg != null)
            {
                GUI.color = new Color(bgDim, bgDim, bgDim, a);
                // The background tiles once every 16 units and shifts with the scroll, so it moves
                // along with the squares. This depends on the Repeat wrap set when the art is
                // loaded.
                float off = scroll * AStep / 16f;
                GUI.DrawTextureWithTexCoords(inner, bg, new Rect(0, off, inner.width / 16f, inner.height / 16f));
            }

            float contentW = cols * AStep - 4;
            // A 16-unit strip is reserved for the scrollbar only when rows overflow.
            float slot = overflow > 0 ? 16f : 0f;
            // Centred in the window; the scroll strip takes its own room.
            float x0 = Mathf.Floor(inner.x + 8 + (scrollLeft ? slot : 0f) + Mathf.Max(0, (inner.width - 16 - slot - contentW) / 2));

            int hover = -1;
            for (int i = 0; i < n; i++)
            {
                // Squares fill rows left to right: with 3 columns, index 4 is column 1, row 1.
                // Each row is placed one AStep lower, minus the fractional scroll.
                int col = i % cols, row = i / cols;
                var g = HungAt(hung, i);
                var sq = new Rect(x0 + col * AStep, inner.y + 8 + (row - scroll) * AStep, AFrame, AFrame);
                // A square counts as drawn only while it overlaps the inner area shrunk by 4
                // units. Hover also requires the pointer to be inside inner, so a half-hidden
                // square reacts only where it can be seen.
                bool drawn = sq.yMax > inner.y + 4 && sq.y < inner.yMax - 4;
                bool hov = drawn && sq.Contains(new Vector2(mx, my)) && inner.Contains(new Vector2(mx, my));
                if (hov) { hover = i;
                    // A new hover key restarts the timer for AdvHover's opening animation.
                    if (advHoverKey != keyBase + i) { advHoverKey = keyBase + i; advHoverAt = Time.unscaledTime; }
                    advHoverFrame = sq;
                }
                // The spring code runs on every call, but dt is zero except on Repaint, so it
                // steps once per frame. Stiffness 320 with damping exp(-15 dt) settles it quickly,
                // and a full shake fades in a third of a second.
                if (dt > 0f)
                {
                    float target = hov ? 1.08f : 1f;
                    g.scaleVel += (target - g.scale) * 320f * dt;
                    g.scaleVel *= Mathf.Exp(-15f * dt);
                    g.scale += g.scaleVel * dt;
                    g.shake = Mathf.MoveTowards(g.shake, 0f, dt * 3f);
                }

                if (!repaint) continue;
                if (!drawn) continue;
                bool won = taken(i);
                bool unlocked = open(i);
                // Shake moves the square sideways by up to 3 units along a fast sine wave.
                float jx = Mathf.Sin(lTime * 55f) * 3f * g.shake;
                float fs = AFrame * g.scale, ish = 16f * g.scale;
                var centre = sq.center + new Vector2(jx, 0f);
                if (hov)
                {
                    advHoverFrameDrawn = new Rect(centre.x - fs / 2, centre.y - fs / 2, fs, fs);
                    advHoverIconDrawn = new Rect(centre.x - ish / 2, centre.y - ish / 2, ish, ish);
                }
                // Locked entries draw their frame at 55% alpha and their icon as a dark
                // silhouette.
                GUI.color = new Color(1, 1, 1, a * (unlocked ? 1f : 0.55f));
                // ClipTex trims each frame and icon to inner, so squares scrolled partly out are
                // cut off at the window's edge.
                ClipTex(won ? frameOn : frameOff, new Rect(centre.x - fs / 2, centre.y - fs / 2, fs, fs), inner);
                Texture2D itex = icon(i);
                GUI.color = unlocked ? new Color(1, 1, 1, a) : new Color(0, 0, 0, a * 0.8f);
                ClipTex(itex, new Rect(centre.x - ish / 2, centre.y - ish / 2, ish, ish), inner);
            }

            if (repaint && overflow > 0)
            {
                // The rail is 12 wide, at the left or right of the inner area depending on
                // scrollLeft. The 15-tall thumb travels the rail's height in proportion to scroll
                // / overflow.
                var rail = new Rect(scrollLeft ? inner.x + 8 - 2 : inner.xMax - 8 - 12 + 2, inner.y + 8 - 2, 12, inner.height - 16 + 4);
                GUI.color = new Color(0, 0, 0, a * 0.35f);
                GUI.DrawTexture(rail, MCAssets.White);
                float thumbY = rail.y + (rail.height - 15) * (scroll / overflow);
                GUI.color = new Color(1, 1, 1, a);
                MCAssets.Blit(advScroll, rail.x, Mathf.Round(thumbY), 0, 0, 12, 15);
            }

            if (repaint)
            {
                GUI.color = new Color(1, 1, 1, a);
                // The window border is drawn after the squares so it covers their clipped edges.
                // It comes from a 252x140 region of the sprite with borders of 13, 22, 13 and 13.
                NineSlice(advWindow, win, 0, 0, 252, 140, 13, 22, 13, 13);
                MCFont.Draw(title, win.x + 8, win.y + 6, new Color(TitleGrey.r, TitleGrey.g, TitleGrey.b, a), false);
            }

            GUI.color = Color.white;
            return hover;
        }

        // Draws the part of a texture that falls inside the clip rectangle.
        private static void ClipTex(Texture2D t, Rect r, Rect clip)
        {
            if (t == null || r.width <= 0 || r.height <= 0) return;
            // Intersects r with clip; if nothing overlaps, nothing is drawn.
            float ax = Mathf.Max(r.xMin, clip.xMin), bx = Mathf.Min(r.xMax, clip.xMax);
            float ay = Mathf.Max(r.yMin, clip.yMin), by = Mathf.Min(r.yMax, clip.yMax);
            if (bx <= ax || by <= ay) return;
            // u and v are the visible part's fractions of r, measured from its left and top.
            float u0 = (ax - r.x) / r.width, u1 = (bx - r.x) / r.width;
            // Example: for a 26-tall square with its top 10 units clipped, v0 = 10/26 ≈ 0.38 and
            // v1 = 1. The texture rect then starts at 0 and is 0.62 tall, which is the lower part
            // of the image.
            float v0 = (ay - r.y) / r.height, v1 = (by - r.y) / r.height;
            // Texture coordinates run bottom-up.
            GUI.DrawTextureWithTexCoords(new Rect(ax, ay, bx - ax, by - ay), t, new Rect(u0, 1f - v1, u1 - u0, v1 - v0));
        }

        // A nine-slice from a sw by sh region of the texture at (u, v), with the given borders.
        private static void NineSlice(Texture2D t, Rect r, float u, float v, float sw, float sh, float l, float tp, float rt, float b)
        {
            if (t == null) return;
            // cw and ch are the stretched middle sizes on screen, clamped so they are never
            // negative; cx and cy are the middle sizes in the source region.
            float cw = Mathf.Max(0, r.width - l - rt), ch = Mathf.Max(0, r.height - tp - b);
            float cx = sw - l - rt, cy = sh - tp - b;
            for (int r0 = 0; r0 < 3; r0++)
            {
                // In each of the three rows and three columns, the first slot is the fixed top or
                // left border, the second stretches and the third is the fixed bottom or right
                // border, so corners keep their size. For example, a 252x140 region with borders
                // 13, 22, 13 and 13 has a 226x105 middle that stretches to fit.
                float ry = r0 == 1 ? r.y + tp : (r0 == 0 ? r.y      : r.y + tp + ch);
                float rh = r0 == 1 ? ch       : (r0 == 0 ? tp       : b);
                float tv = r0 == 1 ? v + tp   : (r0 == 0 ? v        : v + sh - b);
                float vh = r0 == 1 ? cy       : (r0 == 0 ? tp       : b);
                for (int k = 0; k < 3; k++)
                {
                    float rx = k == 1 ? r.x + l : (k == 0 ? r.x     : r.x + l + cw);
                    float rw = k == 1 ? cw      : (k == 0 ? l       : rt);
                    float tu = k == 1 ? u + l   : (k == 0 ? u       : u + sw - rt);
                    float uw = k == 1 ? cx      : (k == 0 ? l       : rt);
                    MCAssets.BlitScaled(t, rx, ry, rw, rh, tu, tv, uw, vh);
                }
            }
        }

        // The hovered square's box opens wide over it, its lines shown once it has.
        private void AdvHover(float a)
        {
            string[] lines = advHoverLines;
            // The box is wide enough for the title after the 32-unit icon space, or for the widest
            // description line plus margins, whichever is larger.
            float wTitle = MCFont.Width(lines[0]), wDesc = 0f;
            for (int i = 1; i < lines.Length; i++) wDesc = Mathf.Max(wDesc, MCFont.Width(lines[i]));
            float w = Mathf.Max(32f + wTitle + 8f, wDesc + 12f);
            var f = advHoverFrame;
            // If the box would cross the right edge, it grows leftward from the square's right
            // edge instead.
            bool overX = f.x + w > W - 4;
            // The box opens from the square's width to its full width over 0.12 s, easing out as 1
            // - (1 - t)^2.
            float since = Mathf.Clamp01((Time.unscaledTime - advHoverAt) / 0.12f), e2 = 1f - since; e2 = 1f - e2 * e2;
            float ww = Mathf.Lerp(AFrame, w, e2);
            float wx = overX ? f.xMax - ww : f.x;
            GUI.color = new Color(1, 1, 1, a);
            if (lines.Length > 1)
            {
                // The description box starts 13 units below the top and is drawn first, so the
                // header box overlaps its top. Each description line takes 9 units.
                float th = 8f + (lines.Length - 1) * 9f + 6f;
                NineSlice(advTitleBox, new Rect(wx, f.y + 13, ww, 13 + th), 0, 0, 200, AFrame, 10, 10, 10, 10);
            }
            // The header box uses its taken or untaken version.
            NineSlice(advHoverTaken ? advBoxOn : advBoxOff, new Rect(wx, f.y, ww, AFrame), 0, 0, 200, AFrame, 10, 10, 10, 10);
            Texture2D art = advHoverCurse ? (advHoverTaken ? advChOn : advChOff)
                                          : (advHoverTaken ? advGoOn : advGoOff);
            // The square's frame and icon are redrawn at their painted size over the box, so the
            // hovered square stays visible on top.
            GUI.color = new Color(1, 1, 1, a * (advHoverWon ? 1f : 0.55f));
            if (art != null) GUI.DrawTexture(advHoverFrameDrawn, art);
            if (advHoverIcon != null)
            {
                GUI.color = advHoverWon ? new Color(1, 1, 1, a) : new Color(0, 0, 0, a * 0.8f);
                GUI.DrawTexture(advHoverIconDrawn, advHoverIcon);
            }
            GUI.color = new Color(1, 1, 1, a);
            // Text waits until the box is fully open, so it never spills out of a box that is
            // still growing.
            if (since >= 1)
            {
                // When the box is flipped left, the icon sits at its right end, so the title
                // starts at the left margin instead.
                float tx = overX ? wx + 6 : wx + 32f;
                MCFont.Draw(lines[0], tx, f.y + 9, new Color(1, 1, 1, a), true);
                for (int i = 1; i < lines.Length; i++)
                    MCFont.Draw(lines[i], wx + 6, f.y + AFrame + 5 + (i - 1) * 9, new Color(DescGrey.r, DescGrey.g, DescGrey.b, a), false);
            }
        }

        // The loadout's picks as a line of icons: the run's mode first, then the
        // taken curses, then the chosen relic. Returns the hovered one's lines.
        private string[] RunLine(float y, float a, bool repaint, out Color title2)
        {
            // Returns null when nothing in the line is hovered; title2 then stays white and is not
            // used.
            title2 = Color.white;
            var curses = Curses.Shown; var relic = Relics.Of(Relics.Chosen);
            int taken = 0;
            // Only chosen curses that are currently shown are counted.
            foreach (var c in curses) if (Curses.Chosen.Contains(c.id)) taken++;
            // As many curses as fit, or a count instead of the last few.
            int visible = Mathf.Max(1, Mathf.FloorToInt((W - 60 - ABT - 40) / 20f));
            int showThem = taken <= visible ? taken : visible - 1;
            int more = taken - showThem;
            string more2 = more > 0 ? "+" + more : null;
            // The width mirrors the drawing below. It is 16 for the mode icon; with curses, add a
            // 9-unit divider, 20 per icon less the final 4-unit gap, and the "+n" text with its
            // own 4-unit gap; add 25 for the relic's divider and icon. The line is centred on this
            // width.
            float w = 16 + (taken > 0 ? 9 + showThem * 20 - 4 + (more > 0 ? 4 + MCFont.Width(more2) : 0f) : 0f) + (relic != null ? 25f : 0f);
            float x = Mathf.Floor(W / 2 - w / 2);

            string[] ownLines = null;
            float now = Time.unscaledTime;
            // Forget what has dropped out, so a curse that comes back pops again.
            takenGone.Clear();
            // Keys are collected in takenGone first because takenAt cannot be changed while its
            // keys are being enumerated.
            foreach (string k in takenAt.Keys) if (!Curses.Chosen.Contains(k)) takenGone.Add(k);
            foreach (string k in takenGone) takenAt.Remove(k);
            // A new relic choice restarts the relic's pop.
            if (relicPopId != Relics.Chosen) { relicPopId = Relics.Chosen; relicPopAt = now; }
            bool hardRun = RunMode.ChosenHard;
            // The mode icon passes age -1, so it never pops.
            if (SumIcon(hardRun ? modeHard : modeNormal, ref x, y, a, repaint, -1f))
            {
                int i2 = hardRun ? 1 : 0;
                ownLines = Lines(RunModeName[i2], new[] { RunModeAbout[i2] });
                title2 = hardRun ? CurseTint : Color.white;
            }
            if (taken > 0)
            {
                Divider(ref x, y, a, repaint);
                int shown = 0;
                foreach (var c in curses)
                {
                    if (!Curses.Chosen.Contains(c.id)) continue;
                    if (shown >= showThem) break;
                    shown++;
                    // A curse seen here for the first time is stamped with the current time, so it
                    // pops once and then stays still.
                    if (!takenAt.TryGetValue(c.id, out float got)) takenAt[c.id] = got = now;
                    // If more than one icon is hovered, the last one wins and brings its own title
                    // colour.
                    if (SumIcon(c.icon?.Invoke(), ref x, y, a, repaint, now - got))
                    { ownLines = Lines(c.name, c.about); title2 = CurseTint; }
                    x += 4;
                }
                // Removes the gap left after the last icon.
                x -= 4;
                if (more > 0)
                {
                    x += 4;
                    if (repaint) MCFont.Draw(more2, x, y + 4f, new Color(LGrey.r, LGrey.g, LGrey.b, a), true);
                    x += MCFont.Width(more2);
                }
            }
            if (relic != null)
            {
                Divider(ref x, y, a, repaint);
                if (SumIcon(relic.icon?.Invoke(), ref x, y, a, repaint, now - relicPopAt))
                { ownLines = Lines(relic.name, relic.about); title2 = RelicTint; }
            }
            return ownLines;
        }

        /// <summary>
        /// Title tints for the loadout tooltips, and the greys used for body text, the "+n" count
        /// and window titles.
        /// </summary>
        private static readonly Color CurseTint = new Color(1f, 0.33f, 0.33f);
        private static readonly Color RelicTint = new Color(1f, 1f, 0.33f);
        private static readonly Color LGrey = new Color(0.63f, 0.63f, 0.63f);
        private static readonly Color TitleGrey = new Color(0.25f, 0.25f, 0.25f);
        private static readonly Color DescGrey = new Color(0.667f, 0.667f, 0.667f);

        // A thin rule between groups in the loadout line.
        private void Divider(ref float x, float y, float a, bool repaint)
        {
            if (repaint)
            {
                GUI.color = new Color(1, 1, 1, a * 0.22f);
                GUI.DrawTexture(new Rect(x + 4f, y + 2, 1, 12), Texture2D.whiteTexture);
            }
            // x advances by the divider's 9 units whether or not it was drawn, so the layout
            // matches on every event.
            x += 9f;
        }

        // One icon in the loadout line: pops in when new, grows on hover. Returns hover.
        private bool SumIcon(Texture2D t, ref float x, float y, float a, bool repaint, float age)
        {
            // x advances by LSum on every event, drawn or not, so the caller's layout holds on
            // non-repaint events too.
            var r = new Rect(x, y, LSum, LSum);
            x += LSum;
            float s = 1f;
            if (age >= 0f)
            {
                float p = Mathf.Clamp01(age / 0.28f);
                // The pop curve starts at 0, overshoots and settles at 1 over 0.28 s. At p = 0.5
                // it gives 1 + 3.4 * (-0.125) + 2.4 * 0.25 = 1.175.
                s = p < 1f ? 1f + 3.4f * Mathf.Pow(p - 1f, 3f) + 2.4f * Mathf.Pow(p - 1f, 2f) : 1f;
            }
            // Hover is tested against the unscaled square, so neither the pop nor the 12% hover
            // growth moves the hit area.
            bool over = r.Contains(new Vector2(mx, my));
            if (repaint && t != null)
            {
                float sz = LSum * s * (over ? 1.12f : 1f);
                GUI.color = new Color(1, 1, 1, a);
                GUI.DrawTexture(new Rect(r.center.x - sz / 2, r.center.y - sz / 2, sz, sz), t);
            }
            return over;
        }

        /// <summary>
        /// Draws a tooltip beside the pointer, as wide as the widest line and 8 units tall for the
        /// title, plus 10 for each further line and a 2-unit gap after the title.
        /// </summary>
        private void LoadoutTip(string[] lines, Color title2, float a)
        {
            float wide = 0f;
            foreach (string l in lines) wide = Mathf.Max(wide, MCFont.Width(l));
            float th = 8 + (lines.Length - 1) * 10 + (lines.Length > 1 ? 2 : 0);
            // The tooltip sits 12 units right of and above the pointer, pulled back so it stays at
            // least 4 units inside the right and bottom edges.
            float tx = Mathf.Min(mx + 12, W - wide - 4), ty = Mathf.Min(my - 12, H - th - 4);
            GUI.color = new Color(1, 1, 1, a);
            MinerInvUI.TooltipBackground(tx, ty, wide, th);
            for (int i = 0; i < lines.Length; i++)
                MCFont.Draw(lines[i], tx, ty + (i == 0 ? 0 : 2 + i * 10), i == 0 ? new Color(title2.r, title2.g, title2.b, a) : new Color(LGrey.r, LGrey.g, LGrey.b, a), true);
        }

    }
}
