// The maze mode, its soul ritual and
// Thing, the King, John's life, chat, the memory report, achievements held back in a run, and the rules they rest on.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class MazeKingAndJohnTests
{
    /// <summary>
    /// List.Find gives null when no character has this id.
    /// </summary>
    static HNRCharacters.Character Who(string id) => HNRCharacters.All.Find(c => c.id == id);

    /// <summary>Starts a new world of the campaign as a character, the way the menu starts it, and lets it settle.</summary>
    static string StartAs(string id)
    {
        // Going to the main menu first means each start begins from the same scene, whatever the
        // test before left. The returned text is the log of the 30 frames after the start.
        Game.Type("scene Main-Menu");
        HNRStart.Start(CL_AssetManager.GetGamemodeAsset("Campaign", ""), Who(id));
        return Game.Run(30);
    }

    /// <summary>
    /// Finds an instance method, public or not, by name and invokes it. A missing name leaves
    /// GetMethod null and the call throws, and a name with several overloads makes GetMethod throw.
    /// </summary>
    static object Call(object o, string method, params object[] args) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);

    /// <summary>Opens the maze from the menu's world list: the floppy's maze.bas read (maze_read), the list read again,
    /// and the maze row clicked as the list does (no save, so straight to Load).</summary>
    static string IntoMaze()
    {
        // maze.bas read on the floppy in a campaign run grants maze_read quietly, as the floppy's OpenFile prefix does.
        StartAs("steve");
        Achievements.Grant(Achievements.MazeRead, true);
        Assert.True(FloppyMaze.MazeOpen);
        Game.Type("scene Main-Menu");
        var menu = UnityEngine.Object.FindObjectOfType<HNRMenu>();
        // CollectModes is private, so it is called through reflection, and each row's private
        // "mode" field is read to find exactly one row for the maze.
        var rows = (System.Collections.IList)Call(menu, "CollectModes");
        Assert.Single(rows.Cast<object>(), r => (M_Gamemode)r.GetType().GetField("mode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(r) == Maze.Mode);
        Assert.False(HNRStart.HasSave(Maze.Mode));
        // The menu's private confirmMode is set directly, as a click on the row would set it,
        // before Load is called.
        typeof(HNRMenu).GetField("confirmMode", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(menu, Maze.Mode);
        Call(menu, "Load");
        string log = "";
        // Polls in steps of 5 frames, up to 120 times, until the maze reports it is inside,
        // keeping everything logged along the way. Five more frames are appended after it.
        for (int i = 0; i < 120 && !Maze.Inside; i++) log += Game.Run(5);
        return log + Game.Run(5);
    }

    [Fact]
    public void MazeStartedFromTheWorldListIsEnteredWithItsRitualAndThing()
    {
        string log = IntoMaze();
        Assert.True(Maze.Inside, log);
        Assert.True(Maze.IsMode(CL_GameManager.gamemode));
        Assert.NotNull(Maze.Root.GetComponent<MazeFX>());
        // The ritual's lantern and the thing are set up during the entry itself, so their log
        // lines are in the text IntoMaze returns.
        Assert.Contains("[soul] the ritual: lantern at", log);
        Assert.NotNull(RitualLantern.Live);
        Assert.NotNull(MazeThing.Instance);
        Assert.NotNull(MazeThing.Instance.GetComponent<MazeLit>());
        Assert.Contains("the thing waiting", log);
        Assert.Equal("steve", HNRCharacters.IdOf(ENT_Player.playerObject));
    }

    [Fact]
    public void MemoryReportLogsEachKindAndTheGrowthSinceTheLast()
    {
        Game.Type("play");
        // The first report is compared with nothing. Only the second carries the per-type lines
        // and the growth since the first.
        string first = Game.Type("hnr-mem");
        Assert.Contains("[mem] mono heap", first);
        Assert.Contains("Memory report written to the log", first);
        string second = Game.Type("hnr-mem");
        Assert.Contains("[mem] Texture2D:", second);
        Assert.Contains("[mem] grew since the last:", second);
    }

    [Fact]
    public void ADrownedHangsOnTheSeaGiftUnderTheIslandAndSinksOnceTheTridentIsGone()
    {
        StartAs("steve");
        string log = Game.Type("hnr-end") + Game.Run(40);
        Assert.Contains("[impaled] a drowned on the trident under the island", log);
        Transform gift = UnityEngine.Object.FindObjectsOfType<Transform>().First(t => t.name == "Sea Gift");
        // The drowned shares the gift's parent. Destroying the gift is expected to send it away
        // within 120 frames.
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<ImpaledDrowned>(), d => d.transform.parent == gift.parent);
        UnityEngine.Object.Destroy(gift.gameObject);
        Assert.Contains("[impaled] gone, back to the sea", Game.Run(120));
    }

    [Fact]
    public void EnteringAnAbyssRegionGrantsTheCharactersAbyssAchievement()
    {
        StartAs("alex");
        var region = ScriptableObject.CreateInstance<M_Region>();
        // A region named like "Abyss_01", entered through the event manager, is enough. The
        // achievement's id is "abyss_" followed by the character's id.
        region.name = "Abyss_01";
        var level = new GameObject("T4_Level").AddComponent<M_Level>();
        level.region = region;
        CL_EventManager.instance.EnterLevel(level);
        Assert.True(Achievements.Has("abyss_alex"));
    }

    [Fact]
    public void ItemCooldownWipesDownWithTimeAndIsClearedByASceneChange()
    {
        Game.Type("scene Main-Menu");
        var item = new Item { prefabName = "Item_T4_Cooling" };
        // A 10 s cooldown set by prefab name starts full. After 300 frames about half of it is
        // gone, and a scene change sets it to zero.
        ItemCooldowns.Set(item.prefabName, 10f);
        Assert.InRange(ItemCooldowns.Fraction(item), 0.98f, 1f);
        Game.Run(300);
        Assert.InRange(ItemCooldowns.Fraction(item), 0.45f, 0.55f);
        Game.Type("scene Main-Menu");
        Assert.Equal(0f, ItemCooldowns.Fraction(item));
        Assert.False(ItemCooldowns.Cooling(item));
    }

    [Fact]
    public void JohnsLifeIsKeptInTheRunFileAndTheLowerOneWins()
    {
        StartAs("steve");
        JohnLife.NewRun();
        string run = CL_GameManager.GetGameFlag("hnr-john-run").data;
        string file = Path.Combine(Application.persistentDataPath, "hnr_john.txt");
        // The run file holds the run's id from the game flag, then 1650, then 0, separated by
        // spaces.
        Assert.Equal(run + " 1650 0", File.ReadAllText(file));
        // A lower life written for the same run is taken on Sync.
        File.WriteAllText(file, run + " 1000 0");
        JohnLife.Sync();
        Assert.Equal(1000f, JohnLife.Hp);
        // A line for another run is ignored even with a lower life, so Hp stays at 1000.
        File.WriteAllText(file, "another-run 10 1");
        JohnLife.Sync();
        Assert.Equal(1000f, JohnLife.Hp);
        // Losing 100 leaves 900. After 70 frames, Tick writes it back in the same three-part form.
        JohnLife.Lose(100f);
        Game.Run(70);
        JohnLife.Tick();
        Assert.Equal(run + " 900 0", File.ReadAllText(file));
    }

    [Fact]
    public void KingsAudienceTakesJesseToTheCourtAndSeeingHimEndsTheRun()
    {
        StartAs("jesse");
        float z = ENT_Player.playerObject.transform.position.z;
        string log = Game.Type("hnr-audience") + Game.Run(20);
        Assert.Contains("[king] Jesse is in the court", log);
        Assert.True(KingAudience.Running);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "The King's Court");
        // The court lies about 12000 further along z from where Jesse stood, within 10 either way.
        Assert.InRange(ENT_Player.playerObject.transform.position.z - z, 11990f, 12010f);
        log = Game.Run(200);                     // he is in her view: his watch sees her
        Assert.Contains("[king] the audience is over", log);
        Assert.True(Achievements.Has("audience"));
        Assert.Equal("Main-Menu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Game.Run(60);
        Assert.True(HNRMenu.TitleUp);
        Game.Type("key Escape");                 // the title it ends on, closed, for the tests after
        Game.Run(60);
    }

    [Fact]
    public void TheLanternWakesWithItsLastTorch()
    {
        IntoMaze();
        RitualLantern lantern = RitualLantern.Live;
        // the last torch in: its wake, with a power sound at each third
        lantern.StartCoroutine((System.Collections.IEnumerator)Call(lantern, "Wake"));
        Assert.Contains("[soul] the lantern is alight", Game.Run(240));
    }

    [Fact]
    public void TheThingTakesThePlayerIntoItsJumpscare()
    {
        IntoMaze();
        Assert.NotNull(MazeThing.Instance);
        string log = Game.Type("hnr-jumpscare") + Game.Run(10);
        Assert.NotNull(MazeScare.Live);
        Assert.Contains("[thing] it has them", log);
        // Waits in 60-frame steps, up to 120 times, for the scare to end.
        for (int i = 0; i < 120 && MazeScare.Live != null; i++) Game.Run(60);
        Assert.Null(MazeScare.Live);
        Assert.Equal("Main-Menu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        // Once it ends, the game must be back on the menu with time running at normal speed.
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void ArchieIsFrailHurtAndHealingAreDoubled()
    {
        StartAs("archie");
        ENT_Player pl = ENT_Player.playerObject;
        Assert.Contains(MCEffects.Frail, MCEffects.Of(pl));
        // Healed to full first, so the damage below is measured from a known value. 4 damage takes
        // 8, then 1 healing gives 2 back: full − 8 + 2 = full − 6.
        pl.Heal(1000f);
        float full = pl.health;
        pl.Damage(new Damageable.DamageInfo { amount = 4f, type = "test" });
        Assert.Equal(full - 8f, pl.health, 3);
        pl.Heal(1f);
        Assert.Equal(full - 6f, pl.health, 3);
    }

    [Fact]
    public void MinedBlocksAreWrittenToTheRunsWorldFlagAndABadFlagStartsEmpty()
    {
        StartAs("steve");
        // A flag holding text that is not valid JSON: reading it must answer false and log that
        // the save is unreadable, rather than throw.
        CL_GameManager.SetGameFlag(MCSave.Flag, true, "{not json", false, false);
        Assert.False(MCSave.IsRemoved("lvl", new Vector3Int(1, 2, 3)));
        Assert.Contains("[mc] save unreadable", Game.Log);
        // CellOf(1.3, 2.6, −0.1) is expected as cell 1, 2, −1, and after 70 frames the flag is
        // written fresh, with no blocks and only that cell removed.
        MCSave.MarkRemoved("lvl", MCWorld.CellOf(new Vector3(1.3f, 2.6f, -0.1f)));
        Game.Run(70);
        Assert.Equal("{\"blocks\":[],\"removed\":[\"lvl|1|2|-1\"]}", CL_GameManager.GetGameFlag(MCSave.Flag).data);
    }

    [Fact]
    public void ChatWrapsLongLinesCarriesTheirColourAndKeepsTenRows()
    {
        Game.Boot();
        // One colour code, then 120 words of 10 letters each separated by spaces, added twice.
        // This wraps into far more rows than are kept.
        string text = "\u00a7c" + string.Join(" ", Enumerable.Repeat("abcdefghij", 120));
        MCChat.Add(text, Color.white);
        MCChat.Add(text, Color.white);
        // The private static list of chat lines is read by reflection. Only each entry's text is
        // checked.
        var lines = (System.Collections.Generic.List<(string, Color, float, bool, bool)>)typeof(MCChat)
            .GetField("lines", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        var rows = lines.Select(l => l.Item1).Reverse().ToList();
        Assert.Equal(10, rows.Count);
        Assert.All(rows, r => Assert.StartsWith("\u00a7c", r));
        // The width is measured without the two-character colour prefix, and each row must be
        // between 1 and 320 px wide.
        Assert.All(rows, r => Assert.InRange(MCFont.Width(r.Substring(2)), 1, 320));
        Assert.All(rows, r => Assert.Equal(4, r.Count(c => c == ' ')));     // five words of 60 px and their spaces
    }

    [Fact]
    public void TrinketsAndCharactersAreRegisteredOnceIntoTheGamesDatabase()
    {
        Game.Boot();
        Assert.Contains("Trinkets registered in database", Game.Log);
        WKAssetDatabase db = CL_AssetManager.GetDatabases().First(h => h?.database?.itemPrefabs != null).database;
        // Every character that is not a twisted version of another must have its trinket in the
        // database under that name.
        Assert.Empty(HNRCharacters.All.Where(c => c.twistedOf == null).Select(c => c.trinket).Where(t => !db.trinketAssets.Any(x => x != null && x.name == t)));
        Assert.NotNull(CL_AssetManager.GetPerkAsset("Perk_Character_Jesse"));
        // Running ScanForCosmetics a second time must add no items and no trinkets.
        int items = db.itemPrefabs.Count, trinkets = db.trinketAssets.Count;
        CL_CosmeticManager.ScanForCosmetics();
        Assert.Equal(items, db.itemPrefabs.Count);
        Assert.Equal(trinkets, db.trinketAssets.Count);
    }

    [Fact]
    public void EatingAHostFoodFeedsTheMinecraftHunger()
    {
        StartAs("steve");
        // Food and saturation are set to known values before eating: meat takes food from 10 to 18
        // and saturation to 12.8.
        MCSurvival.Food = 10;
        MCSurvival.Saturation = 0f;
        // Whether something is food is looked up from the object's name. The log shows that name
        // in lower case.
        var meat = new GameObject("Item_Meat").AddComponent<HandItem_Food>();
        meat.Eat();
        Assert.Equal(18, MCSurvival.Food);
        Assert.Equal(12.8f, MCSurvival.Saturation, 3);
        Assert.Contains("[mcfood] item_meat: +8 food", Game.Log);
        // A stone is refused as food and leaves the food count where the meat put it.
        var stone = new GameObject("Item_Stone").AddComponent<HandItem_Food>();
        stone.Eat();
        Assert.Equal(18, MCSurvival.Food);
        Assert.Contains("[mcfood] item_stone: not food", Game.Log);
    }

    [Fact]
    public void ACharacterTrinketGrantsItsStartingKit()
    {
        string log = StartAs("cuprum");
        Assert.Contains("[hnr] character trinket on: Trinket_Cuprum", log);
        // Somewhere across all of the miner's slots there must be one item with id copper_nugget
        // and a count of 4.
        Assert.Contains(MinerInv.Slots.SelectMany(x => x), it => MCItems.IdOf(it) == "copper_nugget" && MCItems.Count(it) == 4);
    }

    [Fact]
    public void MinecraftItemsAreRegisteredAndMadeWithTheirCount()
    {
        Game.Boot();
        // The count in the log line must not start with 0, so at least one item was registered.
        Assert.Matches(@"\[mc\] registered [1-9]\d* Minecraft items", Game.Log);
        Item ingots = MCItems.Create("iron_ingot", 5);
        Assert.Equal(5, MCItems.Count(ingots));
        Assert.Equal("iron_ingot", MCItems.IdOf(ingots));
        Assert.Equal(1, ItemValue.Stack(MCItems.Create("iron_nugget", 9)));
    }

    [Fact]
    public void TheMinersBagWeighsNothingAndTagsWhatItHolds()
    {
        StartAs("steve");
        Assert.True(MinerInv.Active);
        Item ingot = MCItems.Create("iron_ingot", 1);
        // The ingot is inserted, is found in one of the slots, and carries a data string starting
        // with "mcslot". The inventory's weight stays 0.
        Assert.Equal(0, MinerInv.Insert(ingot, -1));
        Assert.Contains(MinerInv.Slots, slot => slot.Contains(ingot));
        Assert.Contains(ingot.data, d => d.StartsWith("mcslot"));
        Assert.Equal(0f, Inventory.instance.GetInventoryWeight());
    }

    [Fact]
    public void TwoJumpEffectsPutTheJumpHeightBackAfterEachJump()
    {
        StartAs("drowned");
        ENT_Player pl = ENT_Player.playerObject;
        float height = pl.jumpHeight;
        MCEffects.Grant(MCEffects.Reckless);
        // Three jumps in a row with the effect granted: the jump height must be back to its
        // starting value after them.
        for (int i = 0; i < 3; i++) pl.Jump();
        Assert.Equal(height, pl.jumpHeight);
    }

    [Fact]
    public void AnEffectGrantedInPlaceOfARevokedOneIsWornInstead()
    {
        StartAs("drowned");
        ENT_Player pl = ENT_Player.playerObject;
        MCEffects.Grant(MCEffects.Reckless);
        Assert.Contains(MCEffects.Reckless, MCEffects.Of(pl));
        // Reckless is revoked before Nimble is granted. Afterwards only Nimble is worn.
        MCEffects.Revoke(MCEffects.Reckless);
        MCEffects.Grant(MCEffects.Nimble);
        Assert.DoesNotContain(MCEffects.Reckless, MCEffects.Of(pl));
        Assert.Contains(MCEffects.Nimble, MCEffects.Of(pl));
    }

    [Fact]
    public void TheKnightsHeavyArmourSlowsHisWalk()
    {
        StartAs("steve");
        Inventory.instance.CalculateEncumberance(true);
        // Encumbrance is recalculated after each start, first with no armour (1) and then for the
        // knight (0.825), to three decimals.
        Assert.Equal(1f, Inventory.instance.GetEncumberance(), 3);
        StartAs("knight");
        Assert.Contains(MCEffects.HeavyArmor, MCEffects.Of(ENT_Player.playerObject));
        Inventory.instance.CalculateEncumberance(true);
        Assert.Equal(0.825f, Inventory.instance.GetEncumberance(), 3);
    }

    [Fact]
    public void EachLevelIsDressedOnceForTheMinerWithSeededRolls()
    {
        string log = StartAs("steve") + Game.Run(120);
        Assert.Matches(@"\[mcspawn\] .*: \d+ handhold\(s\) gone, \d+ item\(s\) changed, \d+ disk\(s\) taken away", log);
        // Positions 0.01 apart give the same roll, while a different key at the same position
        // gives a different one.
        Assert.Equal(MinerSpawns.Roll("hold", new Vector3(1f, 2f, 3f)), MinerSpawns.Roll("hold", new Vector3(1.01f, 2f, 3f)));
        Assert.NotEqual(MinerSpawns.Roll("hold", new Vector3(1f, 2f, 3f)), MinerSpawns.Roll("item", new Vector3(1f, 2f, 3f)));
    }

    [Fact]
    public void TheMothersPactEndsWhenAModCharacterWalksIn()
    {
        StartAs("steve");
        var level = new GameObject("Campaign_Interlude_Abyss_To_Nest_01_Prison");
        var mother = new GameObject("Denizen_Mother");
        mother.transform.SetParent(level.transform, false);
        mother.AddComponent<DEN_Mother>();
        var zone = new GameObject("Trigger-Mother-IntroRoom");
        zone.transform.SetParent(level.transform, false);
        UT_TriggerZone trigger = zone.AddComponent<UT_TriggerZone>();
        Assert.Contains("[mother] armed", Game.Run(3));
        Assert.False(MotherScene.PactOver);
        var walker = new GameObject("Walker");
        // The Player tag on an ObjectTagger is all that is needed. OnTriggerEnter is called
        // directly instead of waiting for physics.
        walker.AddComponent<ObjectTagger>().tags.Add("Player");
        trigger.OnTriggerEnter(walker.AddComponent<BoxCollider>());
        Assert.True(MotherScene.PactOver);
        UnityEngine.Object.Destroy(level);
    }

    [Fact]
    public void TheMotherTurnsTheEyesOfAClimberWhoComesLookingUpToHerAsSheSpeaks()
    {
        DungeonEntryTests.OwnRun("steve");
        Assert.Contains("[mother] armed", Game.Type("hnr-mother") + Game.Run(90));
        ENT_Player pl = ENT_Player.playerObject;
        pl.transform.rotation = Quaternion.identity;
        // A pitch of −30 degrees looks up. W is then held until she speaks, up to 600 single
        // frames.
        pl.camRoot.transform.localRotation = Quaternion.Euler(-30f, 0f, 0f);
        string log = Game.Type("hold W");
        for (int i = 0; i < 600 && !log.Contains("[mother] she speaks to steve"); i++) log += Game.Run(1);
        Game.Type("release W");
        Assert.Contains("[mother] the climber came to her", log);
        // carried to her trade spot, then held looking 6 m over her while her first line plays
        Game.Run(240);
        // Her position plus 6 up, minus the camera's position, gives the line the camera must look
        // along, to within 2 degrees.
        Vector3 to = UnityEngine.Object.FindObjectOfType<DEN_Mother>().transform.position + Vector3.up * 6f - pl.cam.transform.position;
        Assert.InRange(Vector3.Angle(pl.cam.transform.forward, to), 0f, 2f);
        // The scene is then run to its end, one frame at a time, for up to 3000 frames.
        for (int i = 0; i < 3000 && !log.Contains("[mother] the scene is over"); i++) log += Game.Run(1);
        Assert.Contains("[mother] the scene is over", log);
    }

    [Fact]
    public void TheMassTurnsToSculkInAModRun()
    {
        StartAs("steve");
        // Creating a death floor in a run is enough for it to be found and turned to sculk within
        // 20 frames.
        var floor = new GameObject("DeathFloor").AddComponent<DEN_DeathFloor>();
        string log = Game.Run(20);
        Assert.Contains("[sculk] the Mass: here", log);
        Assert.Contains("[sculk] loaded:", Game.Log);
        Assert.Contains("[sculk] the Mass is sculk", log);
        UnityEngine.Object.Destroy(floor.gameObject);
    }

    [Fact]
    public void TheKingsPullDrawsAStandingClimberWithoutAFall()
    {
        StartAs("derek");
        ENT_Player pl = ENT_Player.playerObject;
        Vector3 at = pl.transform.position;
        // he floats above and ahead of her and pulls her up toward him each frame; his tongue's first lash (3 to 5 s
        // after he comes, at random) is held off past the walk back, as a tongue that has her stops her walk
        string log = Game.Type("hnr-king");
        try
        {
            // nextLash is private, so Traverse sets it 60 s ahead, keeping the tongue from
            // catching her during the test.
            HarmonyLib.Traverse.Create(YellowKing.Current).Field("nextLash").SetValue(Time.time + 60f);
            log += Game.Run(150);
            Assert.Contains("[king] he is here", log);
            Assert.DoesNotContain("[hnr] death screen", log);
            Assert.False(pl.dead);
            Assert.True(Vector3.Distance(pl.transform.position, at) > 0.5f, at + " -> " + pl.transform.position);
            // walking back over a whole pulse of his pull, from a low of it to the next, takes her back: she stands between
            // its peaks, and her walk steers
            float was = YellowKing.GripPulse;
            // Waits, up to 180 frames, for the pulse to rise again while still under 0.05, which
            // is just past a low, before she starts walking back.
            for (int i = 0; i < 180 && !(YellowKing.GripPulse > was && YellowKing.GripPulse < 0.05f); i++)
            {
                was = YellowKing.GripPulse;
                Game.Run(1);
            }
            at = pl.transform.position;
            Game.Type("hold S");
            Game.Run(150);
            Game.Type("release S");
            // Holding S for 150 frames must take her more than 1 back along z against his pull.
            Assert.True(at.z - pl.transform.position.z > 1f, at + " -> " + pl.transform.position);
        }
        finally { YellowKing.Vanish(); }
    }

    [Fact]
    public void TheKingsPullTurnsAStandingClimbersLookUpToHimAndHeComesOnScreen()
    {
        StartAs("derek");
        // standing still, looking ahead; he floats over her head, and the pulses of his pull (one every 2.4 s) turn her
        // look up to him, reached in 6 to 7.5 s
        string log = Game.Type("hnr-king") + Game.Run(540);
        try
        {
            Assert.Contains("[king] he is here", log);
            Vector3 look = ENT_Player.playerObject.cam.transform.forward;
            // A camera forward with y above 0.9 is close to straight up.
            Assert.True(look.y > 0.9f, look.ToString());
            Assert.True(YellowKing.OnScreen);
            Assert.True(YellowKing.Pressure > 0f);
            // sent away while he is seen, he leaves neither his gaze nor his pressure to the next king
            Assert.Contains("He is gone", Game.Type("hnr-king"));
            Assert.False(YellowKing.OnScreen);
            Assert.Equal(0f, YellowKing.Pressure);
        }
        finally { YellowKing.Vanish(); }
    }

    [Fact]
    public void TheKingsPullKeepsTheLookOfAClimberWalkingBackOnHim()
    {
        StartAs("derek");
        ENT_Player pl = ENT_Player.playerObject;
        // out on the floor, she walks back from him as he comes; his tongue is held off, and each pulse of his pull
        // turns her look up to him and settles it there: once up, never down past level while he is over her
        Game.Type("hold W");
        Game.Run(300);
        Game.Type("release W");
        string log = Game.Type("hnr-king");
        try
        {
            HarmonyLib.Traverse.Create(YellowKing.Current).Field("nextLash").SetValue(Time.time + 60f);
            Game.Type("hold S");
            float low = 1f;
            bool up = false;
            for (int i = 0; i < 420; i++)
            {
                log += Game.Run(1);
                // "up" latches the first time the look rises above 0.3. Only from then on is the
                // lowest y tracked, and it must stay above level.
                up |= pl.cam.transform.forward.y > 0.3f;
                if (up) low = Mathf.Min(low, pl.cam.transform.forward.y);
            }
            Assert.Contains("[king] he is here", log);
            Assert.True(low > 0f, "her look went down to " + low);
        }
        finally { Game.Type("release S"); YellowKing.Vanish(); }
    }

    [Fact]
    public void TheKingsTongueHoldsACaughtClimberAndTiresWithoutTakingHer()
    {
        StartAs("derek");
        string log = Game.Type("hnr-king");
        try
        {
            // his next lash is now, till his tongue has her
            for (int i = 0; i < 60 && !log.Contains("[king] his tongue has the climber"); i++)
            {
                // nextLash is forced to 0 every 5 frames, up to 60 times, until the tongue has
                // her.
                HarmonyLib.Traverse.Create(YellowKing.Current).Field("nextLash").SetValue(0f);
                log += Game.Run(5);
            }
            Assert.Contains("[king] his tongue has the climber", log);
            // standing still, she is held at a barnacle's pace for the hold's 2.5 s, and let go out of his reach
            log = Game.Run(160);
            Assert.Contains("[king] his tongue tires and lets go", log);
            Assert.DoesNotContain("[king] he has Derek", log);
            Assert.False(ENT_Player.playerObject.dead);
        }
        finally { YellowKing.Vanish(); }
    }

    [Fact]
    public void AChargedSwingAtTheKingsTongueWhileItHoldsCutsItLoose()
    {
        StartAs("derek");
        ENT_Player pl = ENT_Player.playerObject;
        // the iron pickaxe in the right hand, and a plain swing with it at the floor first, as after mining
        string pick = MinerPickaxe.TierByMcId("iron_pickaxe").obj.itemData.prefabName;
        // Finds the first of the 9 hotbar slots whose first item is the iron pickaxe. The digit
        // key is that index plus 1, and First throws if none holds it.
        Game.Type("key Alpha" + (Enumerable.Range(0, 9).First(i => MinerInv.Slots[i].Count > 0 && MinerInv.Slots[i][0].prefabName == pick) + 1));
        pl.camRoot.transform.localRotation = Quaternion.Euler(80f, 0f, 0f);
        // A quick tap of Mouse1 while looking 80 degrees down is the uncharged swing whose refusal
        // is checked next, and only then is the king called.
        string log = Game.Run(2) + Game.Type("key Mouse1") + Game.Run(2) + Game.Type("hnr-king");
        try
        {
            Assert.Contains("[pickaxe] no bite: swing was not fully charged", log);
            for (int i = 0; i < 900 && !log.Contains("[king] his tongue has the climber"); i++) log += Game.Run(1);
            Assert.Contains("[king] his tongue has the climber", log);
            // charged, then swung looking at the tongue a metre up from her
            Game.Type("hold Mouse1");
            Game.Run(35);
            Transform tongue = YellowKing.Current.GetComponentsInChildren<Transform>().Single(t => t.name == "Tongue_Mesh");
            // Takes the point 1 unit forward of the tongue along its forward, then moves it back
            // toward the tongue's origin by 1; body yaw and camera pitch are then turned to look
            // at it.
            Vector3 to = Vector3.MoveTowards(tongue.TransformPoint(Vector3.forward), tongue.position, 1f) - pl.cam.transform.position;
            pl.transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z));
            pl.camRoot.transform.localRotation = Quaternion.Euler(Mathf.Atan2(-to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg, 0f, 0f);
            Assert.Contains("[king] his tongue is cut loose", Game.Type("release Mouse1"));
        }
        finally { Game.Type("release Mouse1"); YellowKing.Vanish(); }
    }

    [Fact]
    public void TheKingsAttentionBuildsOnD3rLord3OverMinutes()
    {
        StartAs("derek");
        Assert.Contains(MCEffects.EverythingAndNothing, MCEffects.Of(ENT_Player.playerObject));
        // 105 × 60 frames are run. The message on failure prints the state that could hold the
        // attention back.
        string log = Game.Run(105 * 60);
        Assert.True(KingWatch.Attention > 0.49f, $"{KingWatch.Attention} ts {Time.timeScale} dt {Time.deltaTime} paused {CL_GameManager.gMan.isPaused} king {YellowKing.Current} death {KingDeath.Active} arena {EndDimension.ArenaUp}");
        // 105 s of 150 to 210, quickened by 2% for each creature his sight shows (a few, left by earlier tests).
        Assert.InRange(KingWatch.Attention, 0.49f, 0.76f);
        Assert.Matches(@"\[king\] his attention: 25 ?%", log);
        Assert.Matches(@"\[king\] his attention: 50 ?%", log);
        // A new run as another character leaves the attention at 0 even after 600 frames.
        StartAs("steve");
        Game.Run(600);
        Assert.Equal(0f, KingWatch.Attention);
    }

    [Fact]
    public void UsingArmourFromTheHandWearsIt()
    {
        StartAs("steve");
        Item helmet = MCItems.Create("iron_helmet", 1);
        Game.Type("key Alpha3");
        // Alpha3 selects hotbar index 2, since the index is zero-based, and the helmet is put in
        // that slot.
        Assert.Equal(2, MinerInv.Selected);
        Assert.Equal(0, MinerInv.Insert(helmet, 2));
        Game.Run(2);
        Assert.True(MinerInv.HandHolding(helmet) >= 0);
        helmet.Use();
        // Use moves the helmet out of the hand's slot into the armour slot its data names.
        Assert.Contains(helmet, MinerInv.Slots[MCData.Def("iron_helmet").armorSlot]);
        Assert.DoesNotContain(helmet, MinerInv.Slots[MinerInv.Selected]);
    }

    [Fact]
    public void ParticlesLiveTheirTicksAndASceneChangeClearsThem()
    {
        Game.Type("scene Main-Menu");
        // The private static list of live particles is read by reflection, so the counts are
        // compared against what was there before.
        var live = (System.Collections.IList)typeof(MCParticles).GetField("live", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        var frames = new[] { Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 2) };
        int before = live.Count;
        // A 10-tick particle must be gone after 40 frames. A 1000-tick one is cleared by the scene
        // change alone.
        MCParticles.Sprite(frames, Vector3.zero, Vector3.up, 0f, 1f, 10, 0.1f, Color.white);
        Assert.Equal(before + 1, live.Count);
        Game.Run(40);
        Assert.Equal(before, live.Count);
        MCParticles.Sprite(frames, Vector3.zero, Vector3.up, 0f, 1f, 1000, 0.1f, Color.white);
        Game.Type("scene Main-Menu");
        Assert.Equal(0, live.Count);
    }

    [Fact]
    public void CraftingMatchesShapesAnywhereInTheGridMirroredOrNot()
    {
        Game.Boot();
        string I = "iron_ingot", S = "stick", _ = null;
        Assert.Equal("iron_pickaxe", MCRecipes.Match(new[] { I, I, I, _, S, _, _, S, _ }, 3, 3)?.id);
        Assert.Equal("iron_sword", MCRecipes.Match(new[] { _, _, I, _, _, I, _, _, S }, 3, 3)?.id);
        // The same axe shape, mirrored left to right, must match in both directions.
        Assert.Equal("iron_axe", MCRecipes.Match(new[] { I, I, _, I, S, _, _, S, _ }, 3, 3)?.id);
        Assert.Equal("iron_axe", MCRecipes.Match(new[] { _, I, I, _, S, I, _, S, _ }, 3, 3)?.id);
        // Two different plank types in one column still make a stick. Two items on a diagonal, or
        // an empty grid, match nothing.
        Assert.Equal("stick", MCRecipes.Match(new[] { "birch_planks", _, "oak_planks", _ }, 2, 2)?.id);
        Assert.Null(MCRecipes.Match(new[] { I, _, _, S }, 2, 2));
        Assert.Null(MCRecipes.Match(new string[9], 3, 3));
        // A "wk:" prefix names a game item in a recipe; rebar gives an iron nugget.
        MCRecipe rebar = MCRecipes.Match(new[] { "wk:Item_Rebar", _, _, _ }, 2, 2);
        Assert.Equal("iron_nugget", rebar?.result);
    }

    [Fact]
    public void JohnIsCalledIntoARunAndHisDeathIsKeptInTheRun()
    {
        StartAs("steve");
        string said = Game.Type("hnr-john") + Game.Run(5);
        Assert.Contains("John: life 1650 of 1650", said);
        Assert.NotNull(John.Instance);
        // The console marks him dead; this shows in JohnLife and in the run's "hnr-john-hp" game
        // flag. "gone" then removes him.
        Game.Type("hnr-john-hp dead");
        Assert.True(JohnLife.Dead);
        Assert.Equal("dead", CL_GameManager.GetGameFlag("hnr-john-hp").data);
        Game.Type("hnr-john gone");
        Game.Run(2);
        Assert.Null(John.Instance);
    }
}
