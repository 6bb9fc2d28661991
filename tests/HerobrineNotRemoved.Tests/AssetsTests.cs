// The jobs that stopped for want of a data file in assets/: each run from the console in a run, with the file it
// reads shipped in its plainest form.
using System.Linq;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class AssetsTests
{
    [Fact]
    public void ARunsStartSpeaksItsVoiceLine()
    {
        DungeonEntryTests.OwnRun("steve");
        Assert.Contains("[voicelines] miner: run_start", Game.Run(200));
    }

    [Fact]
    public void AHexIsMadeFromHisModel()
    {
        DungeonEntryTests.PlainRun();
        Assert.Contains("Hex.", Game.Type("hnr-hex"));
        Assert.Contains("[hex] model: 4 bones", Game.Log);
    }

    [Fact]
    public void UnitSitsInHisRoom()
    {
        DungeonEntryTests.OwnRun("steve");
        Assert.Contains("[unitroom] he sits on the far island", Game.Type("hnr-unitroom") + Game.Run(30));
    }

    [Fact]
    public void TheEndPillarHasABodyAndTheCreakingWalks()
    {
        DungeonEntryTests.OwnRun("steve");
        Game.Type("hnr-dungeon");
        try
        {
            // summoned where the climber looks; it walks until he watches it, then stands frozen
            Game.Type("mouse 960 540");
            Assert.Contains("Summoned new End Pillar", Game.Type("hnr-summon end_pillar"));
            // A mine with a pale garden may have a creaking of its heart's by now: the leg is the summoned one's.
            Transform[] before = Object.FindObjectsOfType<Transform>(true);
            Assert.Contains("Summoned new Creaking", Game.Type("hnr-summon creaking"));
            Transform[] all = Object.FindObjectsOfType<Transform>(true);
            Assert.Contains(all, t => t.name == "torso" && t.parent?.parent?.name == "Mob_end_pillar");
            Transform leg = all.Except(before).First(t => t.name == "right_leg" && t.parent?.parent?.name == "Mob_creaking");
            float swing = 0f;
            for (int i = 0; i < 60; i++)
            {
                Game.Run(1);
                swing = Mathf.Max(swing, Quaternion.Angle(Quaternion.identity, leg.localRotation));
            }
            Assert.True(swing > 1f, "the leg swung " + swing + " degrees");
        }
        finally { Dungeon.World?.Out(false); }
    }
}
