// The dungeon (the Hex's voxel world): stepping in from a run of the plug-in's own, its console commands,
// and the pieces the world rests on (chests, the anvil's names).
using System.Linq;
using HarmonyLib;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class DungeonEntryTests
{
    /// <summary>A plain run of the game's own: back to the title (which ends the plug-in's session), then play.</summary>
    internal static void PlainRun()
    {
        Game.Boot();
        if (Dungeon.Active) Dungeon.World.Out(false);
        Game.Type("scene Main-Menu");
        Game.Run(3);
        Game.Type("play");
        Assert.False(HnrMachines.Run, "a run of the plug-in's own");
    }

    /// <summary>A run of the plug-in's own, started the way its menu does: the character picked (unlocked for the
    /// pick), then HNRStart.Start with the campaign mode, and a few frames for the scene to load.</summary>
    internal static ENT_Player OwnRun(string who)
    {
        Game.Boot();
        // A glitch an earlier test set off plays out first, as it sets the time scale while it lasts.
        Datamosh mosh = Traverse.Create(typeof(Datamosh)).Field("instance").GetValue<Datamosh>();
        while (mosh != null && SceneClock.Now < Traverse.Create(mosh).Field("until").GetValue<float>()) Game.Run(10);
        if (Dungeon.Active) Dungeon.World.Out(false);
        var c = HNRCharacters.All.Find(x => x.id == who);
        bool had = HNRCharacters.Unlocked(c);
        HNRCharacters.Unlock(who);
        HNRCharacters.Selected = c;
        HNRStart.Start(CL_AssetManager.GetGamemodeAsset("Campaign", ""), HNRCharacters.Selected);
        // Locked again as it was, so other tests find the save as they left it.
        if (!had) HNRCharacters.UnlockedIds.Remove(who);
        Game.Run(5);
        Assert.True(HnrMachines.Run, "not the plug-in's own run");
        return ENT_Player.playerObject;
    }

    [Fact]
    public void HnrDungeonBuildsTheWorldAndStepsThePlayerInsideAnOwnRunOnly()
    {
        PlainRun();
        Assert.Contains("Only in a Herobrine Not Removed run.", Game.Type("hnr-dungeon"));
        Assert.False(Dungeon.Active);

        OwnRun("steve");
        string said = Game.Type("hnr-dungeon");
        Assert.True(Dungeon.Active, said);
        Assert.Matches(@"\[dungeon\] built on layer (\d+)", Game.Log);
        Assert.Contains("[dungeon] in, by console ", said);
        CL_GameManager.RefreshTimescale();
        Assert.Equal(0f, Time.timeScale);
        Assert.Contains("Already inside.", Game.Type("hnr-dungeon"));
        Dungeon.World.Out(false);
        Assert.False(Dungeon.Active);
    }

    [Fact]
    public void ChestsKeepTheirItemsThroughASaveAndAnvilNamesAreCleaned()
    {
        Game.Boot();
        var chest = new DungeonChest { cell = new Vector3Int(4, 0, -2) };
        chest.slots[0].Add(CL_AssetManager.GetAssetGameObject("Item_Hammer", "").GetComponent<Item_Object>().itemData.GetClone());
        DungeonChest again = DungeonChest.Load(chest.Save());
        Assert.Equal(new Vector3Int(4, 0, -2), again.cell);
        Assert.Equal("Item_Hammer", again.slots[0].Single().prefabName);
        // An item the game can't rebuild is kept as it was written, and its slot is locked.
        DungeonChest odd = DungeonChest.Load("{\"x\":0,\"y\":0,\"z\":0,\"items\":[\"garbled\"]}");
        Assert.True(odd.Locked(0));
        Assert.Contains("\"garbled\"", odd.Save());

        Assert.Equal("abc", DungeonAnvil.Clean("a:b\u00a7c"));
        Assert.Equal(50, DungeonAnvil.Clean(new string('x', 80)).Length);
    }

    [Fact]
    public void AnAskedThemeAndBiomeMakeTheMineWhichIsKeptInTheRunsFlag()
    {
        OwnRun("steve");
        string said = Game.Type("hnr-dungeon forest pale_garden");
        try
        {
            var mine = System.Text.RegularExpressions.Regex.Match(said, @"\[dungeon\] mine (console \w+): forest \(pale_garden\), seed (\d+)");
            Assert.True(mine.Success, said);
            Assert.Matches(@"\[dungeon\] forest: pale_garden, \d+ trees, \d+ plants", said);
            string kept = CL_GameManager.GetGameFlag(DungeonWorld.MineFlag)?.data;
            Assert.Contains(mine.Groups[1].Value, kept);
            Assert.Contains(mine.Groups[2].Value, kept);
        }
        finally { Dungeon.World?.Out(false); }
    }

    [Fact]
    public void ADeadClimberCannotGoIn()
    {
        OwnRun("steve");
        ENT_Player.playerObject.Kill("test");
        Assert.Contains("Not now.", Game.Type("hnr-dungeon"));
        Assert.False(Dungeon.Active);
    }
}
