/*
 * Runs the character's per-frame scripts and draws its health bar. A late-ordered LateUpdate ticks
 * the character's parts in a fixed order inside one try block. The bar remembers the last health
 * reading, so it can tell hits from heals, and keeps an eased fill and a trailing strip of lost
 * health. DrawHud first seeds the bubbles and tints the palette, then draws shadow, back, bar,
 * front and head, so later layers cover earlier ones. It also records where the head ended up in
 * HeadX and HeadTop.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace HerobrineNotRemoved {

    // Drives the character's per-frame work. LateUpdate with a late execution order, so it runs
    // after the stock scripts have done their part of the frame.
    [DefaultExecutionOrder(10000)]
    public class WitheromeoDriver : MonoBehaviour {
        /// <summary>
        /// Witheromeo.Tick runs first so the others see this frame's OneArmed. An exception skips
        /// the rest of this frame's ticks and is logged as a warning; the next frame starts again
        /// from the top.
        /// </summary>
        private void LateUpdate() {
            try {
                Witheromeo.Tick();
                if (Witheromeo.OneArmed) {
                    // Lever is only called while OneArmed, while the three calls below run every
                    // frame and are handed the flag.
                    WitheromeoBite.Lever(ENT_Player.playerObject);
                }
                WitheromeoBeam.Tick(ENT_Player.playerObject, Witheromeo.OneArmed);
                WitheromeoFlight.Tick(ENT_Player.playerObject, Witheromeo.OneArmed);
                WitheromeoShoulder.Tick(ENT_Player.playerObject, Witheromeo.OneArmed);
            } catch (Exception e) {
                Plugin.Log.LogWarning("[witheromeo] hand: " + e);
            }
        }
    }

    // The health bar, drawn from textures and one-pixel fills. The fill shrinks in from both ends
    // towards the pip in the middle; health just lost shows as a pale strip that drains after a
    // short delay, and a low bar makes the head flinch.
    internal static class WitheromeoBar {
        /// <summary>
        /// True only when both the character check and MinerInv.Active hold.
        /// </summary>
        internal static bool On(ENT_Player pl) {
            return Witheromeo.Is(pl) && MinerInv.Active;
        }

        private const int OX = 24;
        private const int OY = 42;
        /// <summary>
        /// BarY is the bar's top relative to the baseline y, BarH counts the outline rows, and
        /// BarX0 and BarX1 bound the bar from the left edge; Low is the health fraction at or below
        /// which the head looks hurt.
        /// </summary>
        private const int BarY = -11;
        private const int BarH = 7;
        private const int BarX0 = 8;
        private const int BarX1 = 173;
        private const int Drops = 5;
        /// <summary>
        /// Gap is half the width of the middle pip. With the numbers below, each half of the fill
        /// is (166 / 2) - 11 = 72 pixels long.
        /// </summary>
        private const int Gap = 11;
        private const float Low = 0.35f;

        internal const int RowLift = 8;
        internal const int NameLift = 8;

        // Where the head was drawn this frame.
        internal static float HeadX;
        /// <summary>
        /// When the head texture is missing, HeadTop keeps the fallback y - 22.
        /// </summary>
        internal static float HeadTop;

        /// <summary>
        /// The five colours are drawn as the five rows between the outlines, from top to bottom;
        /// Empty, Lost and Sick follow the same row order.
        /// </summary>
        private static readonly Color[] Full = {
            Rgb(255, 104, 80), Rgb(230, 34, 34), Rgb(196, 18, 28), Rgb(150, 10, 22), Rgb(104, 6, 16),
        };
        private static readonly Color[] Empty = {
            Rgb(46, 18, 30), Rgb(34, 12, 22), Rgb(28, 9, 18), Rgb(24, 8, 15), Rgb(20, 6, 12),
        };
        private static readonly Color[] Lost = {
            Rgb(255, 255, 255), Rgb(255, 255, 255), Rgb(255, 214, 214), Rgb(255, 214, 214), Rgb(255, 214, 214),
        };
        private static readonly Color Outline = Rgb(12, 8, 18);
        private static readonly Color Bubble = Rgb(255, 210, 84);
        private static readonly Color BubbleHi = Rgb(255, 246, 180);
        private static readonly Color[] Sick = {
            Rgb(220, 132, 255), Rgb(164, 56, 228), Rgb(126, 30, 190), Rgb(92, 16, 146), Rgb(60, 8, 100),
        };
        private static readonly Color[] SickHot = {
            Rgb(246, 200, 255), Rgb(214, 128, 255), Rgb(176, 84, 240), Rgb(130, 48, 196), Rgb(92, 26, 140),
        };
        private static readonly Color Black = Rgb(23, 5, 31);
        private static readonly Color BubbleSick = Rgb(232, 196, 255);
        /// <summary>
        /// Rebuilt by Tint on every draw; the drips take their colours from its rows 1 to 3.
        /// </summary>
        private static readonly Color[] fullNow = new Color[5];
        private static Color bubbleNow;
        private static Color bubbleHiNow;

        private const int BubbleCount = 17; // bubbles with a lower index go on the left half

        private static readonly Texture2D[] heads = new Texture2D[5];
        private static readonly bool[] headTried = new bool[5];

        private static readonly (int x, int fall)[] drips = {
            (-66, 3), (-27, 2), (-20, 4), (25, 3), (57, 2), (64, 4),
        };

        /// <summary>
        /// 34 bubbles, split evenly by BubbleCount: the start as a fraction of a half, a row 0-3
        /// above the bottom fill row, and whether it gets a highlight pixel.
        /// </summary>
        private static readonly float[]  bubAt = new float[34];
        private static readonly int[]    bubRow = new int[34];
        private static readonly bool[]   bubBig = new bool[34];
        private static bool bubbled;

        private static Texture2D back, front, shadow;
        private static bool backTried, frontTried, shadowTried;

        /// <summary>
        /// lastHp below zero means there has been no reading yet; the -9 timestamps make the hit
        /// and heal timers start out expired.
        /// </summary>
        private static float lastHp = -1f, hitAt = -9f, healAt = -9f;
        // What the fill is drawing, and where the pale strip of health just lost reaches to.
        private static float shownFill, lostFrom;

        // Health taken away without counting as a hit; it is taken off the next reading so the bar
        // does not flash for it.
        private static float quiet;
        internal static void Quietly(float health) { quiet += health; }

        private static Color Rgb(int r, int g, int b) {
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        // Blends the fill and bubble colours towards the sick palette while the curse is on, and
        // towards black as it is washed.
        private static void Tint() {
            float rim = WitherCurse.On ? WitherCurse.Rim : 0f;
            float throb = WitherCurse.Throb;
            float flash = WitherCurse.FlashNow;
            // The wash is scaled by 0.85 before it blends towards Black.
            float washed = WitherCurse.Washed() * 0.85f;
            for (int i = 0; i < fullNow.Length; i++) {
                Color sick = Color.Lerp(Sick[i], SickHot[i], Mathf.Max(throb, flash));
                Color tinted = Color.Lerp(Full[i], sick, Mathf.Max(rim, flash));
                fullNow[i] = Color.Lerp(tinted, Black, washed);
            }
            bubbleNow = Color.Lerp(Color.Lerp(Bubble, BubbleSick, rim), Black, washed);
            bubbleHiNow = Color.Lerp(Color.Lerp(BubbleHi, Color.white, rim), Black, washed);
        }

        /// <summary>
        /// tried is set before loading, so a texture that fails stays null and is never reloaded.
        /// </summary>
        private static Texture2D Tex(ref Texture2D t, ref bool tried, string name) {
            if (t == null && !tried) {
                tried = true;
                t = MinerPickaxe.Load(System.IO.Path.Combine(HNRMenu.Dir, "characters", "witheromeo", name + ".png"));
            }
            return t;
        }

        // Seeds the bubble positions once, with a fixed seed so the layout is the same every run.
        private static void Bubbles() {
            if (bubbled) return;
            bubbled = true;
            var r = new System.Random(7);
            for (int i = 0; i < bubAt.Length; i++) {
                bubAt[i] = (float)r.NextDouble(); bubRow[i] = r.Next(4); bubBig[i] = r.NextDouble() < 0.35;
            }
        }

        internal static void DrawHud(ENT_Player pl, float cx, float h) {
            Bubbles();
            Tint();
            float now = Time.unscaledTime;
            float max = MCSurvival.MaxPoints(pl);
            // A dead player reads as empty, and health is clamped into 0..max.
            float hp = pl.dead ? 0f : Mathf.Clamp(MCSurvival.HealthPoints(pl), 0f, max);
            float frac = max > 0f ? hp / max : 0f;
            // On the first call the fill and strip jump straight to the current health with no
            // animation.
            if (lastHp < 0f) {
                lastHp = hp;
                shownFill = lostFrom = frac;
            }
            if (quiet > 0f && pl.maxHealth > 0f) {
                // quiet is in maxHealth units and is turned into bar points. For example 10 quiet
                // with maxHealth 100 and max 20 lowers lastHp by 2, never below hp, so that drop
                // is not seen as a hit.
                lastHp = Mathf.Max(hp, lastHp - quiet / pl.maxHealth * max);
                quiet = 0f;
            }
            if (hp < lastHp - 0.001f) {
                // A hit keeps the lost strip starting at least where the fill stood, and
                // restarting hitAt pushes back its drain.
                if (now - hitAt > 0.5f || lostFrom < shownFill) lostFrom = Mathf.Max(lostFrom, shownFill);
                hitAt = now;
            } else if (hp > lastHp + 0.001f) {
                healAt = now;
            }
            lastHp = hp;
            // Capped so a long frame cannot jump the animation.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Drops snap down at once, while rises ease in at max(0.6, gap*8) per second. From 0.2
            // to 0.7 that is 4 per second, or about 0.064 in a 16 ms frame.
            shownFill = frac < shownFill
                ? frac
                : Mathf.MoveTowards(shownFill, frac, Mathf.Max(0.6f, (frac - shownFill) * 8f) * dt);
            // The strip waits until 0.55 s after the last hit, then drains towards the fill at
            // max(0.25, gap*5) per second.
            if (lostFrom <= shownFill) lostFrom = shownFill;
            else if (now - hitAt > 0.55f) lostFrom = Mathf.MoveTowards(lostFrom, shownFill, Mathf.Max(0.25f, (lostFrom - shownFill) * 5f) * dt);

            float left = cx - 91f;
            float y = h - 22f;
            float top = y + BarY;
            // With cx 200, x0 is 117, x1 is 283 and the pips are at 189 and 211. Both halves grow
            // outward from the pips, so half health fills 153-189 and 211-247.
            float x0 = left + BarX0, x1 = left + BarX1 + 1, mid = (x1 - x0) / 2 - Gap, pipL = cx - Gap, pipR = cx + Gap;

            MCAssets.Blit(Tex(ref shadow, ref shadowTried, "hud_shadow"),
                left - OX, y - OY, shadow != null ? shadow.width : 0, shadow != null ? shadow.height : 0);
            MCAssets.Blit(Tex(ref back, ref backTried, "hud_back"),
                left - OX, y - OY, back != null ? back.width : 0, back != null ? back.height : 0);
            MCAssets.Fill(x0, top, x1 - x0, 1f, Outline);
            MCAssets.Fill(x0, top + BarH - 1, x1 - x0, 1f, Outline);
            Rows(x0, x1, top, Empty);
            // Pixel lengths for each half, measured outward from its pip.
            float leftLoss = Mathf.Round(lostFrom * mid), leftFull = Mathf.Round(shownFill * mid);
            if (leftLoss > leftFull) {
                Rows(pipL - leftLoss, pipL - leftFull, top, Lost);
                Rows(pipR + leftFull, pipR + leftLoss, top, Lost);
            }
            if (leftFull > 0) {
                Rows(pipL - leftFull, pipL, top, fullNow);
                Rows(pipR, pipR + leftFull, top, fullNow);
                if (WitherCurse.On) {
                    // A note is placed every 8 pixels on each side, but only while at least 4
                    // filled pixels remain for it.
                    for (float gx = 0f; gx + 4f <= leftFull; gx += 8f) {
                        WitherCurse.Note(pipL - Mathf.Min(gx + 8f, leftFull), top - 1f);
                        WitherCurse.Note(pipR + gx, top - 1f);
                    }
                }
                for (int i = 0; i < bubAt.Length; i++) {
                    // Bubbles scroll 6 pixels per second and wrap at the half length. Left ones
                    // are mirrored, so both sides drift outward, and any past the filled length
                    // are skipped.
                    float x = Mathf.Floor(Mathf.Repeat(bubAt[i] * mid + now * 6f, mid));
                    if (x >= leftFull) continue;
                    float bx = i < BubbleCount ? pipL - 1 - x : pipR + x, by = top + BarH - 3 - bubRow[i];
                    MCAssets.Fill(bx, by, 1f, 1f, bubbleNow);
                    // The highlight goes one pixel higher, and only from rows 0-2 so it stays
                    // inside the fill.
                    if (bubBig[i] && bubRow[i] < 3) MCAssets.Fill(bx, by - 1, 1f, 1f, bubbleHiNow);
                }
            }
            for (int di = 0; di < drips.Length; di++) {
                var (at, hang) = drips[di];
                float dripX = cx + at;
                // Drip at -66: |−65.5| − 11 = 54.5, so it only shows once leftFull reaches 55.
                if (Mathf.Abs(dripX + 0.5f - cx) - Gap > leftFull) continue; // hung on the empty part: hidden
                // Each drip cycles every 2.6 s, offset by 0.37 of a cycle per index.
                float p = Mathf.Repeat(now / 2.6f + di * 0.37f, 1f);
                // The drip grows over the first 70% of its cycle and is never shorter than 1
                // pixel.
                int len = Mathf.Clamp(Mathf.RoundToInt(hang * Mathf.SmoothStep(0f, 1f, Mathf.Min(p / 0.7f, 1f))), 1, hang);
                float dripY = top + BarH - 1;
                MCAssets.Fill(dripX - 1, dripY, 1f, len, Outline);
                MCAssets.Fill(dripX + 2, dripY, 1f, len, Outline);
                MCAssets.Fill(dripX, dripY, 1f, len, fullNow[2]);
                MCAssets.Fill(dripX + 1, dripY, 1f, len, fullNow[3]);
                MCAssets.Fill(dripX, dripY + len - 1, 1f, 1f, fullNow[1]);
                MCAssets.Fill(dripX, dripY + len, 2f, 1f, Outline);
                // For the last 30% a 2-pixel drop falls f²·9 pixels below the drip and fades out.
                if (p > 0.7f) {
                    float f = (p - 0.7f) / 0.3f; Color fc = fullNow[2]; fc.a = 1f - f;
                    MCAssets.Fill(dripX, Mathf.Floor(dripY + len + 1 + f * f * 9), 1f, 2f, fc);
                }
            }
            MCAssets.Blit(Tex(ref front, ref frontTried, "hud_front"),
                left - OX, y - OY, front != null ? front.width : 0, front != null ? front.height : 0);

            // Which head frame to show this frame, and how far it flinches sideways.
            int index;
            float flinch = 0f;
            float hitElapsed = now - hitAt;
            float healElapsed = now - healAt;
            // Frames in order of priority: a hit within 0.45 s shows frame 4, shaking ±1 pixel
            // every 0.05 s for the first 0.30 s; a heal shows 0 then 1; low health alternates 4
            // and 3; otherwise 1 and 2.
            if (hitElapsed < 0.45f) {
                index = 4;
                if (hitElapsed < 0.30f) flinch = (int)(hitElapsed / 0.05f) % 2 == 0 ? 1f : -1f;
            } else if (healElapsed < 0.12f) {
                index = 0;
            } else if (healElapsed < 0.22f) {
                index = 1;
            } else if (frac <= Low) {
                index = Mathf.Sin(now * 3.1f) > -0.2f ? 4 : 3;
                // The low-health flinch fires during the first 0.1 s of every 1.4 s.
                if (Mathf.Repeat(now, 1.4f) < 0.1f) flinch = Mathf.Repeat(now, 0.1f) < 0.05f ? 1f : -1f;
            } else {
                index = Mathf.Sin(now * 2.2f) > 0.3f ? 1 : 2;
            }
            var headTex = heads[index];
            // A failed load is remembered so it is not retried every frame.
            if (headTex == null && !headTried[index]) headTex = Tex(ref heads[index], ref headTried[index], "hud_head_" + index);
            HeadX = cx + flinch;
            HeadTop = y - 22f;
            if (headTex != null) {
                float hw = headTex.width - 1f, hh = headTex.height - 1f;
                // The head is centred on cx, with its bottom pixel row two pixels above the
                // baseline.
                MCAssets.Blit(headTex, cx - Mathf.Floor(hw / 2f) + flinch, y - 2f - hh, headTex.width, headTex.height);
                HeadTop = y - 2f - hh;
            }
        }

        /// <summary>
        /// Each colour fills one row, starting one below y so the top outline is left alone; an
        /// empty or reversed span draws nothing.
        /// </summary>
        private static void Rows(float x, float x2, float y, Color[] rows) {
            if (x2 <= x) return;
            for (int i = 0; i < rows.Length; i++) MCAssets.Fill(x, y + 1 + i, x2 - x, 1f, rows[i]);
        }
    }
}
