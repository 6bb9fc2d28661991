using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

// During a machine run the "Buddy Posters" counter object is hidden again
// each time it logs its data.
static class BuddyPosters
{
    const string Name = "Buddy Posters";

    [HarmonyPatch(typeof(UT_SaveDataCounter), "LogData")]
    static class Patch
    {
        static void Postfix(UT_SaveDataCounter __instance)
        {
            try
            {
                // Matched by object name, and only outside machine runs is it left alone.
                if (HnrMachines.Run && __instance != null && __instance.gameObject.name == Name && __instance.gameObject.activeSelf)
                {
                    // The object is hidden again after every log, since a log call can come after
                    // it has been shown.
                    __instance.gameObject.SetActive(false);
                    Plugin.Log.LogInfo("[buddy] his posters kept down");
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[buddy] posters: " + e.Message); }
        }
    }
}
