using System;
using System.IO;
using System.Globalization;
using UnityEngine;
using HarmonyLib;
using DG.Tweening;
using Newtonsoft.Json;

namespace HerobrineNotRemoved {
    /// Mana — the spells’ fuel, kept in a vial on the HUD.
    internal static class ArchieMana {
        internal const float Max = 100f;
        internal const float Start = 30f;

        internal enum Power { None, Low, Medium, Big, Max }

        internal static float Value { get { Sync(); return value; } }
        internal static Power Level => Of(Value);
        /// A power level as a fraction, 0 to 1.
        internal static float Strength(Power p) => (int)p / 4f;
        internal static Power Of(float v) {
            // The bounds count toward the lower level: 25 is Low, 25.01 is Medium, and anything
            // over 75 is Max.
            if (v <= 0f) return Power.None;
            if (v <= 25f) return Power.Low;
            if (v <= 50f) return Power.Medium;
            if (v <= 75f) return Power.Big;
            return Power.Max;
        }

        internal static bool Is(ENT_Player pl) => pl != null && HNRCharacters.IdOf(pl) == "archie";

        private static float value = 100f;
        private static float gainAt = -9f;
        internal const string Flag = "hnr-archie-mana";
        private static ENT_Player who;
        private static void Sync() {
            ENT_Player now = ENT_Player.playerObject;
            // Only a change of player object reloads the amount. While there is no player, null
            // matches the null in who, so the initial 100 is what gets read.
            if (object.ReferenceEquals(now, who)) return;
            who = now;
            value = Start;
            string raw = null;
            try { raw = CL_GameManager.GetGameFlag(Flag)?.data; } catch {}
            // The amount is read from the flag with the invariant culture, the same culture Set
            // writes it with. A missing or unparsable flag leaves Start (30), and a kept "250" is
            // clamped to 100.
            if (!string.IsNullOrEmpty(raw) && float.TryParse(raw,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float kept))
                value = Mathf.Clamp(kept, 0f, Max);
            // The vial is snapped to the loaded amount, so it does not animate from the previous
            // player's level.
            Vial.Settle(value / Max);
        }
        /// Sets the mana and keeps it in a game flag; a gain makes the vial glow a moment.
        internal static void Set(float v)
        {
            Sync();
            v = Mathf.Clamp(v, 0f, Max);
            // Only a rise stamps gainAt, and Draw flashes the glow for 0.7 seconds after it.
            if (v > value) gainAt = Time.unscaledTime;
            value = v;
            // The "0.###" format keeps three decimals, so 12.3456 is stored as "12.346". Failures
            // are swallowed, so the HUD carries on with only the in-memory value.
            try { CL_GameManager.SetGameFlag(Flag, true,
                    v.ToString("0.###", CultureInfo.InvariantCulture), false, false); } catch {}
        }

        /// The vial's centre in screen pixels, counted from the bottom.
        internal static Vector2 VialScreen;

        internal static void DrawHud(float w, float h) {
            ENT_Player pl = ENT_Player.playerObject;
            if (!MinerInv.Active || !Is(pl)) return;
            Vial.Draw(Value / Max, Level, gainAt, h,
                      ArchieStaff.Out ? ArchieSpells.CostOf(ArchieSpells.Shown) / Max : 0f);
        }

        /// `hnr-mana` — check it, or set it: hnr-mana <amount | max | big | medium | low | none>
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Commands {
            private static void Postfix()
            {
                try {
                    CommandConsole.AddCommand("hnr-mana", new Action<string[]>(args => {
                        if (args == null || args.Length == 0) {
                            CommandConsole.Log($"Archie's mana: {Value:0.#} of {Max:0} ({Level}). hnr-mana <amount | +n | -n | max | big | medium | low | none>");
                            return;
                        }
                        // Only the first argument is read.
                        string a = args[0].Trim().ToLowerInvariant();
                        float v = a switch { "max" => Max, "big" => 75f, "medium" => 50f,
                                             "low" => 25f, "none" => 0f, _ => float.NaN };
                        if (float.IsNaN(v)) {
                            if (!float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float n)) {
                                CommandConsole.Log("hnr-mana <amount | +n | -n | max | big | medium | low | none>");
                                return;
                            }
                            // A leading sign makes the amount relative, so "-40" at 30 gives -10,
                            // which Set clamps to 0. A bare number is absolute.
                            v = a.StartsWith("+") || a.StartsWith("-") ? Value + n : n;
                        }
                        Set(v);
                        CommandConsole.Log($"Archie's mana: {Value:0.#} of {Max:0} ({Level}).");
                    }), true);
                } catch (Exception ex) { Plugin.Log.LogWarning($"[mana] console: {ex.Message}"); }
            }
        }

        /// The vial, drawn.
        private static class Vial {
            private const int Fps = 30;                        // the liquid's own small step
            private const float Left = 6f;                     // the left edge it's drawn at
            private const float Middle = 0.42f;                // just above mid-screen, left-hand
            private static UnityEngine.Texture2D mask, back, front, glow, liquid;
            private static bool tried;
            private static bool[] inside;                      // the glass's one interior
            private static float[] edgeDark;                   // side shade: 1 inside, 0.78 at the glass's sides
            private static Color[] face;                       // the face picture's colours, rows from the top
            private static Color32[] buf;
            private static int w, h, top, bottom;
            private static float slosh;
            private static int lastStep = -1;
            private static float shown = -1f, lastShown = -1f;
            private static Texture2D Pic(string name) => MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", "archie", name + ".png"));

            private static readonly Color Spent = new Color(1f, 0.12f, 0.1f);
            private static float costShown, costOn;
            private static bool Ready() {
                // Loading is tried once only. If pictures are missing, Draw does nothing for the
                // rest of the session.
                if (tried) return liquid != null;
                tried = true;
                mask = Pic("mana_mask"); back = Pic("mana_back"); front = Pic("mana_front"); glow = Pic("mana_glow");
                if (mask == null || front == null) { Plugin.Log.LogWarning("[mana] no vial pictures"); return false; }
                w = mask.width; h = mask.height;
                Color32[] m = mask.GetPixels32();
                inside = new bool[w * h];
                // top and bottom end as the first and last rows holding any interior pixel.
                top = h; bottom = -1;
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                    // the mask is drawn Y-up; the texture's rows run from the bottom
                    bool v = m[(h - 1 - y) * w + x].a > 127;
                    inside[y * w + x] = v;
                    if (!v) continue;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                }
                // rounding: a pixel with glass either side is full bright, the sides are darker
                edgeDark = new float[w * h];
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                    if (!inside[y * w + x]) continue;
                    bool l = x > 0 && inside[y * w + x - 1], r = x < w - 1 && inside[y * w + x + 1];
                    edgeDark[y * w + x] = l && r ? 1f : 0.78f;
                }
                // the face picture, if it matches the mask's size, is laid over the liquid
                face = new Color[w * h];
                Texture2D f = Pic("mana_face");
                // A face of any other size is ignored, and the all-zero face array then overlays
                // nothing.
                if (f != null && f.width == w && f.height == h) {
                    Color32[] c = f.GetPixels32();
                    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                        face[y * w + x] = c[(h - 1 - y) * w + x];
                    UnityEngine.Object.Destroy(f);
                }
                buf = new Color32[w * h];
                // Point filtering keeps the liquid's pixels sharp when scaled.
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                tex.name = "hnr_mana_liquid";
                liquid = tex;
                return true;
            }

            internal static void Settle(float frac) { shown = frac; slosh = 0f; }

            /// Colours of the liquid.
            private static readonly Color Deep = new Color(0.04f, 0.3f, 0.4f);
            private static readonly Color Bright = new Color(0.3f, 0.88f, 1f);
            private static readonly Color Skin = new Color(0.78f, 1f, 1f);
            private static readonly Color Bubble = new Color(0.86f, 1f, 1f);
            private static readonly Color Glint1 = new Color(0.1f, 0.46f, 0.5f), Glint2 = new Color(0.07f, 0.33f, 0.36f);
            internal static void Draw(float frac, ArchieMana.Power level,
                                      float gainAt, float screenH, float cost = 0f) {
                if (!Ready()) return;
                float now = Time.unscaledTime;
                // Capped at 0.1 so that a long stall does not snap every animation in one frame.
                float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                // the pending cost eases in while a spell is held and fades out after
                if (cost > 0f) costShown = costShown <= 0f ? cost
                    : Mathf.MoveTowards(costShown, cost, dt * 0.5f);
                costOn = Mathf.MoveTowards(costOn, cost > 0f ? 1f : 0f, dt * 4f);
                // Once the fade has finished, costShown is cleared, so the next held spell jumps
                // straight to its cost again.
                if (costOn <= 0f) costShown = 0f;
                if (shown < 0f) shown = frac;
                float before = shown;
                // The level moves at least 0.15 of the vial per second, or three times the
                // remaining gap if that is larger. A gap of 0.5 closes at 1.5 per second.
                shown = Mathf.MoveTowards(shown, frac,
                    Mathf.Max(0.15f, Mathf.Abs(frac - shown) * 3f) * dt);
                // moving the level sets it sloshing, which calms down over time
                slosh = Mathf.Min(2.2f, slosh * Mathf.Exp(-dt * 1.6f) + Mathf.Abs(shown - before) * 26f);

                int step = (int)(now * Fps);
                // The texture is repainted at most 30 times a second, plus whenever the shown
                // level has moved.
                if (step != lastStep || shown != lastShown || costOn > 0f && step != lastStep) {
                    lastStep = step; lastShown = shown; Fill(now);
                }
                // the middle it's kept at, whatever height it's drawn on
                float topY = Mathf.Round(screenH * Middle - h / 2f);
                // The GUI scale converts GUI units to screen pixels. Screen.height minus that
                // value counts from the bottom, a little below the vial's middle.
                float s = GUI.matrix.m00;
                // where the vial sits on screen, in pixels
                ArchieMana.VialScreen = new Vector2((Left + w * 0.5f) * s,
                                                    Screen.height - (topY + h * 0.55f) * s);
                // a glow while the mana is full, and a flash after each gain
                float glowA = level == ArchieMana.Power.Max ? 0.45f + 0.2f * Mathf.Sin(now * 2.2f) : 0f;
                float age = now - gainAt;
                if (age < 0.7f) glowA = Mathf.Max(glowA, 1f - age / 0.7f);
                if (glowA > 0.01f && glow != null) Tinted(glow, Left, topY, glowA);
                MCAssets.Blit(back, Left, topY, w, h);
                MCAssets.Blit(liquid, Left, topY, w, h);
                MCAssets.Blit(front, Left, topY, w, h);
            }

            private static void Tinted(Texture2D t, float x, float y, float a) {
                // GUI.color is restored so later drawing is not left tinted.
                Color was = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                MCAssets.Blit(t, x, y, w, h);
                GUI.color = was;
            }

            /// Paints the liquid into its texture.
            private static void Fill(float now) {
                // rows from the top; the surface row sinks as the mana drops
                float span = bottom + 1 - top;
                // Shown 1 puts the surface at top, and shown 0 puts it at bottom + 1. With top 10,
                // bottom 49 and shown 0.5, the surface is row 30.
                float level = bottom + 1 - shown * span;
                // the surface's wave height, flat when empty or full
                float fill = shown >= 0.999f || shown <= 0.001f ? 0f : 0.35f + slosh;
                // the part the held spell will cost, tinted red
                float spentTo = level + Mathf.Min(costShown, shown) * span;
                float spent = costOn * (0.45f + 0.3f * Mathf.Sin(now * 7f));

                for (int i = 0; i < buf.Length; i++) buf[i] = new Color(0, 0, 0, 0);
                if (shown > 0.001f) {
                    int fr = (int)(now * 5f);
                    for (int x = 0; x < w; x++) {
                        // the surface's wave at this column
                        float y = level
                            + Mathf.Sin(x * 0.8f + now * 4f) * fill
                            + Mathf.Sin(x * 0.37f - now * 2.3f) * fill * 0.5f;
                        bool surface = true;
                        for (int i = 0; i < h; i++) {
                            // A pixel is skipped while its centre lies above the wave, so the
                            // first pixel below it becomes the surface line.
                            if (!inside[i * w + x] || i + 0.5f <= y) continue;
                            Color c;
                            if (surface) {                    // a pale line marks the surface
                                c = Skin; surface = false;
                            } else {
                                // blue, lighter higher up, with two diagonal glints and a rare sparkle
                                float f = (i - top) / (float)span;
                                c = Color.Lerp(Bright, Deep, f) * edgeDark[i * w + x];
                                float g1 = Mathf.Repeat((x * 0.6f + i + now * 14f) / 11f, 1f);
                                if (g1 < 0.2f) c += Glint1 * (1f - g1 / 0.2f);
                                float g2 = Mathf.Repeat((-x * 0.9f + i * 0.5f + now * 9f) / 17f, 1f);
                                if (g2 < 0.14f) c += Glint2 * (1f - g2 / 0.14f);
                                // About one interior pixel in 97 turns white, and the pattern
                                // reshuffles five times a second through fr. The products wrap in
                                // unchecked arithmetic, and a negative remainder just fails the
                                // test.
                                if ((x * 73856093 ^ i * 19349663 ^ fr * 83492791) % 97 == 0) c = Color.white;
                            }
                            // the cost, pulsing red
                            if (spent > 0f && i + 0.5f <= spentTo + 0.5f)
                                c = Color.Lerp(c, Spent * (0.75f + 0.25f * c.grayscale), spent);
                            // the face picture laid over where it's coloured
                            Color fc = face[i * w + x];
                            if (fc.a > 0f) c = Color.Lerp(c, fc, fc.a);
                            c.a = 0.93f;
                            // The row index is flipped back to the texture's bottom-up order.
                            buf[(h - 1 - i) * w + x] = c;
                        }
                    }
                    // rising bubbles, stopping short of the surface
                    foreach (var (bx, spd, ph) in bubbles) {
                        int x = Mathf.Clamp(Mathf.RoundToInt(bx * (w - 1)), 0, w - 1);
                        // rise is the share of the vial climbed per second, so 0.11 takes about 9
                        // seconds from bottom to top before wrapping.
                        int i = Mathf.RoundToInt(bottom - Mathf.Repeat(ph + now * spd, 1f) * span);
                        // Bubbles outside the glass or within a row of the surface are not drawn.
                        if (i < 0 || i >= h || !inside[i * w + x] || i <= level + 1f) continue;
                        buf[(h - 1 - i) * w + x] = Bubble;
                    }
                }
                liquid.SetPixels32(buf);
                liquid.Apply(false);
            }

            private static readonly (float x, float rise, float phase)[] bubbles = {
                (0.50f, 0.11f, 0.00f), (0.47f, 0.08f, 0.45f), (0.55f, 0.14f, 0.70f),
                (0.30f, 0.09f, 0.20f), (0.70f, 0.10f, 0.85f), (0.52f, 0.12f, 0.33f) };
        }
    }

    // ---- Souls: killing things with Archie's own hand fills the gauge ----

    /// Souls — every creature Archie brings down fills the gauge.
    internal static class ArchieSouls {
        internal const int Roach = 1, Grub = 5, Bloodbug = 5, Barnacle = 10, Gasbag = 3, Sturge = 10, Other = 3;

        private static bool Archie(out ENT_Player pl) {
            pl = ENT_Player.playerObject;
            // No souls are given while dead, while not Archie, unless MinerInv is active, or while
            // a dungeon is active.
            return pl != null && !pl.dead && ArchieMana.Is(pl) && MinerInv.Active && !Dungeon.Active;
        }
        private static bool ByHim(Damageable.DamageInfo info, ENT_Player pl) =>
            info != null && info.sourceEntity != null && info.sourceEntity == pl;
        private static bool Near(GameEntity e, ENT_Player pl, float m) =>
            e != null && pl != null &&
            (e.transform.position - pl.transform.position).sqrMagnitude < m * m;
        /// <summary>
        /// The first matching type wins. Sturges are recognised by "sturge" in the prefab ID or
        /// object name, in any case, and anything else is worth 3.
        /// </summary>
        internal static int Of(GameEntity e) =>
            e is DEN_Roach ? Roach : e is DEN_SlugGrub ? Grub : e is DEN_Bloodbug ? Bloodbug
            : e is DEN_Barnacle ? Barnacle : e is DEN_Gasbag ? Gasbag : IsSturge(e) ? Sturge : Other;

        /// <summary>
        /// Engraved doors are AI entities too, but they give no souls.
        /// </summary>
        private static bool Creature(GameEntity e) => e is AIGameEntity && !(e is DEN_EngravedDoor);

        private static bool IsSturge(GameEntity e) => e != null &&
            ((e.entityPrefabID ?? "").IndexOf("sturge", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
             e.gameObject.name.IndexOf("sturge", System.StringComparison.OrdinalIgnoreCase) >= 0);

        /// Any creature dead by Archie's hand — and a barnacle or gasbag dying with no killer
        /// close beside him.
        [HarmonyPatch(typeof(GameEntity), "Kill", typeof(string), typeof(Damageable.DamageInfo))]
        private static class KillPatch {
            /// <summary>
            /// This records whether the entity was alive before Kill ran, so a Kill on something
            /// already dead pays no souls.
            /// </summary>
            private static void Prefix(GameEntity __instance, out bool __state) =>
                __state = __instance != null && !__instance.dead;
            private static void Postfix(GameEntity __instance, Damageable.DamageInfo damageInfo, bool __state) {
                try {
                    if (!__state || !Creature(__instance) || !Archie(out ENT_Player pl)) return;
                    bool anon = damageInfo?.sourceEntity == null;
                    // A kill with no source counts only for a barnacle within 8 units or a gasbag
                    // within 4. Any other anonymous death gives nothing.
                    if (ByHim(damageInfo, pl) ||
                        (anon && (__instance is DEN_Barnacle && Near(__instance, pl, 8f) ||
                                  __instance is DEN_Gasbag   && Near(__instance, pl, 4f))))
                        Give(Of(__instance), __instance.transform.position);
                } catch (Exception ex) { Plugin.Log.LogWarning($"[souls] kill: {ex.Message}"); }
            }
        }

        /// A roach killed by Archie, or dying with no killer right beside him.
        [HarmonyPatch(typeof(DEN_Roach), "Kill")]
        private static class RoachPatch {
            private static void Prefix(DEN_Roach __instance, out bool __state) =>
                __state = __instance != null && !__instance.dead;
            private static void Postfix(DEN_Roach __instance, Damageable.DamageInfo info, bool __state) {
                try {
                    if (!__state || __instance == null || !Archie(out ENT_Player pl)) return;
                    // A roach with no killer counts only within 2.5 units.
                    if (ByHim(info, pl) || (info?.sourceEntity == null && Near(__instance, pl, 2.5f)))
                        Give(Roach, __instance.transform.position);
                } catch (Exception ex) { Plugin.Log.LogWarning($"[souls] roach: {ex.Message}"); }
            }
        }

        /// A bloodbug killed by Archie only.
        [HarmonyPatch(typeof(DEN_Bloodbug), "Kill")]
        private static class BloodbugPatch {
            private static void Prefix(DEN_Bloodbug __instance, out bool __state) =>
                __state = __instance != null && !__instance.dead;
            private static void Postfix(DEN_Bloodbug __instance, Damageable.DamageInfo damageInfo, bool __state) {
                try {
                    if (!__state || __instance == null || !Archie(out ENT_Player pl)) return;
                    if (ByHim(damageInfo, pl)) Give(Bloodbug, __instance.transform.position);
                } catch (Exception ex) { Plugin.Log.LogWarning($"[souls] bloodbug: {ex.Message}"); }
            }
        }

        /// Using a grub that can't be petted gives its soul to the vial.
        [HarmonyPatch(typeof(HandItem_Buff_Grub), "Activate")]
        private static class GrubPatch {
            /// <summary>
            /// CanPet is checked before Activate runs, and the answer is passed on in __state. If
            /// it throws, no soul is given.
            /// </summary>
            private static void Prefix(HandItem_Buff_Grub __instance, out bool __state) {
                __state = false;
                try { __state = __instance != null && !__instance.CanPet(); } catch {}
            }
            private static void Postfix(HandItem_Buff_Grub __instance, bool __state) {
                try {
                    if (!__state || __instance == null || !Archie(out _)) return;
                    // from the hand, just in front of the camera
                    var cam = Camera.main;
                    // Without a main camera, the souls fly from the item itself.
                    Vector3 from = cam != null
                        ? cam.transform.position + cam.transform.forward * 0.45f - cam.transform.up * 0.15f
                        : __instance.transform.position;
                    Give(Grub, from);
                } catch (Exception ex) { Plugin.Log.LogWarning($"[souls] grub: {ex.Message}"); }
            }
        }

        /// Sends the souls flying into the vial; if the flight fails, the mana is added at once.
        internal static void Give(int souls, Vector3 from) {
            if (souls <= 0 || !Archie(out ENT_Player pl)) return;
            try { SoulFlight.Spawn(souls, from); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[souls] {ex.Message}"); ArchieMana.Set(ArchieMana.Value + souls); }
        }
    }

}
