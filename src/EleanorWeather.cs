/*
 * Runs a rain cycle that exists only while the player is the character "eleanor". Tick counts down
 * a clear spell of 150–225 s, rains for another draw from the same range, then repeats. The cycle
 * is frozen whenever Held is true. Level turns that state into a 0–1 intensity that ramps over
 * five seconds at each edge, and the other half of the partial class reads it to set buffs and
 * draw the HUD. Reset, called lazily from Tick or at run start, sets started, and Level stays 0
 * until it has run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved;

internal static partial class EleanorWeather
{
    private static readonly VoiceLines.Line ForecastLine = Line("eleanor_forecast", "The weather forecast is calling for another...");
    private static readonly VoiceLines.Line UnsaidLine = Line("eleanor_unsaid", "All the words I left unsaid that day stained the sidewalk drop by drop with gray.");

    /// <summary>
    /// Set by the console command's "lines" option; it makes both voice lines certain instead of a
    /// one-in-four chance.
    /// </summary>
    private static bool alwaysSays;

    private static bool started;
    private static bool raining;
    private static bool forecastTold;
    private static float untilRain;
    private static float rainLeft;
    private static float rainFor;
    /// <summary>
    /// 999 holds Level at 0 and keeps the after-rain fade finished, so a fresh day shows no
    /// leftover rain.
    /// </summary>
    private static float sinceEnd = 999f;
    /// <summary>
    /// Seconds after the rain ends at which the unsaid line plays; a negative value means none is
    /// pending.
    /// </summary>
    private static float afterLineAt = -1f;
    private static bool preloaded;

    internal static float Clock;             // the rain in the sample keeps running

    private const float NextMin = 150f, NextMax = 225f;
    private const float Approach = 30f;
    private const float Forecast = 15f;      // plays the forecast line
    private const float AfterWithin = 10f;

    private const float Darken = 2f;
    private const float Leave = 4f;
    private const float Alpha = 0.75f;
    internal const float Swell = 5f;

    private static float LineChance => alwaysSays ? 1f : 0.25f;

    internal static bool Raining => raining;

    internal static float Level
    {
        get
        {
            if (!started) return 0f;
            // Example: 2.5 s into rain gives 0.5; 1 s after it ends gives 1 − 0.2 = 0.8.
            return raining ? Mathf.Clamp01(rainFor / 5f) : 1f - Mathf.Clamp01(sinceEnd / 5f);
        }
    }

    internal static bool Held => Dungeon.Active || EndDimension.Inside || RhoFarewell.Running;
    internal static bool Here
    {
        get
        {
            ENT_Player pl = ENT_Player.playerObject;
            return started && pl != null && !pl.dead && Is(pl) && !Held;
        }
    }

    private static VoiceLines.Line Line(string clip, string text)
    {
        return new VoiceLines.Line
        { clip = clip, subtitles = new List<VoiceLines.Subtitle>
          { new VoiceLines.Subtitle { at = 0f, text = text } } };
    }

    private static bool Is(ENT_Player pl)
    {
        return pl != null && HNRCharacters.IdOf(pl) == "eleanor";
    }

    private static float Draw() { return UnityEngine.Random.Range(NextMin, NextMax); }

    internal static void Reset()
    {
        started = true;
        raining = false;
        forecastTold = false;
        untilRain = Draw();
        rainLeft = rainFor = 0f;
        sinceEnd = 999f;
        afterLineAt = -1f;
        EleanorRain.Clear();
        Plugin.Log.LogInfo($"[eleanor] a clear day; rain in {untilRain:0} s");
    }

    internal static void Tick(float dt)
    {
        ENT_Player pl = ENT_Player.playerObject;
        if (pl == null || pl.dead || !Is(pl)) return;
        if (!started) Reset();
        // Stats runs before the Held and dt checks, so the buffs are refreshed even while the
        // timers are frozen.
        Stats(pl);
        if (dt <= 0f || Held) return;

        // Reset never clears preloaded, so this happens once, not once per run.
        if (!preloaded && Plugin.Instance != null)
        {
            preloaded = true;
            Plugin.Instance.StartCoroutine(VoiceLines.Preload(ForecastLine.clip));
            Plugin.Instance.StartCoroutine(VoiceLines.Preload(UnsaidLine.clip));
            EleanorRain.Preload();
        }

        Clock += dt;
        if (!raining)
        {
            sinceEnd += dt;
            untilRain -= dt;
            // The forecast fires at most once per clear spell, 15 s before rain; forecastTold is
            // cleared only when rain ends or by Until.
            if (!forecastTold && untilRain <= Forecast)
            {
                forecastTold = true;
                if (UnityEngine.Random.value < LineChance)
                    VoiceLines.Say("eleanor", ForecastLine, pl.transform);
            }
            if (afterLineAt >= 0f && sinceEnd >= afterLineAt)
            {
                afterLineAt = -1f;
                VoiceLines.Say("eleanor", UnsaidLine, pl.transform);
            }
            if (untilRain <= 0f)
            {
                raining = true;
                rainFor = 0f;
                rainLeft = Draw();
                // Drops any still-pending after-rain line so it cannot play during this rain.
                afterLineAt = -1f;
                EleanorRain.Music();
                Plugin.Log.LogInfo($"[eleanor] rain, for {rainLeft:0} s");
            }
        }
        else
        {
            rainFor += dt;
            rainLeft -= dt;
            if (rainLeft <= 0f)
            {
                raining = false;
                forecastTold = false;
                sinceEnd = 0f;
                untilRain = Draw();
                // With probability LineChance, the unsaid line is scheduled 0–10 s into the new
                // clear spell.
                afterLineAt = UnityEngine.Random.value < LineChance ? UnityEngine.Random.Range(0f, AfterWithin) : -1f;
                Plugin.Log.LogInfo($"[eleanor] the rain is over; the next in {untilRain:0} s");
            }
        }
        // EleanorRain receives every unfrozen frame's step, in both the clear and the rain phase.
        EleanorRain.Tick(dt, pl);
    }
}
