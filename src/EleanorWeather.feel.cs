/*
 * Turns the weather state into gameplay and HUD. Stats lerps each row of Sway between its sun and
 * storm value by Wet, a smoothstep of Level, and writes the result into a buff container the
 * player carries. Two AddForce prefixes then scale knockback from two sources by that container's
 * knockbackResist. DrawHud paints a sun, sliding clouds and a scrolling strip of rain, with timing
 * taken from the cycle's timers. A console command moves the timers through Until, and a hook on
 * player Awake resets the weather for each run outside the main menu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved;

internal static partial class EleanorWeather
{
    private const string StatsId = "HNR_EleanorWeather";

    // the id, the amount in the sun, the amount in the storm
    private static readonly (string, float, float)[] Sway =
    {
        ("addSlow", 0.45f, 0.00f),        // (0.45 without rain, 0 with)
        ("addSpeed", 0f, 0.30f),          // (0 without, 0.30 with)
        ("addJump", -0.12f, 0.30f),       // (-0.12 without, 0.30 with)
        ("addReach", -0.10f, 0.12f),      // (-0.10 without, 0.12 with)
        ("addStamina", 0.70f, 0.00f),     // (0.70 without, 0 with)
        ("divideStamina", 0f, 0.70f),     // (0 without, 0.70 with)
        ("addStaminaRegen", 0f, -0.50f),  // (0 without, -0.50 with)
        ("damageResist", 0.35f, 0.00f),   // (0.35 without, 0 with)
        ("damageMult", 0f, 0.60f),        // (0 without, 0.60 with)
        ("knockbackResist", 0.60f, 0f),   // (0.60 without, 0 with)
        ("addZoomFOV", 0f, 8f),           // (0 without, 8 with)
    };

    internal static readonly MCEffect ChangingSkies = new MCEffect
    {
        id = "changing_skies",
        name = "Changing Skies",
        about = new[] { "Sunlight makes her patient.", "Rain makes her reckless." },
        iconFile = "changing_weather.png",
        harmful = false,
    };

    internal static readonly MCEffect FairWinds = new MCEffect
    {
        id = "fair_winds",
        name = "Fair Winds",
        about = new[] { "Slow days and steady hands.", "Nothing can knock her over today." },
        iconFile = "fair_winds.png",
        harmful = false,
    };

    internal static readonly MCEffect Hurricane = new MCEffect
    {
        id = "hurricane",
        name = "Hurricane",
        about = new[] { "She runs with the storm.", "She breaks like it, too." },
        iconFile = "hurricane.png",
        harmful = true,
    };

    internal static readonly List<MCEffect> OnScreen = new List<MCEffect> { ChangingSkies };
    private static readonly List<MCEffect> fair = new List<MCEffect> { FairWinds };
    private static readonly List<MCEffect> storm = new List<MCEffect> { Hurricane };

    /// <summary>
    /// Switches at Wet 0.5, which is Level 0.5: 2.5 s into rain and 2.5 s after it ends.
    /// </summary>
    internal static List<MCEffect> Worn => started && Wet >= 0.5f ? storm : fair;

    /// <summary>
    /// Smoothstep: Level 0.25 gives 0.15625 and 0.5 gives 0.5, so the buffs change slowly at both
    /// ends of a transition.
    /// </summary>
    internal static float Wet
    {
        get { float h = Level; return h * h * (3f - 2f * h); }
    }

    private static void Stats(ENT_Player pl)
    {
        BuffContainer c = pl.curBuffs.GetBuffContainer(StatsId);
        if (c == null)
        {
            c = new BuffContainer
            {
                id = StatsId,
                loseOverTime = false,
                buffTime = 1f,
                multiplier = 1f,
                buffs = new List<BuffContainer.Buff>(),
            };
            // One buff per Sway row, in the same order, because the loop below writes maxAmount by
            // index.
            foreach ((string name, _, _) in Sway) c.buffs.Add(new BuffContainer.Buff { id = name });
            pl.curBuffs.AddBuff(c);
        }
        float w = Wet;
        for (int i = 0; i < Sway.Length; i++)
            c.buffs[i].maxAmount = Mathf.Lerp(Sway[i].Item2, Sway[i].Item3, w);
    }

    internal static float Shove(ENT_Player pl, string source)
    {
        // Only forces tagged "herobrine" or "mc_mob" are reduced; any other source, or a player
        // without the container, gets 1. If knockbackResist reads 0.6, as in full sun, the force
        // is scaled by 1/1.6 = 0.625.
        if (source != "herobrine" && source != "mc_mob") return 1f;
        if (pl == null || pl.curBuffs == null || !pl.curBuffs.HasBuffContainer(StatsId)) return 1f;
        return 1f / (1f + pl.curBuffs.GetBuff("knockbackResist"));
    }

    [HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.AddForce), new[] { typeof(Vector3), typeof(string) })]
    private static class ShovePatch
    {
        private static void Prefix(ENT_Player __instance, ref Vector3 v, string source)
        {
            // If Shove throws, v is left unchanged and the force applies at full strength.
            try { v *= Shove(__instance, source); } catch { }
        }
    }

    [HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.AddForce), new[] { typeof(Vector3), typeof(float), typeof(string), typeof(float) })]
    private static class ShoveMaxPatch
    {
        private static void Prefix(ENT_Player __instance, ref Vector3 v, string source)
        {
            try { v *= Shove(__instance, source); } catch { }
        }
    }

    private static bool loaded;
    private static Texture2D sun, cloudA, cloudB, rain;

    private const float DropSpeed = 70f;        // px/s of the sample
    private const float RainW = 30f, RainH = 18f;   // the drizzle, small and down the middle
    private const float FadeFrom = 0.35f;

    private static void Load()
    {
        // Set first so a missing texture is not reloaded every frame; DrawHud then simply skips
        // drawing.
        loaded = true;
        string dir = Path.Combine(HNRMenu.Dir, "characters", "eleanor");
        sun = MinerPickaxe.Load(Path.Combine(dir, "weather_sun.png"));
        cloudA = MinerPickaxe.Load(Path.Combine(dir, "weather_cloud_a.png"));
        cloudB = MinerPickaxe.Load(Path.Combine(dir, "weather_cloud_b.png"));
        rain = MinerPickaxe.Load(Path.Combine(dir, "weather_rain.png"));
        // Repeat wrapping lets the scroll offset grow with Clock without bound and still tile.
        if (rain != null) rain.wrapMode = TextureWrapMode.Repeat;
    }

    private static float Ease(float x)
    {
        x = Mathf.Clamp01(x);
        return x * x * (3f - 2f * x);
    }

    private static void DrawRain(float cx, float top)
    {
        // While raining, the rain's front falls at 70 px/s, so rows deeper than rainFor × 70 are
        // not drawn yet; when clear, there is no lower cutoff.
        float fresh = raining ? rainFor * DropSpeed : float.MaxValue;
        // After the rain ends, the top rows vanish at the same speed; after 18/70 ≈ 0.26 s every
        // row is gone and drawing stops.
        float gone = raining ? 0f : sinceEnd * DropSpeed;
        if (gone >= RainH || rain == null)
            return;

        float start = Clock * DropSpeed / rain.height;     // the rain in the sample keeps running
        float u = 0.2f;
        float w = RainW / rain.width;
        // Each of the 18 rows is a 1 px high strip sampling one texel row of the texture, offset
        // by Clock so the drops scroll.
        for (int i = 0; i < 18; i++)
        {
            if (i < gone || i > fresh)
                continue;
            float f = i / RainH;
            // Alpha ramps from 0.55 at the top to 1 at 35% of the height, then eases to 0; row 9
            // (f 0.5) gets about 0.865.
            float was = f < FadeFrom ? Mathf.Lerp(0.55f, 1f, f / FadeFrom)
                                     : 1f - Ease((f - FadeFrom) / (1f - FadeFrom));
            if (was <= 0.01f)
                continue;

            GUI.color = new Color(1f, 1f, 1f, 0.75f * was);
            // cx − 15 centres the 30 px strip, and u 0.2 starts it partway across the texture.
            GUI.DrawTextureWithTexCoords(new Rect(cx - 15f, top + i, RainW, 1f), rain,
                new Rect(u, start - (i + 1f) / rain.height, w, 1f / rain.height));
        }
    }

    internal static void DrawHud(float hudW, float hudH)
    {
        // Nothing shows unless Here holds; the textures load on the first draw that gets past this
        // check.
        if (!Here) return;
        if (!loaded) Load();
        if (sun == null || cloudA == null || cloudB == null) return;

        // force is how far the clouds have come in: 0 until 30 s before rain, then Ease(1 −
        // untilRain/30), e.g. 0.5 at 15 s; 1 during rain; falling to 0 over 4 s after.
        float force = raining ? 1f
            : sinceEnd < 4f ? 1f - Ease(sinceEnd / 4f)     // the clouds stay as the storm passes
            : Ease(1f - untilRain / Approach);
        // weather reaches 1 after 2 s of rain and returns to 0 2 s after it ends; it darkens the
        // clouds and fades the sun.
        float weather = raining ? Mathf.Clamp01(rainFor / 2f) : 1f - Mathf.Clamp01(sinceEnd / 2f);

        float cx = Mathf.Floor(hudW * 0.5f);
        float ic = RainH;
        Color was = GUI.color;

        // the sun eases out after a few seconds of rain
        GUI.color = new Color(1f, 1f, 1f, 0.75f * (1f - 0.65f * weather));
        MCAssets.Blit(sun, cx - 16f, ic - 16f, 32f, 32f);

        DrawRain(cx, ic + 6f);

        if (force > 0f)
        {
            float dim = Mathf.Lerp(1f, 0.44f, weather);
            GUI.color = new Color(dim, dim * 1.02f, dim * 1.10f, 0.75f * Mathf.Clamp01(force * 3f));
            // While the clouds are fully in, Round(sin) gives a −1, 0 or 1 px wobble, applied in
            // opposite directions to the two clouds.
            float shake = force >= 1f ? Mathf.Round(Mathf.Sin(Clock * 0.5f)) : 0f;

            // The clouds slide in from 34 px outside their rest positions as force goes from 0 to
            // 1; their alpha is already full at force 1/3.
            float ax = Mathf.Round(Mathf.Lerp(cx - 15f - 34f, cx - 15f, force)) + shake;
            float bx = Mathf.Round(Mathf.Lerp(cx - 4f + 34f, cx - 4f, force)) - shake;
            MCAssets.Blit(cloudA, ax, ic - 7f, cloudA.width, cloudA.height);
            MCAssets.Blit(cloudB, bx, ic - 2f, cloudB.width, cloudB.height);
        }
        GUI.color = was;
    }

    /// <summary>
    /// Schedules rain s seconds away; if it is raining, the rain stops at once with sinceEnd 999,
    /// so no fade or after-rain line follows.
    /// </summary>
    private static void Until(float s)
    {
        if (raining)
        {
            raining = false;
            sinceEnd = 999f;
            afterLineAt = -1f;
        }
        untilRain = s;
        // Jumping inside the 15 s window marks the forecast as told, so it is skipped; Forecast +
        // 1 lets it play a second later.
        forecastTold = s <= Forecast;
    }

    [HarmonyPatch(typeof(CL_GameManager), nameof(CL_GameManager.InitializeCommands))]
    private static class Command
    {
        private static void Postfix()
        {
            try
            {
                CommandConsole.AddCommand("hnr-weather", args =>
                {
                    var inv = CultureInfo.InvariantCulture;
                    string op = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";
                    float v = 0f;
                    // Parsed with the invariant culture, so "2.5" works in any locale; on failure
                    // has is false and "in" and "for" do nothing.
                    bool has = args != null && args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, inv, out v);
                    if (!started) Reset();
                    switch (op)
                    {
                        case "approach": Until(Approach + 1f); break;
                        case "forecast": Until(Forecast + 1f); break;
                        case "rain": Until(0.01f); break;
                        // Ending through rainLeft lets Tick's normal end path run, with its next
                        // draw and its chance of the unsaid line.
                        case "end": if (raining) rainLeft = 0.01f; break;
                        case "in": if (has) Until(Mathf.Max(0.01f, v)); break;
                        case "for": if (raining && has) rainLeft = Mathf.Max(0.01f, v); break;
                        // Anything but "on", or no argument, turns it off.
                        case "lines": alwaysSays = args.Length > 1 && args[1].ToLowerInvariant() == "on"; break;
                        case "": break;
                        default:
                            CommandConsole.Log("hnr-weather [approach | forecast | rain | end | in <s> | for <s> | lines on|off]");
                            // Unknown options print the usage text and skip the status line.
                            return;
                    }
                    CommandConsole.Log(raining ? $"Raining, {rainLeft:0} s more." : $"Clear, rain in {untilRain:0} s."
                        + (alwaysSays ? " Her lines always said." : "")
                        + (Held ? " (standing still here)" : ""));
                }, true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[eleanor] command: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "Awake")]
    private static class RunStart
    {
        private static void Postfix()
        {
            try
            {
                // Each player Awake outside the main menu starts a clear day with a fresh draw.
                if (SceneManager.GetActiveScene().name != "Main-Menu")
                {
                    Reset();
                    EleanorRadio.Preload();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[eleanor] run start: " + e.Message); }
        }
    }
}
