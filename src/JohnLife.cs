using System;
using System.IO;
using System.Globalization;
using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>
/// John's own life over a run, at most 1650, lowered by the damage he takes. A run
/// carries the life with it: it is written both to a game flag and to a small file
/// that names the run it is for, and the lower of the two wins whenever the file
/// matches the run.
/// </summary>
internal static class JohnLife
{
    internal const float Max = 1650f;
    /// <summary>
    /// One value per process. Sync resets it from the flags each level.
    /// </summary>
    internal static float Hp = Max;
    internal static bool Dead;

    private const string HpFlag = "hnr-john-hp";
    private const string RunFlag = "hnr-john-run";

    private static string runId;
    private static bool fileDirty;
    private static float writeAt;

    private static string FilePath
    {
        get { return Path.Combine(Application.persistentDataPath, "hnr_john.txt"); }
    }

    internal static float Fraction { get { return Mathf.Clamp01(Hp / Max); } }

    internal static void NewRun()
    {
        // A fresh id each run. File entries for any other id are ignored.
        runId = Guid.NewGuid().ToString("N");
        Hp = Max;
        Dead = false;
        try { CL_GameManager.SetGameFlag(RunFlag, true, runId, false, false); }
        catch { }
        Flags();
        Write();
        Plugin.Log.LogInfo("[john] a new run: whole again");
    }

    /// <summary>
    /// At the start of a level: whatever is written for this run is the life it carries.
    /// </summary>
    internal static void Sync()
    {
        string id = null, stored = null;
        try
        {
            id = CL_GameManager.GetGameFlag(RunFlag)?.data;
            stored = CL_GameManager.GetGameFlag(HpFlag)?.data;
        }
        catch { }
        runId = id;
        // Missing or unreadable flags leave him whole.
        Hp = Max;
        Dead = false;
        // Death is stored as the word "dead" instead of a number.
        if (stored == "dead")
        {
            Dead = true;
            Hp = 0f;
        }
        else if (!string.IsNullOrEmpty(stored) && float.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out float h))
            Hp = Mathf.Clamp(h, 0f, Max);

        // the file can only lower it, and only for the run it is for
        try
        {
            if (!string.IsNullOrEmpty(runId) && File.Exists(FilePath))
            {
                // The file holds "id hp dead", separated by single spaces.
                string[] f = File.ReadAllText(FilePath).Trim().Split(' ');
                if (f.Length >= 3 && f[0] == runId
                    && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fh))
                {
                    // The file can only lower the life, never raise it.
                    Hp = Mathf.Min(Hp, fh);
                    Dead |= f[2] == "1";
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[john] life file: " + e.Message); }
        if (Hp <= 0f) Dead = true;
        Flags();
        Plugin.Log.LogInfo($"[john] life {Hp:0.#} of {Max:0}{(Dead ? " (dead)" : "")}");
    }

    // ---- losing it ----------------------------------------------------

    internal static void Lose(float amount)
    {
        // Reaching 0 here does not set Dead. Died does, and so does the next Sync.
        if (Dead || amount <= 0f) return;
        Hp = Mathf.Max(0f, Hp - amount);
        Flags();
        fileDirty = true;
        // The first loss schedules a write 1 s later. Any further losses before then go into that
        // same write.
        if (writeAt <= 0f) writeAt = Time.realtimeSinceStartup + 1f;
    }

    internal static void Died()
    {
        Dead = true;
        Hp = 0f;
        Flags();
        Write();
    }

    internal static void Set(float hp)
    {
        Hp = Mathf.Clamp(hp, 0f, Max);
        Dead = Hp <= 0f;
        Flags();
        Write();
    }

    private static void Flags()
    {
        try
        {
            // Invariant culture, so Sync parses the number the same way on any locale.
            CL_GameManager.SetGameFlag(HpFlag, true, Dead ? "dead" : Hp.ToString("0.###", CultureInfo.InvariantCulture), false, false);
        }
        catch { }
    }

    internal static void Tick()
    {
        // The delayed write only happens while Tick is called.
        if (fileDirty && Time.realtimeSinceStartup >= writeAt) Write();
    }

    private static void Write()
    {
        // Any pending write is cleared even when there is no run to write for.
        fileDirty = false;
        writeAt = 0f;
        if (string.IsNullOrEmpty(runId)) return;
        try { File.WriteAllText(FilePath, runId + " " + Hp.ToString("0.###", CultureInfo.InvariantCulture) + " " + (Dead ? "1" : "0")); }
        catch (Exception e) { Plugin.Log.LogWarning("[john] life file: " + e.Message); }
    }
}
