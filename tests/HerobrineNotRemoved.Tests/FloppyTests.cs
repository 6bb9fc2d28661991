// The maze's floppy at a computer, played as a player of the start plays it: the disk in the hand, walked to the
// storage computer, put into its drive, the computer used, and the disk's folder and program opened by clicks; and
// the disk where the run lays it, walked to and taken.
using System;
using System.Linq;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class FloppyTests
{
    static string Play(params string[] lines) => string.Concat(lines.Select(Game.Type));

    [Fact]
    public void TheMazeFloppyPutIntoTheStorageComputerShowsItsFolderAndItsProgramGivesMazeRead()
    {
        DungeonEntryTests.OwnRun("steve");
        Assert.Contains("in the left hand", Play("spawnitem " + FloppyMaze.Prefab, "wait 3"));
        GameStandInTests.WalkToTheStorageComputer();
        Assert.Contains("[floppymaze] in a computer: help.txt", Play("key Mouse0", "wait 2", "key Mouse0", "wait 2"));
        Play("click 900 640", "wait 2", "click 820 565", "wait 2");
        Assert.True(Achievements.Has("maze_read"));
        Assert.Contains(OS_Manager.GetCurrentOS().messageManager.messages, m => m.message.Contains("maze.bas could not be run"));
        Play("key Escape", "wait 2");
    }

    /// <summary>Walks with the key held until the player's feet are where asked.</summary>
    static void Walk(KeyCode key, Func<Vector3, bool> there)
    {
        EngineHost.PressKey(key);
        for (int i = 0; i < 3000 && !there(ENT_Player.playerObject.transform.position); i++) Game.Run(1);
        EngineHost.ReleaseKey(key);
    }

    [Fact]
    public void TheMazeFloppyLaidInTheInterludesSafeAreaIsWalkedToAndTaken()
    {
        DungeonEntryTests.OwnRun("steve");
        Assert.Contains("[floppymaze] laid at", Play("hnr-loadlevels Campaign_Interlude_Abyss_To_Nest_01_SafeArea", "wait 120"));
        ENT_Player pl = ENT_Player.playerObject;
        Item_Object disk = UnityEngine.Object.FindObjectsOfType<Item_Object>().Single(o => FloppyMaze.Is(o.itemData));
        Vector3 at = disk.transform.position;
        // left, then back past it a little to its right, then left behind it, and a look down at it
        Walk(KeyCode.A, p => p.x <= at.x + 1.5f);
        Walk(KeyCode.S, p => p.z <= at.z - 1.9f);
        Walk(KeyCode.A, p => p.x <= at.x);
        pl.camRoot.transform.localRotation = Quaternion.Euler(39f, 0f, 0f);
        Play("key Mouse0", "wait 2");
        Assert.Equal(FloppyMaze.Prefab, pl.hands[0].inventoryHand.currentItem?.prefabName);
    }
}
