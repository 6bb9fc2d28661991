// Starting a character's run, the dev console's End, quick
// fight and storm commands, and the rules and error paths they rest on.
using System.Linq;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class CharacterRunTests
{
    /// <summary>
    /// Looks a character up by id; Find returns null when no character has that id.
    /// </summary>
    static HNRCharacters.Character Who(string id) => HNRCharacters.All.Find(c => c.id == id);

    /// <summary>A fresh run of the campaign as a character, started the way the menu does.</summary>
    static string RunAs(string id)
    {
        Game.Boot();
        Game.Type("scene Main-Menu");
        int from = Game.Log.Length;
        // Starts the Campaign gamemode as that character the way the menu does, then runs 10
        // frames so the new scene sets up.
        HNRStart.Start(CL_AssetManager.GetGamemodeAsset("Campaign", ""), Who(id));
        Game.Run(10);
        // The log is read from the offset taken before Start, so the result holds only this run's
        // start-up output.
        return Game.Log.Substring(from);
    }

    [Fact]
    public void StartingARunAsACharacterMakesThePlayerThatCharacter()
    {
        string log = RunAs("alex");
        Assert.Contains("[hnr] new world: Campaign as Alex", log);
        Assert.NotNull(ENT_Player.playerObject);
        Assert.Equal("alex", HNRCharacters.IdOf(ENT_Player.playerObject));
        Assert.Equal("alex", CL_GameManager.GetGameFlag(HNRStart.WhoFlag)?.data);
        // The ?? supplies an empty list so the check does not receive null when the Campaign has
        // no trinket list.
        Assert.DoesNotContain("Trinket_Alex", StatManager.saveData.GetGamemodeTrinkets("Campaign") ?? new System.Collections.Generic.List<string>());
        Assert.True(HnrMachines.Run);
    }

    [Fact]
    public void EndCommandTakesThePlayerIntoTheEnd()
    {
        RunAs("steve");
        // The command's reply and the log of the next 40 frames are joined, so the message may
        // come from either.
        string log = Game.Type("hnr-end") + Game.Run(40);
        Assert.Contains("[end] the climber is in the End", log);
        Assert.True(EndDimension.Inside);
        // Arriving means standing within 100 units of the End's TopCentre.
        Assert.True(Vector3.Distance(ENT_Player.playerObject.transform.position, EndDimension.TopCentre) < 100f);
        // A second hnr-end while already inside is refused.
        Assert.Contains("hnr-end: already there", Game.Type("hnr-end"));
    }

    [Fact]
    public void AClimberWhoStepsOffTheEndsIslandFallsIntoTheVoidWhichHurts()
    {
        RunAs("steve");
        Game.Type("hnr-end");
        Game.Run(40);
        ENT_Player pl = ENT_Player.playerObject;
        // backwards off the island's rim behind the arrival, and down
        Game.Type("hold S");
        Game.Run(120);
        Game.Type("release S");
        Game.Run(240);
        // The message gives the player's position and the void height if the player has not
        // dropped below VoidY.
        Assert.True(pl.transform.position.y < EndDimension.VoidY, pl.transform.position + " above " + EndDimension.VoidY);
        Assert.True(pl.health < pl.maxHealth);
    }

    [Fact]
    public void TheFirstHoldOnTheEndsPillarIsGrippedWhileTheButtonIsHeld()
    {
        RunAs("steve");
        Game.Type("hnr-end");
        Game.Run(40);
        ENT_Player pl = ENT_Player.playerObject;
        // up to the pillar ahead, looking down at the first hold on its face
        foreach (string line in new[] { "hold W", "wait 120", "release W", "wait 5" })
            Game.Type(line);
        // The camera is pitched 43 degrees down toward the hold at the pillar's foot.
        pl.camRoot.transform.localRotation = Quaternion.Euler(43f, 0f, 0f);
        Game.Type("hold Mouse0");
        Game.Run(5);
        Assert.Equal(ENT_Player.InteractType.HOLD, pl.hands[0].interactState);
        Game.Type("release Mouse0");
        // The grip ends on the release itself, with no frame run in between.
        Assert.Equal(ENT_Player.InteractType.None, pl.hands[0].interactState);
    }

    /// <summary>Up the -z face of the End's pillar from its foot, a row at a time, this far along it: each row gripped by
    /// the free hand (the left first), the other let go.</summary>
    static void HandOverHand(ENT_Player pl, params float[] along)
    {
        for (int row = 1; row <= along.Length; row++)
        {
            // The target is one hold: along the pillar by the given offset, just under the row's
            // height, on the face at z -9.66, taken relative to the camera.
            Vector3 to = EndDimension.At(along[row - 1], row - 0.05f, -9.66f) - pl.cam.transform.position;
            // Turns the body toward the target on the flat only, and leaves the pitch to the
            // camera below.
            pl.transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z));
            // The camera pitch is atan2 of -height over flat distance, so a target above looks up
            // with a negative angle; a target 1 up and 1 away gives -45 degrees.
            pl.camRoot.transform.localRotation = Quaternion.Euler(Mathf.Atan2(-to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg, 0f, 0f);
            // Row 1 holds Mouse0 and releases Mouse1, row 2 holds Mouse1 and releases Mouse0, and
            // so on, so the newly gripping hand takes hold 3 frames before the other lets go.
            Game.Type("hold Mouse" + (1 - row % 2));
            Game.Run(3);
            Game.Type("release Mouse" + row % 2);
            Game.Run(60);
        }
    }

    [Fact]
    public void TheEndsPillarIsClimbedHandOverHandToTheSillOfItsFirstAlcoveAndOverItIntoIt()
    {
        RunAs("steve");
        Game.Type("key Alpha8");
        Game.Type("hnr-end");
        Game.Run(40);
        ENT_Player pl = ENT_Player.playerObject;
        foreach (string line in new[] { "hold W", "wait 120", "release W", "wait 5" })
            Game.Type(line);
        // rows 1 to 4, then the sill along the lip of the first alcove's floor (row 5), which has no hold above it
        HandOverHand(pl, 0f, 1f, 0f, -1f, 0f);
        // The held point is measured in the pillar root's space and divided by EndDimension.B, so
        // it must round to row 5, the sill.
        Assert.Equal(5f, Mathf.Round(EndDimension.Root.InverseTransformPoint(pl.hands[0].holdTarget.position).y / EndDimension.B));
        string log = Game.Type("hold W") + Game.Run(80) + Game.Type("release W");
        Game.Type("release Mouse0");
        Assert.Contains("[end] milestone 1:", log);
        // After walking over the sill, the feet must stand between 4.95 and 5.1 rows up, on the
        // alcove's floor.
        Assert.InRange(EndDimension.Root.InverseTransformPoint(EndDimension.Feet(pl)).y / EndDimension.B, 4.95f, 5.1f);
        // Both hands must be free once the climber is in the alcove.
        Assert.All(pl.hands, h => Assert.Equal(ENT_Player.InteractType.None, h.interactState));
    }

    [Fact]
    public void AClimberFallingPastTheIslandsRimWithTheButtonHeldCatchesTheFirstHoldUnderItAndHangsBeneathIt()
    {
        RunAs("steve");
        Game.Type("hnr-end");
        Game.Run(160);
        ENT_Player pl = ENT_Player.playerObject;
        // just past the rim on the -x side, where the row of holds under the island starts, facing in and looking up
        EndDimension.Stand(pl, EndDimension.At(-17f, 0f, 0f), Vector3.right);
        // A pitch of -40 looks up, toward the holds under the rim.
        pl.camRoot.transform.localRotation = Quaternion.Euler(-40f, 0f, 0f);
        Game.Type("hold Mouse0");
        Game.Run(60);
        Assert.Equal(ENT_Player.InteractType.HOLD, pl.hands[0].interactState);
        // The caught hold must lie below the island root's height, under the island.
        Assert.True(pl.hands[0].holdTarget.position.y < EndDimension.Root.position.y);
        // under the island's underside, in from its rim, not pressed up against it beside the hold
        Assert.True(pl.transform.position.x > EndDimension.At(-16.5f, 0f, 0f).x, pl.transform.position.ToString());
        Game.Type("release Mouse0");
    }

    [Fact]
    public void QuickFightReleasesAHerobrineThatMovesEveryFrame()
    {
        RunAs("steve");
        ENT_Player pl = ENT_Player.playerObject;
        // his rage's blows (40 each) no longer throw the climber out of reach: kept alive to ask again
        pl.godMode = true;
        try
        {
            string log = Game.Type("hnr-quick-fight") + Game.Run(200);
            Assert.Contains("[hnr] quick fight: Herobrine at them", log);
            // Single demands exactly one live raging Herobrine; it throws if there are none or
            // more than one.
            Herobrine h = HerobrineManager.All.Single(x => x != null && x.rage);
            Vector3 was = h.transform.position;
            Game.Run(30);
            // Over 30 frames the raging Herobrine must have moved from where he stood.
            Assert.NotEqual(was, h.transform.position);
            Assert.Contains("hnr-quick-fight: the arena is up already", Game.Type("hnr-quick-fight"));
        }
        finally { pl.godMode = false; }
    }

    [Fact]
    public void StormCommandRaisesAWitherStormThatMovesEveryFrame()
    {
        RunAs("steve");
        string log = Game.Type("hnr-storm") + Game.Run(80);
        Assert.Contains("[storm] rising out of the arena", log);
        WitherStorm ws = WitherStorm.Current;
        Assert.NotNull(ws);
        Vector3 was = ws.transform.position;
        Game.Run(30);
        Assert.NotEqual(was, ws.transform.position);
        Assert.Contains("hnr-storm: the storm is here already", Game.Type("hnr-storm"));
    }

    [Fact]
    public void StormConsoleClampsItsLifeAndRefusesUnknownOrders()
    {
        RunAs("steve");
        // A life order with no storm present is refused.
        Assert.Contains("hnr-storm: there is no storm", Game.Type("hnr-storm life 5"));
        Game.Type("hnr-storm");
        Game.Run(80);
        WitherStorm ws = WitherStorm.Current;
        // A negative life is clamped up to 1.
        Game.Type("hnr-storm life -3");
        Assert.Equal(1f, ws.life);
        // An unknown order gets the usage line back.
        Assert.Contains("hnr-storm [attack", Game.Type("hnr-storm attack stun"));
        Game.Type("hnr-storm kill");
        // Kill must leave the same storm object dead.
        Assert.True(ws.Dead);
    }

    [Fact]
    public void EndLightCommandsTuneTheEndsLightsAndKeepAnUnreadableRange()
    {
        RunAs("steve");
        // Both End-only commands refuse while the player is outside the End.
        Assert.Contains("hnr-endtop: not in the End", Game.Type("hnr-endtop"));
        Assert.Contains("hnr-endarena: be in the End", Game.Type("hnr-endarena"));
        Game.Type("hnr-end");
        Game.Run(40);
        Game.Type("hnr-endlight 8 40");
        // A tuple compares intensity and range together.
        Assert.Equal((8f, 40f), (EndDimension.LightIntensity, EndDimension.LightRange));
        float range = EndDimension.FillRange;
        // The comma is read as a decimal point, giving 6.5, and the unreadable x leaves the fill
        // range as it was before the command.
        Game.Type("hnr-endfill 6,5 x");
        Assert.Equal((6.5f, range), (EndDimension.FillIntensity, EndDimension.FillRange));
        Assert.Contains("hnr-endtop: on the top", Game.Type("hnr-endtop"));
        // These last two commands set the End's lights to other values once the checks are done.
        Game.Type("hnr-endlight 1.1 34");
        Game.Type("hnr-endfill 0.45 11");
    }

    [Fact]
    public void TheBazaarCounterHasAnEmeraldSlotTakingWhatTheEmeraldDeposits()
    {
        RunAs("steve");
        string log = Game.Type("hnr-bazaar") + Game.Run(60);
        EmeraldSlot slot = Object.FindObjectOfType<EmeraldSlot>();
        Assert.True(slot != null, log);
        // The emerald's hand item must have exactly one Deposit module, and the slot's tagger must
        // carry only that module's tag.
        var deposit = Emeralds.Emerald.itemData.handItemAsset.interactionModules.Single(m => m.interactionType == Item_InteractionModule.InteractionType.Deposit);
        Assert.Equal(new[] { deposit.interactionTag }, slot.GetComponent<ObjectTagger>().tags);
    }

    [Fact]
    public void ABazaarsVoidIsMadeFromItsDoorsSeed()
    {
        RunAs("steve");
        string log = Game.Type("hnr-bazaar") + Game.Run(5);
        // The expected line is built from the seed of the BazaarDoor found in the scene, so the
        // void must come from that door's own seed.
        Assert.Contains($"[bazaar] its void made (seed {Object.FindObjectOfType<BazaarDoor>().Seed})", log);
    }

    [Fact]
    public void LoadLevelsWithoutLevelsPrintsItsUsage()
    {
        RunAs("steve");
        Assert.Contains("hnr-loadlevels <level> [level ...]", Game.Type("hnr-loadlevels"));
    }

    [Fact]
    public void DeathInACharactersRunShowsTheDeathScreenWithItsCause()
    {
        RunAs("steve");
        // The console kill names Herobrine, and its cause must appear on the death screen.
        string log = Game.Type("kill herobrine") + Game.Run(5);
        Assert.Contains("[hnr] death screen: Steve was slain by Herobrine", log);
        Assert.True(HNRDeath.Showing);
    }

    [Fact]
    public void ConsoleHerobrineSpawnsOnceAtATime()
    {
        RunAs("steve");
        Assert.Contains("Spawned 1 Herobrine.", Game.Type("spawnentity Denizen_Herobrine"));
        Assert.Contains("Herobrine is already here.", Game.Type("spawnentity Denizen_Herobrine"));
    }

    [Fact]
    public void HerobrinesBlowKnocksTheClimberAFewBlocksAndHeStaysOnTheLevel()
    {
        RunAs("steve");
        ENT_Player pl = ENT_Player.playerObject;
        Game.Type("spawnentity Denizen_Herobrine");
        Vector3 at = pl.transform.position;
        // Runs single frames, up to 1200, until the blow is logged; at is updated only on frames
        // with no blow, so it keeps the position from the frame just before the strike.
        for (int i = 0; i < 1200 && !Game.Run(1).Contains("[herobrine] struck the climber"); i++) at = pl.transform.position;
        // one blow: he goes, and the climber comes down on the level (or on the radio behind)
        HerobrineManager.DespawnAll(true);
        Game.Run(120);
        Vector3 to = pl.transform.position;
        // The flat knock-back must lie between 0.3 and 8 units.
        Assert.InRange(new Vector2(to.x - at.x, to.z - at.z).magnitude, 0.3f, 8f);
        // The climber must not have dropped more than half a unit below the start and must be
        // standing on ground.
        Assert.True(to.y > at.y - 0.5f && pl.IsGrounded(true), at + " -> " + to);
    }

    [Fact]
    public void AConsoleSkeletonSeesTheClimberAndShootsHim()
    {
        RunAs("steve");
        Assert.Contains("Spawned 1 mob(s).", Game.Type("spawnentity Denizen_Skeleton"));
        Assert.Contains("[herobrine] arrow struck the climber", Game.Run(300));
    }

    [Fact]
    public void AnArrowReachingTheClimberInALongFrameStrikesHimOnce()
    {
        RunAs("steve");
        Assert.True(HerobrineBow.Load());
        Vector3 body = ENT_Player.playerObject.cCon.bounds.center;
        // The arrow starts one unit behind the body's centre on z and flies forward at 0.5 per
        // tick toward it.
        HerobrineArrow.Shoot(null, body - Vector3.forward, Vector3.forward * 0.5f, false, 0);
        // a frame of 0.2 s runs the arrow's four ticks at once
        float frame = EngineHost.FrameDelta;
        // The frame length is saved and restored in finally, so the long frame never outlasts this
        // single step.
        EngineHost.FrameDelta = 0.2f;
        string said;
        try { said = Game.Run(1); }
        finally { EngineHost.FrameDelta = frame; }
        // Regex.Matches counts every hit in the frame's log, and there must be exactly one.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(said, "arrow struck the climber"));
    }

    [Fact]
    public void BazaarCommandOpensTheVoidOnlyInACharactersRun()
    {
        Game.Type("scene Main-Menu");
        // Ends the character session so that play starts an ordinary run, in which the bazaar
        // command is refused.
        HNRStart.EndSession();
        Game.Type("play");
        Assert.Contains("Only in a", Game.Type("hnr-bazaar"));
        RunAs("steve");
        Assert.Contains("Into a bazaar's void.", Game.Type("hnr-bazaar") + Game.Run(30));
    }

    [Fact]
    public void LocationCommandAppendsTheSpotToItsFile()
    {
        RunAs("steve");
        string file = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "hnr_locations.jsonl");
        // Lines are counted before the command, as 0 when the file does not exist yet, so the
        // check below holds whether earlier runs left lines or not.
        int before = System.IO.File.Exists(file) ? System.IO.File.ReadAllLines(file).Length : 0;
        Game.Type("hnr-location here");
        string last = System.IO.File.ReadAllLines(file).Last();
        Assert.Equal(before + 1, System.IO.File.ReadAllLines(file).Length);
        Assert.Contains("\"label\":\"here\"", last);
        // The appended line must also have been copied to the system clipboard.
        Assert.Equal(last, GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void MarkCommandSealsEveryCharacterAndClearCommandTakesThemOff()
    {
        RunAs("steve");
        Game.Type("hnr_mark john_slain hardcore");
        // The mark is set during Steve's run but must show on Alex as well, because it seals every
        // character.
        Assert.Contains("john_slain@hardcore", HNRCharacters.MarksOf("alex"));
        Game.Type("hnr_marks_clear");
        // The ?? stands in an empty list in case clearing leaves Alex with no marks at all.
        Assert.DoesNotContain("john_slain@hardcore", HNRCharacters.MarksOf("alex") ?? new System.Collections.Generic.List<string>());
    }

    [Fact]
    public void AnIslandThatCouldNotMoveOutOfTheSaveKeepsWhatIsBuiltOnItAtTheNextLoad()
    {
        Game.Boot();
        // Traverse reaches HNRCharacters' private static fields: the loaded islands and the cached
        // save.
        var chars = HarmonyLib.Traverse.Create(typeof(HNRCharacters));
        var islands = chars.Field("islands").GetValue<System.Collections.Generic.Dictionary<string, HNRCharacters.Hub>>();
        string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "HerobrineNotRemoved"), file = System.IO.Path.Combine(dir, "hnr.json");
        string island = System.IO.Path.Combine(dir, "islands", "isle_test.json");
        // Saving the ender chest and flushing makes sure hnr.json exists on disk with current
        // content before it is edited.
        HNRCharacters.SaveEnderChest(HNRCharacters.EnderChestSaved);
        HNRCharacters.FlushWrites();
        // an island still kept in hnr.json, whose own file can't be written at this load
        var json = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(file));
        // Puts an island named isle_test with one stone block into hnr.json's hubs.
        json["hubs"] = Newtonsoft.Json.Linq.JObject.Parse("{\"isle_test\": {\"blocks\": [\"0,0,0,stone\"]}}");
        System.IO.File.WriteAllText(file, json.ToString());
        // A directory at the island's own file path stops that file from being written during this
        // load.
        System.IO.Directory.CreateDirectory(island);
        try
        {
            // Clearing the cached save makes the next HubOf read hnr.json again.
            chars.Field("save").SetValue(null);
            HNRCharacters.HubOf("isle_test");
            // Once the island has loaded with its file blocked, the directory is removed, and the
            // new block is saved to disk.
            System.IO.Directory.Delete(island);
            HNRCharacters.HubOf("isle_test").blocks.Add("1,1,1,stone");
            HNRCharacters.SaveHub("isle_test");
            HNRCharacters.FlushWrites();
            // the next start reads the save and the island again
            chars.Field("save").SetValue(null);
            islands.Remove("isle_test");
            Assert.Contains("1,1,1,stone", HNRCharacters.HubOf("isle_test").blocks);
        }
        finally
        {
            // The directory, the island file and its .bak and .tmp are removed; File.Delete does
            // not throw when a file is absent.
            if (System.IO.Directory.Exists(island)) System.IO.Directory.Delete(island);
            foreach (string f in new[] { island, island + ".bak", island + ".tmp" }) System.IO.File.Delete(f);
            islands.Remove("isle_test");
        }
    }

    /// <summary>A left click at a point of the menu's GUI (1920x1080 drawn at scale 4, so 480x270), then
    /// the frames for the page's fade.</summary>
    static string Click(float x, float y)
    {
        // GUI coordinates are scaled by 4 and y is flipped, because the screen counts from the
        // bottom; Click(240, 145) moves the mouse to 960, 500.
        EngineHost.MoveMouse(new Vector2(x * 4f, 1080f - y * 4f));
        EngineHost.Click(0);
        return Game.Run(60);
    }

    [Fact]
    public void TheMenusNewWorldPagesStartACampaignRunAsTheSelectedCharacter()
    {
        Game.Boot();
        Game.Type("scene Main-Menu");
        HNRStart.ForgetSavedRuns();
        HNRCharacters.Selected = Who("alex");
        HNRMenu.OpenOnTitle = true;
        Game.Run(120);
        Assert.True(HNRMenu.TitleUp);
        Click(240f, 145f);                                   // New World
        M_Gamemode campaign = CL_AssetManager.GetGamemodeAsset("Campaign", "");
        // Checked before the world is chosen, because a saved Campaign brings up a start-over
        // prompt that needs one more click.
        bool saved = HNRStart.HasSave(campaign);
        Click(240f, 55f);                                    // the first world of the Campaign tab
        if (saved) Click(160f, 151f);                        // Yes, start over
        Click(160f, 228f);                                   // Normal, Next
        string log = Click(160f, 250f);                      // no curses, Start
        Assert.Contains("[hnr] new world: Campaign as Alex", log);
        Game.Run(10);
        Assert.Equal("alex", HNRCharacters.IdOf(ENT_Player.playerObject));
        // A null ForRun is treated as true, so the assertion fails unless ForRun is set to false.
        Assert.False(RunMode.ForRun ?? true);
    }

    [Fact]
    public void TheRagesLifeIsSetFromTheConsoleOnlyOnceHeIsVulnerable()
    {
        RunAs("steve");
        // Before the arena exists, the life command is refused.
        Assert.Contains("Only with the arena's Herobrine", Game.Type("hnr-herobrine-life 50"));
        Game.Type("hnr-quick-fight");
        Game.Run(200);
        Herobrine h = HerobrineManager.All.Single(x => x != null && x.rage);
        Assert.Contains("Herobrine at 50% of his life.", Game.Type("hnr-herobrine-life 50"));
        // The value is compared to three decimal places against half of RageLife.
        Assert.Equal(h.RageLife * 0.5f, h.rageLife, 3);
        // 400 percent is clamped to 100.
        Assert.Contains("Herobrine at 100% of his life.", Game.Type("hnr-herobrine-life 400"));
        Assert.Contains("hnr-herobrine-life <percent>", Game.Type("hnr-herobrine-life half"));
    }

    [Fact]
    public void AFaceInACharactersRunGivesWayToHerobrine()
    {
        RunAs("steve");
        var face = new GameObject("Denizen_Face").AddComponent<DEN_Face>();
        face.transform.position = ENT_Player.playerObject.transform.position + Vector3.forward * 20f;
        string log = Game.Run(2);
        Assert.Contains("[herobrine] herobrine spawned at", log);
        // Unity's equality counts a destroyed object as null, so this checks that the face was
        // removed.
        Assert.True(face == null);
        Assert.Contains(HerobrineManager.All, x => x != null && !x.rage);
    }

    [Fact]
    public void ScriptedNonlethalBlowsNeverKillInACharactersRun()
    {
        RunAs("steve");
        ENT_Player pl = ENT_Player.playerObject;
        var blow = new GameObject("Crusher").AddComponent<UT_DamagePlayer>();
        blow.type = "crush_nonlethal";
        // A blow of ten times the player's full health, which a nonlethal type must still survive.
        blow.DamagePlayer(pl.maxHealth * 10f);
        Assert.False(pl.dead);
        Assert.Contains("[blow] a scripted blow (Crusher, ", Game.Log);
        // The same blow typed plain crush kills.
        blow.type = "crush";
        blow.DamagePlayer(pl.maxHealth * 10f);
        Assert.True(pl.dead);
    }

    [Fact]
    public void PauseInACharactersRunOpensTheOwnPauseScreenInsteadOfTheGames()
    {
        RunAs("steve");
        Game.Type("pause");
        Assert.True(HNRPause.Open);
        // The game's own pause menu must stay inactive while the mod's pause screen is open.
        Assert.False(CL_GameManager.gMan.pauseMenu.activeSelf);
        Game.Type("pause");
        Assert.False(HNRPause.Open);
    }

    [Fact]
    public void AnInterludeCardRunsItsNextStepAfterItsSeconds()
    {
        Game.Boot();
        bool ran = false;
        // The card lasts 1 second; its next step must not have run after 30 frames but must have
        // run by 90.
        HNRInterlude.Show("MORE SOON", 1f, () => ran = true);
        Assert.Contains("[hnr] interlude: MORE SOON", Game.Log);
        Game.Run(30);
        Assert.False(ran);
        Game.Run(60);
        Assert.True(ran);
    }

    [Fact]
    public void ASavedRunIsFoundUnderItsCharacterAndContinuedAsThem()
    {
        RunAs("alex");
        Game.Type("save");
        M_Gamemode campaign = CL_AssetManager.GetGamemodeAsset("Campaign", "");
        HNRStart.Saved saved = HNRStart.SavedRun(campaign);
        Assert.Equal("alex", saved.who.id);
        Game.Type("scene Main-Menu");
        int from = Game.Log.Length;
        HNRStart.Continue(saved);
        Game.Run(10);
        Assert.Contains("[hnr] continuing: Campaign as Alex", Game.Log.Substring(from));
        Assert.Equal("alex", HNRCharacters.IdOf(ENT_Player.playerObject));
        // ForgetSavedRuns returns how many saved runs it dropped, and only the one saved here
        // should remain.
        Assert.Equal(1, HNRStart.ForgetSavedRuns());
    }

    [Fact]
    public void TheLegendReturnsToTheTitleOnceItsTextHasGoneBy()
    {
        Game.Boot();
        Game.Type("scene Main-Menu");
        HNRStart.ForgetSavedRuns();
        HNRMenu.OpenOnTitle = true;
        Game.Run(120);
        Click(240f, 217f);                                   // Legend
        Assert.False(HNRMenu.TitleUp);
        // Space and left control are held while up to 60 batches of 60 frames run, stopping as
        // soon as the title is back; both keys are released in finally.
        EngineHost.PressKey(KeyCode.Space);
        EngineHost.PressKey(KeyCode.LeftControl);
        try { for (int i = 0; i < 60 && !HNRMenu.TitleUp; i++) Game.Run(60); }
        finally { EngineHost.ReleaseKey(KeyCode.Space); EngineHost.ReleaseKey(KeyCode.LeftControl); }
        Assert.True(HNRMenu.TitleUp);
        Game.Type("key Escape");
        Game.Run(60);
    }

    [Fact]
    public void TheMenuHoldsTheTitleScreensSoundAndEscapeLetsItGo()
    {
        Game.Boot();
        Game.Type("scene Main-Menu");
        HNRStart.ForgetSavedRuns();
        HNRMenu.OpenOnTitle = true;
        Game.Run(120);
        Assert.True(HNRMenu.TitleUp);
        Assert.True(AudioListener.pause);
        Game.Type("key Escape");
        Game.Run(60);
        Assert.False(HNRMenu.TitleUp);
        Assert.False(AudioListener.pause);
    }

    [Fact]
    public void SettingsKeepTheAbilityKeyAndNameKeysForPeople()
    {
        Game.Boot();
        KeyCode was = HNRSettings.AbilityKey;
        HNRSettings.SetAbilityKey(KeyCode.G);
        // The key is stored as its int value under the PlayerPrefs key hnr.abilitykey.
        Assert.Equal((int)KeyCode.G, PlayerPrefs.GetInt("hnr.abilitykey", 0));
        Assert.Equal(KeyCode.G, HNRSettings.AbilityKey);
        // The key the test found is put back.
        HNRSettings.SetAbilityKey(was);
        Assert.Equal("Left Shift", HNRSettings.KeyName(KeyCode.LeftShift));
        Assert.Equal("Button 4", HNRSettings.KeyName(KeyCode.Mouse3));
    }

    [Fact]
    public void AFreshRunGetsItsOwnIdAndClearsTheMinesFlag()
    {
        RunAs("steve");
        string first = CL_GameManager.GetGameFlag("hnr_run").data;
        // The run flag must be 32 lowercase hex digits, a pipe, then digits and dots.
        Assert.Matches("^[0-9a-f]{32}\\|[0-9.]+$", first);
        Assert.Equal("", CL_GameManager.GetGameFlag("hnr_mines").data);
        RunAs("steve");
        // A second fresh run must get a different flag.
        Assert.NotEqual(first, CL_GameManager.GetGameFlag("hnr_run").data);
    }

    [Fact]
    public void AFillBlockStandsInTheAirUntilItBreaksAtTenSeconds()
    {
        RunAs("admin");
        // The block is made 30 units above the player, which puts it in the air.
        FillBlock b = FillBlock.Make(ENT_Player.playerObject.transform.position + Vector3.up * 30f, 1f, 0f);
        // After 300 frames it still stands; after 630 frames in all it is gone.
        Game.Run(300);
        Assert.True(b != null && b.gameObject.activeSelf);
        Game.Run(330);
        Assert.True(b == null);
    }

    [Fact]
    public void AGlitchedItemIsTaggedAndBound()
    {
        Game.Boot();
        Item it = MCItems.Create("iron_ingot", 1);
        // Mark returns the same item it was given.
        Assert.Same(it, Glitched.Mark(it));
        Assert.True(Glitched.Is(it));
        Assert.Contains(EnderChest.BoundTag, it.itemTags);
        Glitched.Mark(it);
        // Marking twice must not add the tag a second time.
        Assert.Single(it.itemTags, Glitched.Tag);
    }

    [Fact]
    public void ClickingAnUnlockedCardOnTheCharactersPageSelectsThatCharacter()
    {
        Game.Boot();
        Game.Type("scene Main-Menu");
        HNRStart.ForgetSavedRuns();
        HNRCharacters.Selected = Who("steve");
        HNRMenu.OpenOnTitle = true;
        Game.Run(120);
        Click(240f, 169f);                                   // Characters
        // The page logs its layout once: "cards N tall, R row(s), beside: B", with the overview's width.
        var m = System.Text.RegularExpressions.Regex.Match(Game.Log,
            @"\[hnr\] characters: GUI (\d+)x\d+, overview ([\d.]+)x[\d.]+, room [\d.]+, cards ([\d.]+) tall, (\d+) row\(s\), beside: (\w+)");
        Assert.True(m.Success);
        // Reads the GUI width, the overview's width and the card height from the logged layout
        // line.
        float W = float.Parse(m.Groups[1].Value), ovW = float.Parse(m.Groups[2].Value), cardH = float.Parse(m.Groups[3].Value);
        // A 10-wide allowance is added when there are more than 2 rows; a card is round(height
        // times 0.706) wide, and two cards with a 14 gap make the grid.
        float barW = int.Parse(m.Groups[4].Value) > 2 ? 10f : 0f, cardW = Mathf.Round(cardH * 0.706f), gridW = 2f * cardW + 14f;
        // The block is centred on the GUI, and the overview plus a 16 gap is added when it sits
        // beside the grid; with width 480, cards 100 tall and 2 rows, the left edge is floor(240 -
        // 156/2) = 162.
        float left = Mathf.Floor(W / 2f - (m.Groups[5].Value == "True" ? gridW + barW + 16f + ovW : gridW + barW) / 2f);
        int i = HNRCharacters.Listed.IndexOf(Who("alex"));
        // Clicks the centre of Alex's card: column i%2, row i/2, with rows starting at 47 and 14
        // apart; index 1 with cards 100 tall lands at 282.5, 97.
        Click(left + i % 2 * (cardW + 14f) + cardW / 2f, 47f + i / 2 * (cardH + 14f) + cardH / 2f);
        Assert.Equal("alex", HNRCharacters.Selected.id);
        Game.Type("key Escape");                             // back to the title, then closed
        Game.Run(60);
        Game.Type("key Escape");
        Game.Run(60);
        // Closing the menu must also release the title screen's paused audio.
        Assert.False(AudioListener.pause);
    }
}
