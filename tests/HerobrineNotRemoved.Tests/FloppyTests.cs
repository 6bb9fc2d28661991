// The maze's floppy at a computer, played as a player of the start plays it: the disk in the hand, walked to the
// storage computer, put into its drive, the computer used, and the disk's folder and program opened by clicks.
using System.Linq;
using HerobrineNotRemoved;
using Xunit;

public class FloppyTests
{
    static string Play(params string[] lines) => string.Concat(lines.Select(Game.Type));

    [Fact]
    public void TheMazeFloppyPutIntoTheStorageComputerShowsItsFolderAndItsProgramGivesMazeRead()
    {
        Part1DungeonTests.OwnRun("steve");
        Assert.Contains("in the left hand", Play("spawnitem " + FloppyMaze.Prefab, "wait 3"));
        GameStandInTests.WalkToTheStorageComputer();
        Assert.Contains("[floppymaze] in a computer: help.txt", Play("key Mouse0", "wait 2", "key Mouse0", "wait 2"));
        Play("click 900 640", "wait 2", "click 820 565", "wait 2");
        Assert.True(Achievements.Has("maze_read"));
        Assert.Contains(OS_Manager.GetCurrentOS().messageManager.messages, m => m.message.Contains("maze.bas could not be run"));
        Play("key Escape", "wait 2");
    }
}
