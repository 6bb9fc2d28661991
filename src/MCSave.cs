/*
 * Keeps the set of removed block cells, keyed per level, as JSON in the game flag Flag. Load
 * re-reads the flag on every query but re-parses it only when its text changes, rebuilding the
 * removed set. Update writes changes at most once per unscaled second while MinerInv.Active, and
 * Write stores only the removed keys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

namespace HerobrineNotRemoved;

internal static class MCSave
{
    internal const string Flag = "mc_world";
    [Serializable] public class SavedBlock
    {
        public string level;
        public string id, state;
        public int x, y, z;
    }
    [Serializable] public class World
    {
        public List<SavedBlock> blocks = new();
        public List<string> removed = new();
    }

    private static World cache;
    private static string cacheData;
    private static readonly HashSet<string> removed = new();
    private static bool dirty;
    private static float flushAt;

    internal static void MarkDirty() => dirty = true;

    /// <summary>
    /// Level "A" and cell (1, -2, 3) give "A|1|-2|3".
    /// </summary>
    internal static string CellKey(string level, Vector3Int c)
        => level + "|" + c.x + "|" + c.y + "|" + c.z;

    internal static void MarkRemoved(string level, Vector3Int c)
    {
        Load();
        removed.Add(CellKey(level, c));
        dirty = true;
    }

    internal static bool IsRemoved(string level, Vector3Int c)
    {
        Load();
        return removed.Contains(CellKey(level, c));
    }

    private static World Load()
    {
        string data = "";
        try { data = CL_GameManager.GetGameFlag(Flag)?.data ?? ""; } catch { }
        // Unchanged text returns the parsed cache, so frequent queries stay cheap.
        if (cache != null && data == cacheData) return cache;
        cacheData = data;
        cache = null;
        if (!string.IsNullOrEmpty(data))
        {
            try { cache = JsonConvert.DeserializeObject<World>(data); }
            catch (Exception e) { Plugin.Log.LogWarning("[mc] save unreadable: " + e.Message); }
        }
        // An empty or unreadable flag yields an empty world, so the removed set ends up cleared.
        cache ??= new World();
        removed.Clear();
        foreach (string k in cache.removed) removed.Add(k);
        return cache;
    }

    internal static void Update()
    {
        // Dirty stays set while waiting, so a change made during the one-second gap or while
        // inactive is written later.
        if (!dirty || Time.unscaledTime < flushAt || !MinerInv.Active) return;
        dirty = false;
        flushAt = Time.unscaledTime + 1f;
        Write();
    }

    internal static void Write()
    {
        World w = new();
        w.removed.AddRange(removed);
        string json = JsonConvert.SerializeObject(w);
        // Recording the written text as cacheData lets the next Load skip re-parsing it.
        try { CL_GameManager.SetGameFlag(Flag, true, json, false, false); cache = w; cacheData = json; }
        catch (Exception e) { Plugin.Log.LogWarning("[mc] save write: " + e.Message); }
    }
}
