// Stand-in for the host game's gamemodes and levels: M_Gamemode (a run's rules; StartFreshGamemode sets up a new
// session), M_Level (a level piece: Initialize with its seed, OnEnter when the player comes in) and its SaveData,
// M_Chamber, M_Region, WorldLoader (builds the run's levels in the game scene), CL_EventManager and its events
// (Event_Cold), DimensionSkybox.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

public class M_Gamemode : ScriptableObject
{
    public string gamemodeName = "Campaign";
    public string gamemodeScene = GameHost.GameScene;
    public string capsuleName = "";
    public bool useCustomCapsuleName;
    public Sprite capsuleArt;
    public bool hardmode;
    public bool competitive;
    public bool ironKnuckle;
    public bool devOnly;
    public bool hiddenUntilUnlocked;
    public string unlockAchievement = "";
    public string unlockHint = "";
    public string modeDescription = "";
    public TrinketList availableTrinkets;
    /// <summary>The level ids the run is made of, in order.</summary>
    public List<string> levels = new List<string>();

    public string GetGamemodeName(bool includeHardmode = false) => gamemodeName + (includeHardmode && hardmode ? "-Hardmode" : "");

    public bool IsHardMode() => hardmode;

    public bool IsCompetitive() => competitive;

    /// <summary>The score so far: the player's height climbed, plus the run's roaches.</summary>
    public float GetPlayerScore(bool final = false)
    {
        ENT_Player p = CL_GameManager.gMan != null ? CL_GameManager.gMan.localPlayer : null;
        float height = p != null ? Mathf.Max(0f, p.transform.position.y) : 0f;
        return height + CL_GameManager.GetRoaches(false);
    }

    /// <summary>A new session of this gamemode: flags and the run's roaches cleared, the picked trinkets set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void StartFreshGamemode()
    {
        CL_GameManager.gamemode = this;
        CL_GameManager.runHasEnded = false;
        CL_GameManager.SetGameFlags(null);
        CL_GameManager.SetRoaches(0, false);
        CL_SaveManager.isSavedRun = false;
        StatManager.saveData?.SetupGamemode(GetGamemodeName(true));
        StatManager.sessionStats = new StatManager.GameStats();
        // The run's kit: an empty bag with the hammer, then what the picked trinkets grant.
        ENT_Player player = CL_GameManager.gMan != null ? CL_GameManager.gMan.localPlayer : null;
        if (player == null) return;
        new ENT_Player.SaveData().ProcessWipeInventory(player, true);
        List<string> picks = StatManager.saveData?.GetGamemodeTrinkets(GetGamemodeName(true));
        if (picks == null) return;
        foreach (string id in picks)
        {
            Trinket t = CL_AssetManager.GetTrinketAsset(id);
            if (t != null) t.Activate();
        }
    }
}

public class M_Level : MonoBehaviour
{
    /// <summary>A level in the asset database: its id and its prefab (or an Addressables reference to it).</summary>
    [Serializable]
    public class LevelAssetHolder
    {
        public string id;
        public M_Level level;
        public AssetReference levelAssetReference;
    }

    /// <summary>What a level keeps in a session save: its id and the things in it.</summary>
    [Serializable]
    public class SaveData
    {
        public string levelID;
        public List<GameEntity.BaseEntitySaveData> baseEntitySaves = new List<GameEntity.BaseEntitySaveData>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SaveData GetSave(M_Level targetLevel)
        {
            var save = new SaveData { levelID = targetLevel.levelID };
            foreach (GameEntity e in targetLevel.GetComponentsInChildren<GameEntity>(true))
            {
                GameEntity.BaseEntitySaveData d = e.GetEntitySaveData();
                if (d != null) save.baseEntitySaves.Add(d);
            }
            return save;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadDataIntoLevel(SaveData data, M_Level targetLevel, bool loadEntities = true)
        {
            if (data == null || targetLevel == null || !loadEntities) return;
            ClearGameEntitiesFromLevel(targetLevel);
            Transform lt = targetLevel.transform;
            foreach (GameEntity.BaseEntitySaveData e in data.baseEntitySaves)
            {
                GameObject asset = CL_AssetManager.GetAssetGameObject(e.entityID, "");
                if (asset == null) continue;
                GameObject go = Instantiate(asset, lt.TransformPoint(e.position), lt.rotation * e.rotation, lt);
                GameEntity ge = go.GetComponent<GameEntity>();
                if (ge != null) ge.LoadEntitySaveData(e);
            }
        }

        public static void ClearGameEntitiesFromLevel(M_Level targetLevel)
        {
            foreach (GameEntity e in targetLevel.GetComponentsInChildren<GameEntity>(true))
                if (!(e is ENT_Player)) Destroy(e.gameObject);
        }
    }

    public string levelID;
    public bool safeArea;
    public M_Region region;
    int levelSeed;
    bool entered;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Initialize(int seed)
    {
        levelSeed = seed;
        if (string.IsNullOrEmpty(levelID)) levelID = name.Replace("(Clone)", "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnEnter()
    {
        entered = true;
        if (CL_GameManager.gMan != null) CL_GameManager.gMan.SetSafe(safeArea);
        if (CL_EventManager.instance != null) CL_EventManager.instance.EnterLevel(this);
    }

    public virtual void OnExit()
    {
        entered = false;
    }

    public int GetSeed() => levelSeed;
}

public class M_Region : ScriptableObject
{
    public string regionName = "Silos";
}

public class M_Chamber : MonoBehaviour
{
    public Transform playerSpawn;
    UT_ChamberLoader parentLoader;

    public void Initialize(UT_ChamberLoader loader)
    {
        parentLoader = loader;
        CL_GameManager._onPlayerDeath += LeaveChamber;
    }

    public void LeaveChamber()
    {
        CL_GameManager._onPlayerDeath -= LeaveChamber;
        if (parentLoader != null) parentLoader.ExitChamber(this);
    }
}

public class WorldLoader : MonoBehaviour
{
    /// <summary>A level placed in the world, and the level object itself.</summary>
    public class LoadedLevel
    {
        public M_Level level;
        public string id;

        public M_Level GetLevel() => level;
    }

    /// <summary>The chain of levels of a run, and the one the player is in.</summary>
    public class LevelBranch
    {
        public List<LoadedLevel> levels = new List<LoadedLevel>();
        public LoadedLevel currentLevel;
    }

    public static WorldLoader instance;
    public static bool initialized;
    public static bool isLoaded;
    /// <summary>Levels a tester run asks for (CL_GameManager.LoadLevels); used once.</summary>
    public static List<string> levelsToLoad;

    public int seed;
    public LevelBranch currentBranch = new LevelBranch();
    Transform nonLevelParent;

    void Awake()
    {
        instance = this;
        initialized = false;
        isLoaded = false;
    }

    void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            initialized = false;
            isLoaded = false;
        }
    }

    void Start()
    {
        Load();
    }

    /// <summary>Makes the run's levels (once): each level prefab placed after the last (50 along +x) and initialized
    /// with the seed.</summary>
    public void Load()
    {
        if (initialized) return;
        M_Gamemode mode = CL_GameManager.gamemode;
        if (CL_SaveManager.loadSessionSaveOnLoad && mode != null)
        {
            CL_SaveManager.SessionSave saved = CL_SaveManager.LoadSessionFromFile(CL_SaveManager.SessionId(mode.gamemodeName, mode.IsHardMode()));
            if (saved?.saveState != null && saved.saveState.seed != 0) seed = saved.saveState.seed;
        }
        if (seed == 0) seed = UnityEngine.Random.Range(1, int.MaxValue);
        List<string> ids = levelsToLoad ?? (CL_GameManager.gamemode != null ? CL_GameManager.gamemode.levels : null);
        levelsToLoad = null;
        float x = 0f;
        foreach (string id in ids ?? new List<string>())
        {
            M_Level prefab = CL_AssetManager.GetLevelAsset(id);
            if (prefab == null) { Debug.LogWarning("WorldLoader: no level " + id); continue; }
            // a level streams in: made now, there from the next frame on
            bool was = prefab.gameObject.activeSelf;
            prefab.gameObject.SetActive(false);
            M_Level level = Instantiate(prefab.gameObject, new Vector3(x, 0f, 0f), Quaternion.identity, transform).GetComponent<M_Level>();
            prefab.gameObject.SetActive(was);
            level.name = id;
            level.levelID = id;
            level.Initialize(seed + currentBranch.levels.Count);
            HandholdManager.LoadHandholds(level.gameObject);
            currentBranch.levels.Add(new LoadedLevel { level = level, id = id });
            x += 50f;
        }
        if (currentBranch.levels.Count > 0) Mass();
        initialized = true;
        isLoaded = true;
        if (currentBranch.levels.Count > 0) EnterLevel(currentBranch.levels[0]);
        StartCoroutine(StreamIn());
    }

    System.Collections.IEnumerator StreamIn()
    {
        yield return null;
        foreach (LoadedLevel l in currentBranch.levels)
            if (l.level != null) l.level.gameObject.SetActive(true);
    }

    /// <summary>The rising Mass under the run's levels: its look, its roar and its drone.</summary>
    void Mass()
    {
        var go = new GameObject("DEN_DeathFloor");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.down * 20f;
        go.SetActive(false);
        DEN_DeathFloor mass = go.AddComponent<DEN_DeathFloor>();
        mass.visualRoot = new GameObject("Visual");
        mass.visualRoot.transform.SetParent(go.transform, false);
        mass.corruptionTexture = new Texture2D(1, 1) { name = "Mass_Corruption" };
        mass.clipHandler = go.AddComponent<UT_AudioClipHandler>();
        var roar = new UT_AudioClipHandler.AudioGroup { name = "goo" };
        roar.audioSets.Add(new UT_AudioClipHandler.AudioSet { name = "roar" });
        mass.clipHandler.groups.Add(roar);
        mass.audiosets.Add(new DEN_DeathFloor.AudioLoop { audioSource = go.AddComponent<AudioSource>() });
        go.SetActive(true);
    }

    void EnterLevel(LoadedLevel l)
    {
        if (currentBranch.currentLevel == l) return;
        currentBranch.currentLevel?.level?.OnExit();
        currentBranch.currentLevel = l;
        l.level.OnEnter();
    }

    void Update()
    {
        // The level the player stands closest to is the one they are in.
        ENT_Player p = CL_GameManager.gMan != null ? CL_GameManager.gMan.localPlayer : null;
        if (p == null || currentBranch.levels.Count == 0) return;
        LoadedLevel closest = GetClosestLevelToPosition(p.transform.position);
        if (closest != null && closest != currentBranch.currentLevel) EnterLevel(closest);
    }

    public LoadedLevel GetCurrentLevel() => currentBranch.currentLevel;

    public static LoadedLevel GetClosestLevelToPosition(Vector3 pos)
    {
        if (instance == null) return null;
        LoadedLevel best = null;
        float bestDist = float.MaxValue;
        foreach (LoadedLevel l in instance.currentBranch.levels)
        {
            if (l.level == null) continue;
            float d = (l.level.transform.position - pos).sqrMagnitude;
            if (d < bestDist) { bestDist = d; best = l; }
        }
        return best;
    }

    /// <summary>Where loose things go: the current level's object, else the parent set for things outside levels.</summary>
    public static Transform GetCurrentLevelParentRoot(bool allowNonLevelParent = true)
    {
        if (instance == null) return null;
        if (allowNonLevelParent && instance.nonLevelParent != null) return instance.nonLevelParent;
        M_Level l = instance.currentBranch.currentLevel?.level;
        return l != null ? l.transform : instance.transform;
    }

    public static void SetCurrentNonLevelParent(Transform parent)
    {
        if (instance != null) instance.nonLevelParent = parent;
    }
}

public class CL_EventManager : MonoBehaviour
{
    public static CL_EventManager instance;
    public static M_Region currentRegion;
    public M_Level currentLevel;

    void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void EnterLevel(M_Level level)
    {
        currentLevel = level;
        if (level != null && level.region != null) currentRegion = level.region;
    }
}

public class DimensionSkybox : MonoBehaviour
{
    Vector3 blockedAt;
    float blockRadius;

    /// <summary>Keeps the skybox's wisps out of a sphere around a point.</summary>
    public void BlockWisps(Vector3 position, float radius)
    {
        blockedAt = position;
        blockRadius = radius;
    }
}

/// <summary>The cold snap event: a blizzard's sound while it blows.</summary>
public class Event_Cold : MonoBehaviour
{
    public AudioSource blizzardAudio;
}
