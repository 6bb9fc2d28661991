// The run's rules, console commands and tools
// they rest on, driven through the plug-in's own entry points.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class RunRulesAndCommandsTests
{
    /// <summary>Starts a fresh run of the campaign as the character, the way the mod's menu does.</summary>
    static ENT_Player StartAs(string id)
    {
        // Boot comes first; then the Campaign gamemode asset and the character whose id matches
        // are handed to HNRStart.Start.
        Game.Boot();
        M_Gamemode m = CL_AssetManager.GetGamemodeAsset("Campaign", "");
        HNRStart.Start(m, HNRCharacters.All.Find(c => c.id == id));
        // Five frames let the player be made before it is read.
        Game.Run(5);
        Assert.NotNull(ENT_Player.playerObject);
        return ENT_Player.playerObject;
    }

    static Damageable.DamageInfo Hit(float amount, string type = "basic", params string[] tags)
    {
        // The tags list carries markers such as hnr_wither_sickness or WitheromeoKit.SelfTag,
        // which the run's damage rules look for.
        return Damageable.DamageInfo.CreateDamageInfo(amount, type, new List<string>(tags));
    }

    [Fact]
    public void HardcoreRunRaisesDamageButNotWitherSickness()
    {
        ENT_Player pl = StartAs("steve");
        // ForRun is set before Begin and reset in finally, so no other test inherits a Hardcore
        // run.
        RunMode.ForRun = true;
        try
        {
            RunMode.Begin();
            Assert.Contains("[mode] a Hardcore run", Game.Log);
            Assert.Equal("hardcore", CL_GameManager.GetGameFlag("hnr-mode")?.data);
            Game.Run(1);
            // Health is pinned to 100 so each loss can be read straight off.
            pl.health = pl.maxHealth = 100f;
            pl.Damage(Hit(10f));
            // A plain 10 takes 15 in a Hardcore run: 100 becomes 85.
            Assert.Equal(85f, pl.health, 3);
            pl.Damage(Hit(10f, "basic", "hnr_wither_sickness"));
            // The same 10 tagged as wither sickness takes exactly 10: 85 becomes 75.
            Assert.Equal(75f, pl.health, 3);
        }
        finally { RunMode.ForRun = null; }
    }

    [Fact]
    public void AchievementsAreHeldBackOnlyInAModRun()
    {
        StartAs("steve");
        // Inside a mod run the set is refused and logged; after EndSession and a plain play, the
        // same kind of call sticks.
        CL_AchievementManager.SetAchievementValue("t5_in_run");
        Assert.False(CL_AchievementManager.GetAchievementValue("t5_in_run"));
        Assert.Contains("[toggle] achievement held back in a Herobrine Not Removed run: t5_in_run", Game.Log);

        HNRStart.EndSession();
        Game.Type("play");
        CL_AchievementManager.SetAchievementValue("t5_plain_run");
        Assert.True(CL_AchievementManager.GetAchievementValue("t5_plain_run"));
    }

    [Fact]
    public void TrollyMotherMarksTheRunInFlagAndFileThenTakesItBack()
    {
        StartAs("steve");
        string file = Path.Combine(Application.persistentDataPath, "hnr_mother_gone.txt");
        // If the Mother is already gone, one toggle brings her back first, so the next toggle is
        // known to remove her.
        if (MotherGone.This) Game.Type("hnr-trolly mother");
        string said = Game.Type("hnr-trolly mother");
        Assert.Contains("The Mother is gone, this run", said);
        // The flag and the file both hold 1000, the file's value prefixed with the run id and a
        // space.
        Assert.Equal("1000", CL_GameManager.GetGameFlag("hnr-mother-gone").data);
        Assert.Equal(HNRCharacters.RunId() + " 1000", File.ReadAllText(file));
        Assert.True(MotherGone.This);

        // A second toggle brings her back and deletes the file.
        Assert.Contains("The Mother is back, this run.", Game.Type("hnr-trolly mother"));
        Assert.False(File.Exists(file));
        Assert.False(MotherGone.This);
    }

    // Another mod's patch that throws on a sound: SafeAudio logs it once and carries on.
    static class ThrowingPatch
    {
        /// <summary>
        /// Throws only for the clip named t5-breaks, so other sounds still play while the patch is
        /// on.
        /// </summary>
        static void Prefix(AudioClip clip) { if (clip != null && clip.name == "t5-breaks") throw new InvalidOperationException("t5 mod broke"); }
    }

    [Fact]
    public void SafeOneShotLogsAnotherModsFailureOnce()
    {
        Game.Boot();
        var h = new Harmony("t5.throwing");
        // Only the PlayOneShot(AudioClip, float) overload is patched, so the logged failure shows
        // SafeAudio.OneShot reaches that overload.
        h.Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new[] { typeof(AudioClip), typeof(float) }),
            prefix: new HarmonyMethod(typeof(ThrowingPatch), "Prefix"));
        try
        {
            var src = new GameObject("t5-src").AddComponent<AudioSource>();
            AudioClip clip = AudioClip.Create("t5-breaks", 4410, 1, 44100, false);
            // Counting from what is already logged keeps earlier lines out of the sum.
            int before = Count(Game.Log, "[audio] a sound (t5-breaks) couldn't play");
            SafeAudio.OneShot(src, clip);
            SafeAudio.OneShot(src, clip);
            SafeAudio.OneShot(src, null);
            // Two failing plays and one null clip add exactly one line: the failure is logged
            // once, and the null adds nothing.
            Assert.Equal(before + 1, Count(Game.Log, "[audio] a sound (t5-breaks) couldn't play - another mod's patch failed on it: InvalidOperationException: t5 mod broke"));
        }
        finally { h.UnpatchAll("t5.throwing"); }
    }

    /// <summary>
    /// Counts every ordinal occurrence of part in s; each search restarts one character after the
    /// last hit, so overlapping hits count, e.g. "aa" in "aaa" counts 2.
    /// </summary>
    static int Count(string s, string part)
    {
        int n = 0;
        for (int i = s.IndexOf(part, StringComparison.Ordinal); i >= 0; i = s.IndexOf(part, i + 1, StringComparison.Ordinal)) n++;
        return n;
    }

    [Fact]
    public void SceneClockStandsStillWhileTheGameIsPaused()
    {
        Game.Type("play");
        var told = new List<bool>();
        // The handler is kept in a variable so the same delegate can be taken off in finally.
        Action<bool> on = told.Add;
        SceneClock.Changed += on;
        try
        {
            float a = SceneClock.Now;
            Game.Type("pause");
            Assert.True(SceneClock.Paused);
            Game.Run(120);
            // While paused, each frame's Delta is 0.
            Assert.Equal(0f, SceneClock.Delta);
            Game.Type("pause");
            Assert.False(SceneClock.Paused);
            // Two typed frames ran the clock; the 120 paused ones did not.
            Assert.InRange(SceneClock.Now - a, 0f, 0.1f);
            // Changed fired once for pausing (true) and once for resuming (false), in that order.
            Assert.Equal(new List<bool> { true, false }, told);
        }
        finally { SceneClock.Changed -= on; }
    }

    /// <summary>
    /// Adds 1, yields one frame, adds 2 and then throws, so the guard meets the error on its second
    /// step.
    /// </summary>
    static IEnumerator Breaks(List<int> steps)
    {
        steps.Add(1);
        yield return null;
        steps.Add(2);
        throw new InvalidOperationException("t5 scene broke");
    }

    /// <summary>
    /// Never finishes; only the guard's time limit can stop it.
    /// </summary>
    static IEnumerator Endless()
    {
        while (true) yield return null;
    }

    [Fact]
    public void SceneGuardStopsABrokenOrOverlongSceneAndLetsTheClimberGo()
    {
        Game.Type("play");
        var steps = new List<int>();
        int letGo = 0;
        // The 30-second limit is far beyond the three frames run, so the stop here must come from
        // the error.
        SceneGuard.Run("t5broken", Breaks(steps), () => letGo++, 30f);
        Assert.True(SceneGuard.Active);
        Game.Run(3);
        Assert.Equal(new List<int> { 1, 2 }, steps);
        Assert.Contains("[scene] t5broken scene stopped (an error: System.InvalidOperationException: t5 scene broke", Game.Log);
        // The let-go callback ran once, and the guard is no longer active.
        Assert.Equal(1, letGo);
        Assert.False(SceneGuard.Active);

        // With a 1-second limit, the 90 frames are expected to pass it and stop the endless scene;
        // letGo reaches 2.
        SceneGuard.Run("t5long", Endless(), () => letGo++, 1f);
        Game.Run(90);
        Assert.Contains("[scene] t5long scene stopped (still running after 1 seconds)", Game.Log);
        Assert.Equal(2, letGo);
        Assert.False(SceneGuard.Active);
    }

    [Fact]
    public void SignTextRoundTripsAndRejectsBadJson()
    {
        Game.Boot();
        var s = new SignText();
        s.front[0] = "hello"; s.back[3] = "back";
        // Save takes the coordinates along with the text, and Load gives them back through c.
        SignText t = SignText.Load(s.Save(new Vector3Int(1, 2, 3)), out Vector3Int c);
        Assert.Equal(new Vector3Int(1, 2, 3), c);
        // Lines never set come back as empty strings, four to a side.
        Assert.Equal(new[] { "hello", "", "", "" }, t.front);
        Assert.Equal(new[] { "", "", "", "back" }, t.back);
        Assert.False(t.Empty);

        // Only two front lines, one of them null: the null becomes "" and the rest are padded out
        // to four.
        SignText shortOne = SignText.Load("{\"x\":4,\"front\":[\"a\",null]}", out c);
        Assert.Equal(new[] { "a", "", "", "" }, shortOne.front);
        Assert.True(new SignText().Empty);
        // Unreadable JSON gives null and a "[sign] unreadable:" line in the log.
        Assert.Null(SignText.Load("{not json", out c));
        Assert.Contains("[sign] unreadable:", Game.Log);
    }

    [Fact]
    public void TreeGrowsLogAndLeavesOnlyWhereItFits()
    {
        // Every position looks up as (null, null), so nothing is in the way anywhere.
        var air = new TreeGen.Look(p => (null, null));
        // A Random seeded with 1 makes the tree's shape the same on every run.
        var oak = new TreeGen("oak", air, 0, 64, new System.Random(1));
        Assert.True(oak.Grow(new Vector3Int(0, 10, 0)));
        Assert.Equal("oak_log", oak.placed[new Vector3Int(0, 10, 0)].id);
        Assert.Contains(oak.placed.Values, b => b.id == "oak_leaves");

        // Too near the floor, or above the world's top, or no room in stone: nothing grows.
        Assert.False(new TreeGen("oak", air, 0, 64, new System.Random(1)).Grow(new Vector3Int(0, 0, 0)));
        Assert.False(new TreeGen("oak", air, 0, 64, new System.Random(1)).Grow(new Vector3Int(0, 62, 0)));
        var stone = new TreeGen("oak", p => ("stone", null), 0, 64, new System.Random(1));
        // In stone nothing fits, and a refused grow leaves placed empty.
        Assert.False(stone.Grow(new Vector3Int(0, 10, 0)));
        Assert.Empty(stone.placed);
    }

    [Fact]
    public void RiptideCommandSetsDashAndKeepsBadValues()
    {
        StartAs("steve");
        Game.Type("hnr-riptide 30 0.5");
        Assert.Equal((30f, 0.5f), (RiptideRun.DashSpeed, RiptideRun.DashTime));
        Game.Type("hnr-riptide -4 nope");
        // A negative speed comes out as 0, and the unparsable time leaves 0.5 as it was.
        Assert.Equal((0f, 0.5f), (RiptideRun.DashSpeed, RiptideRun.DashTime));
        // Puts 26 and 0.45 back so later tests see those values.
        Game.Type("hnr-riptide 26 0.45");
    }

    [Fact]
    public void WitherCommandSetsThePeriodToASecondAtLeast()
    {
        StartAs("steve");
        Game.Type("hnr-wither 20");
        Assert.Equal(20f, WitherCurse.Period);
        Game.Type("hnr-wither 0.2");
        // 0.2 is raised to the one-second floor.
        Assert.Equal(1f, WitherCurse.Period);
        // Puts the period back to 15 for later tests.
        Game.Type("hnr-wither 15");
    }

    [Fact]
    public void SnowCommandSetsStrengthAndHaze()
    {
        StartAs("steve");
        Game.Type("hnr-snow 0.5");
        Assert.Equal(0.5f, SnowCurse.Strength);
        Game.Type("hnr-snow haze 0.25 2");
        // The haze mix of 2 is held down to 1, while the density is taken as typed.
        Assert.Equal((0.25f, 1f), (SnowCurse.HazeDensity, SnowCurse.HazeMix));
        Game.Type("hnr-snow 7");
        // A strength of 7 is held at 1.
        Assert.Equal(1f, SnowCurse.Strength);
        Game.Type("hnr-snow haze 0.03 0.5");
    }

    [Fact]
    public void KingIsBuiltFromHisArtAndGoesOnTheNextCall()
    {
        StartAs("steve");
        // The first call builds him and the next sends him away; two frames let the build log its
        // line.
        Assert.Contains("He is waiting", Game.Type("hnr-king"));
        Game.Run(2);
        Assert.Contains("[king] built: ", Game.Log);
        Assert.Contains("He is gone. For now.", Game.Type("hnr-king"));
        Assert.Contains("His attention is on you.", Game.Type("hnr-king now"));
    }

    [Fact]
    public void WBonesIsPinnedAtHisSpot()
    {
        StartAs("steve");
        Assert.Contains("W. Bones pinned at his place", Game.Type("hnr-wbones"));
    }

    [Fact]
    public void TrolordCommandReportsLosesFacesForGoodAndLaughs()
    {
        StartAs("steve");
        string file = Path.Combine(Application.persistentDataPath, "hnr_trolord_lost.txt");
        // Losses are reset to 0 so the count starts from 20.
        Game.Type("hnr-trolord lost 0");
        Assert.Contains("Trolord: 20 trollfaces, holding", Game.Type("hnr-trolord"));
        // Losing 3 leaves 17; the file holds the run id and 3, and the flag holds 3.
        Assert.Contains("Trolord: 17 trollfaces left this run.", Game.Type("hnr-trolord lost 3"));
        Assert.Equal(HNRCharacters.RunId() + " 3", File.ReadAllText(file));
        Assert.Equal("3", CL_GameManager.GetGameFlag("hnr-trolord-lost").data);
        // Losing 99 stops at 0 left, never below.
        Assert.Contains("Trolord: 0 trollfaces left", Game.Type("hnr-trolord lost 99"));
        // Put back to 0 so the file and flag carry no loss into other tests.
        Game.Type("hnr-trolord lost 0");

        Game.Type("hnr-trolord laugh");
        Assert.Contains("[voicelines] twisted_bob: trolord_happy", Game.Log);
    }

    [Fact]
    public void PopbobsTrollfacesTakeHitsFirstAndHealsAreDoubled()
    {
        ENT_Player pl = StartAs("popbob");
        Assert.Equal("popbob", HNRCharacters.IdOf(pl));
        pl.health = pl.maxHealth = 100f;
        // The trollfaces are filled to BobHearts.Points before the hit.
        BobHearts.Feed(BobHearts.Points);
        string said = LogOf(() => pl.Damage(Hit(10f)));
        Assert.Contains("[bob] the trollfaces took 2 of it, 0 left for him", said);
        // Nothing was left for him, so his health stays at 100.
        Assert.Equal(100f, pl.health);

        // Wither sickness passes by the trollfaces; he is Frail, so what reaches him is doubled, and so are heals.
        pl.Damage(Hit(10f, "basic", "hnr_wither_sickness"));
        // The tagged 10 passes the trollfaces and is doubled: 100 becomes 80.
        Assert.Equal(80f, pl.health, 3);
        pl.Heal(5f);
        // A heal of 5 is doubled too: 80 becomes 90.
        Assert.Equal(90f, pl.health, 3);
    }

    static string LogOf(Action a)
    {
        // Marks the log's length, runs the action, and returns only what it wrote.
        int from = Game.Log.Length;
        a();
        return Game.Log.Substring(from);
    }

    [Fact]
    public void VoiceLineOwnerRestsBeforeItsNextLine()
    {
        ENT_Player pl = StartAs("steve");
        var owner = new GameObject("t5-speaker").transform;
        var line = new VoiceLines.Line { clip = "t5_nothing" };
        Assert.Contains("[voicelines] t5: t5_nothing", LogOf(() => VoiceLines.Say("t5", line, owner)));
        // Said again at once, the line is refused while the owner speaks or rests.
        Assert.Contains("[voicelines] t5: t5_nothing not said (speaking, or resting", LogOf(() => VoiceLines.Say("t5", line, owner)));
        // Hush on the owner clears that, so the third Say is heard.
        VoiceLines.Hush(owner);
        Assert.Contains("[voicelines] t5: t5_nothing", LogOf(() => VoiceLines.Say("t5", line, owner)));
    }

    [Fact]
    public void StartingRelicIsGivenOnlyWhenUnlocked()
    {
        StartAs("steve");
        Relics.ForRun = "bundle";
        int before = Inventory.instance.GetItems().Count;
        Relics.Grant();
        Assert.Contains("[relics] the run starts with Bundle", Game.Log);
        // The bundle relic adds exactly one item to the inventory.
        Assert.Equal(before + 1, Inventory.instance.GetItems().Count);

        Relics.ForRun = "totem";
        // The totem is checked only when the audience achievement is missing; with it, no grant is
        // tried.
        if (!Achievements.Has("audience"))
        {
            Relics.Grant();
            Assert.DoesNotContain("[relics] the run starts with Totem", Game.Log);
        }
        Relics.ForRun = null;
    }

    [Fact]
    public void ModThingsAreSavedUnderTheirOwnNameAndMadeAgainOnLoad()
    {
        StartAs("steve");
        M_Level lv = UnityEngine.Object.FindObjectsOfType<M_Level>()[0];
        // The totem is made under the level's transform, so the level's save finds it.
        UnityEngine.Object.Instantiate(Totem.Obj.gameObject, lv.transform);
        // The pattern wants a count and a list, maybe with other names first, ending in the
        // totem's prefab name.
        Assert.Matches($@"\[save\] {lv.name}: \d+ thing\(s\) kept - (.*, )?{Totem.Prefab}", Game.Type("save"));
        // the totem, and the level's own radio and two crates
        Assert.Contains($"[save] {lv.name}: 4 thing(s) made again", Game.Type("continue"));
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<SavedThing>(), t => t.name.StartsWith(Totem.Prefab));

        // An older save named it by what it was cloned from; the saved id inside puts that right.
        lv = UnityEngine.Object.FindObjectsOfType<M_Level>()[0];
        // Hand-built save data: one entry named Item_Hammer whose own data names the totem's
        // prefab, and one whose name matches nothing.
        var data = new M_Level.SaveData { levelID = lv.levelID };
        data.baseEntitySaves.Add(new GameEntity.BaseEntitySaveData { entityID = "Item_Hammer", entityData = "{\"id\":\"" + Totem.Prefab + "\"}", rotation = Quaternion.identity });
        data.baseEntitySaves.Add(new GameEntity.BaseEntitySaveData { entityID = "t5_no_such_thing", rotation = Quaternion.identity });
        // The first is made again as the totem and reported among those named as themselves; the
        // second is reported not found.
        Assert.Contains($"[save] {lv.name}: 1 thing(s) made again, 1 named as themselves (an older save) - not found: t5_no_such_thing",
            LogOf(() => M_Level.SaveData.LoadDataIntoLevel(data, lv)));
    }

    [Fact]
    public void TheSkullAndTheMazeFloppyKeptByASaveAreNotLaidAgainOnContinue()
    {
        DungeonEntryTests.OwnRun("steve");
        Game.Run(120);                                      // the levels' first look lays both
        Game.Type("save");
        try
        {
            // Continue reloads the save, and 120 frames give the levels' first look a chance to
            // lay them again.
            Game.Type("continue");
            Game.Run(120);
            Item_Object[] all = UnityEngine.Object.FindObjectsOfType<Item_Object>();
            // Exactly one of each shows the saved copies were not laid a second time.
            Assert.Single(all, o => WitherSkull.Is(o.itemData));
            Assert.Single(all, o => FloppyMaze.Is(o.itemData));
        }
        finally { HNRStart.ForgetSavedRuns(); }
    }

    [Fact]
    public void TotemHeldInTheMainHandKeepsADeathAwayThenGuardsThreeSeconds()
    {
        ENT_Player pl = StartAs("steve");
        Game.Run(2);
        // The miner inventory must be active for its main-hand slot to be found.
        Assert.True(MinerInv.Active);
        int slot = MinerInv.SlotOfHand(MinerInv.MainId);
        // The slot is emptied so the totem is the only thing in that hand.
        MinerInv.Slots[slot].Clear();
        MinerInv.Slots[slot].Add(Totem.Make());
        pl.health = pl.maxHealth = 100f;
        // 500 on 100 health would kill; the totem stops it and is used up from the slot, leaving
        // at least 50 health.
        Assert.False(pl.Damage(Hit(500f)));
        Assert.False(pl.dead);
        Assert.Contains("[totem] kept from a death (basic)", Game.Log);
        Assert.True(pl.health >= 50f);
        Assert.DoesNotContain(MinerInv.Slots[slot], Totem.Is);
        float h = pl.health;
        // During the guard that follows, a further 10 changes nothing.
        Assert.False(pl.Damage(Hit(10f)));
        Assert.Equal(h, pl.health);
        // Totem.Clear ends the guard, so the next 500 kills.
        Totem.Clear();
        pl.Damage(Hit(500f));
        Assert.True(pl.dead);
    }

    [Fact]
    public void WitherSkullCommandGivesSkulls()
    {
        StartAs("steve");
        // Counts the inventory items that WitherSkull.Is accepts.
        int Skulls() => Inventory.instance.GetItems().FindAll(WitherSkull.Is).Count;
        int before = Skulls();
        Assert.Contains("2 wither skeleton skull(s) given", Game.Type("hnr-witherskull 2"));
        Assert.Equal(before + 2, Skulls());
        // A request for 9 is expected to report only 3 given.
        Assert.Contains("3 wither skeleton skull(s) given", Game.Type("hnr-witherskull 9"));
    }

    [Fact]
    public void ASkullHeldInTheHandIsFittedIntoTheWitherHusksShrineWithAClick()
    {
        StartAs("steve");
        // into the End (its glitch, which jumbles the time scale, played out), before the husk, a skull in the hand,
        // three steps nearer, and a click on the shrine
        string said = string.Concat(new[] { "hnr-end", "wait 90", "hnr-husk", "wait 10", "spawnitem Item_HNR_WitherSkull", "wait 3",
            "hold W", "wait 30", "release W", "wait 5", "key Mouse0", "wait 2" }.Select(Game.Type));
        Assert.Contains("[witherhusk] a skull set on its middle", said);
    }

    static void Curse(params string[] ids)
    {
        // No ids gives a null list, which clears the curses when Begin runs again; Curse() in
        // finally relies on this.
        Curses.ForRun = ids.Length == 0 ? null : new List<string>(ids);
        Curses.Begin();
    }

    [Fact]
    public void SnowCurseRaisesTheStormAndTheConsoleSeesIt()
    {
        StartAs("steve");
        try
        {
            Curse("snow");
            Game.Run(2);
            // The storm is found by its object's name, HNR_Snowstorm.
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "HNR_Snowstorm");
            Assert.Contains("[snow] the storm: sound", Game.Log);
            Assert.Contains("(on this run)", Game.Type("hnr-snow 1"));
        }
        finally { Curse(); }
        // After the curses are cleared, the same command reports it is not on this run.
        Assert.Contains("(not on this run)", Game.Type("hnr-snow 1"));
    }

    [Fact]
    public void TheRunsOwnEffectsAreWornOnceEachAfterTheCharactersOwn()
    {
        ENT_Player pl = StartAs("steve");
        RunMode.ForRun = true;
        try
        {
            Curse("wither", GoldenSign.Id);
            CheatersBlessing.Grant();
            Game.Run(2);
            // The order is checked as well as the set: the golden sign, Cheater's Blessing, the
            // wither curse, then Hardcore's Doomed, each once.
            Assert.Equal(new[] { GoldenSign.Effect, CheatersBlessing.EffectHis, WitherCurse.Effect, RunMode.Doomed }, MCEffects.Of(pl));
        }
        finally { RunMode.ForRun = null; Curse(); }
    }

    [Fact]
    public void WitherSicknessBitesHalfAHeartSoonWhenAsked()
    {
        ENT_Player pl = StartAs("steve");
        try
        {
            Curse("wither");
            Game.Run(1);
            pl.health = pl.maxHealth = 100f;
            // The now form asks for a bite soon; 100 frames are allowed for it.
            Assert.Contains("(on this run)", Game.Type("hnr-wither now"));
            string said = Game.Run(100);
            Assert.Contains("[wither] a bite", said);
            // One bite is half a heart, 5 of 100.
            Assert.Equal(95f, pl.health, 3);
        }
        finally { Curse(); }
    }

    /// <summary>A plain RGBA PNG, for the art files a job reads.</summary>
    static void WritePng(string path, int w, int h, Func<int, int, Color32> px)
    {
        // The folder is made first so the write cannot fail on a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var raw = new MemoryStream();
        for (int y = 0; y < h; y++)
        {
            // Each row begins with filter byte 0 (no filter), then four bytes per pixel: red,
            // green, blue, alpha.
            raw.WriteByte(0);
            for (int x = 0; x < w; x++) { Color32 c = px(x, y); raw.Write(new[] { c.r, c.g, c.b, c.a }, 0, 4); }
        }
        var z = new MemoryStream();
        // leaveOpen is true so z stays readable after the zlib stream is disposed, which flushes
        // its last block.
        using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) raw.WriteTo(zs);
        var png = new MemoryStream();
        // The fixed eight-byte PNG signature opens the file.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
        // Writes one chunk: the data's length big-endian, the four-letter type, the data, and a
        // CRC-32 over type and data.
        void Chunk(string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            // BitConverter gives machine order; reversing gives PNG's big-endian order on a
            // little-endian machine.
            byte[] len = BitConverter.GetBytes(data.Length); Array.Reverse(len);
            png.Write(len, 0, 4); png.Write(t, 0, 4); png.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            // Bitwise CRC-32 with the reflected polynomial 0xEDB88320, started at all ones and
            // inverted at the end, as PNG specifies.
            foreach (byte b in t.Concat(data)) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            byte[] cb = BitConverter.GetBytes(~crc); Array.Reverse(cb);
            png.Write(cb, 0, 4);
        }
        byte[] W = BitConverter.GetBytes(w), H = BitConverter.GetBytes(h); Array.Reverse(W); Array.Reverse(H);
        // IHDR: width and height, then bit depth 8, colour type 6 (RGBA), and zero for
        // compression, filter and interlace.
        Chunk("IHDR", W.Concat(H).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
        Chunk("IDAT", z.ToArray());
        // IEND carries no data, only its length, type and CRC.
        Chunk("IEND", new byte[0]);
        File.WriteAllBytes(path, png.ToArray());
    }

    [Fact]
    public void GlintLoadsItsFoilAndLaysItOverATexture()
    {
        Game.Boot();
        string glint = Path.Combine(Plugin.AssetDir, "miner", "enchant", "glint.png");
        bool had = File.Exists(glint);
        // Only when no foil art exists is an 8x4 one written, and the load then logs that size.
        if (!had) WritePng(glint, 8, 4, (x, y) => new Color32((byte)(x * 30), 90, 200, 255));
        Assert.Contains("[glint] " + (had ? "" : "8x4"), LogOf(() => Glint.Load(null)));

        var src = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "t5item" };
        var px = new Color32[256];
        // Every other pixel is fully transparent, so the foil's effect on alpha can be seen.
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(40, 40, 40, (byte)(i % 2 == 0 ? 255 : 0));
        src.SetPixels32(px); src.Apply();
        Texture2D lit = Glint.On(src);
        Assert.Equal("t5item_glint", lit.name);
        Color32[] got = lit.GetPixels32();
        // At least one pixel's colour has moved off 40, 40, 40.
        Assert.Contains(got, c => c.r != 40 || c.g != 40 || c.b != 40);
        // Each pixel's alpha is kept exactly.
        for (int i = 0; i < px.Length; i++) Assert.Equal(px[i].a, got[i].a);
    }

    [Fact]
    public void FarewellTakesTheClimberAwayAndOpensTheWayHome()
    {
        StartAs("steve");
        Assert.Contains("Your part is done.", Game.Type("hnr-farewell"));
        Assert.Contains("[rho] the farewell: fell False", Game.Log);
        Assert.True(RhoFarewell.Running);
        // 540 frames let the climber reach the island and the way home open.
        string later = Game.Run(540);
        Assert.Contains("[rho] the climber is on the island, after him", later);
        Assert.Contains("[rho] the way home is open at", later);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<RedPortal>(), p => p.name == "Red Portal");
    }

    [Fact]
    public void WitheromeoHasOneArmAndTakesAQuarterLessFromOthers()
    {
        ENT_Player pl = StartAs("witheromeo");
        Game.Run(2);
        Assert.Contains("[witheromeo] played: no right hand", Game.Log);
        pl.health = pl.maxHealth = 100f;
        float a = pl.health;
        pl.Damage(Hit(20f));
        // Damage from others is measured first, then damage tagged as his own.
        float others = a - pl.health;
        a = pl.health;
        pl.Damage(Hit(20f, "basic", WitheromeoKit.SelfTag));
        float own = a - pl.health;
        // Others' hits land at three quarters of his own: if his own 20 took 20, another's 20 took
        // 15.
        Assert.Equal(0.75f, others / own, 3);
    }

    [Fact]
    public void UnitsRoomIsCalledByEightQuickCalls()
    {
        StartAs("unit");
        Assert.True(Unit.Is(ENT_Player.playerObject));
        // Seven calls 30 frames apart are not enough.
        for (int i = 0; i < 7; i++) { UnitRoom.Count(); Game.Run(30); }
        Assert.False(CL_GameManager.HasActiveFlag("hnr-unit-call"));
        // After 360 quiet frames the series starts over, so one more call alone does nothing.
        Game.Run(360);
        UnitRoom.Count();
        Assert.False(CL_GameManager.HasActiveFlag("hnr-unit-call"));
        // That call and seven more, 30 frames apart, make eight quick calls, and the flag goes up.
        for (int i = 0; i < 7; i++) { UnitRoom.Count(); Game.Run(30); }
        Assert.True(CL_GameManager.HasActiveFlag("hnr-unit-call"));
        Assert.Contains("[unitroom] heard: any way into a bazaar may be his now", Game.Log);
    }

    [Fact]
    public void SoulsWithNoArtAreCreditedToArchieAtOnce()
    {
        ENT_Player pl = StartAs("archie");
        ArchieMana.Set(10f);
        ArchieWrite.Art();
        Sprite[] art = ArchieWrite.Souls;
        // With the soul art swapped for an empty array, no flights can be drawn; the art is put
        // back in finally.
        ArchieWrite.Souls = new Sprite[0];
        try { SoulFlight.Spawn(5, pl.transform.position); }
        finally { ArchieWrite.Souls = art; }
        // The five souls are credited straight away: 10 becomes 15.
        Assert.Equal(15f, ArchieMana.Value, 3);
    }

    [Fact]
    public void PlayerPreviewDrawsTheBoxModelFromTheSkin()
    {
        Game.Boot();
        var skin = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        var px = new Color32[64 * 64];
        // A 64x64 skin of one opaque colour.
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(200, 120, 60, 255);
        skin.SetPixels32(px); skin.Apply();
        SteveRenderer.Init(skin);
        Texture2D shot = SteveRenderer.Render(2, 0f, 0f, 0f);
        // With these arguments the render is 98x140, opaque at its centre (49, 70) and clear at
        // the corner.
        Assert.Equal(98, shot.width);
        Assert.Equal(140, shot.height);
        Assert.True(shot.GetPixel(49, 70).a > 0.5f);
        Assert.True(shot.GetPixel(1, 1).a < 0.01f);
    }

    [Fact]
    public void HeldTorchCarriesItsOwnLight()
    {
        StartAs("steve");
        // Held is a shared count, so the check is against its value before.
        int held = TorchHand.Held;
        var hand = new GameObject("t5-hand");
        hand.AddComponent<TorchHand>();
        Game.Run(2);
        Assert.Equal(held + 1, TorchHand.Held);
        CL_Lamp lamp = hand.GetComponentInChildren<CL_Lamp>();
        Assert.Equal("Torch Light", lamp.name);
        Assert.True(lamp.lampActive);
        // Deactivating the hand takes it off the count at once, with no frame run.
        hand.SetActive(false);
        Assert.Equal(held, TorchHand.Held);
        UnityEngine.Object.Destroy(hand);
    }

    [Fact]
    public void HeldSoulLanternLightsAgainOnceRelit()
    {
        StartAs("steve");
        var hand = new GameObject("t5-lantern");
        hand.AddComponent<TorchHand>().kind = 2;
        Game.Run(2);
        CL_Lamp lamp = hand.GetComponentInChildren<CL_Lamp>();
        try
        {
            // The lantern goes dark the frame after LanternOut is set and lights again the frame
            // after it clears.
            MazeSoul.LanternOut = true;
            Game.Run(1);
            Assert.False(lamp.lampActive);
            MazeSoul.LanternOut = false;
            Game.Run(1);
            Assert.True(lamp.lampActive);
        }
        finally { MazeSoul.LanternOut = false; UnityEngine.Object.Destroy(hand); }
    }

    [Fact]
    public void LorladorSwapsHisBlockAndOpsHimselfOnceRhoHasDecided()
    {
        StartAs("steve");
        // Steve is refused; the admin run gets the swap, and only once.
        Assert.Contains("hnr-lorlador-cmd: Lorlador only, in a run", Game.Type("hnr-lorlador-cmd"));
        ENT_Player pl = StartAs("admin");
        Assert.Contains("the Wither's command block given, Lorlador's in its T", Game.Type("hnr-lorlador-cmd"));
        Assert.Contains("hnr-lorlador-cmd: swapped already", Game.Type("hnr-lorlador-cmd"));
        // The block is looked for in the inventory first, then in the miner slots.
        Item block = Inventory.instance.GetItems().Find(LorladorOp.Is) ?? MinerInv.Slots.Where(s => s != null).SelectMany(s => s).First(LorladorOp.Is);

        // A null block is answered with the permission message.
        Assert.Equal("You do not have permission to use this command", LorladorOp.Op(pl, null).msg);
        // With the block but before EndDimension.YourWay, the answer is Not yet.
        Assert.Equal("Not yet", LorladorOp.Op(pl, block).msg);
        pl.health = pl.maxHealth = 100f;
        pl.Damage(Hit(10f));
        // One plain 10-point hit is measured as the baseline.
        float plain = 100f - pl.health;
        EndDimension.YourWay = true;
        try
        {
            // With YourWay set, the op succeeds; 300 frames let the operator line be logged.
            Assert.Equal((true, "Made Lorlador a server operator"), LorladorOp.Op(pl, block));
            Game.Run(300);
            Assert.Contains("[lorlador-op] Lorlador is an operator", Game.Log);
            Assert.True(LorladorOp.On);
            pl.health = 100f;
            pl.Damage(Hit(10f));
            // As operator he takes half: a baseline loss of 10 becomes 5.
            Assert.Equal(plain / 2f, 100f - pl.health, 3);
        }
        finally { EndDimension.YourWay = false; }
    }

    [Fact]
    public void WitheromeoPicksAStanceByHoldingTheKeyAndScrolling()
    {
        StartAs("witheromeo");
        WitheromeoStances.Take(WStance.Jaws);
        // no stance is picked mid-chew, and a swallow just before (the beam's test) is chewed for 1.05 s
        Game.Run(70);
        // The ability key is read from the settings rather than fixed here.
        KeyCode k = HNRSettings.AbilityKey;
        EngineHost.PressKey(k);
        Game.Run(2);
        // One notch down on the wheel while the key is held moves to Tractor Beam.
        EngineHost.Scroll(new Vector2(0f, -1f));
        Game.Run(1);
        EngineHost.ReleaseKey(k);
        string said = Game.Run(2);
        Assert.Contains("[witheromeo] stance: Tractor Beam", said);
        Assert.Equal(WStance.Beam, WitheromeoStances.Current);
    }

    [Fact]
    public void WitheromeosBeamPullsALooseItemToHisMouthAndSwallowsIt()
    {
        Game.Boot();
        // Witheromeo is unlocked before the run starts as him.
        HNRCharacters.Unlock("witheromeo");
        ENT_Player pl = StartAs("witheromeo");
        WitheromeoStances.Take(WStance.Beam);
        // A yaw of 90 turns him toward +x.
        pl.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Game.Run(1);
        Transform cam = pl.cam.transform;
        // The hammer is placed 3 units straight ahead of the camera.
        GameObject hammer = UnityEngine.Object.Instantiate(CL_AssetManager.GetAssetGameObject("Item_Hammer", ""), cam.position + cam.forward * 3f, Quaternion.identity);
        // Renamed to drop Unity's clone suffix, so the log lines name it Item_Hammer.
        hammer.name = "Item_Hammer";
        Game.Run(2);
        EngineHost.PressKey(KeyCode.Mouse1);
        // The right button is held for 240 frames, for the pull and the swallow.
        string said = Game.Run(240);
        EngineHost.ReleaseKey(KeyCode.Mouse1);
        Assert.Contains("[witheromeo] beam took Item_Hammer", said);
        Assert.Contains("[witheromeo] ate Item_Hammer", said);
    }
}
