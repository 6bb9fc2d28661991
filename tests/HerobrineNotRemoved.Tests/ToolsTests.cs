// The plug-in's tool tiers: pickaxes, swords, axes, shovels and hoes cloned from the hammer, spears and the
// trident cloned from the rebar, and the thrown discs; the kits that hand them out at a run's start.
using System.Linq;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class ToolsTests
{
    static string[] Carried() => Inventory.instance.GetAllItems().Select(i => i.prefabName).ToArray();

    /// <summary>The first carried item of a prefab, picked on the hotbar with its number key, so it is in the
    /// main (right) hand, the right mouse button's.</summary>
    static Item Hold(string prefab)
    {
        Item it = Inventory.instance.GetAllItems().First(i => i.prefabName == prefab);
        Game.Run(2);
        int slot = System.Array.FindIndex(MinerInv.Slots, l => l.Contains(it));
        Assert.InRange(slot, 0, 8);
        EngineHost.PressKey(KeyCode.Alpha1 + slot);
        Game.Run(1);
        EngineHost.ReleaseKey(KeyCode.Alpha1 + slot);
        Game.Run(2);
        Assert.Same(it, ENT_Player.GetPlayer().hands[1].inventoryHand.currentItem);
        return it;
    }

    /// <summary>A plain wall one unit ahead of the player's view.</summary>
    internal static GameObject WallAhead()
    {
        Transform cam = ENT_Player.GetPlayer().cam.transform;
        var wall = new GameObject("ToolsTests_Wall");
        wall.transform.position = cam.position + cam.forward * 1f;
        wall.transform.rotation = cam.rotation;
        wall.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 0.2f);
        return wall;
    }

    /// <summary>The right mouse button held for some frames, then let go.</summary>
    static string Swing(int frames)
    {
        EngineHost.PressKey(KeyCode.Mouse1);
        string said = Game.Run(frames);
        EngineHost.ReleaseKey(KeyCode.Mouse1);
        return said + Game.Run(2);
    }

    [Fact]
    public void APickaxeWearsOnAWallAndBitesIntoItOnAChargedSwing()
    {
        DungeonEntryTests.OwnRun("steve");
        Item pick = Hold("Item_MinerPickaxe");
        GameObject wall = WallAhead();
        try
        {
            // A quick swing is not charged: no bite, the plain swing's wear.
            Assert.Contains("[pickaxe] no bite: swing was not fully charged", Swing(1));
            Assert.Equal(9.75f, MinerPickaxe.Uses(pick));
            // Held past the charge time, the swing bites into the wall and the hand hangs off it.
            Assert.Contains("[pickaxe] stone bit into ToolsTests_Wall (9 left)", Swing(60));
            ENT_Player pl = ENT_Player.GetPlayer();
            Assert.True(MinerPickaxe.IsLodged(pl.hands[1]));
            Assert.Equal(ENT_Player.InteractType.GrabedPoor, pl.hands[1].interactState);
            // A jump pulls it out.
            pl.Jump();
            Assert.False(MinerPickaxe.IsLodged(pl.hands[1]));
        }
        finally { Object.Destroy(wall); }
    }

    [Fact]
    public void EachCharacterStartsWithItsOwnToolInsteadOfTheHammer()
    {
        // The plain miner's kit: the stone pickaxe for the game's hammer, with its full uses.
        Assert.Contains("[pickaxe] 1 hammer(s) taken, stone pickaxe given", Run("steve"));
        Item pick = Inventory.instance.GetAllItems().Single(i => i.prefabName == "Item_MinerPickaxe");
        Assert.Equal(10f, MinerPickaxe.Uses(pick));
        Assert.DoesNotContain("Item_Hammer", Carried());
        // Others take their own tier in its place.
        Assert.Contains("[pickaxe] 1 hammer(s) taken, iron sword given", Run("alex"));
        Assert.Equal(new[] { "Item_MinerSword_Iron" }, Carried());
        Assert.Contains("[pickaxe] 1 hammer(s) taken, trident given", Run("drowned"));
        Assert.Equal(new[] { "Item_MinerSpear_Trident" }, Carried());
    }

    static string Run(string who)
    {
        int from = Game.Log.Length;
        DungeonEntryTests.OwnRun(who);
        return Game.Log.Substring(from);
    }

    [Fact]
    public void TheTiersRecipesMakeTheRegisteredTools()
    {
        Game.Boot();
        string I = "iron_ingot", S = "stick", _ = null;
        MCRecipe pickaxe = MCRecipes.Match(new[] { I, I, I, _, S, _, _, S, _ }, 3, 3);
        Item made = MCItems.Create(pickaxe.result);
        Assert.Equal("Item_MinerPickaxe_Iron", made.prefabName);
        Assert.Equal(19f, MinerPickaxe.Uses(made));
        // The discs' own recipe: four ingots round an empty middle.
        MCRecipe disc = MCRecipes.Match(new[] { _, I, _, I, _, I, _, I, _ }, 3, 3);
        Assert.Equal("hnr_disc_iron", disc?.id);
        Assert.Equal("Item_MinerDisc_Iron", MCItems.Create(disc.result).prefabName);
    }

    [Fact]
    public void TheDrownedsTridentSticksInAWallAndFliesHomeWhenLeftFarBehind()
    {
        DungeonEntryTests.OwnRun("drowned");
        Item trident = Hold("Item_MinerSpear_Trident");
        GameObject wall = WallAhead();
        ENT_Player pl = ENT_Player.GetPlayer();
        wall.transform.position += pl.cam.transform.forward * 4f;
        try
        {
            // Held, then let go: thrown, it leaves the hand and sticks in the wall as a handhold.
            Swing(40);
            Game.Run(30);
            SpearStuck stuck = Object.FindObjectsOfType<SpearStuck>().Single();
            Assert.Equal(wall.transform, stuck.transform.parent);
            Assert.Equal("Item_MinerSpear_Trident", stuck.Held.prefabName);
            Assert.NotNull(stuck.GetComponent<CL_Handhold>());
            Assert.DoesNotContain("Item_MinerSpear_Trident", Carried());
            // Past 100 units it comes back on its own, into the bag.
            pl.transform.position += new Vector3(150f, 0f, 0f);
            Assert.Contains("[trident] called home (stuck, on its own)", Game.Run(30));
            Assert.Contains("[trident] home in the inventory", Game.Run(600));
            Assert.Contains("Item_MinerSpear_Trident", Carried());
        }
        finally { Object.Destroy(wall); }
    }

    [Fact]
    public void TheDrownedIsGivenANewTridentWhenHisIsNowhere()
    {
        DungeonEntryTests.OwnRun("drowned");
        Item trident = Inventory.instance.GetAllItems().First(i => i.prefabName == "Item_MinerSpear_Trident");
        trident.Destroy(true);
        Assert.DoesNotContain("Item_MinerSpear_Trident", Carried());
        Assert.Contains("[trident] given back (it was nowhere)", Game.Run(240));
        Assert.Contains("Item_MinerSpear_Trident", Carried());
    }

    [Fact]
    public void ADiscComesBackToTheHandFromTheOpenAndOffAWallWornByHalfAUse()
    {
        DungeonEntryTests.OwnRun("steve");
        Inventory.instance.AddItemToInventoryCenter(MCItems.Create("iron_disc"));
        Hold("Item_MinerDisc_Iron");
        // Out of the hand and in flight...
        Assert.NotEmpty(Throw(20));
        Assert.DoesNotContain("Item_MinerDisc_Iron", Carried());
        // ...six units out it turns back, into the hand that threw it, unworn.
        Assert.Contains("[disc] home in the hand", Game.Run(300));
        Item disc = ENT_Player.GetPlayer().hands[1].inventoryHand.currentItem;
        Assert.Equal("Item_MinerDisc_Iron", disc?.prefabName);
        Assert.Equal(19f, MinerPickaxe.Uses(disc));

        GameObject wall = WallAhead();
        wall.transform.position += ENT_Player.GetPlayer().cam.transform.forward * 2f;
        try
        {
            // A wall turns it back early, half a use the poorer.
            Throw(20);
            Assert.Contains("[disc] home in the hand", Game.Run(300));
            Assert.Empty(Object.FindObjectsOfType<DiscStuck>());
            Assert.Equal(18.5f, MinerPickaxe.Uses(ENT_Player.GetPlayer().hands[1].inventoryHand.currentItem));
        }
        finally { Object.Destroy(wall); }
    }

    /// <summary>The right mouse button pressed for some frames (the throw goes meanwhile), then let go; the
    /// flights in the air at the last pressed frame.</summary>
    static DiscFlight[] Throw(int frames)
    {
        EngineHost.PressKey(KeyCode.Mouse1);
        Game.Run(frames);
        EngineHost.ReleaseKey(KeyCode.Mouse1);
        Game.Run(15);
        return Object.FindObjectsOfType<DiscFlight>();
    }

    [Fact]
    public void AThrownSpearSticksAsAHandholdAndComesLooseIntoTheHandWhenHeldThreeSeconds()
    {
        DungeonEntryTests.OwnRun("steve");
        Inventory.instance.AddItemToInventoryCenter(MCItems.Create("iron_spear"));
        Hold("Item_MinerSpear_Iron");
        GameObject wall = WallAhead();
        ENT_Player pl = ENT_Player.GetPlayer();
        wall.transform.position += pl.cam.transform.forward * 1.4f;
        try
        {
            Swing(20);
            Game.Run(60);
            SpearStuck stuck = Object.FindObjectsOfType<SpearStuck>().Single();
            Assert.Equal(wall.transform, stuck.transform.parent);
            Assert.Null(pl.hands[1].inventoryHand.currentItem);
            // Grabbed with the free hand, it works loose and comes into that hand, worn by the stick.
            EngineHost.PressKey(KeyCode.Mouse1);
            Game.Run(2);
            Assert.Same(stuck.GetComponent<CL_Handhold>(), pl.hands[1].handhold);
            string said = Game.Run(200);
            EngineHost.ReleaseKey(KeyCode.Mouse1);
            Game.Run(2);
            Assert.Contains("[spear] came loose into the Hand-Right", said);
            Item spear = pl.hands[1].inventoryHand.currentItem;
            Assert.Equal("Item_MinerSpear_Iron", spear?.prefabName);
            Assert.Equal(4.25f, MinerPickaxe.Uses(spear));
        }
        finally { Object.Destroy(wall); }
    }
}
