// Stand-in for the host game's achievement and localization services. CL_AchievementManager answers as for a player
// with no achievements service: achievements are plain local values (kept in PlayerPrefs), nothing is unlocked
// until the game sets it. CL_LocalizationManager looks keys up in the game's English tables (the few kept here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CL_AchievementManager : MonoBehaviour
{
    public static CL_AchievementManager instance;

    void Awake()
    {
        instance = this;
    }

    static string Key(string name) => "achievement_" + name;

    public static bool GetAchievementValue(string name) =>
        !string.IsNullOrEmpty(name) && PlayerPrefs.GetInt(Key(name), 0) == 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetAchievementValue(string name, bool value = true)
    {
        if (string.IsNullOrEmpty(name)) return;
        PlayerPrefs.SetInt(Key(name), value ? 1 : 0);
        PlayerPrefs.Save();
    }
}

public class CL_LocalizationManager : MonoBehaviour
{
    static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>
    {
        ["deathmessages"] = new Dictionary<string, string>
        {
            ["basic"] = "You died.",
            ["fall"] = "You fell.",
            ["goo"] = "The goo took you.",
            ["explosion"] = "You were blown up.",
        },
    };

    /// <summary>The text for a key in a table; "" when there is none.</summary>
    public static string GetLocalization(string table, string key)
    {
        if (table != null && key != null && tables.TryGetValue(table, out var t) && t.TryGetValue(key, out string s)) return s;
        return "";
    }
}
