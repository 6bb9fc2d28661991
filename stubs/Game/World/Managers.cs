// Stand-in for the host game's run manager: CL_GameManager (game flags, game time, pause, timescale, scenes,
// gamemode, the local player, the console's game commands, death and the run's roaches). One lives in each game
// scene; GameHost builds it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class CL_GameManager : MonoBehaviour
{
    /// <summary>A named game flag with its state and data, kept with the session save.</summary>
    [Serializable]
    public class SessionFlag
    {
        public string name;
        public bool state;
        public string data = "";
    }

    public static CL_GameManager gMan;
    public static M_Gamemode gamemode;
    public static bool showCursor;
    public static bool runHasEnded;
    public static Action _onPlayerDeath;

    static readonly List<SessionFlag> gameFlags = new List<SessionFlag>();
    static float timescale = 1f;
    static bool safe;
    static int runRoaches;
    static int bankRoaches;

    public ENT_Player localPlayer;
    public CL_UIManager uiMan;
    public GameObject pauseMenu;
    public bool isPaused;
    public bool lockPlayer;
    public bool lockPlayerInput;
    public List<GameEntity> gameEntityPrefabs = new List<GameEntity>();

    M_Gamemode baseGamemode;
    Dictionary<string, GameEntity> entityPrefabDictionary = new Dictionary<string, GameEntity>();
    bool reviving;
    bool loading;
    float gameTime;
    float freezeUntil;

    void OnDestroy()
    {
        if (gMan == this) gMan = null;
    }

    void Awake()
    {
        gMan = this;
        baseGamemode = gamemode;
        runHasEnded = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        if (localPlayer == null) localPlayer = FindObjectOfType<ENT_Player>();
        if (uiMan == null) uiMan = FindObjectOfType<CL_UIManager>();
        loading = true;
        if (WorldLoader.instance != null) WorldLoader.instance.Load();
        if (CL_SaveManager.loadSessionSaveOnLoad && CL_SaveManager.instance != null)
            CL_SaveManager.instance.LoadSession();
        else if (gamemode != null) gamemode.StartFreshGamemode();
        else
        {
            gameFlags.Clear();
            runRoaches = 0;
        }
        GrabSavedRoaches();
        loading = false;
        RefreshTimescale();
        InitializeCommands();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void InitializeCommands()
    {
        entityPrefabDictionary.Clear();
        foreach (GameEntity e in gameEntityPrefabs)
            if (e != null) entityPrefabDictionary[e.name.ToLower()] = e;
        CommandConsole.AddCommand("spawnentity", SpawnEntity, true);
        CommandConsole.AddCommand("spawnitem", SpawnItem, true);
        CommandConsole.AddCommand("setflag", args =>
        {
            if (args.Length == 0) { CommandConsole.Log("setflag <name> [data]"); return; }
            SetGameFlag(args[0], true, args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : "");
            CommandConsole.Log("flag " + args[0] + " set");
        }, true);
        CommandConsole.AddCommand("getflag", args =>
        {
            SessionFlag f = args.Length > 0 ? GetGameFlag(args[0]) : null;
            CommandConsole.Log(f == null ? "no such flag" : f.name + " = " + f.state + " \"" + f.data + "\"");
        }, false);
        CommandConsole.AddCommand("kill", args => { if (localPlayer != null) localPlayer.Kill(args.Length > 0 ? args[0] : "basic"); }, true);
        CommandConsole.AddCommand("addroaches", args =>
        {
            int n = args.Length > 0 && int.TryParse(args[0], out int v) ? v : 1;
            AddRoaches(n, false);
            CommandConsole.Log("roaches: " + GetRoaches(false));
        }, true);
        CommandConsole.AddCommand("roaches", args => CommandConsole.Log("run " + GetRoaches(false) + ", bank " + GetRoaches(true)), false);
        CommandConsole.AddCommand("pause", args => { if (isPaused) UnPause(); else Pause(); }, false);
        CommandConsole.AddCommand("save", args => CL_SaveManager.instance?.SaveSession(), false);
    }

    void Update()
    {
        if (!isPaused) gameTime += Time.deltaTime;
        Cursor.visible = showCursor;
        Cursor.lockState = showCursor ? CursorLockMode.None : CursorLockMode.Locked;
        // The "Pause" button pauses, and resumes while the game's own pause menu shows. At a computer, Escape leaves the
        // computer instead.
        if (InputManager.GetButton("Pause").Down && !runHasEnded && !OS_Manager.inUse)
        {
            if (!isPaused) Pause();
            else if (pauseMenu == null || pauseMenu.activeSelf) UnPause();
        }
        if (freezeUntil > 0f && Time.unscaledTime >= freezeUntil)
        {
            freezeUntil = 0f;
            RefreshTimescale();
        }
    }

    // ---- game flags -------------------------------------------------------------------------------------------

    public static void SetGameFlag(string name, bool state, string data = "", bool showMessage = true, bool saveFlag = true)
    {
        SessionFlag f = GetGameFlag(name);
        if (f == null) gameFlags.Add(f = new SessionFlag { name = name });
        f.state = state;
        f.data = data ?? "";
    }

    public static SessionFlag GetGameFlag(string name) => gameFlags.Find(f => f.name == name);

    public static bool HasActiveFlag(string name, bool checkData = false)
    {
        SessionFlag f = GetGameFlag(name);
        return f != null && f.state && (!checkData || !string.IsNullOrEmpty(f.data));
    }

    public static List<SessionFlag> GetGameFlags() => gameFlags;

    public static void SetGameFlags(List<SessionFlag> flags)
    {
        gameFlags.Clear();
        if (flags != null) gameFlags.AddRange(flags);
    }

    // ---- time, pause --------------------------------------------------------------------------------------------

    public float GetGameTime() => gameTime;

    public void SetGameTime(float t) => gameTime = t;

    public static float GetPlayerPerceivedDeltaTime() => Time.deltaTime;

    public static void SetTimescale(float t)
    {
        timescale = t;
        RefreshTimescale();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RefreshTimescale()
    {
        if (gMan != null && gMan.isPaused) Time.timeScale = 0f;
        else if (gMan != null && gMan.freezeUntil > 0f) Time.timeScale = 0.01f;
        else Time.timeScale = timescale;
    }

    public void FreezeForTime(float time, float scale)
    {
        freezeUntil = Time.unscaledTime + time;
        Time.timeScale = scale;
    }

    public void ShakeCam(float amount) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Pause()
    {
        if (isPaused) return;
        isPaused = true;
        showCursor = true;
        if (pauseMenu != null) pauseMenu.SetActive(true);
        RefreshTimescale();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UnPause()
    {
        if (!isPaused) return;
        isPaused = false;
        showCursor = false;
        if (pauseMenu != null) pauseMenu.SetActive(false);
        RefreshTimescale();
    }

    public bool IsReviving() => reviving;

    public static bool IsLoading() => gMan != null && gMan.loading;

    // ---- run state ----------------------------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSafe(bool b)
    {
        safe = b;
    }

    public static bool IsSafe() => safe;

    public static M_Gamemode GetBaseGamemode() => gMan != null ? gMan.baseGamemode : gamemode;

    public static string GetGamemodeName(bool includeHardmode = false, bool baseName = false)
    {
        M_Gamemode m = baseName ? GetBaseGamemode() : gamemode;
        return m != null ? m.GetGamemodeName(includeHardmode) : "";
    }

    public static bool IsHardmode() => gamemode != null && gamemode.IsHardMode();

    public static bool IsIronKnuckle() => gamemode != null && gamemode.ironKnuckle;

    /// <summary>Runs a state change the pause screen asks for: "restart" starts the gamemode over, unpaused, from a
    /// fresh session in a new load of its scene.</summary>
    public static void ChangeState(string state)
    {
        if (state == "restart" && gamemode != null)
        {
            CL_SaveManager.loadSessionSaveOnLoad = false;
            if (gMan == null) { gamemode.StartFreshGamemode(); return; }
            gMan.UnPause();
            gMan.LoadScene(gamemode.gamemodeScene, false);
        }
        else if (state == "menu") SceneManager.LoadScene("Main-Menu");
    }

    public void LoadScene(string scene, bool saveSession = true)
    {
        if (saveSession && !runHasEnded && CL_SaveManager.instance != null) CL_SaveManager.instance.SaveSession();
        isPaused = false;
        timescale = 1f;
        Time.timeScale = 1f;
        SceneManager.LoadScene(scene);
    }

    /// <summary>Starts a tester run through the named levels: a fresh run of the Level Tester gamemode.</summary>
    public void LoadLevels(string[] levels)
    {
        WorldLoader.levelsToLoad = new List<string>(levels ?? new string[0]);
        // the levels are played in the level tester
        gamemode = CL_AssetManager.GetGamemodeAsset("GM_Level_Tester", "") ?? gamemode;
        SceneManager.LoadScene(gamemode != null && !string.IsNullOrEmpty(gamemode.gamemodeScene) ? gamemode.gamemodeScene : GameHost.GameScene);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Die(string type)
    {
        if (runHasEnded || reviving) return;
        runHasEnded = true;
        _onPlayerDeath?.Invoke();
        MoveRunRoachesIntoBank();
        if (StatManager.instance != null) StatManager.instance.SaveStats(true);
        CL_SaveManager.DeleteSession(GetGamemodeName(false, true), IsHardmode());
        EndGameSequence();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void EndGameSequence()
    {
        showCursor = true;
        if (StatManager.instance != null) StatManager.instance.ShowScoreScreen(false);
    }

    // ---- entities -----------------------------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SpawnEntity(string[] args)
    {
        if (args == null || args.Length == 0) { CommandConsole.Log("spawnentity <name> [count] ..."); return; }
        Transform at = localPlayer != null ? localPlayer.transform : null;
        foreach ((string name, int count) in PostProcessArgsForCounts(args))
        {
            if (!entityPrefabDictionary.TryGetValue(name.ToLower(), out GameEntity prefab) || prefab == null)
            {
                CommandConsole.Log("No entity named " + name);
                continue;
            }
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = at != null ? at.position + at.forward * 2f : Vector3.zero;
                Instantiate(prefab.gameObject, pos, Quaternion.identity);
            }
            CommandConsole.Log("Spawned " + count + " " + name);
        }
    }

    /// <summary>spawnitem &lt;prefab&gt; [count]: the item from the asset databases, dropped at the player's feet and,
    /// once it lies there, picked up into a free hand; what no hand takes stays at the feet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SpawnItem(string[] args)
    {
        if (args == null || args.Length == 0) { CommandConsole.Log("spawnitem <prefab> [count]"); return; }
        GameObject prefab = CL_AssetManager.GetAssetGameObject(args[0]);
        Item_Object asset = prefab != null ? prefab.GetComponent<Item_Object>() : null;
        if (asset == null) { CommandConsole.Log("No item named " + args[0]); return; }
        int count = args.Length > 1 && int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 1;
        Vector3 feet = localPlayer != null ? localPlayer.transform.position : Vector3.zero;
        var spawned = new List<Item_Object>();
        for (int i = 0; i < count; i++)
        {
            Item_Object io = Instantiate(asset, feet, Quaternion.identity);
            io.gameObject.name = prefab.name;
            spawned.Add(io);
        }
        CommandConsole.Log("Spawned " + count + " " + prefab.name);
        StartCoroutine(PickUp(spawned));
    }

    /// <summary>From the next frame (each item's Start has run), one item a frame into a free hand.</summary>
    IEnumerator PickUp(List<Item_Object> items)
    {
        foreach (Item_Object io in items)
        {
            yield return null;
            if (io == null || localPlayer == null || localPlayer.hands == null || !io.CanPickup()) continue;
            foreach (ENT_Player.Hand h in localPlayer.hands)
            {
                if (h.inventoryHand == null || h.inventoryHand.currentItem != null) continue;
                Item it = io.itemData;
                io.Interact(new Clickable.InteractionInfo { player = localPlayer, hand = h });
                // The inventory may move it on: where it is is told a frame later.
                yield return null;
                ENT_Player.Hand holding = Array.Find(localPlayer.hands, g => g.inventoryHand != null && g.inventoryHand.currentItem == it);
                CommandConsole.Log(it.itemName + (holding == null ? " picked up" : holding.id == 0 ? " in the left hand" : " in the right hand"));
                break;
            }
        }
    }

    /// <summary>"name [count] name [count]..." read as pairs; a missing count is one.</summary>
    List<(string, int)> PostProcessArgsForCounts(string[] args)
    {
        var list = new List<(string, int)>();
        for (int i = 0; i < args.Length; i++)
        {
            string name = args[i];
            int count = 1;
            if (i + 1 < args.Length && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            {
                count = n;
                i++;
            }
            list.Add((name, count));
        }
        return list;
    }

    // ---- roaches (the run's stack and the bank) -----------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetRoaches(bool global = false) => global ? bankRoaches : runRoaches;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetRoaches(int amount, bool global = false)
    {
        if (global)
        {
            bankRoaches = amount;
            if (StatManager.saveData != null) StatManager.saveData.roachBank = amount;
        }
        else runRoaches = amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddRoaches(int i, bool global = false)
    {
        int before = GetRoaches(global);
        SetRoaches(before + i, global);
        UI_RoachBankPopup.ShowRoachChangePopup(GetRoaches(false), GetRoaches(true));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetCombinedRoaches() => GetRoaches(false) + GetRoaches(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int WithdrawRoachesFromGlobalBank()
    {
        int n = GetRoaches(true);
        SetRoaches(0, true);
        SetRoaches(GetRoaches(false) + n, false);
        return n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MoveRunRoachesIntoBank()
    {
        int n = GetRoaches(false);
        SetRoaches(0, false);
        SetRoaches(GetRoaches(true) + n, true);
    }

    /// <summary>Reads the bank kept in the stats save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabSavedRoaches()
    {
        if (StatManager.saveData != null) bankRoaches = StatManager.saveData.roachBank;
    }
}
