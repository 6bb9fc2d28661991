// Jobs that stop without a file of assets/: each run through the plug-in's own code, past the line where it stopped.
using System.Linq;
using HerobrineNotRemoved;
using Xunit;

public class ArtTests
{
    static string Since(int from) => Game.Log.Substring(from);

    /// <summary>Puts the item in the main hand's slot and lets the inventory hand it over.</summary>
    static void Hold(Item it)
    {
        int slot = MinerInv.SlotOfHand(MinerInv.MainId);
        MinerInv.Rebuild();
        foreach (Item was in MinerInv.Slots[slot].ToList()) MinerInv.Discard(was);
        MinerInv.Slots[slot].Add(it);
        MinerInv.RetagAll();
        MinerInv.Sync();
        Game.Run(5);
        Assert.True(MinerInv.HandHolding(it) >= 0, "not in a hand");
    }

    [Fact]
    public void AHeldBlockAndTheWithersCommandBlockAreStagedFromTheirArt()
    {
        Part1DungeonTests.OwnRun("admin");
        int from = Game.Log.Length;
        Hold(MCItems.Create("crafting_table", 1));
        Assert.DoesNotContain("Exception", Since(from));
        Assert.Contains("the Wither's command block given", Game.Type("hnr-lorlador-cmd"));
        from = Game.Log.Length;
        Hold(LorladorOp.Obj.itemData.GetClone(null));
        Assert.DoesNotContain("Exception", Since(from));
    }

    [Fact]
    public void AWitherSkullIsLaidAtItsSpotWhenTheLevelIsFirstSeen()
    {
        int from = Game.Log.Length;
        Part1DungeonTests.OwnRun("steve");
        Game.Run(120);
        Assert.Contains("[witherskull] safe area: laid at", Since(from));
    }

    [Fact]
    public void TheRedPearlAndTheEyeBuildTheirOverlayInTheHand()
    {
        Part1DungeonTests.OwnRun("steve");
        foreach (Item it in new[] { EnderPearl.Obj.itemData.GetClone(null, false), EnderEye.Make() })
        {
            Hold(it);
            Assert.Contains(it.GetHandItem().GetComponentsInChildren<UnityEngine.Transform>(true), t => t.name == "RedPearl");
        }
    }

    [Fact]
    public void OxidesPaperGivenAtTheBazaarForgesCuprumsGolemFromItsFile()
    {
        Part1DungeonTests.OwnRun("steve");
        Assert.Contains("Into a bazaar's void.", Game.Type("hnr-bazaar"));
        Item_Object paper = UnityEngine.Object.Instantiate(CuprumUnlock.Obj);
        UnityEngine.Object.FindObjectOfType<TestificateShop>().forge.Given(paper);
        Game.Run(900);
        CuprumGolem golem = UnityEngine.Object.FindObjectOfType<CuprumGolem>();
        Assert.NotNull(golem.transform.Find("head")?.GetComponent<UnityEngine.MeshFilter>());
    }
}
