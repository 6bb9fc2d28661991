// Jobs that stop without a file of assets/: each run through the plug-in's own code, past the line where it stopped.
using System.Linq;
using HerobrineNotRemoved;
using Xunit;

public class ArtTests
{
    /// <summary>
    /// Returns only what the shared game log gained after the offset; each test records
    /// Game.Log.Length before an action so that its assertions see that action's output and nothing
    /// logged earlier.
    /// </summary>
    static string Since(int from) => Game.Log.Substring(from);

    [Fact]
    public void AHeldBlockAndTheWithersCommandBlockAreStagedFromTheirArt()
    {
        DungeonEntryTests.OwnRun("admin");
        int from = Game.Log.Length;
        ItemsTests.Hold(MCItems.Create("crafting_table", 1));
        // Holding the crafting table must log no exception, which is why the offset was taken just
        // before the hold.
        Assert.DoesNotContain("Exception", Since(from));
        // The console command's own reply must confirm that the Wither's command block was given.
        Assert.Contains("the Wither's command block given", Game.Type("hnr-lorlador-cmd"));
        // The offset is taken again, so the exception check below covers only the second hold and
        // not the first.
        from = Game.Log.Length;
        // A clone of LorladorOp.Obj's item data is held, leaving the shared item data itself out
        // of the player's hand.
        ItemsTests.Hold(LorladorOp.Obj.itemData.GetClone(null));
        Assert.DoesNotContain("Exception", Since(from));
    }

    [Fact]
    public void AWitherSkullIsLaidAtItsSpotWhenTheLevelIsFirstSeen()
    {
        // The offset is taken before the run starts, so the log of the level's first frames is
        // included in the check.
        int from = Game.Log.Length;
        DungeonEntryTests.OwnRun("steve");
        Game.Run(120);
        Assert.Contains("[witherskull] safe area: laid at", Since(from));
    }

    [Fact]
    public void TheRedPearlAndTheEyeBuildTheirOverlayInTheHand()
    {
        DungeonEntryTests.OwnRun("steve");
        // Two items go through the same check in turn: a clone of the ender pearl's item data and
        // a fresh EnderEye.Make().
        foreach (Item it in new[] { EnderPearl.Obj.itemData.GetClone(null, false), EnderEye.Make() })
        {
            ItemsTests.Hold(it);
            // Passing true to GetComponentsInChildren includes inactive children, so a RedPearl
            // transform counts even while it is hidden.
            Assert.Contains(it.GetHandItem().GetComponentsInChildren<UnityEngine.Transform>(true), t => t.name == "RedPearl");
        }
    }

    [Fact]
    public void OxidesPaperGivenAtTheBazaarForgesCuprumsGolemFromItsFile()
    {
        DungeonEntryTests.OwnRun("steve");
        Assert.Contains("Into a bazaar's void.", Game.Type("hnr-bazaar"));
        // A fresh instance of CuprumUnlock.Obj is handed to the shop's forge, and the shared
        // object stays where it is.
        Item_Object paper = UnityEngine.Object.Instantiate(CuprumUnlock.Obj);
        UnityEngine.Object.FindObjectOfType<TestificateShop>().forge.Given(paper);
        Game.Run(900);
        CuprumGolem golem = UnityEngine.Object.FindObjectOfType<CuprumGolem>();
        // The ?. turns a missing head child into null, so the assertion fails cleanly instead of
        // throwing.
        Assert.NotNull(golem.transform.Find("head")?.GetComponent<UnityEngine.MeshFilter>());
    }

    [Fact]
    public void TheTitlesLegendButtonTellsLegendTxtWithTheCharactersName()
    {
        Game.Boot();
        Game.Type("scene Main-Menu");
        HNRCharacters.Selected = HNRCharacters.All.Find(c => c.id == "steve");
        HNRMenu.OpenOnTitle = true;
        Game.Run(120);
        Game.Type("click 960 869");                          // Legend, on the screen with the title of the layout's size
        Game.Run(60);
        // Harmony's Traverse reads HNRMenu's static instance field and then that instance's
        // legend, a list of text and colour pairs.
        var legend = (System.Collections.Generic.List<(string, UnityEngine.Color)>)HarmonyLib.Traverse.Create<HNRMenu>()
            .Field("instance").Field("legend").GetValue();
        Assert.Contains(legend, l => l.Item1 == "Long ago Steve came down into the dark.");
        // Two Escapes, each followed by 60 frames for its fade, step back out of the legend and
        // then out of the title.
        Game.Type("key Escape");
        Game.Run(60);
        Game.Type("key Escape");
        Game.Run(60);
    }

    [Fact]
    public void HerobrinesBossBarIsDrawnWhileHeHunts()
    {
        DungeonEntryTests.OwnRun("steve");
        // A DEN_Face placed 20 units ahead of the player; in a character's run a face gives way to
        // Herobrine.
        var face = new UnityEngine.GameObject("Denizen_Face").AddComponent<DEN_Face>();
        face.transform.position = ENT_Player.playerObject.transform.position + UnityEngine.Vector3.forward * 20f;
        // Game.Run returns the log of the frames it ran, so the spawn line must appear within
        // these 10 frames.
        Assert.Contains("[herobrine] herobrine spawned at", Game.Run(10));
        // shown stays -1 until OnGUI gets past its art to the bar
        Assert.True(HarmonyLib.Traverse.Create<HerobrineTheme>().Field("instance").Field("shown").GetValue<float>() >= 0f);
    }

    [Fact]
    public void JohnsBossBarIsDrawnWhileHeHasTheClimber()
    {
        DungeonEntryTests.OwnRun("steve");
        try
        {
            Game.Type("hnr-john");
            Assert.Contains("[john] has the climber", Game.Type("hnr-john-grab"));
            // shown stays -1 until OnGUI gets past its art to the bar
            Assert.True(HarmonyLib.Traverse.Create<JohnShow>().Field("instance").Field("shown").GetValue<float>() >= 0f);
            // After the grab, the run must end within 180 frames.
            Assert.Contains("[john] the run is over", Game.Run(180));
        }
        finally { Curses.ForRun = null; }
    }

    [Fact]
    public void TheCommandDisksTrolledAnimationIsMadeForTheComputersScreen()
    {
        DungeonEntryTests.OwnRun("steve");
        GameStandInTests.WalkToTheStorageComputer();
        UnityEngine.Transform pc = UnityEngine.Object.FindObjectOfType<OS_Computer_Interface>().transform;
        try
        {
            // the disk into the drive, the computer used, the disk's folder opened and the file in it
            string said = string.Concat(new[] { "spawnitem Item_HNR_TrollyDisk", "wait 2", "key Mouse0", "key Mouse0", "click 900 640", "click 890 565", "wait 60" }.Select(Game.Type));
            Assert.Contains("[trolly] its gif made for a screen", said);
            // The computer's Screen renderer must now show a texture whose name starts with
            // HNR_Trolled.
            Assert.StartsWith("HNR_Trolled", pc.Find("Screen").GetComponent<UnityEngine.Renderer>().sharedMaterial.mainTexture.name);
        }
        finally
        {
            // The cleanup runs even when an assertion fails: the trolly state is cleared, the
            // computer is left if it is still in use, and the mouse goes back to zero.
            Game.Type("hnr-trolly clear");
            if (OS_Manager.inUse) Game.Type("key Escape");
            UnityEngine.EngineHost.MoveMouse(UnityEngine.Vector2.zero);
            Game.Run(1);
        }
    }
}
