// More of the dungeon's inner jobs: mining and placing with the mouse, furnaces (live and caught up
// on the island), falling gravel, fire, a block's generic sound, creakings and the End ring's boss, driven through
// `hnr-dungeon` in a run of the plug-in's own, frames and EngineHost input; reflection only to set up or observe.
using System.Collections;
using System.Linq;
using HarmonyLib;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test enters the quarry with its monsters cleared. It works through EngineHost's mouse and
/// keys, using reflection only to place the climber, raise cells and read state, and it leaves in a
/// finally block.
/// </summary>
public class DungeonMoreTests
{
    static DungeonWorld Inside()
    {
        DungeonEntryTests.OwnRun("steve");
        Game.Type("hnr-dungeon quarry");
        Game.Run(2);
        Assert.True(Dungeon.Active, "not inside");
        DungeonWorld w = Dungeon.World;
        ((IList)F(w, "mobs")).Clear();
        return w;
    }

    /// <summary>Sets the climber on open ground outside the safe core, where blocks may be placed and lit.</summary>
    static void OutOfTheCore(DungeonWorld w)
    {
        var cells = (IDictionary)F(w, "cells");
        // The keys are copied first because the frames run inside the loop can raise or remove
        // cells, and changing the dictionary would break enumerating its live keys.
        foreach (Vector3Int k in new System.Collections.Generic.List<Vector3Int>((System.Collections.Generic.IEnumerable<Vector3Int>)cells.Keys))
        {
            bool ok = true;
            // Ground qualifies only if the 7 by 7 columns from one to four cells above it hold no
            // cell and none of those cells is reserved.
            for (int x = -3; x <= 3 && ok; x++)
                for (int z = -3; z <= 3 && ok; z++)
                    for (int y = 1; y <= 4 && ok; y++)
                        ok = !cells.Contains(k + new Vector3Int(x, y, z)) && !(bool)Call(w, "Reserved", k + new Vector3Int(x, y, z));
            if (!ok) continue;
            Traverse.Create(w).Field("pos").SetValue(k + new Vector3(0.5f, 1f, 0.5f));
            Traverse.Create(w).Field("vel").SetValue(Vector3.zero);
            // Running 120 frames lets the climber settle before the check that it stayed where it
            // was put.
            Game.Run(120);
            // Ground that the climber did not stay on (it fell, or gave way) is passed over.
            if (((Vector3)F(w, "pos") - (k + new Vector3(0.5f, 1f, 0.5f))).sqrMagnitude < 0.01f) return;
        }
        Assert.Fail("no open ground");
    }

    /// <summary>Sets the climber where the cells two steps toward the camera and all around them are free island.</summary>
    static void OnTheIsland(DungeonWorld w)
    {
        var cells = (IDictionary)F(w, "cells");
        // Step is the unit move toward the camera, the same one StoneBeside uses, so the cells are
        // checked along it.
        Vector3Int step = Step(w);
        bool free(Vector3Int p) => (bool)Call(w, "OnIsland", p) && !(bool)Call(w, "Reserved", p) && !cells.Contains(p);
        foreach (Vector3Int k in new System.Collections.Generic.List<Vector3Int>((System.Collections.Generic.IEnumerable<Vector3Int>)cells.Keys))
        {
            Vector3Int c = k + Vector3Int.up + step * 2;
            // Needs room to stand in the two cells above k, plus the cell one step toward the
            // camera and c two steps away.
            if (!free(k + Vector3Int.up) || !free(k + Vector3Int.up * 2) || !free(k + Vector3Int.up + step) || !free(c)) continue;
            bool ok = true;
            // The five neighbours of c other than the one below must also be free; the cell below
            // c may be floor.
            foreach (var d in new[] { Vector3Int.up, Vector3Int.left, Vector3Int.right, new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) })
                ok &= free(c + d);
            if (!ok) continue;
            Traverse.Create(w).Field("pos").SetValue(k + new Vector3(0.5f, 1f, 0.5f));
            Traverse.Create(w).Field("vel").SetValue(Vector3.zero);
            Game.Run(120);
            // After settling, the camera must still give the same step, or the free cells found
            // would not be the ones StoneBeside uses.
            Assert.Equal(step, Step(w));
            return;
        }
        Assert.Fail("no free island");
    }

    static Vector3Int Step(DungeonWorld w)
    {
        // The camera's position in the dungeon's local space, less the climber's, points toward
        // the camera.
        Vector3 to = w.transform.InverseTransformPoint(((Camera)F(w, "cam")).transform.position) - (Vector3)F(w, "pos");
        // The larger horizontal part wins and a tie goes to z: to = (-3, 1, 2) gives (-1, 0, 0),
        // and to = (1, 0, 1) gives (0, 0, 1).
        return Mathf.Abs(to.x) > Mathf.Abs(to.z) ? new Vector3Int(to.x > 0 ? 1 : -1, 0, 0) : new Vector3Int(0, 0, to.z > 0 ? 1 : -1);
    }

    /// <summary>
    /// F reads a private field by name; Call invokes a DungeonWorld method by name with w as its
    /// target.
    /// </summary>
    static object F(object o, string name) => Traverse.Create(o).Field(name).GetValue();
    static object Call(DungeonWorld w, string name, params object[] a) => AccessTools.Method(typeof(DungeonWorld), name).Invoke(w, a);

    /// <summary>An empty cell beside the climber at chest height on the camera's side, with a stone raised there.</summary>
    static Vector3Int StoneBeside(DungeonWorld w, int away = 1, string id = "stone")
    {
        Vector3 pos = (Vector3)F(w, "pos");
        Vector3Int step = Step(w);
        // The climber's cell is lifted by one for chest height, then stepped toward the camera.
        // For example, pos (2.5, 1, -0.5) with step (0, 0, 1) and away 2 gives (2, 2, -1) + (0, 0,
        // 2) = (2, 2, 1).
        var c = new Vector3Int(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y) + 1, Mathf.FloorToInt(pos.z)) + step * away;
        Call(w, "Raise", c, id, "");
        return c;
    }

    /// <summary>The mouse on a point of the dungeon. Each test moves it back and runs a frame before it leaves, as a
    /// move that no frame has seen turns the view of the run the next test starts.</summary>
    static void AimAt(DungeonWorld w, Vector3 local)
    {
        ((IList)F(w, "mobs")).Clear();
        var cam = (Camera)F(w, "cam");
        // The local point goes through the dungeon's transform to world space and then to the
        // screen; the screen x and y go to MoveMouse unchanged.
        Vector3 s = cam.WorldToScreenPoint(w.transform.TransformPoint(local));
        EngineHost.MoveMouse(new Vector2(s.x, s.y));
    }

    /// <summary>
    /// Cobblestone in the inventory is counted by stack size, and each loose entry counts as one.
    /// The total stays the same whether the drop is still loose or already picked up.
    /// </summary>
    static int Cobbles(DungeonWorld w) => MinerInv.Slots.Sum(s => s.Where(i => MCItems.IdOf(i) == "cobblestone").Sum(i => MCItems.Count(i)))
        + ((IList)F(w, "loose")).Cast<object>().Count(l => MCItems.IdOf((Item)F(l, "item")) == "cobblestone");

    [Fact]
    public void HoldingTheLeftButtonWithAPickaxeBreaksStoneIntoCobblestoneAndWearsTheTool()
    {
        DungeonWorld w = Inside();
        try
        {
            var tier = MinerPickaxe.TierByMcId("iron_pickaxe");
            Item pick = tier.obj.itemData.GetClone(null, false);
            // The pickaxe starts at its tier's maximum uses, so any wear shows as a lower count.
            MinerPickaxe.SetUses(pick, tier.maxUses, tier);
            MinerInv.Insert(pick, -1, false);
            MinerInv.Selected = System.Array.FindIndex(MinerInv.Slots, s => s.Contains(pick));
            float uses = MinerPickaxe.Uses(pick);
            var cells = (IDictionary)F(w, "cells");
            Vector3Int c = StoneBeside(w);
            int cobbles = Cobbles(w);
            // Aimed at the middle of the stone cell.
            AimAt(w, c + Vector3.one * 0.5f);
            EngineHost.PressKey(KeyCode.Mouse0);
            Game.Run(120);
            EngineHost.ReleaseKey(KeyCode.Mouse0);
            Assert.False(cells.Contains(c), "the stone still stands");
            // The drop pops out loose and, this close, is soon picked up.
            Assert.Equal(cobbles + 1, Cobbles(w));
            Assert.True(MinerPickaxe.Uses(pick) < uses);
        }
        finally { EngineHost.MoveMouse(Vector2.zero); Game.Run(1); w.Out(false); }
    }

    [Fact]
    public void GravelWithNothingUnderItFallsAndLandsOnTheFirstSolidBlock()
    {
        DungeonWorld w = Inside();
        try
        {
            var cells = (IDictionary)F(w, "cells");
            Vector3Int floor = Vector3Int.zero;
            foreach (Vector3Int k in cells.Keys)
                if (!(bool)Call(w, "OnIsland", k) && !(bool)Call(w, "Reserved", k + Vector3Int.up) && !cells.Contains(k + Vector3Int.up) && !cells.Contains(k + Vector3Int.up * 2) && !cells.Contains(k + Vector3Int.up * 3)) { floor = k; break; }
            Vector3Int prop = floor + Vector3Int.up, top = floor + Vector3Int.up * 2;
            Call(w, "Raise", prop, "stone", "");
            Call(w, "Raise", top, "gravel", "");
            // Gravel stands on a stone prop; the prop is removed and the change reported.
            Call(w, "Unraise", prop);
            Call(w, "Changed", prop);
            // The fall is not part of the edit: right after it, the gravel is still at top.
            Assert.True(cells.Contains(top), "fell in the edit itself");
            Game.Run(60);
            Assert.False(cells.Contains(top));
            // Within 60 frames it falls one cell onto the floor and now fills prop.
            Assert.Equal("gravel", (string)F(cells[prop], "id"));
        }
        finally { w.Out(false); }
    }

    [Fact]
    public void AFurnaceWithRawIronAndCoalSmeltsAnIngotInTenSeconds()
    {
        DungeonWorld w = Inside();
        try
        {
            var c = new Vector3Int(0, 3, 3);
            Call(w, "Raise", c, "furnace", "facing=north");
            // MakeFurnaces builds the furnace for the raised cell, told whether that cell is on
            // the island.
            Call(w, "MakeFurnaces", (bool)Call(w, "OnIsland", c));
            var f = (DungeonFurnace)((IDictionary)F(w, "furnaces"))[c];
            f.slots[DungeonFurnace.Input].Add(MCItems.Create("raw_iron", 1));
            f.slots[DungeonFurnace.Fuel].Add(MCItems.Create("coal", 1));
            Game.Run(630);
            Assert.Single(f.slots[DungeonFurnace.Result]);
            Assert.Equal("iron_ingot", MCItems.IdOf(f.slots[DungeonFurnace.Result][0]));
            Assert.Empty(f.slots[DungeonFurnace.Input]);
            // After 630 frames, one iron ingot sits in the result and the raw iron is used up. The
            // furnace is still lit, with litTime under 1600.
            Assert.True(f.Lit && f.litTime < 1600);
        }
        finally { w.Out(false); }
    }

    static Item InHand(Item it)
    {
        MinerInv.Insert(it, -1, false);
        MinerInv.Selected = System.Array.FindIndex(MinerInv.Slots, s => s.Contains(it));
        Assert.True(MinerInv.Selected >= 0);
        return it;
    }

    /// <summary>
    /// Counts the six face neighbours of c that hold a cell with the given id.
    /// </summary>
    static int Around(IDictionary cells, Vector3Int c, string id)
    {
        int n = 0;
        foreach (var d in new[] { Vector3Int.up, Vector3Int.down, Vector3Int.left, Vector3Int.right, new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) })
            if (cells.Contains(c + d) && (string)F(cells[c + d], "id") == id) n++;
        return n;
    }

    [Fact]
    public void ARightClickWithABlockInHandRaisesItOnTheAimedFace()
    {
        DungeonWorld w = Inside();
        try
        {
            OutOfTheCore(w);
            var cells = (IDictionary)F(w, "cells");
            // The aimed block is oak planks, so the target itself never counts as stone.
            Vector3Int c = StoneBeside(w, 2, "oak_planks");
            InHand(MCItems.Create("stone", 2));
            int before = Around(cells, c, "stone");
            AimAt(w, c + Vector3.one * 0.5f);
            EngineHost.Click(1);
            Game.Run(2);
            Assert.Equal(before + 1, Around(cells, c, "stone"));
            // One of the two stones in hand is used.
            Assert.Equal(1, MinerInv.Count(MinerInv.Slots[MinerInv.Selected]));
        }
        finally { EngineHost.MoveMouse(Vector2.zero); Game.Run(1); w.Out(false); }
    }

    [Fact]
    public void AFurnacePlacedOnTheIslandIsSavedWithItAndCooksWhileTheClimberIsAway()
    {
        DungeonWorld w = Inside();
        try
        {
            OnTheIsland(w);
            Vector3Int c = StoneBeside(w, 2);
            InHand(MCItems.Create("furnace", 1));
            AimAt(w, c + Vector3.one * 0.5f);
            EngineHost.Click(1);
            Game.Run(2);
            EngineHost.MoveMouse(Vector2.zero);
            DungeonFurnace f = null;
            // The furnace is whichever one lies a single face away from the aimed block, on the
            // face that was hit.
            foreach (DungeonFurnace x in ((IDictionary)F(w, "furnaces")).Values) if ((x.cell - c).sqrMagnitude == 1) f = x;
            Assert.True(f != null && f.onIsland, "no furnace placed on the island");
            f.slots[DungeonFurnace.Input].Add(MCItems.Create("raw_iron", 1));
            f.slots[DungeonFurnace.Fuel].Add(MCItems.Create("coal", 1));
            w.Out(false);
            // Leaving saves the island's furnace into steve's hub record as an entry starting
            // x,y,z,furnace.
            Assert.Contains(HNRCharacters.HubOf("steve").blocks, b => b.StartsWith($"{f.cell.x},{f.cell.y},{f.cell.z},furnace,"));
            Game.Run(700);
            // As a world that has not shown this island yet: it is read back from the hub record.
            Traverse.Create(w).Field("hubShown").SetValue(null);
            // Re-entering reports the island rebuilt from the record with at least one block and
            // one furnace. The furnace has cooked during the 700 frames away.
            Assert.Matches(@"'s island: [1-9]\d* built, [1-9]\d* furnaces", Game.Type("hnr-dungeon quarry"));
            var back = (DungeonFurnace)((IDictionary)F(w, "furnaces"))[f.cell];
            Assert.Equal("iron_ingot", MCItems.IdOf(back.slots[DungeonFurnace.Result].Single()));
            Assert.Empty(back.slots[DungeonFurnace.Input]);
            // Taken down again, so that the tests after it find steve's island as it was (a stone left floating there
            // stood in the way of a run on a floor beside it).
            Call(w, "Unraise", c);
            Call(w, "Unraise", f.cell);
        }
        finally { EngineHost.MoveMouse(Vector2.zero); Game.Run(1); Dungeon.World?.Out(false); }
    }

    [Fact]
    public void ABlockTheSoundTableDoesNotNameHasTheGenericSound()
    {
        DungeonWorld w = Inside();
        try
        {
            // On entry the sound table is logged with its block count.
            Assert.Matches(@"\[dungeon\] block sounds: [1-9]\d* blocks, ", Game.Log);
            OutOfTheCore(w);
            Vector3Int c = StoneBeside(w, 1, "tuff");
            // An empty slot is selected, so the tuff is hit with a bare hand.
            MinerInv.Selected = System.Array.FindIndex(MinerInv.Slots, s => s.Count == 0);
            AimAt(w, c + Vector3.one * 0.5f);
            EngineHost.PressKey(KeyCode.Mouse0);
            Game.Run(30);
            EngineHost.ReleaseKey(KeyCode.Mouse0);
            // Tuff is not in the table, so hitting it logs the fall back to the generic sound.
            Assert.Matches(@"\[dungeon\] no Minecraft sound for tuff \([1-9]\d* blocks known\): the generic one", Game.Log);
        }
        finally { EngineHost.MoveMouse(Vector2.zero); Game.Run(1); w.Out(false); }
    }

    [Fact]
    public void FarOutOnTheRingTheEndPillarComesAndItsDeathGrantsTheRingAndTakesTheClimberHome()
    {
        Game.Boot();
        bool had = HNRCharacters.UnlockedIds.Contains("endpillar");
        // The ring can only be reached while the End Pillar is locked.
        HNRCharacters.UnlockedIds.Remove("endpillar");
        DungeonWorld w = Inside();
        try
        {
            Assert.Contains("To the ring, 90 blocks in from its shore.", Game.Type("hnr-ring 90"));
            // Within 120 frames of being sent 90 blocks in, the End Pillar comes and the climber's
            // distance past the shore is logged.
            Assert.Matches(@"\[dungeon\] the End Pillar comes, the climber \d+ blocks past the shore", Game.Run(120));
            int from = Game.Log.Length;
            // HurtMob is called on ringPillar with 100000 damage, and the next lines expect it
            // dead within two frames.
            Call(w, "HurtMob", F(w, "ringPillar"), 100000f, null, true, (Vector3)F(w, "pos"), true, null, true);
            string said = Game.Run(2);
            Assert.Contains("[dungeon] the End Pillar is dead", Game.Log.Substring(from));
            Assert.True(Achievements.Has("end_ring"));
            // At most 60 batches of 60 frames run, until the return home is logged.
            for (int i = 0; i < 60 && !said.Contains("[dungeon] home again, the ring gone"); i++) said += Game.Run(60);
            Assert.Contains("[dungeon] home again, the ring gone", said);
        }
        finally
        {
            if (!had) HNRCharacters.UnlockedIds.Remove("endpillar");
            Dungeon.World?.Out(false);
        }
    }

    [Fact]
    public void APaleGardenHeartSpawnsItsCreakingWhichTearsDownWhenTheHeartIsGone()
    {
        DungeonEntryTests.OwnRun("steve");
        Assert.Matches(@"\[dungeon\] pale garden: [1-9]\d* creaking heart\(s\)", Game.Type("hnr-dungeon forest pale_garden"));
        DungeonWorld w = Dungeon.World;
        try
        {
            var hearts = (IDictionary)F(w, "hearts");
            Vector3Int c = default;
            object heart = null, creaking = null;
            // At most 40 batches of 30 frames run, waiting for any heart to have a creaking; the
            // first found is kept together with its cell.
            for (int i = 0; i < 40 && creaking == null; i++)
            {
                Game.Run(30);
                foreach (Vector3Int k in hearts.Keys) if ((creaking = F(hearts[k], "creaking")) != null) { c = k; heart = hearts[k]; break; }
            }
            Assert.True(creaking != null, "no creaking came of " + hearts.Count + " heart(s)");
            var mobs = (IList)F(w, "mobs");
            // Removing the heart's cell sets its creaking tearing down within three frames, and it
            // must leave the monsters within 20 more batches of 30 frames.
            Call(w, "Unraise", c);
            Game.Run(3);
            Assert.True((bool)F(creaking, "tearing"));
            for (int i = 0; i < 20 && mobs.Contains(creaking); i++) Game.Run(30);
            Assert.DoesNotContain(creaking, mobs.Cast<object>());
        }
        finally { Dungeon.World?.Out(false); }
    }
}
