// The plug-in's own items (registered at ScanForCosmetics from their placeholder art): each used the way the game
// uses it, through the patched Item/HandItem methods, the console and the ability key.
using System;
using System.Collections.Generic;
using System.Linq;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class ItemsTests
{
    /// <summary>Puts the item in the main hand's slot and lets the inventory hand it over.</summary>
    internal static Item Hold(Item it)
    {
        Assert.NotNull(it);
        int slot = MinerInv.SlotOfHand(MinerInv.MainId);
        MinerInv.Rebuild();
        foreach (Item was in MinerInv.Slots[slot].ToList()) MinerInv.Discard(was);
        MinerInv.Slots[slot].Add(it);
        // RetagAll and Sync follow the Add and then two frames pass. Only after that do the
        // asserts expect a hand to report the item and a HandItem to exist for it.
        MinerInv.RetagAll();
        MinerInv.Sync();
        Game.Run(2);
        Assert.True(MinerInv.HandHolding(it) >= 0, "not in a hand");
        Assert.NotNull(it.GetHandItem());
        return it;
    }

    /// <summary>
    /// Every plug-in item below comes through here: an Item_Object's itemData turned into an Item
    /// with GetClone(null, false).
    /// </summary>
    static Item Make(Item_Object obj) => obj.itemData.GetClone(null, false);

    /// <summary>
    /// Records the log's length, runs the action and cuts from there, so only what the action wrote
    /// is returned. Example: a log of 120 characters that grows to 150 gives back the last 30; an
    /// action that writes nothing gives an empty string.
    /// </summary>
    static string LogOf(Action a)
    {
        int from = Game.Log.Length;
        a();
        return Game.Log.Substring(from);
    }

    [Fact]
    public void HnrPaperGivesOxidesPaper()
    {
        Game.Boot();
        Assert.Contains("[cuprum] Oxide's paper registered", Game.Log);
        // The run is started before the console command is typed, so the paper is given into that
        // run's inventory.
        DungeonEntryTests.OwnRun("steve");
        Assert.Contains("Oxide's paper given", Game.Type("hnr-paper"));
        // CuprumUnlock.Is is the predicate: at least one item in the inventory must match it.
        Assert.Contains(Inventory.instance.GetItems(), CuprumUnlock.Is);
    }

    [Fact]
    public void RedPearlCountsItsUsesDownAndIsNeverCrushed()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Item pearl = Hold(Make(EnderPearl.Obj));
        var hand = (HandItem_BlinkEye)pearl.GetHandItem();
        Vector3 from = pl.transform.position;
        // Use followed by StopUse stands for one press and release. The blink must carry the
        // player more than half a unit.
        pearl.Use();
        hand.StopUse();
        Assert.True((pl.transform.position - from).magnitude > 0.5f);
        // Two uses left after one, and none after two more, which fits a start of 3 with one taken
        // per use.
        Assert.Equal(2, EnderPearl.UsesOf(pearl));
        // Two frames let the hand refresh before the child renderer named "Pearl" is read; the
        // sprite expected with 2 uses left is RedPearl_p2_base.
        Game.Run(2);
        Assert.Equal("RedPearl_p2_base", hand.GetComponentsInChildren<SpriteRenderer>(true).Single(r => r.name == "Pearl").sprite?.name);
        for (int i = 0; i < 2; i++) { pearl.Use(); hand.StopUse(); }
        Assert.Equal(0, EnderPearl.UsesOf(pearl));
        // At zero uses the pearl is still not destroyed.
        Assert.False(pearl.hasBeenDestroyed);
    }

    [Fact]
    public void EyeOfEnderLeapsKeepsItsUsesThenRestsAMinute()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Item eye = Hold(EnderEye.Make());
        var hand = (HandItem_BlinkEye)eye.GetHandItem();
        Vector3 from = pl.transform.position;
        eye.Use();
        hand.StopUse();
        Assert.True((pl.transform.position - from).magnitude > 0.5f);
        // After a leap the uses data string still reads "3". The eye goes on cooldown instead.
        Assert.Equal("3", eye.GetFirstDataStringByType("uses"));
        Assert.True(ItemCooldowns.Cooling(eye));
        from = pl.transform.position;
        eye.Use();
        hand.StopUse();
        // Exact equality: a Use during the cooldown moves the player not at all.
        Assert.Equal(from, pl.transform.position);
    }

    [Fact]
    public void FireworkRocketBoostsForAboutASecondAndSpendsOneOfTheStack()
    {
        DungeonEntryTests.OwnRun("steve");
        Assert.Contains("firework rockets given", Game.Type("hnr-firework"));
        Item rockets = Hold(Make(Firework.Obj));
        // The stack is set to 6, so spending one must leave 5.
        MCItems.SetCount(rockets, 6);
        Vector3 from = ENT_Player.playerObject.transform.position;
        // "launched" is written during Use itself, while "spent" turns up within the next 90
        // frames, after the boost has carried the player more than 3 units.
        Assert.Contains("[firework] launched", LogOf(() => rockets.Use()));
        Assert.Contains("[firework] spent", Game.Run(90));
        Assert.True(Vector3.Distance(from, ENT_Player.playerObject.transform.position) > 3f);
        Assert.Equal(5, MCItems.Count(rockets));
    }

    [Fact]
    public void ArchiesAbilityKeyTakesOutAndPutsAwayHisStaff()
    {
        DungeonEntryTests.OwnRun("archie");
        Assert.False(ArchieStaff.Out);
        // The same key typed twice toggles the staff. The 30 frames between the presses let the
        // first take effect.
        Game.Type("key " + HNRSettings.AbilityKey);
        Assert.True(ArchieStaff.Out);
        Assert.Equal(ArchieStaff.Prefab, ArchieStaff.HeldItem.prefabName);
        Game.Run(30);
        Game.Type("key " + HNRSettings.AbilityKey);
        Assert.False(ArchieStaff.Out);
        Assert.Null(ArchieStaff.HeldItem);
    }

    [Fact]
    public void LehBagOpensItsScreenAndEitherDoublesOrBlowsUp()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Item bag = Hold(Make(LehBag.Obj));
        bag.Use();
        Assert.True(MinerInvUI.Open);
        Assert.Equal("Leh Bag", LehBag.ScreenTitle);
        Game.Type("key Escape");
        Assert.False(MinerInvUI.Open);
        bool hit = false, miss = false;
        // Duplicate is left to chance, so up to 60 tries are made until both a success and a
        // failure have been seen. Health is reset to 100 each time so that the loss is measured
        // from a known value.
        for (int i = 0; i < 60 && !(hit && miss); i++)
        {
            pl.health = pl.maxHealth = 100f;
            var input = new List<Item> { MCItems.Create("diamond") };
            string said = LogOf(() =>
            {
                if (LehBag.Duplicate(input)) hit = true; else miss = true;
            });
            // A try that logged a duplication is not checked further. Any other try must leave the
            // bag cooling and health at 70, which is 100 less 30, to one decimal place.
            if (said.Contains("[lehbag] duplicated: ")) continue;
            Assert.True(LehBag.Cooling);
            Assert.Equal(70f, pl.health, 1);
        }
        Assert.True(hit && miss);
    }

    [Fact]
    public void NetheriteUpgradeOpensTheSmithingScreenAndKeepsWearAndEnchants()
    {
        DungeonEntryTests.OwnRun("steve");
        Item template = Hold(Make(SmithingTemplate.Obj));
        template.Use();
        Game.Run(2);                                  // no smithing table held: the screen stays open all the same
        Assert.True(MinerInvUI.Open);
        Game.Type("key Escape");
        Item helmet = MCItems.Create("diamond_helmet");
        float max = MinerItems.Durability(helmet).Value.max;
        // A quarter of the maximum is spent: with a maximum of 400, mcdur is written as 300. The
        // invariant culture keeps the decimal separator a dot whatever the machine's locale is.
        float spent = max / 4f;
        helmet.SetFirstDataStringsofType("mcdur", (max - spent).ToString(System.Globalization.CultureInfo.InvariantCulture));
        Enchants.Add(helmet, Enchants.Unbreaking);
        Item up = SmithingTemplate.Upgrade(helmet);
        Assert.Equal("netherite_helmet", MCItems.IdOf(up));
        var left = MinerItems.Durability(up).Value;
        Assert.True(left.max > max);
        // The upgrade keeps the amount spent, not the fraction: what is left equals the new,
        // larger maximum minus the same spent amount, to two decimals.
        Assert.Equal(left.max - spent, left.left, 2);
        Assert.Equal(1, Enchants.Level(up, Enchants.Unbreaking));
        // An item that is already netherite cannot be upgraded and gives null.
        Assert.Null(SmithingTemplate.Upgrade(MCItems.Create("netherite_helmet")));
    }

    [Fact]
    public void ARaisedShieldBlocksAHitFromTheFrontOnly()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Item shield = Hold(MCItems.Create("shield"));
        Transform cam = pl.cam.transform;
        var foe = new GameObject("items-foe").AddComponent<GameEntity>();
        try
        {
            pl.health = pl.maxHealth = 100f;
            // the right mouse button, the main hand's, held down
            EngineHost.PressKey(KeyCode.Mouse1);
            // Thirty frames with the button held give the shield time to come up before the first
            // hit.
            Game.Run(30);
            // The foe is placed 2 units along the camera's forward, in front of the player. The
            // block logs its type, Damage returns false and health stays at exactly 100.
            foe.transform.position = cam.position + cam.forward * 2f;
            Assert.Contains("[shield] blocked basic (2)", LogOf(() =>
                Assert.False(pl.Damage(Damageable.DamageInfo.CreateDamageInfo(10f, "basic", null, foe)))));
            Assert.Equal(100f, pl.health);
            // The same hit from 2 units behind the camera is not blocked and takes health.
            foe.transform.position = cam.position - cam.forward * 2f;
            pl.Damage(Damageable.DamageInfo.CreateDamageInfo(10f, "basic", null, foe));
            Assert.True(pl.health < 100f);
        }
        finally { EngineHost.ReleaseKey(KeyCode.Mouse1); UnityEngine.Object.Destroy(foe.gameObject); }
    }

    [Fact]
    public void AnAdaptedHookGoesIntoTheWallAheadOneFromTheStack()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        Item hooks = Hold(Make(AdaptedHook.Obj));
        MCItems.SetCount(hooks, 2);
        Transform cam = pl.cam.transform;
        var wall = new GameObject("items-wall");
        // The wall stands 1 unit ahead and is turned with the camera, so its 3 by 3 face lies
        // across the view and its 0.2 depth runs along it.
        wall.transform.position = cam.position + cam.forward * 1f;
        wall.transform.rotation = cam.rotation;
        wall.AddComponent<BoxCollider>().size = new Vector3(3f, 3f, 0.2f);
        try
        {
            hooks.Use();
            Game.Run(2);
            AdaptedHookHold hold = UnityEngine.Object.FindObjectOfType<AdaptedHookHold>();
            Assert.NotNull(hold);
            Assert.True(Vector3.Distance(hold.transform.position, wall.transform.position) < 1f);
            // Counts every hook left in the inventory that is not destroyed, summing stack counts,
            // so a stack split across items still totals 1 out of the 2.
            Assert.Equal(1, Inventory.instance.GetItems().Where(i => AdaptedHook.Is(i) && !i.hasBeenDestroyed).Sum(MCItems.Count));
            UnityEngine.Object.Destroy(hold.gameObject);
        }
        finally { UnityEngine.Object.Destroy(wall); }
    }

    [Fact]
    public void AnAdaptedHookLaidAtTheWallIsHammeredAndGrabbed()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        // the first level's wall on the left; Steve's pickaxe (the hotbar's first slot) in the right hand
        pl.transform.rotation = Quaternion.Euler(0f, -90f, 0f);
        // The test expects the console's "key" command to pick the hotbar's first slot, the
        // pickaxe, before three hooks are spawned and Mouse0 places one.
        Game.Type("key Alpha1");
        Game.Type("spawnitem Item_AdaptedHook 3");
        Game.Run(2);
        Game.Type("key Mouse0");
        // placed, it clicks with its own clip
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.clip?.name == "hnr_adapted_hook_click");
        CL_Handhold hold = UnityEngine.Object.FindObjectOfType<AdaptedHookHold>().GetComponent<CL_Handhold>();
        try
        {
            // the pickaxe's hold sounds as the blow drives the hook in
            var pick = (HandItem_Melee)pl.hands.Select(h => h.GetHandItem()).First(i => i is HandItem_Melee);
            List<string> knocks = null;
            // The clip names are captured at the moment of the hammer event, because the set is
            // expected to be empty again afterwards. Checking the names later would not see the
            // hook's clips.
            hold.hammerEvent.AddListener(() => knocks = pick.aud?.GetGroup("hit").GetSet("hit-piton").clips.ConvertAll(c => c.name));
            // the pickaxe swung charged at it
            EngineHost.PressKey(KeyCode.Mouse1);
            Game.Run(40);
            EngineHost.ReleaseKey(KeyCode.Mouse1);
            // The charged swing lands on the handhold, not on a block, and the pickaxe logs why it
            // did not bite.
            Assert.Contains("[pickaxe] no bite: target is a creature or a handhold (Item_AdaptedHook_Handhold", Game.Run(2));
            // the hook's own hit clips, for that swing only
            Assert.Equal(Enumerable.Range(1, 6).Select(i => "hnr_adapted_hook_hit" + i), knocks);
            Assert.Empty(pick.aud.GetGroup("hit").GetSet("hit-piton").clips);
            // the right hand freed, then its button held at the hook
            Game.Type("key Alpha8");
            EngineHost.PressKey(KeyCode.Mouse1);
            Game.Run(30);
            Assert.Contains(pl.hands, h => h.handhold == hold);
        }
        finally
        {
            // The button is released and the hotbar set back to slot 1 even if an assert failed,
            // then the placed hook is removed.
            EngineHost.ReleaseKey(KeyCode.Mouse1);
            Game.Run(2);
            Game.Type("key Alpha1");
            UnityEngine.Object.Destroy(hold.gameObject);
        }
    }

    [Fact]
    public void EnchantedFlintLetsAFireballGoThenOnlyFizzlesWhileItCools()
    {
        DungeonEntryTests.OwnRun("steve");
        Item kit = Hold(Make(FlintSteel.Obj));
        Assert.IsType<FlintSteelHand>(kit.GetHandItem());
        // Seventy frames with the button held are enough for the charge to let a fireball go.
        EngineHost.PressKey(KeyCode.Mouse1);
        string said = Game.Run(70);
        EngineHost.ReleaseKey(KeyCode.Mouse1);
        Assert.Contains("[flint] fireball let go", said);
        Assert.True(ItemCooldowns.Cooling(kit));
        // Forty more frames still fall inside the cooldown, so the second full charge must not
        // release one.
        Game.Run(40);
        EngineHost.PressKey(KeyCode.Mouse1);
        said = Game.Run(70);
        EngineHost.ReleaseKey(KeyCode.Mouse1);
        Assert.DoesNotContain("fireball let go", said);
    }

    [Fact]
    public void TheGuideBookOpensFromTheHandAndClosesWhenPutAway()
    {
        DungeonEntryTests.OwnRun("steve");
        Item book = Hold(Make(GuideBook.Obj));
        book.Use();
        Game.Run(1);
        Assert.True(GuideBookUI.Open);
        // Taking the book out of the inventory is enough; three frames later the screen is shut.
        MinerInv.Discard(book);
        Game.Run(3);
        Assert.False(GuideBookUI.Open);
    }

    [Fact]
    public void ChaosWithEveryTrollfaceLostAlwaysMissesAndRests()
    {
        DungeonEntryTests.OwnRun("steve");
        // The console sets every trollface as lost. The finally block sets it back to 0 so the
        // tests after this start with none lost.
        Game.Type("hnr-trolord lost 99");
        try
        {
            Item diamond = MCItems.Create("diamond");
            Assert.False(TrolordChaos.Duplicate(new List<Item> { diamond }));
            Assert.Contains("[trolord] Chaos missed (0", Game.Log);
            // On a miss the item passed in is still destroyed, and the chaos goes on cooldown.
            Assert.True(diamond.hasBeenDestroyed);
            Assert.True(TrolordChaos.Cooling);
        }
        finally { Game.Type("hnr-trolord lost 0"); }
    }

    /// <summary>The run's computer with the disk put in and its contents made, as the game does on inserting it;
    /// returns the file of that name in the disk's folder, as an icon on the computer's screen.</summary>
    static OS_File InsertDisk(Item disk, string file, out OS_Manager os, out string said)
    {
        os = UnityEngine.Object.FindObjectOfType<OS_Manager>();
        Assert.NotNull(os);
        // The computer is made active and the disk added to its list before CreateDiskContents
        // runs, so the contents are built for this disk.
        OS_Manager.activeComputer = os;
        os.diskController.disks.Add(disk);
        // An out parameter cannot be used inside a lambda, so the manager is copied into a local
        // first.
        OS_Manager m = os;
        said = LogOf(() => m.diskController.CreateDiskContents());
        // Searches the children of every desktop file's fileInfo. Last takes the latest-listed
        // match if several folders hold that name, and throws if none does.
        OS_Filesystem.FileInfo info = os.GetFilesystem().desktop.childFiles
            .SelectMany(f => f.fileInfo?.children ?? new List<OS_Filesystem.FileInfo>()).Last(i => i.name == file);
        // The icon is a new GameObject whose OS_File gets its fileInfo and os set by hand instead
        // of coming from the desktop's own icons.
        OS_File icon = new GameObject(file).AddComponent<OS_File>();
        icon.fileInfo = info;
        icon.os = os;
        return icon;
    }

    [Fact]
    public void TheMazeFloppyInAComputerHoldsHelpAndAMazeBasThatErrsThenShowsHisFace()
    {
        DungeonEntryTests.OwnRun("steve");
        OS_File bas = InsertDisk(Make(FloppyMaze.Obj), "maze.bas", out OS_Manager os, out string said);
        Assert.Contains("[floppymaze] in a computer: help.txt (Document), maze.bas", said);
        // The message count taken before opening the file shows that exactly one message is added.
        int before = os.messageManager.messages.Count;
        bas.OpenFile();
        Assert.True(Achievements.Has("maze_read"));
        Assert.Contains("maze.bas could not be run.", os.messageManager.messages.Last().message);
        Assert.Equal(before + 1, os.messageManager.messages.Count);
        // No window is opened on the file; the error message is all that opening it shows.
        Assert.DoesNotContain(os.windows, w => w != null && w.file == bas);
        // Calling the message's closeFunction directly stands in for closing it, which puts the
        // face on the screen.
        Assert.Contains("[floppymaze] his face on the screen", LogOf(() => os.messageManager.messages.Last().closeFunction()));
    }

    [Fact]
    public void TheCommandDiskTakesTheComputerDownForTheRun()
    {
        DungeonEntryTests.OwnRun("steve");
        OS_File trl = InsertDisk(Make(TrollyDisk.Obj), TrollyDisk.FileName, out OS_Manager os, out string said);
        Assert.Contains("[trolly] in a computer: EzyCheatClient.trl (Text File)", said);
        try
        {
            Assert.Contains("[trolly] EzyCheatClient.trl opened: computer ", LogOf(() => trl.OpenFile()));
            Assert.NotNull(os.worldInterface.GetComponent<TrolledPC>());
        }
        finally { Game.Type("hnr-trolly clear"); }
        Game.Run(1);
        Assert.Null(os.worldInterface.GetComponent<TrolledPC>());
    }

    [Fact]
    public void TheSwordPinningWBonesComesOutAsAStoneSwordAfterThreeSecondsHeld()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("steve");
        // The main hand's slot is emptied, as in Hold, but nothing is put in, so the sword can be
        // taken into an empty hand.
        int slot = MinerInv.SlotOfHand(MinerInv.MainId);
        MinerInv.Rebuild();
        foreach (Item was in MinerInv.Slots[slot].ToList()) MinerInv.Discard(was);
        MinerInv.Sync();
        Game.Run(2);
        Assert.Null(MinerInv.HandItem(MinerInv.MainId));
        Transform cam = pl.cam.transform;
        var door = new GameObject("items-door");
        try
        {
            // the door 2.2 ahead: the hilt sticks out of it towards the player
            Assert.True(WBones.PinAt(door.transform, cam.position + cam.forward * 2.2f, -cam.forward));
            EngineHost.PressKey(KeyCode.Mouse1);
            // After 120 frames with the button held the sword is not yet out. By 240 frames it is,
            // and the hand then holds the stone sword's prefab.
            string said = Game.Run(120);
            Assert.DoesNotContain("[wbones] the sword out", said);
            said = Game.Run(120);
            EngineHost.ReleaseKey(KeyCode.Mouse1);
            Assert.Contains("[wbones] the sword out: he falls", said);
            Assert.Equal(MinerPickaxe.TierByMcId("stone_sword").obj.itemData.prefabName, MinerInv.HandItem(MinerInv.MainId)?.prefabName);
        }
        finally { EngineHost.ReleaseKey(KeyCode.Mouse1); UnityEngine.Object.Destroy(door); }
    }

    [Fact]
    public void GrippingWBonesSwordFromStandingLeavesThePlayerOnTheFloor()
    {
        DungeonEntryTests.OwnRun("steve");
        Game.Type("hnr-loadlevels M1_Silos_Storage_01");
        Game.Run(30);
        Assert.Contains("W. Bones pinned at his place", Game.Type("hnr-wbones"));
        ENT_Player pl = ENT_Player.playerObject;
        float feet = pl.transform.position.y;
        // looking down at the hilt, 1.5 up and 2 ahead, with the empty left hand's button held
        Collider hilt = UnityEngine.Object.FindObjectsOfType<PinnedSword>().Select(s => s.GetComponent<Collider>())
            .OrderBy(c => Vector3.Distance(c.bounds.center, pl.transform.position)).First();
        Vector3 to = hilt.bounds.center - pl.cam.transform.position;
        // Only the camera's pitch is set, to atan2 of the drop over the level distance: a hilt 1.5
        // below the camera and 2 away gives about 36.9 degrees, a downward look. Yaw is left as it
        // is.
        pl.camRoot.transform.localRotation = Quaternion.Euler(Mathf.Atan2(-to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg, 0f, 0f);
        Game.Type("hold Mouse0");
        try
        {
            Game.Run(30);
            Assert.Same(hilt.GetComponent<CL_Handhold>(), pl.hands[0].handhold);
            // Gripping may lift the player, but it must never drop them more than 0.05 below where
            // their feet stood.
            Assert.True(pl.transform.position.y > feet - 0.05f, pl.transform.position + " from " + feet);
        }
        finally { Game.Type("release Mouse0"); }
    }

    [Fact]
    public void AnEnchantedBookLyingNearArchieRisesAsHisAltarButNotNearAnother()
    {
        // The same book is tried near both characters. The rise is expected for "archie" only.
        foreach (string who in new[] { "steve", "archie" })
        {
            ENT_Player pl = DungeonEntryTests.OwnRun(who);
            Item book = Enchants.CreateBook("sharpness");
            Vector3 at = pl.transform.position + pl.transform.forward * 2f;
            book.PlaceInWorld(at, true);
            Item_Object lying = book.GetDropObject(true);
            Assert.NotNull(lying.GetComponent<ArchieTome>());
            lying.transform.position = at;
            string said = Game.Run(90);
            Assert.Equal(who == "archie", said.Contains("[archie] a book rises as his altar"));
            // Near "archie" the book rises 0.7 above where it was laid; near the other character
            // it stays at that height. Both are checked to one decimal.
            Assert.Equal(who == "archie" ? at.y + 0.7f : at.y, lying.transform.position.y, 1);
            UnityEngine.Object.Destroy(lying.gameObject);
        }
    }

    [Fact]
    public void AGameTrinketShowsItsTrinketsIconInTheInventory()
    {
        Game.Boot();
        // A game trinket item is built from its asset by name and must get the icon named for its
        // trinket.
        Item it = Make(CL_AssetManager.GetAssetGameObject("Item_Trinket_Headlamp", "").GetComponent<Item_Object>());
        Assert.Equal("trinket_Trinket_Headlamp_Icon", MinerItems.Icon(it)?.name);
    }
}
