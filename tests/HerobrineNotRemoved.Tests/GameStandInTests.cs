// The jobs whose game objects the game's stand-in brings where a player meets them: in the run's levels (the first
// level's wall, the storage level's computer, bazaar entrance and roach props), among the game's prefabs (the
// barnacle, the grappling hook, the roach item) and on the hands (the default hand cosmetic).
using System.Linq;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class GameStandInTests
{
    static string Hold(KeyCode key, int frames)
    {
        EngineHost.PressKey(key);
        string said = Game.Run(frames);
        EngineHost.ReleaseKey(key);
        return said + Game.Run(2);
    }

    static void Face(float yaw)
    {
        ENT_Player.playerObject.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        Game.Run(1);
    }

    [Fact]
    public void UnitsBladeBitesTheWallBesideTheFirstStandingPlace()
    {
        DungeonEntryTests.OwnRun("unit");
        Face(-90f);
        // his blade is the left arm
        string said = Hold(KeyCode.Mouse0, 90) + Game.Run(30);
        Assert.Contains("[unit] the blade bit into Wall", said);
    }

    [Fact]
    public void TheStorageLevelsBazaarEntranceGetsTheDoor()
    {
        DungeonEntryTests.OwnRun("steve");
        Assert.Contains("[bazaar] a door (ENV_Bazaar_Entrance, level seed ", Game.Type("hnr-loadlevels M1_Silos_Storage_01") + Game.Run(5));
    }

    /// <summary>Walks (D held) until the player stands before the storage computer.</summary>
    internal static void WalkToTheStorageComputer()
    {
        Transform pc = Object.FindObjectOfType<OS_Computer_Interface>().transform;
        EngineHost.PressKey(KeyCode.D);
        while (ENT_Player.playerObject.transform.position.x < pc.position.x) Game.Run(1);
        EngineHost.ReleaseKey(KeyCode.D);
    }

    [Fact]
    public void AnAnchorSetAtTheStorageComputerLetsTheRunBeLeftFromThePauseScreen()
    {
        DungeonEntryTests.OwnRun("steve");
        // along the way into the storage level, which is not a safe area, to stand before its computer (the walk's
        // speed is the run's: what earlier tests left on Steve slows it)
        WalkToTheStorageComputer();
        Assert.False(CL_GameManager.IsSafe());
        try
        {
            // used with a click; SET ANCHOR, Proceed; left with Escape; the pause screen's Leave Run and its Yes
            string said = string.Concat(new[] { "key Mouse0", "click 480 540", "click 810 630", "wait 30" }.Select(Game.Type));
            Assert.Contains("[anchor] body anchored at STORAGE-01", said);
            said = string.Concat(new[] { "key Escape", "key Escape", "click 960 596", "click 640 604" }.Select(Game.Type));
            Assert.Contains("[pause] left the run (the anchor kept for it)", said);
        }
        finally { HNRStart.ForgetSavedRuns(); }
    }

    [Fact]
    public void TheStorageComputersPerkPageIsMadeWhenUsedAndHidesTheCharactersBinding()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        // a perk of the game's beside Steve's binding, given after the level was built
        pl.AddPerk(CL_AssetManager.GetPerkAsset("Perk_Lucky"));
        WalkToTheStorageComputer();
        try
        {
            Game.Type("key Mouse0");
            Game.Run(1);
            Transform icons = Object.FindObjectOfType<App_PerkPage>().iconParent;
            Assert.Equal(1, icons.childCount);
        }
        finally
        {
            if (OS_Manager.inUse) Game.Type("key Escape");
            pl.RemovePerk("Perk_Lucky", true);
        }
    }

    [Fact]
    public void WhatThePlugInReadsOffTheGamesPrefabsIsFound()
    {
        Game.Boot();
        Assert.Contains("[witheromeo] the hook eats: [Flesh], less [Scrap], never [Player]", Game.Log);
        Assert.Contains("[emerald] emeralds registered", Game.Log);
        Assert.DoesNotContain("no roach deposit found to copy", Game.Log);
        DungeonEntryTests.PlainRun();
        Assert.Contains("[king] a barnacle's tongue borrowed", Game.Log);
    }

    [Fact]
    public void TheHandCosmeticsSwapIsPutBackThroughTheGuard()
    {
        CL_CosmeticManager.SetCosmeticInHand(1, CL_CosmeticManager.DefaultHands);
        DungeonEntryTests.PlainRun();
        ENT_Player pl = ENT_Player.playerObject;
        Item hammer = CL_AssetManager.GetAssetGameObject("Item_Hammer", "").GetComponent<Item_Object>().itemData.GetClone();
        Inventory.instance.AddItemToHand(hammer, pl.hands[1]);
        SpriteRenderer palm = hammer.GetHandItem().GetComponentsInChildren<SpriteRenderer>(true).Single(r => r.name == "Hand");
        Sprite worn = CL_CosmeticManager.GetCosmeticInHand(1).cosmeticData.swapSprites.Single().replacementSprites[0];
        Assert.Same(worn, palm.sprite);
        hammer.RemoveHandItem();
        Assert.NotSame(worn, palm.sprite);
    }

    [Fact]
    public void AHandsMaterialCopyIsDestroyedOnceItsOwnMaterialIsBack()
    {
        Game.Boot();
        var skin = ScriptableObject.CreateInstance<Cosmetic_HandItem>();
        skin.cosmeticData.swapSprites.Add(new Cosmetic_HandItem.SwapSprite { spriteName = "Hand", replacementSprites = { GameAssets.PlainSprite("Hand") } });
        SpriteRenderer palm = new GameObject("Hand").AddComponent<SpriteRenderer>();
        palm.sprite = GameAssets.PlainSprite("Hand");
        Material own = palm.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        skin.SpriteSwap(palm.gameObject, null);
        Material copy = palm.sharedMaterial;
        Assert.NotSame(own, copy);
        skin.ReturnSprites();
        Game.Run(1);
        Assert.Same(own, palm.sharedMaterial);
        Assert.True(copy == null);
        UnityEngine.Object.Destroy(palm.gameObject);
    }
}
