/*
 * Draws an animated health bar for the Witheromeo character, which On reports as active only when
 * Witheromeo.Is and MinerInv.Active both hold. DrawHud runs once per frame. It reads health
 * through MCSurvival, compares it with the value it kept from the previous frame to notice hits
 * and heals, and eases the shown fill toward the real one. It then layers textures, the bar,
 * bubbles, drips and a head sprite. All of this animation state is static and shared, and Quietly
 * lets callers cover health loss so that the next frame does not treat it as a hit.
 */
using System;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    internal static class WitheromeoBar
    {
        /// <summary>
        /// Each colour array holds one colour per bar interior row, top to bottom, as Rows draws
        /// them below the top outline.
        /// </summary>
        private static readonly Color[] Full =
        {
            Rgb(255, 104, 80), Rgb(230, 34, 34), Rgb(196, 18, 28), Rgb(150, 10, 22), Rgb(104, 6, 16),
        };

        private static readonly Color[] Empty =
        {
            Rgb(46, 18, 30), Rgb(34, 12, 22), Rgb(28, 9, 18), Rgb(24, 8, 15), Rgb(20, 6, 12),
        };

        /// <summary>
        /// Whitish band drawn over health that was just lost and is still draining away.
        /// </summary>
        private static readonly Color[] Lost =
        {
            Rgb(255, 255, 255), Rgb(255, 255, 255), Rgb(255, 214, 214), Rgb(255, 214, 214), Rgb(255, 214, 214),
        };

        private static readonly Color Outline = Rgb(12, 8, 18);
        private static readonly Color Bubble = Rgb(255, 210, 84);
        private static readonly Color BubbleHi = Rgb(255, 246, 180);
        /// <summary>
        /// Horizontal offset of each drip from the centre, paired with the most pixels it hangs
        /// below the bar.
        /// </summary>
        private static readonly (int X, int Depth)[] drips = new[]
        {
            (-66, 3), (-27, 2), (-20, 4), (25, 3), (57, 2), (64, 4),
        };
        /// <summary>
        /// The first BubbleCount entries belong to the left half and the rest to the right.
        /// </summary>
        private static readonly float[] bubAt = new float[17 + 17];
        private static readonly int[] bubRow = new int[17 + 17];
        private static readonly bool[] bubBig = new bool[17 + 17];

        /// <summary>
        /// Indexed by the head frame number 0 to 4 chosen in DrawHud.
        /// </summary>
        private static readonly Texture2D[] heads = new Texture2D[5];
        private static readonly bool[] headTried = new bool[5];

        private static Texture2D back;
        private static Texture2D front;
        private static Texture2D shadow;
        private static bool backTried;
        private static bool frontTried;
        private static bool shadowTried;

        /// <summary>
        /// Offsets from the bar's left edge and baseline to the top-left corner where the shadow,
        /// back and front textures are drawn.
        /// </summary>
        private const int OX = 24;
        private const int OY = 42;
        private const int BarY = -11;
        private const int BarH = 7;
        private const int BarX0 = 8;
        private const int BarX1 = 173;
        private const int Drops = 5;
        private const int Gap = 11;
        private const int BubbleCount = 17;
        private const float Low = 0.35f;
        /// <summary>
        /// Both lifts evaluate to 8.
        /// </summary>
        internal const int RowLift = OY - 34;
        internal const int NameLift = OY - 34;

        /// <summary>
        /// A negative value means no frame has been drawn yet, so the first DrawHud takes the
        /// current health as its starting point.
        /// </summary>
        private static float lastHp = -1f;
        /// <summary>
        /// Starting far in the past keeps the hit and heal faces from showing on the first frame.
        /// </summary>
        private static float hitAt = -9f, healAt = -9f;
        private static float shownFill, lostFrom;
        private static bool bubbled;
        /// <summary>
        /// Amount of health, in the entity's maxHealth units, whose loss should not count as a hit.
        /// </summary>
        private static float quiet;

        internal static bool On(ENT_Player pl)
        {
            return Witheromeo.Is(pl) && MinerInv.Active;
        }

        internal static void Quietly(float health)
        {
            quiet += health;
        }

        private static Color Rgb(int r, int g, int b)
        {
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        /// <summary>
        /// The tried flag makes a missing file cost a single load attempt instead of one on every
        /// frame.
        /// </summary>
        private static Texture2D Tex(ref Texture2D t, ref bool tried, string name)
        {
            if (t == null && !tried)
            {
                tried = true;
                t = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", "witheromeo", name + ".png"));
            }
            return t;
        }

        /// <summary>
        /// The fixed seed gives the same bubble layout on every run, and the layout is built once.
        /// Each bubble gets a start fraction, a row from 0 to 3, and a 35% chance to be big.
        /// </summary>
        private static void Bubbles()
        {
            if (bubbled)
                return;
            bubbled = true;
            var r = new System.Random(7);
            for (int i = 0; i < bubAt.Length; i++)
            {
                bubAt[i] = (float)r.NextDouble();
                bubRow[i] = r.Next(4);
                bubBig[i] = r.NextDouble() < 0.35;
            }
        }

        internal static void DrawHud(ENT_Player pl, float cx, float h)
        {
            Bubbles();
            float now = Time.unscaledTime;
            float max = MCSurvival.MaxPoints(pl);
            // A dead player always shows an empty bar.
            float hp = ((GameEntity)pl).dead ? 0f : Mathf.Clamp(MCSurvival.HealthPoints(pl), 0f, max);
            float fill = max > 0f ? hp / max : 0f;

            if (lastHp < 0f)
            {
                lastHp = hp;
                shownFill = lostFrom = fill;
            }
            // Lowers the previous health by the quiet amount converted into bar points. For
            // example, quiet 25 with maxHealth 100 and 20 max points lowers it by 5, so a drop of
            // up to 5 points is not treated as a hit.
            if (quiet > 0f && ((GameEntity)pl).maxHealth > 0f)
            {
                lastHp = Mathf.Max(hp, lastHp - quiet / ((GameEntity)pl).maxHealth * max);
                quiet = 0f;
            }
            if (hp < lastHp - 0.001f)
            {
                // Starts the white lost band at least from the fill shown before this drop.
                // Restarting hitAt also holds off its draining.
                if (now - hitAt > 0.5f || lostFrom < shownFill)
                    lostFrom = Mathf.Max(lostFrom, shownFill);
                hitAt = now;
            }
            else if (hp > lastHp + 0.001f)
            {
                healAt = now;
            }
            lastHp = hp;

            // Capping dt stops a long frame from jumping the animation.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Losses show at once. Gains ease in at max(0.6, gap×8) per second, so going from 0.2
            // to 0.7 starts at 4 per second.
            shownFill = fill < shownFill ? fill : Mathf.MoveTowards(
                shownFill, fill, Mathf.Max(0.6f, (fill - shownFill) * 8f) * dt);
            // The lost band never sits below the fill. After 0.55 s with no hit it shrinks at
            // max(0.25, gap×5) per second.
            if (lostFrom <= shownFill)
                lostFrom = shownFill;
            else if (now - hitAt > 0.55f)
                lostFrom = Mathf.MoveTowards(lostFrom, shownFill, Mathf.Max(0.25f, (lostFrom - shownFill) * 5f) * dt);

            // The bar is 182 px wide and centred on cx. Each half fills outward from an 11 px gap
            // at the centre. The 166 px interior gives inner = 72 px per half, so a fill of 0.5
            // covers cx-47 to cx-11 and cx+11 to cx+47.
            float left = cx - 91f;
            float by = h - 22f;
            float barY = by + BarY;
            float bx0 = left + BarX0;
            float bx1 = left + BarX1 + 1;
            float inner = (bx1 - bx0) / 2f - Gap;
            float lx = cx - Gap;
            float rx = cx + Gap;

            // Draw order matters: shadow and back go under the bar, and front and head go over it.
            // A missing texture is blitted with zero size.
            var sh = Tex(ref shadow, ref shadowTried, "hud_shadow");
            MCAssets.Blit(sh, left - OX, by - OY, sh ? sh.width : 0, sh ? sh.height : 0);
            var bg = Tex(ref back, ref backTried, "hud_back");
            MCAssets.Blit(bg, left - OX, by - OY, bg ? bg.width : 0, bg ? bg.height : 0);

            MCAssets.Fill(bx0, barY, bx1 - bx0, 1, Outline);
            MCAssets.Fill(bx0, barY + BarH - 1, bx1 - bx0, 1, Outline);

            // The empty rows span the whole interior and are then painted over by the lost and
            // full spans.
            Rows(bx0, bx1, barY, Empty);
            float lostPx = Mathf.Round(lostFrom * inner);
            float fillPx = Mathf.Round(shownFill * inner);
            if (lostPx > fillPx)
            {
                Rows(lx - lostPx, lx - fillPx, barY, Lost);
                Rows(rx + fillPx, rx + lostPx, barY, Lost);
            }

            if (fillPx > 0f)
            {
                Rows(lx - fillPx, lx, barY, Full);
                Rows(rx, rx + fillPx, barY, Full);

                for (int i = 0; i < bubAt.Length; i++)
                {
                    // Each bubble scrolls outward at 6 px per second and wraps within the half,
                    // snapped to whole pixels. Bubbles beyond the filled length are skipped.
                    float p = Mathf.Floor(Mathf.Repeat(bubAt[i] * inner + now * 6f, inner));
                    if (p >= fillPx)
                        continue;
                    float bx = i < BubbleCount ? lx - 1 - p : rx + p;
                    // Rows 0 to 3 map to interior rows 4 down to 1. A big bubble's highlight goes
                    // one pixel higher except on the top row, which would hit the outline.
                    float y = barY + BarH - 3 - bubRow[i];
                    MCAssets.Fill(bx, y, 1, 1, Bubble);
                    if (bubBig[i] && bubRow[i] < 3)
                        MCAssets.Fill(bx, y - 1, 1, 1, BubbleHi);
                }
            }

            for (int i = 0; i < drips.Length; i++)
            {
                var (dx, depth) = drips[i];
                float bx = cx + dx;
                const float Travel = 2.6f;
                // A drip shows only while the fill reaches its column. For dx = -66 the distance
                // is 65.5 - 11 = 54.5, so it needs fillPx of at least 55, or a fill of about 0.76.
                if (Mathf.Abs(bx + 0.5f - cx) - Gap > fillPx)
                    continue;
                // Each drip cycles every 2.6 s with its own phase. It grows smoothly to full depth
                // during the first 70% of the cycle, at least 1 px.
                float p = Mathf.Repeat(now / Travel + i * 0.37f, 1f);
                int grow = Mathf.Clamp(Mathf.RoundToInt(depth * Mathf.SmoothStep(0f, 1f,
                    Mathf.Min(p / 0.7f, 1f))), 1, depth);
                float oy = barY + BarH - 1;
                MCAssets.Fill(bx - 1, oy, 1, grow, Outline);
                MCAssets.Fill(bx + 2, oy, 1, grow, Outline);
                MCAssets.Fill(bx, oy, 1, grow, Full[2]);
                MCAssets.Fill(bx + 1, oy, 1, grow, Full[3]);
                MCAssets.Fill(bx, oy + grow - 1, 1, 1, Full[1]);
                MCAssets.Fill(bx, oy + grow, 2, 1, Outline);
                if (p > 0.7f)
                {
                    // In the last 30% of the cycle a detached drop falls with quadratic speed, up
                    // to 9 px, while fading out.
                    float f = (p - 0.7f) / 0.3f;
                    var fade = Full[2];
                    fade.a = 1f - f;
                    MCAssets.Fill(bx, Mathf.Floor(oy + grow + 1 + f * f * 9f), 1, 2, fade);
                }
            }

            var fr = Tex(ref front, ref frontTried, "hud_front");
            MCAssets.Blit(fr, left - OX, by - OY, fr ? fr.width : 0, fr ? fr.height : 0);

            // Face choice: a hit within 0.45 s shows frame 4 and shakes ±1 px every 0.05 s for 0.3
            // s. A heal shows frame 0, then frame 1. Low health flickers between frames 4 and 3
            // with a brief shake every 1.4 s. Otherwise the face alternates between frames 1 and
            // 2.
            float shake = 0f;
            float hitAge = now - hitAt, healAge = now - healAt;
            int f2;
            if (hitAge < 0.45f)
            {
                f2 = 4;
                if (hitAge < 0.3f)
                    shake = (int)(hitAge / 0.05f) % 2 == 0 ? 1f : -1f;
            }
            else if (healAge < 0.12f)
                f2 = 0;
            else if (healAge < 0.22f)
                f2 = 1;
            else if (fill <= Low)
            {
                f2 = Mathf.Sin(now * 3.1f) > -0.2f ? 4 : 3;
                if (Mathf.Repeat(now, 1.4f) < 0.1f)
                    shake = Mathf.Repeat(now, 0.1f) < 0.05f ? 1f : -1f;
            }
            else
                f2 = Mathf.Sin(now * 2.2f) > 0.3f ? 1 : 2;

            var head = heads[f2];
            if (head == null && !headTried[f2])
                head = Tex(ref heads[f2], ref headTried[f2], "hud_head_" + f2);

            if (head != null)
            {
                float hw = head.width - 1, hh = head.height - 1;
                // Centres the head on cx and places its bottom pixel row two pixels above the
                // baseline.
                MCAssets.Blit(head, cx - Mathf.Floor(hw / 2f) + shake, by - 2 - hh,
                    head.width, head.height);
            }
        }

        private static void Rows(float x, float x2, float y, Color[] rows)
        {
            // An empty or reversed span draws nothing.
            if (x2 <= x)
                return;
            for (int j = 0; j < rows.Length; j++)
                MCAssets.Fill(x, y + 1 + j, x2 - x, 1, rows[j]);
        }
    }
}
