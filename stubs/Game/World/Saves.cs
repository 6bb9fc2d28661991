// Stand-in for the host game's saves, stats and settings: CL_SaveManager (a session save per gamemode kept as a
// JSON file, Application.persistentDataPath/Sessions/<gamemode>-save.session, written and read back),
// StatManager (the stats save with the roach bank and each gamemode's trinket picks, stats.json) and
// SettingsManager (named settings kept in PlayerPrefs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CL_SaveManager : MonoBehaviour
{
    /// <summary>The player's part of a session save.</summary>
    [Serializable]
    public class PlayerSave
    {
        public ENT_Player.SaveData playerData;
    }

    /// <summary>The state of the world at the time of a save: its levels and the death floor.</summary>
    [Serializable]
    public class SaveState
    {
        public int seed;
        public float gameTime;
        public List<M_Level.SaveData> levelSaves = new List<M_Level.SaveData>();
        public string gooData;
    }

    /// <summary>One session save file.</summary>
    [Serializable]
    public class SessionSave
    {
        public int version = 2;
        public string gamemode;
        public bool hardmode;
        public string area = "";
        public int roaches;
        public List<CL_GameManager.SessionFlag> sessionFlags = new List<CL_GameManager.SessionFlag>();
        public PlayerSave playerSave;
        public SaveState saveState;
    }

    public static CL_SaveManager instance;
    public static bool isSavedRun;
    public static bool loadSessionSaveOnLoad;

    SessionSave lastSession;

    void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        instance = this;
    }

    static string SessionDir => Path.Combine(Application.persistentDataPath, "Sessions");

    internal static string SessionId(string gamemodeName, bool hardmode) =>
        (gamemodeName ?? "").ToLower() + (hardmode ? "-hardmode" : "");

    static string SessionPath(string id) => Path.Combine(SessionDir, id + "-save.session");

    public static bool SessionFileExists(string gamemodeName, bool hardmode = false) =>
        File.Exists(SessionPath(SessionId(gamemodeName, hardmode)));

    public static bool HasAnySaves() =>
        Directory.Exists(SessionDir) && Directory.GetFiles(SessionDir, "*-save.session").Length > 0;

    /// <summary>Reads a session save by its id ("campaign", "campaign-hardmode"...); null when there is none.</summary>
    public static SessionSave LoadSessionFromFile(string id)
    {
        string path = SessionPath((id ?? "").ToLower());
        if (!File.Exists(path)) return null;
        return JsonUtility.FromJson<SessionSave>(File.ReadAllText(path));
    }

    public static string GetSessionArea(string gamemodeName, bool hardmode = false) =>
        LoadSessionFromFile(SessionId(gamemodeName, hardmode))?.area;

    internal static void DeleteSession(string gamemodeName, bool hardmode) => DeleteSessionSave(gamemodeName, hardmode);

    static void DeleteSessionSave(string gamemodeName, bool hardmode)
    {
        string path = SessionPath(SessionId(gamemodeName, hardmode));
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>Makes a session save of the running game; written to its file when asked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SaveSession(bool writeToFile = true, bool saveLevels = true, bool checkpoint = false, string saveName = "", bool silent = false)
    {
        M_Gamemode mode = CL_GameManager.GetBaseGamemode() ?? CL_GameManager.gamemode;
        if (mode == null || CL_GameManager.runHasEnded) return;
        var session = new SessionSave
        {
            gamemode = mode.gamemodeName,
            hardmode = mode.IsHardMode(),
            roaches = CL_GameManager.GetRoaches(false),
            sessionFlags = new List<CL_GameManager.SessionFlag>(CL_GameManager.GetGameFlags()),
            saveState = new SaveState
            {
                seed = WorldLoader.instance != null ? WorldLoader.instance.seed : 0,
                gameTime = CL_GameManager.gMan != null ? CL_GameManager.gMan.GetGameTime() : 0f,
            },
        };
        M_Level current = WorldLoader.instance?.GetCurrentLevel()?.GetLevel();
        session.area = current != null ? current.levelID : "";
        ENT_Player player = CL_GameManager.gMan != null ? CL_GameManager.gMan.localPlayer : null;
        if (player != null) session.playerSave = new PlayerSave { playerData = ENT_Player.SaveData.GetSave(player) };
        if (saveLevels && WorldLoader.instance != null)
            foreach (WorldLoader.LoadedLevel l in WorldLoader.instance.currentBranch.levels)
                if (l.level != null) session.saveState.levelSaves.Add(M_Level.SaveData.GetSave(l.level));
        lastSession = session;
        if (writeToFile) WriteSession(session);
        isSavedRun = true;
    }

    /// <summary>Writes the last session save made (or a fresh one) to its file.</summary>
    public void SaveLastSessionToFile(bool makeNewIfMissing = true, bool silent = false)
    {
        if (lastSession == null && makeNewIfMissing) SaveSession(false);
        if (lastSession != null) WriteSession(lastSession);
    }

    static void WriteSession(SessionSave session)
    {
        Directory.CreateDirectory(SessionDir);
        File.WriteAllText(SessionPath(SessionId(session.gamemode, session.hardmode)), JsonUtility.ToJson(session, true));
    }

    /// <summary>Loads the current gamemode's session save into the running game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LoadSession()
    {
        M_Gamemode mode = CL_GameManager.gamemode;
        SessionSave session = mode != null ? LoadSessionFromFile(SessionId(mode.gamemodeName, mode.IsHardMode())) : null;
        loadSessionSaveOnLoad = false;
        LoadSave(session?.saveState, session);
    }

    /// <summary>Puts a save into the game; a null session (a revive) starts the run's state over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LoadSave(SaveState save, SessionSave sessionSave)
    {
        if (sessionSave == null) return;
        isSavedRun = true;
        CL_GameManager.SetGameFlags(sessionSave.sessionFlags);
        CL_GameManager.SetRoaches(sessionSave.roaches, false);
        if (save != null)
        {
            if (CL_GameManager.gMan != null) CL_GameManager.gMan.SetGameTime(save.gameTime);
            if (WorldLoader.instance != null)
                foreach (M_Level.SaveData d in save.levelSaves)
                {
                    WorldLoader.LoadedLevel l = WorldLoader.instance.currentBranch.levels.Find(x => x.id == d.levelID);
                    if (l != null && l.level != null) M_Level.SaveData.LoadDataIntoLevel(d, l.level, true);
                }
        }
        ENT_Player player = CL_GameManager.gMan != null ? CL_GameManager.gMan.localPlayer : null;
        if (player != null && sessionSave.playerSave?.playerData != null)
            sessionSave.playerSave.playerData.LoadIntoPlayer(player, true);
        lastSession = sessionSave;
    }
}

public class StatManager : MonoBehaviour
{
    /// <summary>A run's totals.</summary>
    [Serializable]
    public class GameStats
    {
        public float timePlayed;
        public float highestPoint;
        public int deaths;
        public int roachesCollected;
    }

    /// <summary>The stats save: the roach bank, each gamemode's picks and the totals.</summary>
    [Serializable]
    public class SaveData
    {
        [Serializable]
        public class GameModeData
        {
            public string gamemodeName;
            public List<string> activeTrinkets = new List<string>();
            public float bestScore;
            public int runs;
        }

        public int roachBank;
        public List<GameModeData> gameModes = new List<GameModeData>();
        public GameStats totals = new GameStats();

        public GameModeData GetGamemode(string name) => gameModes.Find(g => g != null && g.gamemodeName == name);

        public void SetupGamemode(string name)
        {
            if (GetGamemode(name) == null) gameModes.Add(new GameModeData { gamemodeName = name });
        }

        public List<string> GetGamemodeTrinkets(string name) => GetGamemode(name)?.activeTrinkets;

        public void SetGamemodeTrinkets(string name, List<string> trinkets)
        {
            SetupGamemode(name);
            GetGamemode(name).activeTrinkets = trinkets ?? new List<string>();
        }
    }

    public static StatManager instance;
    public static SaveData saveData;
    public static GameStats sessionStats = new GameStats();

    public bool scoreScreenShown;

    static string StatsPath => Path.Combine(Application.persistentDataPath, "stats.json");

    void Awake()
    {
        instance = this;
        LoadStats();
    }

    public static void LoadStats()
    {
        saveData = File.Exists(StatsPath) ? JsonUtility.FromJson<SaveData>(File.ReadAllText(StatsPath)) : null;
        if (saveData == null) saveData = new SaveData();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SaveStats(bool writeAll)
    {
        if (saveData == null) saveData = new SaveData();
        if (writeAll && sessionStats != null)
        {
            saveData.totals.timePlayed += sessionStats.timePlayed;
            saveData.totals.deaths += sessionStats.deaths;
            saveData.totals.roachesCollected += sessionStats.roachesCollected;
            saveData.totals.highestPoint = Mathf.Max(saveData.totals.highestPoint, sessionStats.highestPoint);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(StatsPath));
        File.WriteAllText(StatsPath, JsonUtility.ToJson(saveData, true));
    }

    /// <summary>The end-of-run screen: here its lines are logged.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ShowScoreScreen(bool win)
    {
        scoreScreenShown = true;
        float score = CL_GameManager.gamemode != null ? CL_GameManager.gamemode.GetPlayerScore(true) : 0f;
        Debug.Log((win ? "Run complete" : "Run over") + ": score " + Mathf.FloorToInt(score));
    }
}

public class SettingsManager : MonoBehaviour
{
    /// <summary>The settings the game keeps; the screen ones are read back as text.</summary>
    [Serializable]
    public class Settings
    {
        public string screenResX = "1920";
        public string screenResY = "1080";
        public string refreshRate = "60";
    }

    public static SettingsManager instance;
    public static Settings settings = new Settings();
    public static event Action<string> onSettingChanged;

    void Awake()
    {
        instance = this;
        settings.screenResX = PlayerPrefs.GetString("screenResX", settings.screenResX);
        settings.screenResY = PlayerPrefs.GetString("screenResY", settings.screenResY);
        settings.refreshRate = PlayerPrefs.GetString("refreshRate", settings.refreshRate);
    }

    public static string GetSetting(string name)
    {
        switch (name)
        {
            case "screenResX": return settings.screenResX;
            case "screenResY": return settings.screenResY;
            case "refreshRate": return settings.refreshRate;
        }
        return PlayerPrefs.HasKey(name) ? PlayerPrefs.GetString(name) : null;
    }

    public static void SetSetting(string name, string value)
    {
        switch (name)
        {
            case "screenResX": settings.screenResX = value; break;
            case "screenResY": settings.screenResY = value; break;
            case "refreshRate": settings.refreshRate = value; break;
        }
        PlayerPrefs.SetString(name, value);
    }

    /// <summary>Tells the game's setting listeners about a change; "" for all of them.</summary>
    public static void RefreshSettings(string name)
    {
        onSettingChanged?.Invoke(name ?? "");
        foreach (ToggleSettingsBinder b in FindObjectsOfType<ToggleSettingsBinder>(true))
            if (string.IsNullOrEmpty(name) || b.settingName == name) b.Refresh();
    }

    static ColorSettingsSet colorSet;

    /// <summary>The colour palettes a colour setting picks from.</summary>
    public static ColorSettingsSet GetColorSettingsSet()
    {
        if (colorSet != null) return colorSet;
        colorSet = ScriptableObject.CreateInstance<ColorSettingsSet>();
        colorSet.colorSettings.Add(new ColorSettingsSet.ColorSetting { name = "default", title = "Default" });
        colorSet.colorSettings.Add(new ColorSettingsSet.ColorSetting { name = "deuteranopia", title = "Deuteranopia", highlight = new Color(0f, 0.45f, 0.7f) });
        colorSet.colorSettings.Add(new ColorSettingsSet.ColorSetting { name = "protanopia", title = "Protanopia", highlight = new Color(0.9f, 0.6f, 0f) });
        return colorSet;
    }

    public void SaveSettings()
    {
        PlayerPrefs.Save();
    }
}

/// <summary>The colour palettes the game offers (the colourblind ones among them).</summary>
public class ColorSettingsSet : ScriptableObject
{
    [Serializable]
    public class ColorSetting
    {
        public string name;
        public string title;
        public Color highlight = Color.white;
    }

    public List<ColorSetting> colorSettings = new List<ColorSetting>();
}
