// Stand-in for the host game's own start-up and scenes (no counterpart in the game's API; the host contract's
// GameHost): Start makes the persistent managers and the asset databases, scans the cosmetics, and loads the main
// menu; BuildScene fills each scene the game loads (the main menu, a gamemode's game scene with its managers and
// event system, world and player); Play starts a run of a gamemode; Quit ends the game.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameHost
{
    public const string MenuScene = "Main-Menu";
    public const string GameScene = "Game-Main";

    static bool hooked;

    /// <summary>The object the game's persistent managers sit on (kept across scenes).</summary>
    public static GameObject Managers { get; private set; }

    public static bool QuitRequested => EngineHost.QuitRequested;

    /// <summary>The game's start: managers, databases, cosmetics, then the main menu and a few frames. Again after
    /// EngineHost.Reset it starts the game over.</summary>
    public static void Start()
    {
        if (Managers != null) return;
        if (!hooked) EngineHost.BuildScene += BuildScene;
        hooked = true;
        Managers = new GameObject("GameManagers");
        UnityEngine.Object.DontDestroyOnLoad(Managers);
        Managers.AddComponent<CommandConsole>();
        Managers.AddComponent<CL_AssetManager>();
        Managers.AddComponent<AudioManager>();
        Managers.AddComponent<StatManager>();
        Managers.AddComponent<SettingsManager>();
        Managers.AddComponent<CL_AchievementManager>();
        Managers.AddComponent<CL_LocalizationManager>();
        Managers.AddComponent<CL_CosmeticManager>();
        GameAssets.Build();
        CL_CosmeticManager.ScanForCosmetics();
        SceneManager.LoadScene(MenuScene);
        EngineHost.Run(3);
    }

    /// <summary>Starts a run of the named gamemode (its name or asset name; the campaign when none), or continues its
    /// session save, and runs a few frames.</summary>
    public static void Play(string gamemode, bool continueSave = false)
    {
        M_Gamemode mode = CL_AssetManager.GetGamemodeAsset(string.IsNullOrEmpty(gamemode) ? "Campaign" : gamemode, "");
        if (mode == null)
        {
            CommandConsole.Log("No gamemode " + gamemode);
            return;
        }
        if (continueSave && !CL_SaveManager.SessionFileExists(mode.gamemodeName, mode.IsHardMode()))
        {
            CommandConsole.Log("No saved run of " + mode.gamemodeName);
            return;
        }
        UI_Gamemode_Button button = null;
        foreach (UI_Gamemode_Button b in UnityEngine.Object.FindObjectsOfType<UI_Gamemode_Button>())
            if (b.gamemode == mode) button = b;
        if (button != null) button.StartGamemode(continueSave);
        else
        {
            CL_GameManager.gamemode = mode;
            CL_SaveManager.loadSessionSaveOnLoad = continueSave;
            SceneManager.LoadScene(mode.gamemodeScene);
        }
        EngineHost.Run(3);
        CommandConsole.Log("Playing " + mode.GetGamemodeName(true) + " in " + SceneManager.GetActiveScene().name);
    }

    public static void Quit()
    {
        Application.Quit();
    }

    static void BuildScene(string name)
    {
        if (name == MenuScene) BuildMenu();
        else if (IsGameScene(name)) BuildGame();
    }

    static bool IsGameScene(string name)
    {
        if (name == GameScene) return true;
        foreach (WKAssetDatabase db in DatabasesOf())
            foreach (M_Gamemode g in db.gamemodeAssets)
                if (g != null && g.gamemodeScene == name) return true;
        return false;
    }

    static IEnumerable<WKAssetDatabase> DatabasesOf()
    {
        foreach (CL_AssetManager.WKDatabaseHolder h in CL_AssetManager.GetDatabases())
            if (h?.database != null) yield return h.database;
    }

    /// <summary>The main menu: its canvas with UI_Menu, the menu manager, a tab of gamemode buttons.</summary>
    static void BuildMenu()
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        var menu = new GameObject("Menu", typeof(RectTransform));
        menu.transform.SetParent(canvas.transform, false);
        menu.AddComponent<CanvasGroup>();
        menu.AddComponent<UI_Menu>();
        var manager = new GameObject("MenuManager");
        manager.AddComponent<MenuManager>().menu = menu;

        var play = new GameObject("Play", typeof(RectTransform));
        play.transform.SetParent(menu.transform, false);
        var tabs = menu.AddComponent<UI_TabGroup>();
        tabs.tabs.Add(new UI_TabGroup.Tab { name = "Play", tabObject = play });
        foreach (WKAssetDatabase db in DatabasesOf())
            foreach (M_Gamemode g in db.gamemodeAssets)
            {
                if (g == null || g.devOnly) continue;
                var b = new GameObject("Button_" + g.gamemodeName, typeof(RectTransform));
                b.transform.SetParent(play.transform, false);
                b.AddComponent<UI_Gamemode_Button>().gamemode = g;
            }
        foreach (string n in new[] { "PlayButton", "MySoulButton", "SettingsButton", "QuitButton" })
        {
            var b = new GameObject(n, typeof(RectTransform));
            b.transform.SetParent(menu.transform, false);
            b.AddComponent<UI_MenuButton>();
        }
    }

    /// <summary>A game scene: the run's managers, the HUD, the world with its levels, and the player in the first level.</summary>
    static void BuildGame()
    {
        var game = new GameObject("GameManager");
        game.AddComponent<CL_EventManager>();
        game.AddComponent<FXManager>();
        game.AddComponent<CL_SaveManager>();
        game.AddComponent<UnityEngine.EventSystems.EventSystem>();
        CL_GameManager gm = game.AddComponent<CL_GameManager>();
        // the kinds of handhold, the plain one first, on the layer of what is used but not bumped into: the player's
        // body passes the holds it climbs by
        var hold = new GameObject("Handhold");
        hold.layer = LayerMask.NameToLayer("Interactable No Collide");
        Physics.IgnoreLayerCollision(LayerMask.NameToLayer("Player"), hold.layer);
        hold.AddComponent<ObjectTagger>().tags.Add("Handhold");
        hold.AddComponent<CL_Handhold>();
        EngineHost.MakePrefab(hold);
        game.AddComponent<HandholdManager>().handholdTypes.Add(new HandholdManager.HandholdType { name = "Handhold", prefab = hold });
        foreach (WKAssetDatabase db in DatabasesOf())
            foreach (GameObject e in db.entityPrefabs)
            {
                GameEntity ge = e != null ? e.GetComponent<GameEntity>() : null;
                if (ge != null) gm.gameEntityPrefabs.Add(ge);
            }

        var hud = new GameObject("HUD", typeof(RectTransform));
        hud.AddComponent<Canvas>();
        CL_UIManager ui = hud.AddComponent<CL_UIManager>();
        var revive = new GameObject("Revive", typeof(RectTransform));
        revive.transform.SetParent(hud.transform, false);
        ui.reviveGroup = revive.AddComponent<CanvasGroup>();
        revive.SetActive(false);
        ui.tipHeader = NewChild(hud, "TipHeader").AddComponent<UI.UI_HeaderText>();
        ui.highscoreHeader = NewChild(hud, "HighscoreHeader").AddComponent<UI.UI_HeaderText>();
        ui.subtitleParent = NewChild(hud, "Subtitles").transform;
        GameObject popup = NewChild(hud, "RoachBankPopup");
        UI_RoachBankPopup p = popup.AddComponent<UI_RoachBankPopup>();
        p.roachText = NewChild(popup, "Roaches").AddComponent<TMPro.TextMeshProUGUI>();
        p.creditText = NewChild(popup, "Credits").AddComponent<TMPro.TextMeshProUGUI>();
        GameObject pause = NewChild(hud, "PauseMenu");
        NewChild(pause, "Perks").AddComponent<UI_Perk_List>();
        pause.SetActive(false);
        gm.pauseMenu = pause;
        gm.uiMan = ui;

        var world = new GameObject("World");
        world.AddComponent<WorldLoader>();

        var player = new GameObject("Player");
        player.tag = "Player";
        player.layer = LayerMask.NameToLayer("Player");   // the game's player sits on its own layer
        player.AddComponent<ObjectTagger>().tags.Add("Player");
        player.AddComponent<Inventory>();
        // the player's sounds, that voices are put over
        player.AddComponent<AudioSource>();
        player.AddComponent<UT_AudioClipHandler>();
        player.transform.position = new Vector3(0f, 1f, 0f);
        gm.localPlayer = player.AddComponent<ENT_Player>();
    }

    static GameObject NewChild(GameObject parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}
