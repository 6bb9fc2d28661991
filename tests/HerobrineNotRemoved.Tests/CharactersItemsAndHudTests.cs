// Characters, items and the HUD: achievements and their console, Archie's mana, curses and the fog,
// the Cheater's Blessing relic, Buddy's posters, the datamosh and the Bazaar's light.
using System.Collections.Generic;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test starts the run it needs through DungeonEntryTests. It acts through the console
/// (Game.Type returns the answer as text), through frames (Game.Run) or through direct calls, and
/// it judges mostly by the lines in Game.Log. Shared settings are put back in finally blocks, so
/// later tests start from the same state.
/// </summary>
public class CharactersItemsAndHudTests
{
    [Fact]
    public void AnAchievementIsMadeOnlyInTheCampaignAndTheConsoleUnmakesIt()
    {
        DungeonEntryTests.PlainRun();
        // Forgetting first makes the test start unmade, so the refusal below is proven by the
        // grant and not hidden by an achievement left from another test.
        HNRCharacters.ForgetAchievement("spellbound");
        Achievements.Grant("spellbound");
        Assert.Contains("[achievements] Spellbound: not in the campaign, not made", Game.Log);
        Assert.False(Achievements.Has("spellbound"));

        DungeonEntryTests.OwnRun("steve");
        // Only the log written after this point is searched, so an earlier test's line cannot
        // satisfy the check.
        int from = Game.Log.Length;
        Achievements.Grant("spellbound");
        string said = Game.Log.Substring(from);
        Assert.Contains("[achievements] made: Spellbound", said);
        Assert.True(Achievements.Has("spellbound"));
        Assert.Contains("\"Spellbound\" unmade.", Game.Type("hnr-forget spellbound"));
        Assert.False(Achievements.Has("spellbound"));
        // A second forget of the same id is answered rather than failed, and it says the
        // achievement is not made.
        Assert.Contains("Not made yet.", Game.Type("hnr-forget spellbound"));
        Assert.Contains("Achievements: ", Game.Type("hnr-forget"));
    }

    [Fact]
    public void HnrManaSetsArchiesManaInTheRunsFlag()
    {
        DungeonEntryTests.OwnRun("archie");
        // Setting 50 also writes it as text into the run's hnr-archie-mana flag.
        Assert.Contains("Archie's mana: 50 of 100 (Medium).", Game.Type("hnr-mana 50"));
        Assert.Equal("50", CL_GameManager.GetGameFlag("hnr-archie-mana")?.data);
        // Relative amounts are clamped to 0 to 100. Here 50 + 90 would be 140 and shows as 100,
        // then 100 - 200 would be -100 and shows as 0.
        Assert.Contains("Archie's mana: 100 of 100", Game.Type("hnr-mana +90"));
        Assert.Contains("Archie's mana: 0 of 100", Game.Type("hnr-mana -200"));
        // A word that is not a number gets the usage line, not a change.
        Assert.Contains("hnr-mana <amount", Game.Type("hnr-mana lots"));
    }

    [Fact]
    public void CursesBeginSwitchesTheChosenOnesOnAndSavesThem()
    {
        DungeonEntryTests.OwnRun("steve");
        // Begin reads ForRun, so the list is set first. The finally clears it and calls Begin
        // again, so fog and snow do not carry into later tests.
        Curses.ForRun = new List<string> { "fog", "snow" };
        try
        {
            Curses.Begin();
            Assert.Contains("[curses] the run is cursed: fog, snow", Game.Log);
            // The chosen curses are saved as one comma-joined flag, in the order listed.
            Assert.Equal("fog,snow", CL_GameManager.GetGameFlag("hnr-curses")?.data);
            Assert.True(FogCurse.On);
            Assert.True(SnowCurse.On);
            Assert.True(Curses.Has("fog"));
            Assert.False(Curses.Has("wither"));
        }
        finally { Curses.ForRun = null; Curses.Begin(); }
        // Begin with no list switches the curses off.
        Assert.False(FogCurse.On);
    }

    [Fact]
    public void HnrFogTunesTheFog()
    {
        DungeonEntryTests.OwnRun("steve");
        // The density is shared, so the finally puts it back whatever the asserts do.
        float was = FogCurse.Density;
        try
        {
            Assert.Contains("The Fog: density 0.2 (a wall at 5 m)", Game.Type("hnr-fog 0.2"));
            Assert.Equal(0.2f, FogCurse.Density);
            // An argument that is not a number leaves the density at 0.2.
            Game.Type("hnr-fog thick");
            Assert.Equal(0.2f, FogCurse.Density);
        }
        finally { FogCurse.Density = was; }
    }

    [Fact]
    public void TheCheatersBlessingSoaksBlowsForTheRun()
    {
        // Whether the achievement was held decides if the finally forgets it again, so the test
        // leaves it as it found it.
        bool had = Achievements.Has("funny_way_back");
        HNRCharacters.AddAchievement("funny_way_back", null);
        // ForRun is read when the run starts, so it is set before OwnRun and cleared right after;
        // the blessing stays on the run already begun.
        Relics.ForRun = "cheaters_blessing";
        try { DungeonEntryTests.OwnRun("alex"); }
        finally { Relics.ForRun = null; if (!had) HNRCharacters.ForgetAchievement("funny_way_back"); }
        Assert.Contains("[blessing] the run is blessed: one trollface more", Game.Log);
        ENT_Player pl = ENT_Player.playerObject;
        // Health starts at a full 100 so the blow can be measured: a blow of 15 takes only 5,
        // leaving 95.
        pl.maxHealth = 100f; pl.health = 100f;
        pl.Damage(new Damageable.DamageInfo { amount = 15f });
        Assert.Equal(95f, pl.health, 3);
        // The wither sickness is the player's own to bear.
        pl.Damage(new Damageable.DamageInfo { amount = 15f, tags = new List<string> { "hnr_wither_sickness" } });
        // The tagged blow is taken whole: 95 - 15 = 80.
        Assert.Equal(80f, pl.health, 3);
    }

    [Fact]
    public void BuddysPostersStayDownInAnOwnRunOnly()
    {
        DungeonEntryTests.PlainRun();
        // Both objects get the same name and component, so only the kind of run decides whether
        // LogData hides them.
        var plain = new GameObject("Buddy Posters").AddComponent<UT_SaveDataCounter>();
        plain.LogData();
        Assert.True(plain.gameObject.activeSelf);

        DungeonEntryTests.OwnRun("steve");
        var own = new GameObject("Buddy Posters").AddComponent<UT_SaveDataCounter>();
        own.LogData();
        Assert.False(own.gameObject.activeSelf);
        Assert.Contains("[buddy] his posters kept down", Game.Log);
    }

    [Fact]
    public void ADatamoshLastsItsSecondsOnTheSceneClock()
    {
        DungeonEntryTests.OwnRun("steve");
        Datamosh.Trigger(1.2f, "FORGIVE ME");
        Assert.True(Datamosh.Active);
        Assert.Contains(Object.FindObjectsOfType<Datamosh>(), d => d.gameObject.name == "Datamosh");
        Game.Run(20);
        Assert.True(Datamosh.Active);
        // Frames run until SceneClock has moved 1.5 s on, past the 1.2 s asked for, so the check
        // does not depend on how long a frame is.
        float end = SceneClock.Now + 1.5f;
        while (SceneClock.Now < end) Game.Run(10);
        Assert.False(Datamosh.Active);
    }

    [Fact]
    public void TheBazaarIsDimmedExceptNearItsLamps()
    {
        var root = new GameObject("Bazaar").transform;
        BazaarLight.Set(root, new[] { (Vector3.zero, 5f) });
        Assert.Equal(1f, BazaarLight.At(Vector3.zero), 3);
        // At 2.5, half of the lamp's 5, the light is 0.775. That is halfway between the 1 at the
        // lamp and the 0.55 found at 10.
        Assert.Equal(0.775f, BazaarLight.At(new Vector3(2.5f, 0f, 0f)), 3);
        Assert.Equal(0.55f, BazaarLight.At(new Vector3(10f, 0f, 0f)), 3);
        // Clearing with nulls keeps the lamp from lighting later tests.
        BazaarLight.Set(null, null);
        Object.Destroy(root.gameObject);
    }

    [Fact]
    public void TheKingsKillSilencesTheRunAndGoesBackToTheTitle()
    {
        DungeonEntryTests.OwnRun("derek");
        KingDeath.Begin();
        Game.Run(3);
        Assert.Contains("[king] he has Derek", Game.Log);
        Assert.True(ENT_Player.playerObject.dead);
        Assert.Equal(0f, AudioListener.volume);
        // At most a hundred batches of 10 frames run, so a kill that never ends fails the assert
        // below instead of hanging.
        for (int i = 0; i < 100 && KingDeath.Active; i++) Game.Run(10);
        Assert.False(KingDeath.Active);
        Assert.Equal("Main-Menu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        // The volume that was silenced at the start is restored to 1 once back on the title.
        Assert.Equal(1f, AudioListener.volume);
    }

    [Fact]
    public void CuprumTakesBlowsInWholeHeartsAndIsNotHealed()
    {
        DungeonEntryTests.OwnRun("cuprum");
        ENT_Player pl = ENT_Player.playerObject;
        pl.maxHealth = 100f; pl.health = 100f;
        pl.Heal(20f);
        pl.health = 50f;
        // A heal at 50 leaves health at 50: the character is not healed.
        pl.Heal(20f);
        Assert.Equal(50f, pl.health, 3);
        // Full health again before the blow, so the hearts start from the full count.
        pl.health = 100f;
        pl.Damage(new Damageable.DamageInfo { amount = 15f });
        // From 100 health, a blow of 15 is logged as 3 points that take 2 hearts, and HeartsOf
        // agrees that 6 are left.
        Assert.Contains("[cuprum] a blow of 3 points: 2 heart(s), 6 left", Game.Log);
        Assert.Equal(6, CuprumBody.HeartsOf(pl));
    }

    [Fact]
    public void TheDrownedSpendsWholeRiptideChargesOnly()
    {
        DungeonEntryTests.OwnRun("drowned");
        Drowned.Charges = 2f;
        Assert.True(Drowned.Spend());
        Assert.True(Drowned.Spend());
        Assert.False(Drowned.Spend());
        // 1.9 allows one spend; what remains is less than a whole charge, so the next spend fails.
        Drowned.Charges = 1.9f;
        Assert.True(Drowned.Spend());
        Assert.False(Drowned.Spend());
    }

    [Fact]
    public void TheDebugRebarGunsAreRegisteredAsRecolouredRebars()
    {
        Game.Boot();
        foreach (string gun in new[] { "brian_killer", "phase_ender", "storm_killer" })
        {
            Assert.Contains("[" + gun + "] registered: spawnitem " + gun, Game.Log);
            // Each gun is found as an asset under its own name, and its item keeps that name and
            // carries the debug tag.
            Item it = CL_AssetManager.GetAssetGameObject(gun, "").GetComponent<Item_Object>().itemData;
            Assert.Equal(gun, it.prefabName);
            Assert.Contains("debug", it.itemTags);
        }
    }

    [Fact]
    public void TheAbilityKeySwitchesTheEndPillarsFistsButNotWhileCooling()
    {
        DungeonEntryTests.OwnRun("endpillar");
        // The same 120 frames are waited before the first press as before the last, so any cooling
        // from the run's start has passed.
        Game.Run(120);
        bool was = EndPillarFists.Fighting;
        Assert.IsType<EndPillarFight>(Abilities.Of(ENT_Player.playerObject));
        Game.Type("key " + HNRSettings.AbilityKey);
        Assert.Equal(!was, EndPillarFists.Fighting);
        // A second press right after the first is ignored while cooling, so the state stays
        // switched.
        Game.Type("key " + HNRSettings.AbilityKey);
        Assert.Equal(!was, EndPillarFists.Fighting);
        Game.Run(120);
        Game.Type("key " + HNRSettings.AbilityKey);
        Assert.Equal(was, EndPillarFists.Fighting);
    }

    [Fact]
    public void TheCommandBlocksFillLaysNineBlocksUnderTheFeetOnlyOnce()
    {
        DungeonEntryTests.OwnRun("admin");
        // Over a drop: the level's ground is well below the feet.
        ENT_Player.playerObject.transform.position += Vector3.up * 6f;
        Item block = CL_AssetManager.GetAssetGameObject("Item_CommandBlock", "").GetComponent<Item_Object>().itemData.GetClone();
        var fill = AdminCommands.All.Find(c => c.name == "fill");
        int from = Game.Log.Length;
        // The fill spans ~-1 to ~1 on x and z in the one layer ~-1: 3 × 3 = 9 blocks under the
        // feet.
        AdminCommands.Run(fill, block, ENT_Player.playerObject);
        Game.Run(5);
        // The second run covers the same cells and changes none, so it is reported as failed, as
        // Minecraft's /fill reports a fill that changes no block.
        AdminCommands.Run(fill, block, ENT_Player.playerObject);
        string said = Game.Log.Substring(from);
        Assert.Contains("[cmd] /fill ~-1 ~-1 ~-1 ~1 ~-1 ~1 minecraft:stone -> ok: Successfully filled 9 block(s)", said);
        Assert.Contains("-> failed: No blocks were filled", said);
    }

    [Fact]
    public void TheModsOwnHandCosmeticsAreAddedOnceToTheGamesList()
    {
        Game.Boot();
        // Whether the cosmetics folder existed decides if the finally deletes it whole.
        bool had = System.IO.Directory.Exists(CosmeticsLoader.Dir);
        string dir = System.IO.Path.Combine(CosmeticsLoader.Dir, "Hands", "t1_hands");
        System.IO.Directory.CreateDirectory(dir);
        System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "cosmetic-handitem-settings.json"), "{\"id\":\"t1_hands\"}");
        // A hands folder without a settings file, which the scan does not count.
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(CosmeticsLoader.Dir, "Hands", "no_settings"));
        try
        {
            int from = Game.Log.Length;
            CL_CosmeticManager.ScanForCosmetics();
            Assert.Contains("[cosmetics] 1 hands cosmetic(s) from the mod's folder", Game.Log.Substring(from));
            Assert.NotNull(CL_CosmeticManager.GetHandCosmetic("t1_hands"));
            from = Game.Log.Length;
            CL_CosmeticManager.ScanForCosmetics();
            // A second scan finds t1_hands already in the game's list and adds 0.
            Assert.Contains("[cosmetics] 0 hands cosmetic(s) from the mod's folder", Game.Log.Substring(from));
        }
        finally
        {
            System.IO.Directory.Delete(dir, true);
            // A plain Delete is enough for the empty no_settings folder.
            System.IO.Directory.Delete(System.IO.Path.Combine(CosmeticsLoader.Dir, "Hands", "no_settings"));
            if (!had) System.IO.Directory.Delete(CosmeticsLoader.Dir, true);
        }
    }
}
