/*
 * Holds key bindings, handedness, a dungeon toggle and voice volume, read lazily from PlayerPrefs.
 * Every getter and setter calls Load first, so stored values replace the defaults once before any
 * is read or overwritten. Each setter updates its field and writes its pref, saving at once except
 * for voice volume when save is false. KeyName turns a KeyCode into a readable label and caches
 * it.
 */
using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>The switches the menu's settings page drives, kept in
/// PlayerPrefs.</summary>
internal static class HNRSettings
{
    private const string SwapPref = "hnr.swapkey";
    private const string LeftPref = "hnr.lefthanded";
    private const string CutPref = "hnr.dungeoncut";
    private const string AbilityPref = "hnr.abilitykey";
    private const string InventoryPref = "hnr.inventorykey";
    private const string SpellPref = "hnr.spellkey";
    internal const string VoicePref = "hnr.voicevolume";

    private static bool loaded;
    private static bool leftHanded;
    private static float voiceVolume = 1f; // 0-1

    private static void Load()
    {
        if (loaded) return;
        // Set before reading, so a failing read is never retried: fields read before the failure
        // keep their stored values and the rest keep their initializers.
        loaded = true;
        try
        {
            swapKey = (KeyCode)PlayerPrefs.GetInt(SwapPref, (int)KeyCode.F);
            abilityKey = (KeyCode)PlayerPrefs.GetInt(AbilityPref, (int)KeyCode.X);
            inventoryKey = (KeyCode)PlayerPrefs.GetInt(InventoryPref, (int)KeyCode.E);
            spellKey = (KeyCode)PlayerPrefs.GetInt(SpellPref, (int)KeyCode.C);
            leftHanded = PlayerPrefs.GetInt(LeftPref, 0) == 1;
            dungeonCut = PlayerPrefs.GetInt(CutPref, 1) == 1;
            // Clamped here as well as in the setter, so an out-of-range stored float still yields
            // a usable volume.
            voiceVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(VoicePref, 1f));
        }
        catch { /* prefs unavailable: defaults stand */ }
    }

    internal static KeyCode SwapKey { get { Load(); return swapKey; } }
    internal static KeyCode AbilityKey { get { Load(); return abilityKey; } }
    internal static void SetAbilityKey(KeyCode k) { Load(); abilityKey = k; PlayerPrefs.SetInt(AbilityPref, (int)k); PlayerPrefs.Save(); }
    /// <summary>Opens and closes the inventory screen.</summary>
    internal static KeyCode InventoryKey { get { Load(); return inventoryKey; } }
    /// <summary>Works the second ability (the spell wheel), beside the ability key.</summary>
    internal static KeyCode SpellKey { get { Load(); return spellKey; } }
    internal static float VoiceVolume { get { Load(); return voiceVolume; } }
    /// <summary>
    /// With save false the value reaches PlayerPrefs but is only flushed by a later Save.
    /// </summary>
    internal static void SetVoiceVolume(float v, bool save) { Load(); voiceVolume = Mathf.Clamp01(v); PlayerPrefs.SetFloat(VoicePref, voiceVolume); if (save) PlayerPrefs.Save(); }
    /// <summary>
    /// Reports left-handed when either the stored switch or Witheromeo.OneArmed is set;
    /// SetLeftHanded changes only the stored switch.
    /// </summary>
    internal static bool LeftHanded { get { Load(); return leftHanded || Witheromeo.OneArmed; } }
    internal static void SetSwapKey(KeyCode k) { Load(); swapKey = k; PlayerPrefs.SetInt(SwapPref, (int)k); PlayerPrefs.Save(); }

    internal static bool DungeonCut { get { Load(); return dungeonCut; } }
    internal static void SetDungeonCut(bool on) { Load(); dungeonCut = on; PlayerPrefs.SetInt(CutPref, on ? 1 : 0); PlayerPrefs.Save(); }

    internal static void SetLeftHanded(bool on) { Load(); leftHanded = on; PlayerPrefs.SetInt(LeftPref, on ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// These initial values match Load's defaults, so they stand when prefs cannot be read.
    /// </summary>
    private static KeyCode swapKey = KeyCode.F;
    private static KeyCode abilityKey = KeyCode.X;
    private static KeyCode inventoryKey = KeyCode.E;
    private static KeyCode spellKey = KeyCode.C;
    private static bool dungeonCut = true;

    private static readonly System.Collections.Generic.Dictionary<int, string> keyNames =
        new System.Collections.Generic.Dictionary<int, string>();

    /// <summary>Each KeyCode's display name, built once.</summary>
    internal static string KeyName(KeyCode k)
    {
        // Each key code's name is computed on first request and cached by its integer value.
        if (!keyNames.TryGetValue((int)k, out var n)) keyNames[(int)k] = n = NameKey(k);
        return n;
    }

    private static string NameKey(KeyCode k)
    {
        if (k == KeyCode.None) return "Not Bound";
        if (k >= KeyCode.A && k <= KeyCode.Z) return k.ToString();
        // Alpha5, for example, becomes "5".
        if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return ((int)(k - KeyCode.Alpha0)).ToString();
        switch (k)
        {
            case KeyCode.Mouse0: return "Left Button";
            case KeyCode.Mouse1: return "Right Button";
            case KeyCode.Mouse2: return "Middle Button";
        }
        // Mouse3 through Mouse6 are numbered from 4, so Mouse3 shows as "Button 4" and Mouse6 as
        // "Button 7".
        if (k >= KeyCode.Mouse3 && k <= KeyCode.Mouse6) return "Button " + (4 + (k - KeyCode.Mouse3));
        var raw = k.ToString();
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < raw.Length; i++)
        {
            // Inserts a space before each capital and before the first digit of a run, so
            // LeftShift gives "Left Shift" and Keypad5 gives "Keypad 5".
            if (i > 0 && (char.IsUpper(raw[i])
                || (char.IsDigit(raw[i]) && !char.IsDigit(raw[i - 1])))) sb.Append(' ');
            sb.Append(raw[i]);
        }
        return sb.ToString();
    }
}
