/*
 * Defines the curses a player can choose for a run and carries the choice into the run. The
 * visible subset comes from each curse's optional shown predicate, picks are kept in Chosen, and
 * ChosenForRun keeps only the visible ones. Begin reads ForRun, so ForRun must be set first or the
 * run has no curses. Begin switches the fog, snow and wither effects and stores the list as a
 * comma-joined game flag, which Has and Remember read back.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved;

// Las maldiciones que se eligen para un run. Elegidas, se las lleva el run
// entero. Las elige quien se mete, no una rueda.
internal sealed class Curse
{
    /// <summary>
    /// id is the key used in Chosen, ForRun and the flag string, and it is compared exactly.
    /// </summary>
    internal string id, name;
    internal string[] about;
    internal System.Func<Texture2D> icon;
    internal string markLine;
    internal bool markArt;
    internal int markOverlay;
    internal string markNotOn;
    /// <summary>
    /// Null means always visible.
    /// </summary>
    internal System.Func<bool> shown;
}

internal static class Curses
{
    /// <summary>
    /// Position matters, because entry i sets bit i of the mask in Shown.
    /// </summary>
    internal static readonly List<Curse> All = new()
    {
        new() { id = "john", name = "Curse of John", icon = John.Icon,
            about = new[] { "He comes up out of the walls for you.", "Whatever he loses, he never gets back." },
            markLine = "Chased by John", markNotOn = "john" },
        new() { id = "fog", name = "The Fog", icon = FogCurse.Icon,
            about = new[] { "A heavy fog lies over the whole climb.", "Whatever waits in it, you see it late." },
            markLine = "During The Fog", markArt = true },
        new() { id = "snow", name = "Snowstorm", icon = SnowCurse.Icon,
            about = new[] { "A blizzard howls through the whole climb.", "The cold gets into your hands." },
            markLine = "During a Snowstorm", markOverlay = 1 },
        new() { id = "wither", name = "Wither Sickness", icon = WitherCurse.Icon,
            about = new[] { "The wither is in you, and it is hungry.", "Your hearts darken before every bite." },
            markLine = "Through Wither Sickness" },
        new() { id = "golden_sign", name = "Yellow Sign", icon = GoldenSign.Icon,
            about = new[] { "The King in Yellow has noticed you." },
            markLine = "Under the Yellow Sign", markNotOn = "king",
            shown = GoldenSign.Shown },
    };

    private const string Flag = "hnr-curses";
    private static readonly List<Curse> shownList = new();
    /// <summary>
    /// -1 differs from the mask of the current list, so the first read rebuilds shownList.
    /// </summary>
    private static int shownMask = -1;

    // las visibles van cambiando sin que nadie lo anuncie; lo que se eligió y hoy
    // no se muestra no existe
    internal static List<Curse> Shown
    {
        get
        {
            var mask = 0;
            for (var i = 0; i < All.Count; i++)
                if (All[i].shown == null || All[i].shown()) mask |= 1 << i;
            // The list is rebuilt only when visibility changes, and a hidden curse's id is then
            // removed from Chosen, so it is unpicked when it shows again.
            if (mask != shownMask)
            {
                shownMask = mask;
                shownList.Clear();
                for (var i = 0; i < All.Count; i++)
                    if ((mask & (1 << i)) != 0) shownList.Add(All[i]);
                    else Chosen.Remove(All[i].id);
            }
            return shownList;
        }
    }

    internal static readonly HashSet<string> Chosen = new();

    internal static List<string> ChosenForRun()
    {
        var list = new List<string>();
        foreach (var c in Shown)
            if (Chosen.Contains(c.id)) list.Add(c.id);
        // con derek el run siempre lleva el Yellow Sign
        if (HNRCharacters.Selected?.id == "derek" && !list.Contains("golden_sign")) list.Add("golden_sign");
        return list;
    }

    /// <summary>
    /// Null or empty means an uncursed run.
    /// </summary>
    internal static List<string> ForRun;

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    internal static Curse Of(string id) => All.Find(c => c.id == id);

    internal static bool Has(string id)
    {
        string d = null;
        // Any exception from the flag lookup is treated as no flag.
        try { d = CL_GameManager.GetGameFlag(Flag)?.data; } catch { }
        if (string.IsNullOrEmpty(d)) return false;
        // Exact comparison, so "fog" does not match "fogx".
        foreach (var p in d.Split(',')) if (p == id) return true;
        return false;
    }

    // lee las maldiciones guardadas en la partida
    internal static void Remember()
    {
        string d = null;
        try { d = CL_GameManager.GetGameFlag(Flag)?.data; } catch { }
        // An absent or empty flag leaves ForRun as it was.
        if (!string.IsNullOrEmpty(d)) ForRun = new List<string>(d.Split(','));
    }

    // arma el run a partir de ForRun
    internal static void Begin()
    {
        RunMode.Begin();
        // Each effect flag is set to true or false every run, and its starter call runs either
        // way.
        FogCurse.On = ForRun != null && ForRun.Contains("fog");
        FogCurse.Wisps();
        SnowCurse.On = ForRun != null && ForRun.Contains("snow");
        SnowCurse.Storm();
        WitherCurse.On = ForRun != null && ForRun.Contains("wither");
        WitherCurse.Start();
        // The flag is written only when at least one curse is present.
        if (ForRun == null || ForRun.Count == 0) return;
        try { CL_GameManager.SetGameFlag(Flag, true, string.Join(",", ForRun), false, false); } catch (System.Exception e) { Plugin.Log.LogWarning("[curses] flag: " + e.Message); }
        // John's state is reset only for runs that include his curse.
        if (ForRun.Contains("john")) JohnLife.NewRun();
        Plugin.Log.LogInfo("[curses] the run is cursed: " + string.Join(", ", ForRun));
    }
}
