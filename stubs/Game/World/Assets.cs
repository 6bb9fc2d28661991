// Stand-in for the host game's asset databases: CL_AssetManager with its private list of WKDatabaseHolder (each
// holding a WKAssetDatabase of item prefabs, trinkets, perks, levels, gamemodes and entities), the look-ups the
// game makes by name, and SpawnTable (the rows a UT_SPT_Spawner picks from). GameHost fills the databases.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps asset lists in WKAssetDatabase objects, and CL_AssetManager searches a static list of
/// holders in the order AddDatabase added them, skipping duplicates; a non-empty database id limits
/// a search to holders with that id. Prefabs are found by name through a case-insensitive
/// dictionary that is rebuilt when empty or on a miss, and an item prefab overwrites an entity
/// prefab of the same name. The other look-ups return the first match in a linear scan.
/// SpawnTable.Pick returns the named row, or else rolls by weight: with weights 1 and 3, a roll of
/// 2.5 leaves 1.5 after the first row and -1.5 after the second, so the second row is picked.
/// </summary>
public class WKAssetDatabase : ScriptableObject
{
    public List<GameObject> itemPrefabs = new List<GameObject>();
    public List<GameObject> entityPrefabs = new List<GameObject>();
    public List<Trinket> trinketAssets = new List<Trinket>();
    public List<Perk> perkAssets = new List<Perk>();
    public List<M_Level.LevelAssetHolder> levelAssets = new List<M_Level.LevelAssetHolder>();
    public List<M_Gamemode> gamemodeAssets = new List<M_Gamemode>();
}

public class CL_AssetManager : MonoBehaviour
{
    /// <summary>A database and the id it is known by ("base" for the game's own).</summary>
    [Serializable]
    public class WKDatabaseHolder
    {
        public string id;
        public WKAssetDatabase database;
        Dictionary<string, GameObject> prefabsByName = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Rebuilds the by-name look-up after prefabs were added to the database.</summary>
        public void RefreshDictionary()
        {
            prefabsByName.Clear();
            if (database == null) return;
            foreach (GameObject g in database.entityPrefabs)
                if (g != null) prefabsByName[g.name] = g;
            foreach (GameObject g in database.itemPrefabs)
                if (g != null) prefabsByName[g.name] = g;
        }

        public GameObject GetPrefab(string name)
        {
            if (prefabsByName.Count == 0) RefreshDictionary();
            if (prefabsByName.TryGetValue(name, out GameObject g) && g != null) return g;
            RefreshDictionary();
            return prefabsByName.TryGetValue(name, out g) ? g : null;
        }
    }

    public static CL_AssetManager instance;
    static List<WKDatabaseHolder> databases = new List<WKDatabaseHolder>();

    void Awake()
    {
        instance = this;
    }

    /// <summary>Adds a database (GameHost adds the game's own at start).</summary>
    public static void AddDatabase(WKDatabaseHolder holder)
    {
        if (holder != null && !databases.Contains(holder)) databases.Add(holder);
    }

    public static List<WKDatabaseHolder> GetDatabases() => databases;

    static IEnumerable<WKAssetDatabase> Search(string database)
    {
        foreach (WKDatabaseHolder h in databases)
            if (h?.database != null && (string.IsNullOrEmpty(database) || h.id == database))
                yield return h.database;
    }

    /// <summary>An item or entity prefab by its name.</summary>
    public static GameObject GetAssetGameObject(string id, string database = "")
    {
        if (string.IsNullOrEmpty(id)) return null;
        foreach (WKDatabaseHolder h in databases)
        {
            if (h?.database == null || (!string.IsNullOrEmpty(database) && h.id != database)) continue;
            GameObject g = h.GetPrefab(id);
            if (g != null) return g;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Perk GetPerkAsset(string id, string database = "")
    {
        foreach (WKAssetDatabase db in Search(database))
            foreach (Perk p in db.perkAssets)
                if (p != null && (p.id == id || p.name == id)) return p;
        return null;
    }

    public static Trinket GetTrinketAsset(string id, string database = "")
    {
        foreach (WKAssetDatabase db in Search(database))
            foreach (Trinket t in db.trinketAssets)
                if (t != null && t.name == id) return t;
        return null;
    }

    public static M_Gamemode GetGamemodeAsset(string id, string database = "")
    {
        foreach (WKAssetDatabase db in Search(database))
            foreach (M_Gamemode g in db.gamemodeAssets)
                if (g != null && (g.name == id || string.Equals(g.gamemodeName, id, StringComparison.OrdinalIgnoreCase))) return g;
        return null;
    }

    public static M_Level GetLevelAsset(string id, string database = "")
    {
        foreach (WKAssetDatabase db in Search(database))
            foreach (M_Level.LevelAssetHolder h in db.levelAssets)
                if (h != null && h.id == id) return h.level;
        return null;
    }

    /// <summary>Every database's lists in one.</summary>
    public static WKAssetDatabase GetFullCombinedAssetDatabase()
    {
        WKAssetDatabase all = ScriptableObject.CreateInstance<WKAssetDatabase>();
        foreach (WKAssetDatabase db in Search(""))
        {
            all.itemPrefabs.AddRange(db.itemPrefabs);
            all.entityPrefabs.AddRange(db.entityPrefabs);
            all.trinketAssets.AddRange(db.trinketAssets);
            all.perkAssets.AddRange(db.perkAssets);
            all.levelAssets.AddRange(db.levelAssets);
            all.gamemodeAssets.AddRange(db.gamemodeAssets);
        }
        return all;
    }
}

public class SpawnTable : ScriptableObject
{
    [Serializable]
    public class SpawnSettings
    {
        public float spawnChance = 1f;
        public float chanceMultiplier = 1f;
    }

    /// <summary>One row: its prefabs, how likely it is, and data handed to what it spawns.</summary>
    [Serializable]
    public class SpawnTableAsset
    {
        public string name;
        public List<string> tags = new List<string>();
        public List<GameObject> prefabs = new List<GameObject>();
        public SpawnSettings spawnSettings = new SpawnSettings();
        public List<string> data = new List<string>();
    }

    public List<SpawnTableAsset> spawnList = new List<SpawnTableAsset>();

    /// <summary>A row picked by weight (spawnChance × chanceMultiplier), or the named one.</summary>
    public SpawnTableAsset Pick(string spawnID)
    {
        if (!string.IsNullOrEmpty(spawnID)) return spawnList.Find(s => s != null && s.name == spawnID);
        float total = 0f;
        foreach (SpawnTableAsset s in spawnList)
            if (s?.spawnSettings != null) total += s.spawnSettings.spawnChance * s.spawnSettings.chanceMultiplier;
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (SpawnTableAsset s in spawnList)
        {
            if (s?.spawnSettings == null) continue;
            roll -= s.spawnSettings.spawnChance * s.spawnSettings.chanceMultiplier;
            if (roll <= 0f) return s;
        }
        return null;
    }
}
