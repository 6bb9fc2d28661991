using System.IO;
using System.Linq;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void AwakeFindsItsAssetsMakesItsHelpersAndPatchesCleanly()
    {
        Game.Boot();
        string assets = Path.Combine(Game.Root, "BepInEx", "plugins", "HerobrineNotRemoved", "assets");
        Assert.Contains("assets: " + assets, Game.Log);
        Assert.Contains("loaded.", Game.Log);
        GameObject root = Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Single(g => g.name == "HerobrineNotRemoved");
        Assert.Equal(9, root.GetComponents<MonoBehaviour>().Length);
        Assert.DoesNotContain("PATCH FALHOU", Game.Log);
    }

    [Fact]
    public void ARunIsBegunFromTheMainMenuByClicksAloneAndThePauseScreensRestartStartsItOver()
    {
        Game.Boot();
        // Steve picked and no Campaign save (which would ask first whether to keep it).
        HNRCharacters.Selected = HNRCharacters.All.Find(c => c.id == "steve");
        string save = Path.Combine(Application.persistentDataPath, "Sessions", "campaign-save.session");
        if (File.Exists(save)) File.Delete(save);
        Game.Type("scene Main-Menu");
        Game.Run(30);
        string said = "";
        // The grass cube, New World, the Campaign row, Next, Start.
        foreach (string at in new[] { "1776 134", "960 584", "960 220", "640 912", "640 1000" })
            said += Game.Type("click " + at) + Game.Run(30);
        Assert.Contains("[hnr] new world: Campaign as Steve", said);
        Assert.True(HnrMachines.Run, said);
        Assert.Equal("Game-Main", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

        // The game's spawnitem finds the plug-in's item, and the plug-in's inventory takes it into the free hand.
        Game.Type("spawnitem Item_MinerDisc_Copper");
        Assert.Contains("Copper Disc (14.5) in the left hand", Game.Run(2));

        // Escape, Restart, Yes: the same run over, unpaused.
        Game.Type("key Escape");
        said = Game.Run(30) + Game.Type("click 748 692") + Game.Run(30) + Game.Type("click 640 604") + Game.Run(30);
        Assert.Contains("[hnr] Campaign again, as Steve", said);
        Assert.False(CL_GameManager.gMan.isPaused);
        Assert.True(HnrMachines.Run);
    }

    [Fact]
    public void ThePauseScreensVoicesSliderFollowsTheMouseDraggedWithTheButtonHeld()
    {
        DungeonEntryTests.OwnRun("steve");
        // Escape, Options, Music & Sounds, then the button held down on the slider's left end and dragged right.
        foreach (string line in new[] { "key Escape", "wait 20", "click 748 436", "wait 20", "click 640 296", "wait 20", "mouse 400 196", "hold Mouse0" })
            Game.Type(line);
        float was = HNRSettings.VoiceVolume;
        Game.Type("mouse 700 196");
        Game.Type("release Mouse0");
        Assert.True(was < 0.2f && HNRSettings.VoiceVolume > 0.5f, was + " -> " + HNRSettings.VoiceVolume);
        Game.Type("key Escape");
    }

    [Fact]
    public void EscapeClosesTheInventoryWithoutPausingAndGoesBackAPageOfThePauseScreenBeforeResuming()
    {
        DungeonEntryTests.OwnRun("steve");
        Game.Type("key E");
        Game.Run(5);
        Assert.True(MinerInvUI.Open);
        Game.Type("key Escape");
        Game.Run(5);
        Assert.False(MinerInvUI.Open || CL_GameManager.gMan.isPaused);
        // Escape, Options, Escape (back to the first page), Escape (back to the game)
        foreach (string line in new[] { "key Escape", "wait 20", "click 748 436", "wait 20", "key Escape", "wait 5" })
            Game.Type(line);
        Assert.True(CL_GameManager.gMan.isPaused);
        Game.Type("key Escape");
        Game.Run(5);
        Assert.False(CL_GameManager.gMan.isPaused);
    }

    [Fact]
    public void AClickOnThePauseScreenDoesNotUseWhatTheHandHolds()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Assert.Contains("Beans in the left hand", Game.Type("spawnitem Item_Beans") + Game.Run(2));
        // Escape, End Run (the left button), Cancel, Escape
        foreach (string line in new[] { "key Escape", "wait 20", "click 1172 692", "wait 20", "click 1280 604", "wait 20", "key Escape", "wait 5" })
            Game.Type(line);
        Assert.False(CL_GameManager.gMan.isPaused);
        Assert.Equal("Item_Beans", pl.hands[0].inventoryHand.currentItem?.prefabName);
    }
}
