// Inside the dungeon: the jobs that are reached once the
// climber is in (monsters, the ring, mines and their seeds, loose items, explosions, death), driven through the
// console commands and the plug-in's own entry points.
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

/// <summary>
/// The tests enter through hnr-dungeon or Dungeon.Enter. They read and call DungeonWorld's private
/// members by name through HarmonyLib's Traverse and AccessTools, and they leave with Out(false).
/// </summary>
public class DungeonInsideTests
{
    /// <summary>A fresh run as Steve, then into the dungeon through its console command.</summary>
    static DungeonWorld Inside(string theme)
    {
        DungeonEntryTests.OwnRun("steve");
        Game.Type("hnr-dungeon " + theme);
        Game.Run(2);
        Assert.True(Dungeon.Active, "not inside");
        return Dungeon.World;
    }

    /// <summary>
    /// Reads a private collection field by name; a field that is missing or is not a collection
    /// throws, failing the test.
    /// </summary>
    static int Count(DungeonWorld w, string field) => ((ICollection)Traverse.Create(w).Field(field).GetValue()).Count;

    [Fact]
    public void HnrSummonAddsAMonsterOfAKnownKindInsideOnly()
    {
        DungeonWorld w = Inside("quarry");
        // Leaving first, so the summon is tried from outside.
        w.Out(false);
        Assert.Contains("Not in the dungeon.", Game.Type("hnr-summon zombie"));
        Game.Type("hnr-dungeon quarry");
        // Counted on w, the world from the first entry, which the re-entry must reuse for the
        // count to grow.
        int before = Count(w, "mobs");
        Assert.Contains("Summoned new Zombie", Game.Type("hnr-summon zombie"));
        Assert.Equal(before + 1, Count(w, "mobs"));
        // An unknown kind is answered with the list of known kinds.
        Assert.Contains("Unknown monster. Kinds: zombie, skeleton, creeper", Game.Type("hnr-summon foo"));
        w.Out(false);
    }

    [Fact]
    public void HnrRingTakesTheClimberToTheEndRingOnlyWhileTheEndPillarIsLocked()
    {
        Game.Boot();
        // The ring is reachable only while the End Pillar is locked, so it is taken out of the
        // unlocked ids first.
        HNRCharacters.UnlockedIds.Remove("endpillar");
        DungeonWorld w = Inside("quarry");
        Assert.Contains("To the ring, 10 blocks in from its shore.", Game.Type("hnr-ring 10"));
        w.Out(false);

        HNRCharacters.Unlock("endpillar");
        // Entered by a fracture name instead of the console, now with the End Pillar unlocked.
        Dungeon.Enter("t2 ring unlocked");
        Assert.Contains("No ring: the End Pillar is unlocked.", Game.Type("hnr-ring"));
        Dungeon.World.Out(false);
    }

    [Fact]
    public void AMineIsSeededByItsFractureAndKeptWithItsChangesWhenLeft()
    {
        int entered = Game.Log.Length;
        DungeonWorld w = Inside("rift");
        // Group 1 is the mine's id (console followed by 32 hex digits) and group 2 its seed; a new
        // mine starts with 0 changes.
        Match m = Regex.Match(Game.Log.Substring(entered), @"\[dungeon\] mine (console [0-9a-f]{32}): rift, seed (\d+), 0 changes");
        Assert.True(m.Success);
        var cells = (IDictionary)Traverse.Create(w).Field("cells").GetValue();
        Vector3Int dug = Vector3Int.zero;
        // The first cell that is neither bedrock nor on the island is taken as the cell to dig.
        foreach (Vector3Int k in cells.Keys)
            if (!((string)Traverse.Create(cells[k]).Field("id").GetValue()).StartsWith("bedrock")
                && !(bool)AccessTools.Method(typeof(DungeonWorld), "OnIsland").Invoke(w, new object[] { k })) { dug = k; break; }
        AccessTools.Method(typeof(DungeonWorld), "Unraise").Invoke(w, new object[] { dug });
        // Unraise removes the cell and Changed records it. SaveSession then writes it into the
        // hnr_mines flag as x,y,z.
        AccessTools.Method(typeof(DungeonWorld), "Changed").Invoke(w, new object[] { dug });
        CL_SaveManager.instance.SaveSession();
        Assert.Contains($"{dug.x},{dug.y},{dug.z}", CL_GameManager.GetGameFlag("hnr_mines").data);
        w.Out(false);
        // The dug cell and whatever the mine's own life changed meanwhile (a monster's work, a fall).
        int kept = Newtonsoft.Json.Linq.JObject.Parse(CL_GameManager.GetGameFlag("hnr_mines").data)["mines"][m.Groups[1].Value]["changes"].Children().Count();
        // Entering another fracture in between makes the return a fresh entry of a saved mine, not
        // a stay in the last one.
        Dungeon.Enter("t2 another fracture");
        Assert.Contains("[dungeon] mine t2 another fracture: ", Game.Log);
        Dungeon.World.Out(false);

        // The asked theme is quarry, yet the log must read rift with the first seed: a saved mine
        // keeps its own theme and seed.
        DungeonWorld.AskedTheme = "quarry";
        int from = Game.Log.Length;
        Dungeon.Enter(m.Groups[1].Value);
        string back = Game.Log.Substring(from);
        // The change count on return must equal the count read from the flag before leaving, and
        // the dug cell stays empty.
        Assert.True(back.Contains($"[dungeon] mine {m.Groups[1].Value}: rift, seed {m.Groups[2].Value}, {kept} changes"), back);
        Assert.False(cells.Contains(dug));
        Dungeon.World.Out(false);
    }

    [Fact]
    public void AnItemDroppedInsideLiesLooseInTheDungeonsWorld()
    {
        DungeonWorld w = Inside("quarry");
        Item book = Enchants.CreateBook("haste");
        MinerInv.Insert(book, -1, false);
        Assert.Contains(MinerInv.Slots, s => s.Contains(book));
        int before = Count(w, "loose");
        // Dropping moves the book from the inventory into the world's loose list. Vanish then
        // takes it out again and returns true.
        Dungeon.Drop(book);
        Game.Run(30);
        Assert.DoesNotContain(MinerInv.Slots, s => s.Contains(book));
        Assert.Equal(before + 1, Count(w, "loose"));
        Assert.True(Dungeon.Vanish(book));
        Assert.Equal(before, Count(w, "loose"));
        w.Out(false);
    }

    [Fact]
    public void AnExplosionBreaksTheCellsAroundIt()
    {
        DungeonWorld w = Inside("quarry");
        var cells = (IDictionary)Traverse.Create(w).Field("cells").GetValue();
        Vector3Int at = Vector3Int.zero;
        foreach (Vector3Int k in cells.Keys)
            if (!((string)Traverse.Create(cells[k]).Field("id").GetValue()).StartsWith("bedrock")) { at = k; break; }
        int before = cells.Count;
        // The blast is set at the middle of the cell, half a block in from its corner on each
        // axis.
        AccessTools.Method(typeof(DungeonWorld), "Explode").Invoke(w, new object[] { at + Vector3.one * 0.5f, 3f, null, true });
        Assert.True(Count(w, "cells") < before);
        w.Out(false);
    }

    [Fact]
    public void DyingInsidePlaysItsOwnDeathThenTheGamesAndRefusesPause()
    {
        DungeonWorld w = Inside("quarry");
        ENT_Player pl = ENT_Player.playerObject;
        pl.Kill("test", null);
        Assert.Contains("[dungeon] dying: test", Game.Log);
        // The dungeon's own dying starts at once, and pause is refused while it lasts.
        Assert.True(Dungeon.Dying);
        CL_GameManager.gMan.Pause();
        Assert.False(CL_GameManager.gMan.isPaused);
        // Game.Run returns what was logged during its frames; the game's own death follows within
        // 120 frames.
        Assert.Contains("[dungeon] died: test", Game.Run(120));
        Assert.True(pl.dead);
    }

    [Fact]
    public void TheClimberWalksAboutFourBlocksASecondWithW()
    {
        DungeonWorld w = Inside("quarry");
        ((IList)Traverse.Create(w).Field("mobs").GetValue()).Clear();
        Game.Run(30);
        Vector3 from = (Vector3)Traverse.Create(w).Field("pos").GetValue();
        EngineHost.PressKey(KeyCode.W);
        Game.Run(30);
        EngineHost.ReleaseKey(KeyCode.W);
        Vector3 walked = (Vector3)Traverse.Create(w).Field("pos").GetValue() - from;
        // Only the horizontal distance counts, so a change of height from falling or stepping up
        // is not measured.
        Assert.InRange(new Vector2(walked.x, walked.z).magnitude, 1.6f, 2.6f);
        w.Out(false);
    }

    [Fact]
    public void EveryUseOfADungeonAnvilMayWearItUntilItBreaks()
    {
        DungeonWorld w = Inside("quarry");
        var cells = (IDictionary)Traverse.Create(w).Field("cells").GetValue();
        var c = new Vector3Int(0, 3, 3);
        AccessTools.Method(typeof(DungeonWorld), "Raise").Invoke(w, new object[] { c, "anvil", "facing=north" });
        Assert.True(cells.Contains(c));
        // The raised anvil is made the open one through the static openAnvil field before uses are
        // taken.
        Traverse.Create(typeof(DungeonWorld)).Field("openAnvil").SetValue(c);
        var seen = new System.Collections.Generic.HashSet<string>();
        // At most 300 uses are taken while the cell stands; seen records each state once, however
        // many uses that state lasts.
        for (int i = 0; i < 300 && cells.Contains(c); i++)
        {
            seen.Add((string)Traverse.Create(cells[c]).Field("id").GetValue());
            DungeonWorld.AnvilTaken();
        }
        // It must pass through the three anvil states and no others before it breaks.
        Assert.Equal(new[] { "anvil", "chipped_anvil", "damaged_anvil" }, seen);
        Assert.False(cells.Contains(c));
        DungeonWorld.AnvilClosed();
        w.Out(false);
    }

    [Fact]
    public void ClickingTheEyeTogglesTheCutawayView()
    {
        DungeonWorld w = Inside("quarry");
        Game.Run(2);
        var r = (Rect)AccessTools.Method(typeof(DungeonWorld), "EyeRect").Invoke(null, null);
        float scale = (float)AccessTools.Property(typeof(DungeonWorld), "EyeScale").GetValue(null);
        // EyeRect is in GUI coordinates, counted from the top. The mouse uses screen coordinates,
        // counted from the bottom, so y is flipped after scaling.
        EngineHost.MoveMouse(new Vector2(r.center.x * scale, Screen.height - r.center.y * scale));
        bool was = HNRSettings.DungeonCut;
        EngineHost.Click(0);
        Game.Run(2);
        Assert.Equal(!was, HNRSettings.DungeonCut);
        // And back, as the setting is kept for the tests after this one.
        EngineHost.Click(0);
        Game.Run(2);
        Assert.Equal(was, HNRSettings.DungeonCut);
        // The mouse goes back to the corner and a frame runs, so the next test does not start with
        // it over the eye.
        EngineHost.MoveMouse(Vector2.zero);
        Game.Run(1);
        w.Out(false);
    }

    [Fact]
    public void AWaterSourceSpreadsFlowingWaterButNotIntoTheSafeHub()
    {
        DungeonWorld w = Inside("quarry");
        var fluids = (IDictionary)Traverse.Create(w).Field("fluids").GetValue();
        var cells = (IDictionary)Traverse.Create(w).Field("cells").GetValue();
        var wall = AccessTools.Method(typeof(DungeonWorld), "FluidWall");
        var set = AccessTools.Method(typeof(DungeonWorld), "SetFluid");
        object source = AccessTools.Method(typeof(DungeonWorld), "SourceOf").Invoke(null, new object[] { (byte)1 });
        // The cell at (1, 1, 0) counts as a wall for fluid, and that keeps water out of the safe
        // hub.
        Assert.True((bool)wall.Invoke(w, new object[] { new Vector3Int(1, 1, 0) }));
        Vector3Int at = Vector3Int.zero;
        // A cell is open to water when it is not a fluid wall and holds no fluid yet.
        bool open(Vector3Int c) => !(bool)wall.Invoke(w, new object[] { c }) && !fluids.Contains(c);
        // On a floor with room on its four sides, so that it has somewhere to spread.
        foreach (Vector3Int k in cells.Keys)
            if (open(k + Vector3Int.up) && open(k + new Vector3Int(1, 1, 0)) && open(k + new Vector3Int(-1, 1, 0))
                && open(k + new Vector3Int(0, 1, 1)) && open(k + new Vector3Int(0, 1, -1))) { at = k + Vector3Int.up; break; }
        int before = fluids.Count;
        set.Invoke(w, new[] { at, source });
        Game.Run(120);
        // The count must grow by more than two: the source alone, or the source with one
        // neighbour, would not pass.
        Assert.True(fluids.Count > before + 2, "spread " + before + " to " + fluids.Count);
        w.Out(false);
    }

    [Fact]
    public void HoldingTheRightButtonOnFoodEatsItAndFeeds()
    {
        DungeonWorld w = Inside("quarry");
        // Food is set to 10 so that a rise can be seen.
        MCSurvival.Food = 10;
        Item bar = CL_AssetManager.GetAssetGameObject("Item_Food_Bar", "").GetComponent<Item_Object>().itemData.GetClone();
        MinerInv.Insert(bar, -1, false);
        MinerInv.Selected = System.Array.FindIndex(MinerInv.Slots, s => s.Contains(bar));
        EngineHost.PressKey(KeyCode.Mouse1);
        string said = Game.Run(110);
        EngineHost.ReleaseKey(KeyCode.Mouse1);
        Assert.Matches(@"\[dungeon\] ate Item_Food_Bar -> food (\d+)", said);
        Assert.True(MCSurvival.Food > 10);
        Assert.DoesNotContain(MinerInv.Slots, s => s.Contains(bar));
        w.Out(false);
    }

    [Fact]
    public void AShakeFromOutsideTakesTheStrongerAndDiesAwayByHalfASecond()
    {
        DungeonWorld w = Inside("quarry");
        Game.Run(2);
        w.Shake(0.2f);
        // A weaker shake while a stronger one runs leaves the stronger, 0.2.
        w.Shake(0.05f);
        Assert.Equal(0.2f, (float)Traverse.Create(w).Field("quake").GetValue(), 3);
        Game.Run(12);
        // After 12 frames half is left, 0.1, and after 30 more it is gone.
        Assert.Equal(0.1f, (float)Traverse.Create(w).Field("quake").GetValue(), 2);
        Game.Run(30);
        Assert.Equal(0f, (float)Traverse.Create(w).Field("quake").GetValue());
        w.Out(false);
    }
}
