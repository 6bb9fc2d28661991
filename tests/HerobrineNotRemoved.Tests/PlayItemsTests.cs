// The in-run jobs of the weapons, tools and items, played as a player of the start plays them: the keys and mouse
// buttons held and let go through the game's console, and the result read back.
using System.Linq;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class PlayItemsTests
{
    /// <summary>Types each line into the game's console; returns all that came back.</summary>
    static string Play(params string[] lines) => string.Concat(lines.Select(Game.Type));

    /// <summary>The carried item of a prefab picked on the hotbar with its number key, into the main hand.</summary>
    static void Select(string prefab)
    {
        Game.Run(2);
        int slot = System.Array.FindIndex(MinerInv.Slots, l => l.Any(i => i.prefabName == prefab));
        Assert.InRange(slot, 0, 8);
        Play("key Alpha" + (slot + 1), "wait 2");
        Assert.Equal(prefab, ENT_Player.GetPlayer().hands[1].inventoryHand.currentItem?.prefabName);
    }

    [Fact]
    public void APickaxeBittenIntoAWallIsPulledOutByTheJumpKeyAndTheGripComesBackToTheHand()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Select("Item_MinerPickaxe");
        GameObject wall = ToolsTests.WallAhead();
        try
        {
            EngineHost.PressKey(KeyCode.Mouse1);
            Game.Run(60);
            EngineHost.ReleaseKey(KeyCode.Mouse1);
            Assert.Contains("[pickaxe] stone bit into ToolsTests_Wall", Game.Run(2));
            Assert.True(MinerPickaxe.IsLodged(pl.hands[1]));
            Play("key Space", "wait 30");
            Assert.False(MinerPickaxe.IsLodged(pl.hands[1]));
            Assert.Empty(Object.FindObjectsOfType<PickaxeGripHand>());
            Assert.True(pl.hands[1].handSprite.enabled);
            Assert.Equal("Item_MinerPickaxe", pl.hands[1].inventoryHand.currentItem?.prefabName);
        }
        finally { Object.Destroy(wall); }
    }

    [Fact]
    public void AnEndermiteHeldShowsItsAimMarksAndLetGoIsCrushedToTakeThePlayerThere()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        // facing the open ahead
        pl.transform.rotation = Quaternion.identity;
        Play("spawnitem Item_HNR_Endermite", "wait 3", "hold Mouse0", "wait 40");
        Assert.Contains(Object.FindObjectsOfType<SpriteRenderer>(), r => r.name == "AimMark" && r.enabled);
        Vector3 from = pl.transform.position;
        Assert.Contains("[endermite] crushed: ", Play("release Mouse0", "wait 150"));
        Assert.True((pl.transform.position - from).magnitude > 5f);
        Assert.DoesNotContain(Inventory.instance.GetAllItems(), Endermite.Is);
    }

    [Fact]
    public void ARhoStoneUsedFromTheHandHoldsTheLiveHerobrineFiveSeconds()
    {
        Game.Type("scene Main-Menu");
        DungeonEntryTests.OwnRun("steve");
        Play("hnr-quick-fight", "wait 200");
        Herobrine h = HerobrineManager.All.Single(x => x != null && x.rage);
        Assert.Contains("[rho] a stone: Herobrine held", Play("spawnitem Item_RhoStone", "wait 3", "key Mouse0"));
        Vector3 was = h.transform.position;
        Play("wait 30");
        Assert.True(h.InStasis);
        Assert.Equal(was, h.transform.position);
        Assert.Contains("[rho] a stone: Herobrine let go", Play("wait 300"));
        Assert.False(h.InStasis);
    }

    [Fact]
    public void RhosAltarTakesADroppedBookThenEnchantsTheItemDroppedAfterIt()
    {
        DungeonEntryTests.OwnRun("steve");
        Play("hnr-loadlevels M4_Abyss_Transit_03", "wait 60", "hnr-book sharpness", "wait 3");
        Item pick = Inventory.instance.GetAllItems().First(i => i.prefabName == "Item_MinerPickaxe");
        // walked up to the altar, the book dropped into it, then the pickaxe
        Play("hold W", "wait 80", "release W", "key Alpha2", "key Q", "wait 300");
        Assert.DoesNotContain(Inventory.instance.GetAllItems(), i => Enchants.BookOf(i) != null);
        Assert.Contains("[rhoench] Item_MinerPickaxe given Sharpness", Play("key Alpha1", "key Q", "wait 400"));
        Assert.Equal(1, Enchants.Level(pick, Enchants.Sharpness));
    }

    [Fact]
    public void ASpearThrownIntoTheTestificateSticksInHisHeadAndComesLooseWhenHeGoes()
    {
        DungeonEntryTests.OwnRun("steve");
        Assert.Contains("Iron Spear (4.75) in the left hand", Play("hnr-bazaar", "wait 120", "spawnitem Item_MinerSpear_Iron", "wait 3"));
        // faced to his middle
        ENT_Player pl = ENT_Player.playerObject;
        Vector3 to = Object.FindObjectOfType<Testificate>().GetComponent<Collider>().bounds.center - pl.cam.transform.position;
        pl.transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z));
        // 10 degrees above his middle, which stands higher or lower with the void's seed
        pl.camRoot.transform.localRotation = Quaternion.Euler(Mathf.Atan2(-to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg - 10f, 0f, 0f);
        string said = Play("hold Mouse0", "wait 25", "release Mouse0", "wait 40");
        Assert.True(said.Contains("[testificate] shot (projectile)"), said);
        Assert.Matches(@"\[testificate\] MinerSpear_Stuck_iron\(Clone\) stuck in its (Head|Body)", said);
        Play("wait 250");
        Assert.Null(Object.FindObjectOfType<Testificate>());
        Item loose = Object.FindObjectsOfType<Item_Object>().Select(o => o.itemData).Single(i => i?.prefabName == "Item_MinerSpear_Iron");
        Assert.Equal(3.75f, MinerPickaxe.Uses(loose));
    }

    [Fact]
    public void ADiscThrownIntoACreatureSticksThereAndComesLooseIntoTheHandThatHoldsIt()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Assert.Contains("Iron Disc (19) in the left hand", Play("spawnitem Item_MinerDisc_Iron", "wait 3", "spawnentity Denizen_Roach", "wait 1"));
        // looked down at it
        Vector3 to = Object.FindObjectsOfType<DEN_Roach>().Last().transform.position - pl.cam.transform.position;
        pl.transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z));
        pl.camRoot.transform.localRotation = Quaternion.Euler(Mathf.Atan2(-to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg, 0f, 0f);
        Play("hold Mouse0", "wait 20", "release Mouse0", "wait 30");
        Assert.NotNull(Object.FindObjectOfType<DiscStuck>());
        Assert.Contains("[disc] came loose into the Hand-Left", Play("hold Mouse0", "wait 200", "release Mouse0", "wait 30"));
        Assert.Equal("Item_MinerDisc_Iron", pl.hands[0].inventoryHand.currentItem?.prefabName);
    }

    [Fact]
    public void ATridentThrownIntoTheWallIsCalledHomeByAFreeHandCrouchedAndLookingAtIt()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        // three steps to the right, then turned to the first level's wall, on the left
        pl.transform.rotation = Quaternion.identity;
        Play("hold D", "wait 43", "release D");
        pl.transform.rotation = Quaternion.LookRotation(Vector3.left);
        pl.camRoot.transform.localRotation = Quaternion.identity;
        Play("spawnitem Item_MinerSpear_Trident", "wait 3", "hold Mouse0", "wait 40", "release Mouse0", "wait 30");
        Assert.NotNull(Object.FindObjectOfType<SpearStuck>());
        Assert.Null(pl.hands[0].inventoryHand.currentItem);
        Assert.NotEmpty((System.Collections.IList)typeof(MCParticles)      // its runes rise from where it stuck
            .GetField("live", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null));
        string said = Play("hold LeftControl", "wait 2", "key Mouse0", "wait 60", "release LeftControl");
        Assert.Contains("[trident] called home (stuck)", said);
        Assert.Contains("[trident] home in the hand", said);
        Assert.Equal("Item_MinerSpear_Trident", pl.hands[0].inventoryHand.currentItem?.prefabName);
    }

    [Fact]
    public void ATridentHeldAimedFourSecondsChargesARiptideThatCarriesThePlayerWhenLetGo()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Vector3 from = pl.transform.position;
        Assert.Contains("[trident] charged: a Riptide", Play("spawnitem Item_MinerSpear_Trident", "wait 3", "hold Mouse0", "wait 240"));
        Assert.Contains("[drowned] Riptide: ", Play("release Mouse0", "wait 60"));
        Assert.True(Vector3.Distance(from, pl.transform.position) > 5f, from + " -> " + pl.transform.position);
    }

    [Fact]
    public void AWoodenCrateBrokenWithThePickaxeIsTakenForWoodAndGoes()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Select("Item_MinerPickaxe");
        // turned to the crates stacked ahead on the right of the first level's standing place
        pl.transform.rotation = Quaternion.LookRotation(new Vector3(1f, 0f, 1.5f));
        pl.camRoot.transform.localRotation = Quaternion.identity;
        int crates = Object.FindObjectsOfType<CL_Prop>().Count(p => p.name == "Prop_Crate_Small");
        for (int i = 0; i < 6; i++) Play("hold Mouse1", "wait 3", "release Mouse1", "wait 30");
        Assert.Contains("[mcwood] Prop_Crate_Small: wooden (name)", Game.Log);
        Assert.Equal(crates - 1, Object.FindObjectsOfType<CL_Prop>().Count(p => p.name == "Prop_Crate_Small"));
    }

    [Fact]
    public void TheChaosUsedFromTheHandOpensItsScreenWhoseButtonRollsOnTheItemPutIn()
    {
        DungeonEntryTests.OwnRun("steve");
        // the Chaos in the left hand, a diamond in the right one (the hotbar's second slot); every trollface lost, as
        // a Trolord played earlier leaves his faces
        Play("hnr-trolord lost 99", "spawnitem Item_HNR_Chaos", "wait 3", "key Alpha2", "spawnitem Item_MC_diamond", "wait 3", "key Mouse0", "wait 3");
        Assert.True(MinerInvUI.Open);
        Assert.Equal("Chaos", LehBag.ScreenTitle);
        // shift-clicked into the bag's slot, then its button
        Assert.Contains("[trolord] Chaos missed (0", Play("hold LeftShift", "click 798 741", "release LeftShift", "wait 2", "click 960 465", "wait 2"));
        Assert.DoesNotContain(Inventory.instance.GetAllItems(), i => i.prefabName == "Item_MC_diamond");
        Game.Type("hnr-trolord lost 0");
    }

    [Fact]
    public void ABundlePickedUpOnTheInventoryScreenTakesInAStackAndLetsItOutWhenUsed()
    {
        DungeonEntryTests.OwnRun("steve");
        Play("spawnitem Item_HNR_Bundle", "wait 3", "key Alpha2", "spawnitem Item_MC_diamond", "wait 3");
        // the inventory: the bundle off the offhand slot, clicked on the diamond's slot, put back
        Play("key E", "wait 3", "click 951 501", "wait 2", "click 798 741", "wait 2", "click 951 501", "wait 2", "key Escape", "wait 3");
        Assert.Empty(MinerInv.Slots[1]);
        Assert.Contains("[bundle] let out: Diamond x1", Play("key Mouse0", "wait 3"));
    }

    [Fact]
    public void APitonInTheInventorysCraftingGridIsSalvagedIntoAnIronNugget()
    {
        DungeonEntryTests.OwnRun("steve");
        Play("spawnitem Item_Piton", "wait 3");
        // the piton off the offhand slot into the grid, the result taken and put in the offhand slot
        Play("key E", "wait 3", "click 951 501", "wait 2", "click 1014 369", "wait 2", "click 1182 399", "wait 2", "click 951 501", "wait 2", "key Escape", "wait 3");
        Assert.Equal("iron_nugget", MCItems.IdOf(MinerInv.Slots[40].Single()));
        Assert.DoesNotContain(Inventory.instance.GetAllItems(), i => i.prefabName == "Item_Piton");
    }
}
