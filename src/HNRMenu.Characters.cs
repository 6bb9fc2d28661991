/*
 * Draws the character page: two columns of portrait cards in a wheel-scrolled view, with details
 * for the hovered or selected character beside them when there is room, or as short text below
 * them otherwise. The details panel's size is measured over all characters, so it does not jump
 * when the hover changes. fxInRow, a static set during that measurement, tells both the measuring
 * and drawing helpers whether effects go in a column or a row. The same card drawing is used on
 * the title page. The file also holds the advancement art loader and WindowShape, which sizes the
 * curse and relic windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved {
    public partial class HNRMenu {

        // ================================================================
        // Characters
        // ================================================================

        private float charScroll, charScrollTarget;
        /// <summary>
        /// Loaded on first use by the details panel and the start items; cmdIcon is kept after its
        /// first load.
        /// </summary>
        private Texture2D heartFull, heartEmpty, cmdIcon, trollFull, trollEmpty;
        /// <summary>
        /// Makes the layout log line appear only once for this component.
        /// </summary>
        private bool loggedLayout;
        private const float MarkSize = 17f;
        /// <summary>
        /// Static so that the static measuring helpers see the choice DrawCharacters made for the
        /// current frame.
        /// </summary>
        private static bool fxInRow;
        private static Vector2 snowAt;
        /// <summary>
        /// snowAt is the current jitter offset, and snowNext is the time it is next re-rolled.
        /// </summary>
        private static float snowNext;

        private void DrawCharacters(Event e) {
            Backdrop(0.24f);
            Frame("Characters");
            float a = WidgetAlpha;
            var listed = HNRCharacters.Listed;
            // room is the height between header and footer, less 28 units of margins.
            float room = H - Header - Footer - 28f;
            float ovW = 0f, ovH = 0f;
            // Effects in a column first; in a row if the overview does not fit that way.
            for (int pass = 0; pass < 2; pass++) {
                // If neither layout fits, the second pass's row layout is kept.
                fxInRow = pass == 1;
                ovW = ovH = 0f;
                foreach (var ch in HNRCharacters.All) {
                    ovW = Mathf.Max(ovW, OverviewWidth(ch));
                    ovH = Mathf.Max(ovH, OverviewHeight(ch));
                }
                if (room >= ovH) break;
            }
            // Cards go two per row, so 5 characters need 3 rows. A scrollbar strip is reserved
            // once there are more rows than the two that fit in the view.
            int rowCount = (listed.Count + 1) / 2;
            float barW = rowCount > 2 ? 10f : 0f;
            // fitH is the tallest card allowed by three limits: two rows in the room, 150 units,
            // and two card columns beside the overview across the width, with card width 0.706 of
            // height. For W = 480, room 173, no bar and ovW 200: min(79.5, 150, (480 - 50 - 200) /
            // 2 / 0.706 = 162.9) gives 79, which makes a 56-wide card.
            float fitH = Mathf.Floor(Mathf.Min(new float[] { (room - 14f) / 2f, 150f, (W - 20f - 16f - barW - ovW - 14f) / 2f / 0.706f }));
            // The side-by-side layout needs cards at least 60 tall and an overview that fits the
            // room. Otherwise the cards are sized to leave 70 units below them for the text, and
            // clamped to 50–136.
            bool beside = fitH >= 60f && room >= ovH;
            float cardH = beside ? fitH : Mathf.Floor(Mathf.Clamp(Mathf.Min((room - 70f - 14f) / 2f, (W - 40f - barW - 14f) / 2f / 0.706f), 50f, 136f));
            float cardW = Mathf.Round(cardH * 0.706f);
            float gridW = 2f * cardW + 14f;
            // The whole group is centred horizontally: the cards, plus the overview when it is
            // beside them.
            float left = Mathf.Floor(W / 2f - (beside ? gridW + barW + 16f + ovW : gridW + barW) / 2f);
            float top = 47f;
            if (!loggedLayout) {
                loggedLayout = true;
                Plugin.Log.LogInfo(string.Format("[hnr] characters: GUI {0}x{1}, overview {2}x{3}, room {4}, cards {5} tall, {6} row(s), beside: {7}{8}",
                    W, H, ovW, ovH, room, cardH, rowCount, beside, fxInRow ? " (effects in a row)" : ""));
            }
            // The view shows exactly two rows of cards with 1-unit borders. For 3 rows of 79, the
            // content is 3 * 93 - 14 + 2 = 267 against a view of 174, so maxScroll is 93.
            var view = new Rect(left - 1f, top - 1f, gridW + 2f, 2f * cardH + 14f + 2f);
            float content = rowCount * (cardH + 14f) - 14f + 2f;
            float maxScroll = Mathf.Max(0f, content - view.height);
            // The wheel area includes the scrollbar strip. Scroll easing works as on the
            // achievements page.
            if (e.type == EventType.ScrollWheel && new Rect(view.x, view.y, view.width + barW, view.height).Contains(new Vector2(mx, my))) {
                charScrollTarget = Mathf.Clamp(charScrollTarget + e.delta.y * 14f, 0f, maxScroll);
                e.Use();
            }
            charScrollTarget = Mathf.Clamp(charScrollTarget, 0f, maxScroll);
            if (e.type == EventType.Repaint) {
                charScroll = Mathf.Lerp(charScroll, charScrollTarget, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 14f));
                if (Mathf.Abs(charScroll - charScrollTarget) < 0.05f) charScroll = charScrollTarget;
            }

            var selected = HNRCharacters.Selected;
            // If the selected character is not listed, the first listed one fills the details
            // until another is hovered.
            var fallback = !listed.Contains(selected) && listed.Count > 0 ? listed[0] : selected;
            hoveredChar = null;
            bool overView = view.Contains(new Vector2(mx, my));
            // Cards are placed inside the clip, so the pointer is converted to view-local
            // coordinates for hit tests.
            float lx = mx - view.x, ly = my - view.y;
            GUI.BeginClip(view);
            for (int i = 0; i < listed.Count; i++) {
                var ch = listed[i];
                bool unlocked = HNRCharacters.Unlocked(ch);
                // The scroll is rounded so cards land on whole units and stay crisp.
                var card = new Rect(1f + i % 2 * (cardW + 14f), 1f + i / 2 * (cardH + 14f) - Mathf.Round(charScroll), cardW, cardH);
                if (card.yMax < -2f || card.y > view.height + 2f) continue;
                bool hov = overView && card.Contains(new Vector2(lx, ly));
                if (hov) hoveredChar = ch;
                if (e.type == EventType.Repaint) DrawCard(card, ch, a, hov, ch == selected);
                // Only unlocked characters not marked soon can be selected.
                if (hov && clicked && unlocked && ch != selected && !ch.soon) {
                    Play(click);
                    HNRCharacters.Selected = ch;
                }
            }
            GUI.EndClip();

            if (maxScroll > 0f && e.type == EventType.Repaint) {
                float sx = view.xMax + 4f, sy = view.y, sh = view.height;
                // As on the achievements page, the thumb is the view's share of the content, at
                // least 24 tall.
                float thumb = Mathf.Max(24f, sh * (sh / content));
                float ty = sy + (sh - thumb) * (charScroll / maxScroll);
                MCAssets.Fill(sx, sy, 6f, sh, new Color(0f, 0f, 0f, a));
                MCAssets.Fill(sx, ty, 6f, thumb, new Color(0.5f, 0.5f, 0.5f, a));
                MCAssets.Fill(sx, ty, 5f, thumb - 1f, new Color(0.75f, 0.75f, 0.75f, a));
            }

            var c = hoveredChar ?? fallback;
            if (beside) DrawOverview(e, c, left + gridW + barW + 16f, top, ovW, ovH);
            else if (e.type == EventType.Repaint) {
                float y = view.yMax + 3f;
                bool unlocked = HNRCharacters.Unlocked(c);
                Centered(unlocked ? c.name : HNRCharacters.LockedName(c), y, new Color(1f, 1f, 0.33f, a));
                string[] about = unlocked ? c.about : HNRCharacters.LockedAbout(c);
                // Lines stop before they would reach the footer.
                for (int i = 0; i < about.Length && y + 14f + i * 10 + 8f <= H - Footer - 2f; i++)
                    Centered(about[i], y + 14f + i * 10, new Color(0.75f, 0.75f, 0.75f, a));
            }
            if (Button(new Rect(W / 2f - 100f, H - Footer + 8f, 200f, 20f), "Done", true)) GoTo(Screen.Title);
        }

        /// <summary>
        /// Width of one character's overview: at least 150, and wide enough for its about or hint
        /// lines and for the items column, effects column and corner mark side by side, plus 16 of
        /// padding. A null character measures as the 150 minimum.
        /// </summary>
        private float OverviewWidth(HNRCharacters.Character c) {
            float w = 150f;
            if (c == null) return w + 16f;
            if (!HNRCharacters.Unlocked(c)) {
                foreach (string l in HNRCharacters.HintLines(c)) w = Mathf.Max(w, MCFont.Width(l));
                return Mathf.Ceil(w) + 16f;
            }
            foreach (string l in c.about) w = Mathf.Max(w, MCFont.Width(l));
            w = Mathf.Max(w, ItemsColumn(c) + 10f + EffectsColumn(c) + 4f + MarkSize);
            return Mathf.Ceil(w) + 16f;
        }

        /// <summary>
        /// Items take 20 units each, or the heading's width if that is larger.
        /// </summary>
        private static float ItemsColumn(HNRCharacters.Character c) {
            return Mathf.Max(MCFont.Width("Starts with"), c.startsWith.Length * 20f);
        }

        private static float EffectsColumn(HNRCharacters.Character c) {
            float w = MCFont.Width("Effects");
            // In a row, each effect is a 20-unit icon. In a column, each line is 22 units for the
            // icon and gap, plus the effect's name.
            if (fxInRow) return Mathf.Max(w, MCEffects.ShownOf(c.id).Count * 20f);
            foreach (var fx in MCEffects.ShownOf(c.id)) w = Mathf.Max(w, 22f + MCFont.Width(fx.name));
            return w;
        }

        private static float OverviewHeight(HNRCharacters.Character c) {
            // A locked character shows only a name and hints, in a 50-unit panel.
            if (c == null || !HNRCharacters.Unlocked(c)) return 50f;
            int fxRows = fxInRow ? 1 : Mathf.Max(1, MCEffects.ShownOf(c.id).Count);
            // This matches DrawOverview's vertical steps: 8 top margin plus AStep before the about
            // lines, 10 per about line, 8 after them, a 12-unit heading, then the items or effects
            // (at least ABT tall), and 6 at the bottom.
            return 38f + c.about.Length * 10f + 8f + 12f + Mathf.Max(ABT, fxRows * 20f) + 6f;
        }

        // Text with a dark drop shadow, a pixel wider than the font.
        private static void Bold(string text, float x, float y, Color c) {
            // The shadow is the text colour at a quarter of its brightness. Each layer is drawn
            // twice, one unit apart, so the text comes out a pixel wider.
            var shadow = new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f, c.a);
            MCFont.Draw(text, x + 1f, y + 1f, shadow, false);
            MCFont.Draw(text, x + 2f, y + 1f, shadow, false);
            MCFont.Draw(text, x, y, c, false);
            MCFont.Draw(text, x + 1f, y, c, false);
        }

        private static void Panel(float x, float y, float w, float h, float a) {
            GUI.color = new Color(1f, 1f, 1f, a);
            // The panel texture's border is 4 units wide. GUI.color is reset afterwards because
            // Panel is called between other tinted draws.
            MCEffects.NineSlice(panel, x, y, w, h, 4);
            GUI.color = Color.white;
        }

        // Whether the character's win was done its own way.
        private static bool OwnWayOf(HNRCharacters.Character c) {
            // Finds the achievement for the character's win and counts it only if it has been
            // earned.
            var win = Achievements.WinOf(c.id);
            return win != null && Achievements.Has(win.id) && Achievements.OwnWay(win.id);
        }

        private static void IridescentPanel(float x, float y, float w, float h, float a) {
            Panel(x, y, w, h, a);
            // The glint sits 2 units inside the panel border.
            Iridescent.Glint(new Rect(x + 2f, y + 2f, w - 4f, h - 4f), 0.42f * a);
        }

        // A sunken well: dark top-left edge, light bottom-right edge.
        private static void Sunk(Rect r, float a) {
            // The edge lines extend one unit outside r at the top and left, and past its far side
            // at the bottom and right, so the four lines meet at the corners.
            MCAssets.Fill(r.x - 1f, r.y - 1f, r.width + 1f, 1f, new Color(0.043f, 0.043f, 0.043f, a));
            MCAssets.Fill(r.x - 1f, r.y - 1f, 1f, r.height + 1f, new Color(0.043f, 0.043f, 0.043f, a));
            MCAssets.Fill(r.x, r.yMax, r.width + 1f, 1f, new Color(0.36f, 0.36f, 0.36f, a));
            MCAssets.Fill(r.xMax, r.y, 1f, r.height + 1f, new Color(0.36f, 0.36f, 0.36f, a));
            MCAssets.Fill(r.x, r.y, r.width, r.height, new Color(0.047f, 0.047f, 0.047f, a));
        }

        /// <summary>
        /// Draws one character card: a panel, a sunken well with the card back and portrait, the
        /// name, and a Locked or Soon label under it. Used by the character grid and by the title
        /// page.
        /// </summary>
        private void DrawCard(Rect r, HNRCharacters.Character c, float a, bool hover, bool isSel) {
            bool unlocked = HNRCharacters.Unlocked(c);
            bool own = unlocked && OwnWayOf(c);
            if (own) IridescentPanel(r.x, r.y, r.width, r.height, a);
            else Panel(r.x, r.y, r.width, r.height, a);
            // The well leaves 5 units at the sides and top, and 26 at the bottom for the name and
            // status line.
            var well = new Rect(r.x + 5f, r.y + 5f, r.width - 10f, r.height - 31f);
            Sunk(well, a);
            var back = c.cardBack;
            if (unlocked && back != null) {
                GUI.color = new Color(1f, 1f, 1f, a);
                var off = c.id == "twisted_bob" ? Snow() : Vector2.zero;
                // The back is tiled one texel per unit from its top edge, since texture v runs
                // bottom-up. For twisted_bob, the Snow offset makes it flicker like static.
                GUI.DrawTextureWithTexCoords(well, back, new Rect(off.x, 1f - well.height / back.height + off.y, well.width / back.width, well.height / back.height));
                GUI.color = Color.white;
            }
            if (c.portrait != null) {
                // The portrait is fitted to the well's height, then shrunk to its width if it
                // would be too wide, and centred. A square or wider portrait fills the whole well
                // instead.
                float ph = well.height - 2f;
                float pw = ph * c.portrait.width / c.portrait.height;
                if (pw > well.width - 2f) {
                    pw = well.width - 2f;
                    ph = pw * c.portrait.height / c.portrait.width;
                }
                var pr = new Rect(well.center.x - pw / 2f, well.y + 1f + (well.height - 2f - ph) / 2f, pw, ph);
                if (FullBleed(c.portrait)) pr = well;
                // Locked portraits are drawn as black silhouettes, with the lock icon over them.
                GUI.color = unlocked ? new Color(1f, 1f, 1f, a) : new Color(0f, 0f, 0f, a);
                DrawPortrait(c, pr);
                GUI.color = Color.white;
                if (!unlocked && lockIcon != null) {
                    GUI.color = new Color(1f, 1f, 1f, a);
                    MCAssets.Blit(lockIcon, Mathf.Floor(pr.center.x - 10f), Mathf.Floor(pr.center.y - 14f), 20f, 28f);
                    GUI.color = Color.white;
                }
            }
            if (hover && unlocked) MCAssets.Fill(well.x, well.y, well.width, well.height, new Color(1f, 1f, 1f, 0.2f * a));
            string name = unlocked ? c.name : HNRCharacters.LockedName(c);
            // Own-way colours are used for unselected cards, while the selected card keeps its
            // green name. The name sits 4 units higher on locked or soon cards to leave room for
            // the label 13 units above the bottom.
            if (own && !isSel) Iridescent.Text(name, Mathf.Floor(r.center.x - MCFont.Width(name) / 2f), r.yMax - 19f, a, 0f);
            else MCFont.Draw(name, Mathf.Floor(r.center.x - MCFont.Width(name) / 2f), unlocked && !c.soon ? r.yMax - 19f : r.yMax - 23f,
                isSel ? new Color(0.33f, 1f, 0.33f, a) : unlocked ? new Color(0.88f, 0.88f, 0.88f, a) : new Color(0.5f, 0.5f, 0.5f, a), true);
            if (isSel && check != null) {
                GUI.color = new Color(1f, 1f, 1f, a);
                GUI.DrawTexture(new Rect(well.xMax - 11f, well.y + 2f, 9f, 8f), check);
                GUI.color = Color.white;
            }
            if (!unlocked) {
                // Locked cards stop here, so a locked card never shows Soon.
                MCFont.Draw("Locked", Mathf.Floor(r.center.x - MCFont.Width("Locked") / 2f), r.yMax - 13f, new Color(1f, 0.33f, 0.33f, a), false);
                return;
            }
            if (c.soon) MCFont.Draw("Soon", Mathf.Floor(r.center.x - MCFont.Width("Soon") / 2f), r.yMax - 13f, new Color(1f, 1f, 0.33f, a), false);
        }

        // A jittering offset into the card back, re-rolled a few times a second.
        private static Vector2 Snow() {
            float now = Time.unscaledTime;
            if (now >= snowNext) {
                // Re-rolls every 30 to 70 ms. Each axis takes one of 64 steps, from 0 to 63/64 of
                // the texture.
                snowNext = now + UnityEngine.Random.Range(0.03f, 0.07f);
                snowAt = new Vector2(UnityEngine.Random.Range(0, 64) / 64f, UnityEngine.Random.Range(0, 64) / 64f);
            }
            return snowAt;
        }

        private static void DrawPortrait(HNRCharacters.Character c, Rect r) {
            // Characters that have a BobPortrait are drawn through it.
            var bob = BobPortrait.For(c.id);
            if (bob != null) { bob.Draw(r, c.portrait); return; }
            if (FullBleed(c.portrait)) {
                float ra = r.width / r.height;
                float ta = (float)c.portrait.width / c.portrait.height;
                // Crops the texture to the rect's aspect. A narrower rect keeps the middle of the
                // width: ra 0.8 on ta 1.5 keeps u from 0.233 to 0.767. A wider rect keeps the top
                // of the image, since v runs bottom-up.
                var uv = ra < ta ? new Rect((1f - ra / ta) / 2f, 0f, ra / ta, 1f) : new Rect(0f, 1f - ta / ra, 1f, ta / ra);
                GUI.DrawTextureWithTexCoords(r, c.portrait, uv);
                return;
            }
            GUI.DrawTexture(r, c.portrait);
        }

        private static bool FullBleed(Texture2D t) {
            // Portraits that are square or wider count as full bleed.
            return t != null && t.width >= t.height;
        }

        // "id*count" into the id and its count.
        private static string StartId(string s, out int count) {
            count = 1;
            int star = s.LastIndexOf('*');
            // A star at index 0 or no star at all, or a count that does not parse, gives the whole
            // string with a count of 1: "torch*4" gives "torch" and 4, while "a*b" stays "a*b".
            // count is set again because a failed TryParse leaves it at 0.
            if (star <= 0 || !int.TryParse(s.Substring(star + 1), out count)) {
                count = 1;
                return s;
            }
            return s.Substring(0, star);
        }

        private Texture2D StartIcon(string id) {
            // Special items use their own icons. "book:" ids get the book icon with the cursed
            // glint when the parsed enchantment is cursed. An id with "+" after its first
            // character takes the glinted icon of the part before it. Anything else comes from the
            // item tier or the game data.
            if (id == "command_block") {
                if (cmdIcon != null) return cmdIcon;
                return cmdIcon = MinerPickaxe.Load(Path.Combine(CommandBlock.Dir, "icon.png"));
            }
            if (id == "enchanted_flint_and_steel") return FlintSteel.IconNow();
            if (id == "guide_book") return GuideBook.Icon;
            if (id == "leh_bag") return LehBag.Icon;
            if (id == "chaos") return TrolordChaos.Icon;
            if (id == "trident") return Trident.IconNow();
            if (id.StartsWith("book:"))
                return Glint.On(Enchants.BookIcon, 1f, Enchants.Cursed(Enchants.Parse(id.Substring(5))) ? 1f : 0f);
            int plus = id.IndexOf('+');
            if (plus > 0) {
                var baseIcon = StartIcon(id.Substring(0, plus));
                return baseIcon != null ? Glint.On(baseIcon, 1f, 0f) : null;
            }
            var tier = MinerPickaxe.TierByMcId(id);
            if (tier != null && tier.icon != null) return tier.icon.texture;
            return MCData.Icon(id);
        }

        /// <summary>
        /// Names follow the same id rules as StartIcon; an id that matches nothing is shown as
        /// itself.
        /// </summary>
        private static string StartName(string id) {
            if (id == "command_block") return "Command Block";
            if (id == "enchanted_flint_and_steel") return "Enchanted Flint and Steel";
            if (id == "guide_book") return "Survival Guide";
            if (id == "leh_bag") return "Leh Bag";
            if (id == "chaos") return "Chaos";
            if (id.StartsWith("book:"))
                return (Enchants.Cursed(Enchants.Parse(id.Substring(5))) ? "Cursed Book" : "Enchanted Book") + " (" + Enchants.Spells(id.Substring(5)) + ")";
            int plus = id.IndexOf('+');
            if (plus > 0) return StartName(id.Substring(0, plus)) + " (" + Enchants.Title(id.Substring(plus + 1)) + ")";
            return MinerPickaxe.TierByMcId(id)?.title ?? MCData.Def(id)?.name ?? id;
        }

        // The selected or hovered character's details beside the cards.
        private void DrawOverview(Event e, HNRCharacters.Character c, float x, float y, float w, float headH) {
            // Runs on every event. Painting happens only on Repaint, while the mark click and item
            // hover are handled on any event.
            if (c == null) return;
            float alpha = WidgetAlpha;
            bool paint = e.type == EventType.Repaint;
            bool unlocked = HNRCharacters.Unlocked(c);
            if (paint) { if (unlocked && OwnWayOf(c)) IridescentPanel(x - 1, y - 1, w + 2, headH + 2, alpha); else Panel(x - 1, y - 1, w + 2, headH + 2, alpha); }
            float tx = x + 8, ty = y + 8;
            Color grey = new Color(0.63f, 0.63f, 0.63f, alpha);

            // The mark in the corner switches between a character and its twisted one.
            var other = c.twistedOf != null ? HNRCharacters.BaseOf(c) : HNRCharacters.TwistOf(c);
            // The mark sits in the bottom-right corner, 4 units inside the panel.
            var markR = new Rect(x + w - 4 - MarkSize, y + headH - 4 - MarkSize, MarkSize, MarkSize);
            bool overMark = markR.Contains(new Vector2(mx, my));
            // A second twist cannot start while one is still capturing or while its glitch burst
            // is running.
            bool twistBurst = twisting || Time.unscaledTime - glitchAt < GlitchFor;
            // An unlocked character with no counterpart gets a COMING SOON tip on its mark.
            string[] tip = overMark && other == null && unlocked ? new[] { "COMING SOON" } : null;
            bool tipIsLive = false;         // whether the tip's title takes the marks' own colour
            // A locked character shows the mark only if it is itself a twisted one, so the way
            // back stays open.
            if (paint && (unlocked || c.twistedOf != null)) {
                var tex = other == null ? markOff : (c.twistedOf != null ? markBack : markIn);
                // Hovered, a live mark hops about by a pixel.
                float jx = 0f, jy = 0f;
                if (overMark && other != null) {
                    // The hop changes ten times per second, and each axis is -1, 0 or 1. For
                    // example, bucket 5 gives 35 % 3 - 1 = 1 and 25 % 3 - 1 = 0.
                    int bucket = Mathf.FloorToInt(Time.unscaledTime * 10f);
                    jx = (bucket * 7) % 3 - 1;
                    jy = (bucket * 5) % 3 - 1;
                }
                if (tex != null) { GUI.color = new Color(1, 1, 1, alpha); MCAssets.Blit(tex, markR.x + jx, markR.y + jy, MarkSize, MarkSize); GUI.color = Color.white; }
            }
            if (overMark && clicked && other != null && !twistBurst && (unlocked || c.twistedOf != null)) {
                Play(click);
                StartCoroutine(Twist(c));
            }

            if (unlocked) {
                // HNRMarks.Draw returns its own hover lines and says whether to play the click.
                // Its lines become the tip only when the mark's COMING SOON tip is not already
                // set.
                string[] start = HNRMarks.Draw(c, x, y, w, mx, my, alpha, paint, out bool played, out bool owned);
                if (tip == null && start != null) { tip = start; tipIsLive = owned; }
                if (played) Play(click);
            }
            if (!unlocked) {
                // A locked character shows its locked name, "Not yet." and its hint lines, and
                // nothing else.
                if (!paint) return;
                MCFont.Draw(HNRCharacters.LockedName(c), tx, ty, new Color(1, 1, 0.33f, alpha), true);
                MCFont.Draw("Not yet.", tx, ty + 14, grey, true);
                string[] locked = HNRCharacters.HintLines(c);
                for (int i = 0; i < locked.Length; i++)
                    MCFont.Draw(locked[i], tx, ty + 28 + i * 10, new Color(0.75f, 0.6f, 1f, alpha), true);
                return;
            }

            if (heartFull == null) { heartFull = MinerPickaxe.Load(Path.Combine(MCEffects.Dir, "difficulty_full.png")); heartEmpty = MinerPickaxe.Load(Path.Combine(MCEffects.Dir, "difficulty_empty.png")); }

            // Difficulty is clamped to 1–3 so it can index DifficultyName and DifficultyColour,
            // and it fills at most three icons.
            int diff = Mathf.Clamp(c.difficulty, 1, 3);
            if (paint) {
                if (paint && OwnWayOf(c)) Iridescent.Text(c.name, tx, ty, alpha, 0f); else MCFont.Draw(c.name, tx, ty, new Color(1, 1, 0.33f, alpha), true);
                MCFont.Draw("Difficulty: ", tx, ty + 12, grey, true);
                bool bob = c.id == "popbob" || c.id == "twisted_bob";
                // For these two ids, troll heads replace the hearts and a bold "Bob" replaces the
                // difficulty name.
                if (bob) {
                    // Bob's difficulty is shown with troll heads.
                    if (trollFull == null) {
                        string dir = Path.Combine(Dir, "characters", "popbob");
                        trollFull = MinerPickaxe.Load(Path.Combine(dir, "difficulty_troll_full.png"));
                        trollEmpty = MinerPickaxe.Load(Path.Combine(dir, "difficulty_troll_empty.png"));
                    }
                    Bold("Bob", tx + MCFont.Width("Difficulty: "), ty + 12, new Color(1, 1, 1, alpha));
                } else {
                    var dc = DifficultyColour[diff];
                    MCFont.Draw(DifficultyName[diff], tx + MCFont.Width("Difficulty: "), ty + 12, new Color(dc.r, dc.g, dc.b, alpha), true);
                }
                GUI.color = new Color(1, 1, 1, alpha);
                for (int i = 0; i < 3; i++) {
                    // Three 9-unit icons are right-aligned 8 units from the panel edge. For
                    // hearts, the full heart is drawn over the empty one.
                    float hx = x + w - 8 - (3 - i) * 9;
                    if (bob) MCAssets.Blit(i < diff ? trollFull : trollEmpty, hx, ty + 11, 9, 9);
                    else {
                        MCAssets.Blit(heartEmpty, hx, ty + 11, 9, 9);
                        if (i < diff) MCAssets.Blit(heartFull, hx, ty + 11, 9, 9);
                    }
                }
                GUI.color = Color.white;
                // A two-line groove, dark over light, separates the header from the about text.
                MCAssets.Fill(tx, ty + 24, w - 16, 1, new Color(0.086f, 0.086f, 0.086f, alpha));
                MCAssets.Fill(tx, ty + 25, w - 16, 1, new Color(0.36f, 0.36f, 0.36f, alpha));
                for (int i = 0; i < c.about.Length; i++)
                    MCFont.Draw(c.about[i], tx, ty + AStep + i * 10, new Color(0.85f, 0.85f, 0.85f, alpha), true);
            }
            // ty advances on every event, not only when painting, so the slots below stay in the
            // same place for hit tests.
            ty += AStep + c.about.Length * 10 + 8;

            // Two columns: starting items, then effects beside them.
            float secondCol = tx + ItemsColumn(c) + 10;
            var fx = MCEffects.ShownOf(c.id);
            string[] lines = null;
            Color lineCol = Color.white;
            if (paint) { MCFont.Draw("Starts with", tx, ty, grey, true); MCFont.Draw("Effects", secondCol, ty, grey, true); }
            ty += 12;
            for (int i = 0; i < c.startsWith.Length; i++) {
                float sx = tx + i * 20;
                if (paint) {
                    GUI.color = new Color(1, 1, 1, alpha); MCAssets.Blit(slot, sx, ty, ABT, ABT); GUI.color = Color.white;
                    // StartId separates the count; a count above 1 is drawn at the slot's bottom
                    // right.
                    var itemTex = StartIcon(StartId(c.startsWith[i], out int count));
                    if (itemTex != null) { GUI.color = new Color(1, 1, 1, alpha); MCAssets.Blit(itemTex, sx + 1, ty + 1, 16, 16); GUI.color = Color.white; }
                    if (count > 1) { var num = MCFont.Num(count); MCFont.Draw(num, sx + 1 + MarkSize - MCFont.Width(num), ty + 1 + 9, new Color(1, 1, 1, alpha), true); }
                }
                var slotR = new Rect(sx, ty, ABT, ABT);
                // Item hover is tested on every event. Effect hover below is tested only on
                // Repaint, which is the only event that draws the tooltip anyway.
                if (slotR.Contains(new Vector2(mx, my))) lines = new[] { StartName(StartId(c.startsWith[i], out _)) };
            }
            // Non-repaint events end here.
            if (!paint) return;

            if (c.startsWith.Length == 0) MCFont.Draw("None", tx, ty + 5, new Color(0.5f, 0.5f, 0.5f, alpha), true);
            if (fx.Count == 0) MCFont.Draw("None", secondCol, ty + 5, new Color(0.5f, 0.5f, 0.5f, alpha), true);
            for (int i = 0; i < fx.Count; i++) {
                var fxx = fx[i];
                float fxy = fxInRow ? ty : ty + i * 20;
                float fcx = fxInRow ? secondCol + i * 20 : secondCol;
                GUI.color = new Color(1, 1, 1, alpha);
                MCAssets.Blit(MCEffects.Icon(fxx), fcx, fxy, ABT, ABT);
                GUI.color = Color.white;
                if (!fxInRow) MCFont.Draw(fxx.name, secondCol + 22, fxy + 5, new Color(1, 1, 1, alpha), true);
                // The hover rect covers only the icon in a row, or the icon and name in a column.
                var fxR = new Rect(fcx, fxy, fxInRow ? ABT : 22f + MCFont.Width(fxx.name), ABT);
                if (fxR.Contains(new Vector2(mx, my))) {
                    var l = new List<string> { fxx.name };
                    l.AddRange(fxx.about);
                    lines = l.ToArray();          // title white, the rest in the effect's own colour
                    lineCol = MCEffects.AboutColour(fxx);
                }
            }
            // An item or effect tooltip takes priority over the mark's tip.
            if (lines == null) lines = tip;
            if (lines != null) {
                float wide = 0; foreach (string l in lines) wide = Mathf.Max(wide, MCFont.Width(l));
                float th = 8 + (lines.Length - 1) * 10 + (lines.Length > 1 ? 2 : 0);
                float tx2 = Mathf.Min(mx + 12, W - wide - 4), ty2 = Mathf.Min(my - 12, H - th - 4);
                MinerInvUI.TooltipBackground(tx2, ty2, wide, th);
                // The first line is white, or the marks' title colour for a live tip. Later lines
                // use the marks' own colours for that tip, or the effect's colour otherwise.
                for (int i = 0; i < lines.Length; i++)
                    MCFont.Draw(lines[i], tx2, ty2 + (i == 0 ? 0 : 2 + i * 10), i == 0 ? (tipIsLive && lines == tip ? HNRMarks.TitleColour() : Color.white) : (lines == tip ? HNRMarks.LineColour(i) : lineCol), true);
            }
        }

        private static HNRMenu.Hung HungAt(List<HNRMenu.Hung> l, int i) {
            while (l.Count <= i) l.Add(new HNRMenu.Hung());
            return l[i];
        }

        // The advancements screen's sprites: window, backgrounds, frames, boxes and scroller.
        private static void LoadAdvancementArt()
        {
            // The textures are static, so once advWindow has loaded they are shared by every later
            // call.
            if (advWindow != null) return;
            advWindow = MCAssets.Load("adv_window.png");
            advNether = MCAssets.Load("adv_bg_nether.png");
            advEnd = MCAssets.Load("adv_bg_end.png");
            advChOn = MCAssets.Load("adv_challenge_on.png"); advChOff = MCAssets.Load("adv_challenge_off.png");
            advGoOn = MCAssets.Load("adv_goal_on.png"); advGoOff = MCAssets.Load("adv_goal_off.png");
            advBoxOn = MCAssets.Load("adv_box_on.png"); advBoxOff = MCAssets.Load("adv_box_off.png");
            advTitleBox = MCAssets.Load("adv_title_box.png");
            advScroll = MCAssets.Load("adv_scroller.png");
            advScrollOff = MCAssets.Load("adv_scroller_off.png");
            // AdvWindow tiles these backgrounds, which needs Repeat wrap.
            if (advNether != null) advNether.wrapMode = TextureWrapMode.Repeat;
            if (advEnd != null) advEnd.wrapMode = TextureWrapMode.Repeat;
        }

        private void WindowShape(string title, int n, float avail, out int cols, out int rows, out int shown, out float w, out float h)
        {
            // Columns are limited to 46% of the width, less borders and margins, and to MaxCols.
            // At W = 480, (220.8 - 9 - 9 - 16 + 4 - 16) / 30 = 5.83 gives 5, and MaxCols then caps
            // it at 3.
            int maxCols = Mathf.Max(1, Mathf.FloorToInt((W * 0.46f - 9 - 9 - 16 + 4 - 16) / AStep));
            int fit = Mathf.Max(1, Mathf.FloorToInt((avail - ABT - 9 - 16 + 4) / AStep));               // the rows the space gives, less the title strip and margins
            cols = Mathf.Clamp(n, 1, Mathf.Min(maxCols, MaxCols));
            // Example: 7 entries in 3 columns need 3 rows. With MaxRowsShown at 1, one row shows
            // and 2 overflow into scrolling.
            rows = Mathf.Max(1, Mathf.CeilToInt((float)n / cols));
            shown = Mathf.Min(rows, Mathf.Min(fit, MaxRowsShown));
            float contentW = cols * AStep - 4 + 16 + (rows > shown ? 16 : 0);    // squares, margins, and a scroll strip where the squares do not all fit
            // Three columns with a scroll strip give 3 * 30 - 4 + 16 + 16 = 118 of content plus 18
            // of border, so 136 wide unless the title needs more. With one row shown, the height
            // is 30 - 4 + 16 + ABT + 9 = 69.
            w = Mathf.Max(contentW + 9 + 9, MCFont.Width(title) + 16);
            h = shown * AStep - 4 + 16 + ABT + 9;
        }
    }
}
