using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

// Hand items and voices arrive as folders of data: a subfolder per cosmetic with a
// settings file, under the mod's cosmetics/ folder.
internal static class CosmeticsLoader
{
    internal static string Dir => Path.Combine(Plugin.AssetDir, "cosmetics");

    /// <summary>
    /// Only the id is read here; the builder parses the rest of the same settings file.
    /// </summary>
    [Serializable] private class Id { public string id; }

    // After the game's own scan, ours are added through the game's builders, skipping
    // any id the game already knows.
    [HarmonyPatch(typeof(CL_CosmeticManager), "ScanForCosmetics")]
    [HarmonyPriority(Priority.First)]
    private static class ScanPatch
    {
        private static void Postfix()
        {
            // Hands whose id the game's dictionary already holds are skipped; a null dictionary
            // counts as knowing no id.
            Scan("Hands", "cosmetic-handitem-settings.json", "CreateHandCosmetics",
                id => Hands() is var d && d != null && d.ContainsKey(id));
            Scan("Voices", "cosmetic-voice-settings.json", "CreateVoiceCosmetics",
                id => Voices() is var d && d != null && d.ContainsKey(id));
            // Runs after both scans so the hands just added are in the dictionary.
            AdminHands.HideOurs();
        }
    }

    private static readonly AccessTools.FieldRef<Dictionary<string, Cosmetic_HandItem>> Hands =
        AccessTools.StaticFieldRefAccess<Dictionary<string, Cosmetic_HandItem>>(
            AccessTools.Field(typeof(CL_CosmeticManager), "cosmeticHandDict"));

    private static readonly AccessTools.FieldRef<Dictionary<string, Cosmetic_Voice>> Voices =
        AccessTools.StaticFieldRefAccess<Dictionary<string, Cosmetic_Voice>>(
            AccessTools.Field(typeof(CL_CosmeticManager), "cosmeticVoiceDict"));

    // A builder takes a folder and a list of its settings files.
    private static void Scan(string kind, string settings, string builder, Func<string, bool> known)
    {
        string root = Path.Combine(Dir, kind);
        // A missing folder of this kind adds nothing and logs no count.
        if (!Directory.Exists(root)) return;
        var build = AccessTools.MethodDelegate<Action<string, List<string>>>(
            AccessTools.Method(typeof(CL_CosmeticManager), builder));

        int n = 0;
        // One folder's failure is logged under its name and the scan moves on to the next folder.
        foreach (var sub in Directory.GetDirectories(root))
        {
            try
            {
                string file = Path.Combine(sub, settings);
                if (!File.Exists(file)) continue;
                string id = JsonUtility.FromJson<Id>(File.ReadAllText(file))?.id;
                // A file with no id, or one the game already has, is passed over and not counted.
                if (string.IsNullOrEmpty(id) || known(id)) continue;
                // Each builder call gets one folder and a one-file list, so n counts cosmetics
                // actually handed over.
                build(sub, new List<string> { file });
                n++;
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[cosmetics] {Path.GetFileName(sub)}: {ex.Message}"); }
        }
        Plugin.Log.LogInfo($"[cosmetics] {n} {kind.ToLowerInvariant()} cosmetic(s) from the mod's folder");
    }
}
