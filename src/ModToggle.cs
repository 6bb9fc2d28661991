/*
 * Adds each remembered trinket to each remembered list when On is true, or removes it when On is
 * false, and shows or hides every "MySoulButton" menu button to match. Remember must run before
 * Apply, because Apply only acts on what is stored. A Harmony prefix skips achievement updates
 * during a run.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace HerobrineNotRemoved
{
  internal static class ModToggle
  {
    internal static bool On => true;

    private static readonly List<Trinket> ourTrinkets = new List<Trinket>();
    private static readonly List<TrinketList> ourLists = new List<TrinketList>();

    /// <summary>
    /// Nulls and repeats are skipped, so calling this more than once stores each trinket and list
    /// only once.
    /// </summary>
    internal static void Remember(Trinket trinket, IEnumerable<TrinketList> lists)
    {
      if (trinket != null && !ourTrinkets.Contains(trinket)) ourTrinkets.Add(trinket);
      if (lists == null) return;
      foreach (TrinketList list in lists)
      {
        if (list != null && !ourLists.Contains(list)) ourLists.Add(list);
      }
    }

    internal static void Apply()
    {
      bool on = On;

      foreach (TrinketList list in ourLists)
      {
        if (list?.trinkets == null) continue;
        foreach (Trinket trinket in ourTrinkets)
        {
          if (trinket == null) continue;
          bool present = list.trinkets.Contains(trinket);
          if (on && !present) list.trinkets.Add(trinket);
          else if (!on && present) list.trinkets.Remove(trinket);
        }
      }

      // Passing true also finds inactive buttons, so a hidden button can be shown again.
      foreach (UI_MenuButton button in UnityEngine.Object.FindObjectsOfType<UI_MenuButton>(true))
      {
        if (button != null && button.gameObject.name == "MySoulButton")
          button.gameObject.SetActive(on);
      }
    }

    [HarmonyPatch(typeof(CL_AchievementManager), "SetAchievementValue")]
    private static class AchievementPatch
    {
      private static readonly HashSet<string> told = new HashSet<string>();

      private static bool Prefix(string name)
      {
        if (!HnrMachines.Run) return true;
        // The set makes each name log once. Returning false skips the original setter.
        if (told.Add(name ?? "")) Plugin.Log.LogInfo($"[toggle] achievement held back in a Herobrine Not Removed run: {name}");
        return false;
      }
    }
  }
}
