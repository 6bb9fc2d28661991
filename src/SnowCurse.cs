using System.Globalization;
using System.IO;
using UnityEngine;
using HarmonyLib;

namespace HerobrineNotRemoved
{
    // Snowstorm - a curse in the menu (MCCurses "snow"): when the run starts with it, a SnowStorm is spawned over the
    // player, the outdoor fog is washed toward snowy white, and the vanilla "freezing" vignette is handed to the storm.
    static class SnowCurse
    {
        internal const string Id = "snow";
        /// <summary>
        /// Re-read on every ENT_Player Awake, so it follows the curses of the current run.
        /// </summary>
        internal static bool On;                                              // for this run (set when ENT_Player awakes)
        internal static float Strength = 1f;                                   // 0..1, scales the haze and fog tint - tunable from the console below
        internal static float HazeDensity = 0.03f;                             // HazeDensity/HazeMix/FogChill: snow washing over the outdoor fog - tunable from the console below
        internal static float HazeMix = 0.5f;
        internal static float FogChill = 0.35f;

        static Texture2D icon;
        internal static void Haze(FXManager.FXData d, bool withFog)            // SnowStorm's outdoor veil: near-white, scaled by the storm's strength
        {
            var before = d.fog;
            // With fog, only the colour is chilled and density is left alone. At default settings
            // the lerp factor is 0.35 × 1 = 0.35.
            if (withFog) { d.fog = Color.Lerp(before, Snowy(before), FogChill * Strength); d.fogTop = Color.Lerp(d.fogTop, Snowy(d.fogTop), FogChill * Strength); }
            else
            {
                // Max means the haze only ever thickens the fog, never thins a denser one.
                d.fogMultiplier = Mathf.Max(d.fogMultiplier, HazeDensity * Strength);
                d.fog = Color.Lerp(before, Snowy(before), HazeMix * Strength);
                d.fogTop = Color.Lerp(d.fogTop, Snowy(d.fogTop), HazeMix * Strength);
            }
        }

        static Color Snowy(Color c)                                            // lightened toward near-white with a cool tint
        {
            // The 0.3, 0.59 and 0.11 weights give luma. For (0.2, 0.4, 0.6) luma is 0.362, which
            // gives roughly (0.396, 0.411, 0.444). Blue gains most, so the tint is cool, and alpha
            // is kept.
            var luma = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            return new Color(Mathf.Min(1, luma * 1.06f + 0.012f), Mathf.Min(1, luma * 1.09f + 0.016f), Mathf.Min(1, luma * 1.16f + 0.024f), c.a);
        }

        internal static void Refresh()                                         // the run just began: read the curse and start the storm if it's on
        {
            On = Curses.Has(Id);
            Storm();
        }

        internal static void Storm()                                           // start the storm if this run has it and none is running
        {
            // The null check on Instance stops a second storm from starting when Awake or Storm
            // runs again.
            if (On && ENT_Player.playerObject != null && SnowStorm.Instance == null)
                new GameObject("HNR_Snowstorm").AddComponent<SnowStorm>();
        }

        internal static Texture2D Icon() => icon != null ? icon : (icon = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, Id, "icon.png")));   // shipped icon.png

        [HarmonyPatch(typeof(ENT_Player), "Awake")]                            // a run's actual start: mark the run a curse run
        static class RunStart
        {
            static void Postfix() => Refresh();
        }

        [HarmonyPatch(typeof(MenuManager), "Start")]                           // back at the title: the storm waits
        static class OnTitle
        {
            static void Postfix() => SnowStorm.Hold();
        }

        [HarmonyPatch(typeof(CL_UIManager), "SetVignette")]                    // vanilla's frost "freezing" vignette is handed to the storm instead
        static class NoVanillaFrost
        {
            static void Prefix(string name, ref float value)
            {
                // Other vignettes pass through, and so does frost when the curse is off.
                if (!On || name != "freezing") return;
                SnowStorm.Frost = value;
                // The storm keeps the value, while vanilla's vignette is given zero.
                value = 0f;
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]           // hnr-snow tunes the storm
        static class Commands
        {
            static void Postfix()
            {
                // A failure is only logged and never thrown out of InitializeCommands.
                try
                {
                    CommandConsole.AddCommand("hnr-snow", args =>                  // hnr-snow <0..1> | haze <density> [mix] [fog chill] - the storm's strength, and the haze's own tones
                    {
                        var inv = CultureInfo.InvariantCulture;
                        // A bare "haze" with no density falls through to the strength parse. That
                        // fails, so nothing changes.
                        if (args != null && args.Length >= 2 && args[0] == "haze")
                        {
                            // Each value is parsed separately, and an unparseable one keeps its
                            // old value.
                            if (float.TryParse(args[1], NumberStyles.Float, inv, out var d)) HazeDensity = Mathf.Clamp01(d);
                            if (args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, inv, out var m)) HazeMix = Mathf.Clamp01(m);
                            if (args.Length > 3 && float.TryParse(args[3], NumberStyles.Float, inv, out var c)) FogChill = Mathf.Clamp01(c);
                        }
                        else if (args != null && args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, inv, out var s)) Strength = Mathf.Clamp01(s);  // invariant parse, not culture - locales differ
                        // The status line is printed every time, whether or not anything changed.
                        CommandConsole.Log($"Snowstorm: strength {Strength.ToString("0.##", inv)}, haze {HazeDensity.ToString("0.###", inv)} mix {HazeMix.ToString("0.##", inv)}, the Fog chilled {FogChill.ToString("0.##", inv)} ({(On ? "on this run" : "not on this run")}). {SnowStorm.Describe()}  hnr-snow [strength 0..1] | hnr-snow haze <density> [mix] [fog chill]");
                    }, true);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[snow] console: " + e.Message);
                }
            }
        }
    }
}
