// Items, effects and characters: golden beans, the Rho altar's offer, holes and scars,
// the freeze frame, the gift lamp's fade, wood salvage, the block-game mobs, theft from the roach trader, the Thing's
// arms, the Trolord's perk, the King's music, the Brian Killer's shot and Bob's song.
using System.Linq;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class ItemsEffectsAndCharactersTests
{
    /// <summary>
    /// Looks up the prefab's Item_Object and casts its hand item asset to HandItem_Food. The cast
    /// throws, and the test fails, if the prefab holds any other kind of hand item.
    /// </summary>
    static HandItem_Food Food(string prefab) =>
        (HandItem_Food)CL_AssetManager.GetAssetGameObject(prefab, "").GetComponent<Item_Object>().itemData.handItemAsset;

    [Fact]
    public void GoldenBeansAreRegisteredWithTwiceTheBeansGrip()
    {
        // Boot alone registers the golden beans: a log line appears, the eaten prefab exists, and
        // their grip is exactly twice that of plain beans.
        Game.Boot();
        Assert.Contains("[gold] golden beans registered (grip ", Game.Log);
        Assert.NotNull(CL_AssetManager.GetAssetGameObject("Item_GoldenBeans_Eaten", ""));
        Assert.Equal(2f * Food("Item_Beans").gripAmountAdded, Food("Item_GoldenBeans").gripAmountAdded);
    }

    [Fact]
    public void TheRhoAltarTakesAPileAtItsWorthInAModRun()
    {
        // In a mod run, an altar that asks for "tool" items takes a pile of 9 iron ingots.
        // ItemValue.Stack must give a positive worth, and CheckItemObject accepts the pile, tags
        // it hnr_worth_<worth> and adds that worth to the altar's total.
        DungeonEntryTests.OwnRun("steve");
        var altar = new GameObject("RhoAltar").AddComponent<ENV_RhoAltar>();
        altar.sacrifices.Add(new ENV_RhoAltar.SacrificeTag { name = "tool", itemTag = "tool", value = 1 });
        Item_Object pile = MCItems.Spawn("iron_ingot", 9, Vector3.zero);
        int worth = ItemValue.Stack(pile.itemData).Value;
        Assert.True(worth > 0);
        Assert.True(altar.CheckItemObject(pile));
        Assert.Contains("hnr_worth_" + worth, pile.itemData.itemTags);
        Assert.Equal(worth, altar.total);
        Assert.Contains("[value] Rho takes ", Game.Log);
        // An altar that wants no tools is left to its own check, which refuses an untagged pile.
        var plain = new GameObject("RhoAltar2").AddComponent<ENV_RhoAltar>();
        plain.sacrifices.Add(new ENV_RhoAltar.SacrificeTag { name = "roach", itemTag = "roach", value = 1 });
        Item_Object other = MCItems.Spawn("iron_ingot", 9, Vector3.zero);
        Assert.False(plain.CheckItemObject(other));
        Assert.DoesNotContain(other.itemData.itemTags, t => t.StartsWith("hnr_worth_"));
        Object.Destroy(altar.gameObject);
        Object.Destroy(plain.gameObject);
        Object.Destroy(other.gameObject);
    }

    [Fact]
    public void AScarFadesAfterItsLifeWhileAHoleStaysUntilClosed()
    {
        DungeonEntryTests.OwnRun("steve");
        // A 20 × 20 cube centered at y = -0.5 puts its top at y = 0 near z = 500, so the scar and
        // the hole two blocks aside have a surface to sit on.
        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.transform.position = new Vector3(0, -0.5f, 500);
        floor.transform.localScale = new Vector3(20, 1, 20);
        Hole.Scar(new Vector3(0, 0, 500), Vector3.up, 1.6f, 1f);
        Hole hole = Hole.Open(new Vector3(2, 0, 500), Vector3.up);
        // After 2 steps the scar, named JohnScar, is present, and within 90 more steps it is gone.
        // The hole stays until Close(0.5) and 40 steps destroy it. Unity's overloaded == reports a
        // destroyed object as null.
        Game.Run(2);
        Assert.Contains(Object.FindObjectsOfType<Hole>(), h => h.name == "JohnScar");
        Game.Run(90);
        Assert.DoesNotContain(Object.FindObjectsOfType<Hole>(), h => h.name == "JohnScar");
        Assert.True(hole != null);
        hole.Close(0.5f);
        Game.Run(40);
        Assert.True(hole == null);
        Object.Destroy(floor);
    }

    [Fact]
    public void AFrozenFrameIsAQuarterSizeAndDissolvesAway()
    {
        Game.Boot();
        // A 1920 × 1080 shot becomes a 480 × 270 texture, a quarter on each side, read here from
        // the private field tex. Its first 100 pixels are fully opaque, and after Dissolve(1) and
        // 75 steps every pixel has alpha 0.
        var shot = new Texture2D(1920, 1080, TextureFormat.RGBA32, false);
        var frame = new GameObject("frozen").AddComponent<FrozenFrame>();
        frame.Set(shot);
        var tex = (Texture2D)typeof(FrozenFrame).GetField("tex", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(frame);
        Assert.Equal((480, 270), (tex.width, tex.height));
        Assert.All(tex.GetPixels32().Take(100), p => Assert.Equal(255, p.a));
        frame.Dissolve(1f);
        Game.Run(75);
        Assert.All(tex.GetPixels32(), p => Assert.Equal(0, p.a));
        Object.Destroy(frame.gameObject);
    }

    [Fact]
    public void TheGiftLampFadesOutAndLeavesTheEndsLamps()
    {
        DungeonEntryTests.OwnRun("steve");
        // A lamp at intensity 4 is registered both in the End's lamp list and as the gift lamp.
        // After 90 steps the intensity must lie strictly between the start and zero. After 100
        // more the lamp is destroyed, GiftLamp is cleared and the lamp is out of Lamps.
        // ReferenceEquals would still find a destroyed entry left in the list.
        var lamp = new GameObject("gift").AddComponent<CL_Lamp>();
        lamp.intensity = 4f;
        EndDimension.Lamps.Add(lamp);
        EndDimension.GiftLamp = lamp;
        var fade = lamp.gameObject.AddComponent<GiftLightFade>();
        fade.Begin();
        Game.Run(90);
        Assert.InRange(lamp.intensity, 0.01f, 3.99f);
        Game.Run(100);
        Assert.True(lamp == null);
        Assert.Null(EndDimension.GiftLamp);
        Assert.DoesNotContain(EndDimension.Lamps, l => ReferenceEquals(l, lamp));
    }

    [Fact]
    public void WoodenPropsKilledInAModRunDropOakPlanksAboutHalfTheTime()
    {
        // 24 props named like crate clones are parented under one pile and killed. The log gives
        // the name without "(Clone)". Drops are looked for under the pile, and between 1 and 23
        // plank drops means some props dropped planks but not all did.
        DungeonEntryTests.OwnRun("steve");
        var pile = new GameObject("woodpile");
        for (int i = 0; i < 24; i++)
        {
            var prop = new GameObject("Prop_Crate_Small(Clone)").AddComponent<CL_Prop>();
            prop.transform.SetParent(pile.transform, false);
            prop.Kill("test", null);
        }
        Assert.Contains("[mcwood] Prop_Crate_Small: wooden (name)", Game.Log);
        // "Metal" anywhere in the name wins over the wooden names.
        var metal = new GameObject("Prop_Crate_Small_Metal").AddComponent<CL_Prop>();
        metal.transform.SetParent(pile.transform, false);
        metal.Kill("test", null);
        Assert.Contains("[mcwood] Prop_Crate_Small_Metal: not wooden", Game.Log);
        var planks = pile.GetComponentsInChildren<Item_Object>().Where(o => MCItems.IdOf(o.itemData) == "oak_planks").ToList();
        Assert.InRange(planks.Count, 1, 23);
        Object.Destroy(pile);
    }

    [Fact]
    public void AZombieSpawnsAndDiesOfItsHurt()
    {
        DungeonEntryTests.OwnRun("steve");
        // A zombie is spawned at (0,0,30) with 1 as its last argument, and both spawn and death
        // log the number still alive. A hurt of 20 kills it, and VanishAll clears any mobs left
        // over.
        MCMob zombie = MCMob.Spawn(MCMob.Kind.Zombie, new Vector3(0, 0, 30), 1);
        Assert.NotNull(zombie);
        Assert.Matches(@"\[mobs\] a Zombie at .* \(\d+ alive\)", Game.Log);
        zombie.HurtMC(20f, Vector3.zero);
        Assert.True(zombie.Dead);
        Assert.Matches(@"\[mobs\] a Zombie died \(\d+ alive\)", Game.Log);
        MCMob.VanishAll();
    }

    [Fact]
    public void WalkingAwayFromTheRoachTraderWithAnUnpaidThingIsTheft()
    {
        DungeonEntryTests.OwnRun("steve");
        Game.Run(120);                                      // the levels' first look (a skull's place rebuilds the carried list)
        // Reads the private static Data property and removes "bazaar_thief" from its achievements,
        // so the later check cannot pass on an achievement earned in an earlier test.
        var saved = typeof(HNRCharacters).GetProperty("Data", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        ((System.Collections.Generic.List<string>)saved.GetType().GetField("achievements").GetValue(saved)).Remove("bazaar_thief");
        ENT_Player pl = ENT_Player.playerObject;
        var trader = Object.FindObjectOfType<ENV_RoachTrader>();           // the storage level's
        // With the trader 10 units ahead and an iron ingot tagged "unpurchased" being carried, 40
        // steps log a watch over 1 unpaid thing. Moving the trader 50 units away counts as
        // leaving, which logs the theft and grants bazaar_thief. The loot is removed again
        // afterwards.
        trader.transform.position = pl.transform.position + Vector3.forward * 10f;
        Item loot = MCItems.Create("iron_ingot");
        loot.itemTags.Add("unpurchased");
        MinerInv.Carried.Add(loot);
        Assert.Contains("[popbob] bazaar watch: 1 unpaid thing(s) on him by the trader", Game.Run(40));
        trader.transform.position = pl.transform.position + Vector3.forward * 50f;
        Assert.Contains("[popbob] left the Bazaar with ", Game.Run(40));
        Assert.True(Achievements.Has("bazaar_thief"));
        MinerInv.Carried.Remove(loot);
    }

    [Fact]
    public void PlayingTheThingBuildsFourArmsAndTheAbilitySwapsThePairs()
    {
        // The Thing is Steve's twisted copy: picked with the menu's twist on, as the Characters page does.
        Game.Boot();
        // Remembers the twist setting, turns it on only for the start of "thing", and restores it
        // in finally. After 5 steps the arms are built with 4 hands, and pressing the ability key
        // flips Set between 0 and 1.
        bool twisted = HNRCharacters.Twisted;
        HNRCharacters.Twisted = true;
        try { DungeonEntryTests.OwnRun("thing"); }
        finally { HNRCharacters.Twisted = twisted; }
        Game.Run(5);
        Assert.True(ThingArms.Built);
        Assert.Equal(4, ENT_Player.playerObject.hands.Length);
        Assert.Contains("[thing] his arms built: four hands", Game.Log);
        int was = ThingArms.Set;
        Assert.Contains("[thing] ", Game.Type("key " + HNRSettings.AbilityKey));
        Assert.Equal(1 - was, ThingArms.Set);
    }

    [Fact]
    public void PlayingTheTrolordGivesHisPerkTheChaosAndFullTrollfaces()
    {
        // Pop Bob's twisted self, picked with the menu's twist on, which lists him once Bob is unlocked.
        Game.Boot();
        // Remembers the twist setting and whether popbob was unlocked, unlocks him for the start,
        // then puts both back. The Trolord's run activates MinerInv, takes one hammer and reports
        // 20 trollfaces held in a slot from 1 to 9.
        bool twisted = HNRCharacters.Twisted, bob = HNRCharacters.UnlockedIds.Contains("popbob");
        HNRCharacters.Twisted = true;
        HNRCharacters.Unlock("popbob");
        try { DungeonEntryTests.OwnRun(HNRCharacters.TwistedBobId); }
        finally { HNRCharacters.Twisted = twisted; if (!bob) HNRCharacters.UnlockedIds.Remove("popbob"); }
        Assert.True(MinerInv.Active);
        Assert.Contains("[pickaxe] 1 hammer(s) taken, chaos given", Game.Log);
        Assert.Matches(@"Trolord: 20 trollfaces, holding [1-9]", Game.Type("hnr-trolord"));
    }

    [Fact]
    public void TheKingsMusicFadesInItsCalmLayerWhileHeIsHereUnseen()
    {
        DungeonEntryTests.OwnRun("steve");
        // An inactive King body becomes the current King with Court off. After 60 steps there are
        // exactly two clip-bearing music layers, both playing: kinglayer1 is above 0.3 volume and
        // kinglayer2 is silent. The finally block clears Current and destroys the body.
        var body = new GameObject("King");
        body.SetActive(false);
        var king = body.AddComponent<YellowKing>();
        YellowKing.Current = king;
        YellowKing.Court = false;
        try
        {
            Game.Run(60);
            AudioSource[] layers = Object.FindObjectsOfType<KingMusic>().SelectMany(m => m.GetComponents<AudioSource>()).Where(a => a.clip != null).ToArray();
            Assert.Equal(2, layers.Length);
            Assert.All(layers, a => Assert.True(a.isPlaying));
            Assert.True(layers.Single(a => a.clip.name == "hnr_king_kinglayer1").volume > 0.3f);
            Assert.Equal(0f, layers.Single(a => a.clip.name == "hnr_king_kinglayer2").volume, 3);
        }
        finally { YellowKing.Current = null; Object.Destroy(king.gameObject); }
    }

    [Fact]
    public void AShotFromTheBrianKillerEndsHerobrineOutright()
    {
        DungeonEntryTests.OwnRun("steve");
        // Clears the gone flag first, so the defeat can be seen setting it. Herobrine is spawned
        // and unscripted, and the center of his first enabled collider becomes the target.
        CL_GameManager.SetGameFlag("hnr-herobrine-gone", false, "", false, false);
        Game.Type("spawnentity Denizen_Herobrine");
        Herobrine h = HerobrineManager.All.Single();
        h.scripted = false;
        Collider body = h.GetComponentsInChildren<Collider>().First(c => c.enabled);
        // Clones the gun's item data and instantiates its shooting hand item, placed 4 units
        // behind the target and facing +z. The projectile must be created, and within 30 steps
        // Herobrine is defeated and the flag is set.
        Item gun = CL_AssetManager.GetAssetGameObject("brian_killer", "").GetComponent<Item_Object>().itemData.GetClone();
        var shoot = Object.Instantiate((HandItem_Shoot)gun.handItemAsset);
        shoot.item = gun;
        Vector3 at = body.bounds.center;
        shoot.transform.position = at - Vector3.forward * 4f;
        shoot.transform.rotation = Quaternion.LookRotation(Vector3.forward);
        Assert.NotNull(shoot.CreateProjectile());
        Game.Run(30);
        Assert.Contains("[herobrine] defeated after ", Game.Log);
        Assert.True(CL_GameManager.GetGameFlag("hnr-herobrine-gone")?.state);
        Object.Destroy(shoot.gameObject);
        HerobrineManager.DespawnAll(true);
    }

    [Fact]
    public void BobRollsForHisSongEveryThirtySeconds()
    {
        // The run must be Bob's. 60 × 62 = 3720 steps of log must show the roll with either
        // outcome.
        DungeonEntryTests.OwnRun("popbob");
        Assert.Equal("popbob", HNRCharacters.IdOf(ENT_Player.playerObject));
        string said = Game.Run(60 * 62);
        Assert.Matches(@"\[popbob\] the thirty seconds' chance: (he sings|not this time)", said);
    }
}
