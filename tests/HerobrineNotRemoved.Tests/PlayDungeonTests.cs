// The dungeon in play, as a player meets it: in a run of the plug-in's own, into the dungeon by `hnr-dungeon`, the
// item in the hand, the mouse aimed and its buttons and keys held and let go; reflection only to set up or observe.
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class PlayDungeonTests
{
    static object F(object o, string name) => Traverse.Create(o).Field(name).GetValue();
    static object Call(DungeonWorld w, string name, params object[] a) => AccessTools.Method(typeof(DungeonWorld), name).Invoke(w, a);

    /// <summary>Into the dungeon as <paramref name="who"/>, with no monsters, standing in the middle of a cleared
    /// stone floor up to 21 blocks wide in the mine (off the island and the safe core).</summary>
    static DungeonWorld OnAFloor(string who, string theme)
    {
        DungeonEntryTests.OwnRun(who);
        Game.Type("hnr-dungeon " + theme);
        DungeonWorld w = Dungeon.World;
        ((IList)F(w, "mobs")).Clear();
        var cells = (IDictionary)F(w, "cells");
        bool free(Vector3Int c) => !(bool)Call(w, "Reserved", c) && !(bool)Call(w, "OnIsland", c);
        foreach (Vector3Int k in new System.Collections.Generic.List<Vector3Int>((System.Collections.Generic.IEnumerable<Vector3Int>)cells.Keys))
        {
            bool ok = true;
            for (int x = -3; x <= 3 && ok; x++)
                for (int z = -3; z <= 3 && ok; z++)
                    for (int y = 0; y <= 8 && ok; y++) ok = free(k + new Vector3Int(x, y, z));
            if (!ok) continue;
            for (int x = -10; x <= 10; x++)
                for (int z = -10; z <= 10; z++)
                    for (int y = 0; y <= 8; y++)
                    {
                        var c = k + new Vector3Int(x, y, z);
                        if (y == 0 && free(c)) Call(w, "Raise", c, "stone", "");
                        else if (y > 0 && cells.Contains(c) && free(c)) Call(w, "Unraise", c);
                    }
            Traverse.Create(w).Field("pos").SetValue(k + new Vector3(0.5f, 1f, 0.5f));
            Traverse.Create(w).Field("vel").SetValue(Vector3.zero);
            Game.Run(60);
            return w;
        }
        throw new InvalidOperationException("no open ground");
    }

    static Vector3 Pos(DungeonWorld w) => (Vector3)F(w, "pos");

    /// <summary>The flat step from the climber toward the camera.</summary>
    static Vector3 Step(DungeonWorld w)
    {
        Vector3 to = w.transform.InverseTransformPoint(((Camera)F(w, "cam")).transform.position) - Pos(w);
        return Mathf.Abs(to.x) > Mathf.Abs(to.z) ? new Vector3(Mathf.Sign(to.x), 0, 0) : new Vector3(0, 0, Mathf.Sign(to.z));
    }

    /// <summary>The mouse on a point of the dungeon. Each test moves it back and runs a frame before it leaves, as a
    /// move that no frame has seen turns the view of the run the next test starts.</summary>
    static void AimAt(DungeonWorld w, Vector3 local)
    {
        Vector3 s = ((Camera)F(w, "cam")).WorldToScreenPoint(w.transform.TransformPoint(local));
        EngineHost.MoveMouse(new Vector2(s.x, s.y));
    }

    /// <summary>A monster summoned where the mouse points on the floor, <paramref name="steps"/> blocks toward the
    /// camera (away from it when negative).</summary>
    static object Summon(DungeonWorld w, string kind, float steps)
    {
        AimAt(w, Pos(w) + Step(w) * steps + Vector3.down * 0.5f);
        Assert.Contains("Summoned new", Game.Type("hnr-summon " + kind));
        var mobs = (IList)F(w, "mobs");
        return mobs[mobs.Count - 1];
    }

    static Item InHand(Item it)
    {
        MinerInv.Insert(it, -1, false);
        MinerInv.Selected = Array.FindIndex(MinerInv.Slots, s => s.Contains(it));
        return it;
    }

    [Fact]
    public void APiglinTakesUpGoldDroppedNearItAdmiresItAndThrowsBackABarter()
    {
        DungeonWorld w = OnAFloor("steve", "nether");
        try
        {
            // The nether's own lava may lie by the floor; gold worn keeps the piglin calm.
            Call(w, "ClearFluids", false);
            MinerInv.Insert(MCItems.Create("golden_boots", 1), 36, false);
            int had = MinerInv.Slots.Sum(s => s.Count);
            InHand(MCItems.Create("gold_ingot", 1));
            AimAt(w, Pos(w) + Step(w) * 3 + Vector3.down * 0.5f);
            Game.Type("key Q");
            Game.Run(60);
            // The gold is laid still 2 blocks off by the far edge of its cell, seen from the piglin summoned 4 blocks off
            // it to the side: the piglin's path ends in the cell beside the gold's, out of its reach.
            Vector3 at = Pos(w) + Step(w) * 2, side = Vector3.Cross(Step(w), Vector3.up);
            Traverse gold = Traverse.Create(((IList)F(w, "loose"))[0]);
            gold.Field("p").SetValue(at - side * 0.4f);
            gold.Field("v").SetValue(Vector3.zero);
            AimAt(w, at + side * 4 + Vector3.down * 0.5f);
            Assert.Contains("Summoned new", Game.Type("hnr-summon piglin"));
            IList mobs = (IList)F(w, "mobs");
            object piglin = mobs[mobs.Count - 1];
            for (int i = 0; i < 10 && F(piglin, "admiring") == null; i++) Game.Run(30);
            Assert.NotNull(F(piglin, "admiring"));
            Assert.Empty((IList)F(w, "loose"));
            // 119 ticks of admiring, then the barter is thrown to the climber, who picks it up.
            Game.Run(420);
            Assert.Null(F(piglin, "admiring"));
            Assert.Equal(had + 1, MinerInv.Slots.Sum(s => s.Count));
        }
        finally { EngineHost.MoveMouse(Vector2.zero); Game.Run(1); w.Out(false); }
    }

    [Fact]
    public void ArchiesBookDroppedInTheDungeonRisesAndEnchantsAnItemDroppedInItsRing()
    {
        DungeonWorld w = OnAFloor("archie", "quarry");
        try
        {
            Game.Type("hnr-book haste");
            // Aimed where the climber's aim plane lies (0.9 above his feet), a frame before each throw.
            AimAt(w, Pos(w) + Step(w) * 2 + Vector3.up * 0.9f);
            Game.Run(1);
            MinerInv.Selected = Array.FindIndex(MinerInv.Slots, s => s.Any(i => Enchants.BookOf(i) == "haste"));
            string said = Game.Type("key Q");
            for (int i = 0; i < 10 && !said.Contains("[archie] a book rises"); i++) said += Game.Run(30);
            Assert.Contains("[archie] a book rises as his altar, in the dungeon", said);
            // The book flew as far as chance threw it, his head level; the pick, thrown as he looks down at the
            // risen book, falls about a block shorter, at times short of the ring: he steps to 2 blocks from the book.
            Vector3 ground = (Vector3)F(F(w, "tome"), "ground");
            Traverse.Create(w).Field("pos").SetValue(ground + (Pos(w) - ground).normalized * 2f);
            Game.Run(60);
            Item pick = InHand(MCItems.Create("iron_pickaxe", 1));
            AimAt(w, ground + Vector3.up * 0.9f);
            Game.Run(1);
            Game.Type("key Q");
            said = Game.Run(300);
            Assert.Contains("[archie] rite over the book, in the dungeon: " + pick.prefabName, said);
            Assert.Contains("[archie] " + pick.prefabName + " enchanted by his own hand, in the dungeon", said);
            Assert.True(Enchants.Has(pick, "haste"));
        }
        finally { EngineHost.MoveMouse(Vector2.zero); Game.Run(1); w.Out(false); }
    }

    [Fact]
    public void ASaplingPlacedWithTheRightButtonGrowsIntoATreeUnderBoneMeal()
    {
        DungeonWorld w = OnAFloor("steve", "forest");
        try
        {
            var cells = (IDictionary)F(w, "cells");
            Vector3Int grass = Vector3Int.FloorToInt(Pos(w) - Step(w) * 2) + Vector3Int.down, s = grass + Vector3Int.up;
            Call(w, "Raise", grass, "grass_block", "");
            InHand(MCItems.Create("oak_sapling", 1));
            AimAt(w, grass + new Vector3(0.5f, 0.99f, 0.5f));
            EngineHost.Click(1);
            Game.Run(3);
            Assert.Equal("oak_sapling", (string)F(cells[s], "id"));
            Item meal = CL_AssetManager.GetAssetGameObject(UnitHead.BonePrefab, "").GetComponent<Item_Object>().itemData.GetClone();
            MCItems.SetCount(meal, 64);
            InHand(meal);
            AimAt(w, s + new Vector3(0.5f, 0.5f, 0.5f));
            for (int i = 0; i < 60 && (string)F(cells[s], "id") != "oak_log"; i++) { EngineHost.Click(1); Game.Run(3); }
            Assert.Equal("oak_log", (string)F(cells[s], "id"));
            Assert.True(MCItems.Count(meal) < 64);
        }
        finally { EngineHost.MoveMouse(Vector2.zero); Game.Run(1); w.Out(false); }
    }

    [Fact]
    public void AShieldHeldUpWithTheRightButtonTakesAZombiesBlowsAndWears()
    {
        DungeonWorld w = OnAFloor("steve", "quarry");
        try
        {
            object zombie = Summon(w, "zombie", 3);
            Item shield = InHand(MCItems.Create("shield", 1));
            float whole = MCItems.DurabilityLeft(shield), health = ENT_Player.playerObject.health;
            EngineHost.PressKey(KeyCode.Mouse1);
            for (int i = 0; i < 10; i++) { AimAt(w, (Vector3)F(zombie, "p") + Vector3.up); Game.Run(30); }
            EngineHost.ReleaseKey(KeyCode.Mouse1);
            Assert.True(MCItems.DurabilityLeft(shield) < whole);
            Assert.Equal(health, ENT_Player.playerObject.health);
        }
        finally { EngineHost.ReleaseKey(KeyCode.Mouse1); EngineHost.MoveMouse(Vector2.zero); Game.Run(1); w.Out(false); }
    }

    [Fact]
    public void ASpearLoweredWhileSprintingAtAZombieHurtsIt()
    {
        DungeonWorld w = OnAFloor("steve", "quarry");
        try
        {
            // The view turned so that W runs out from the island, along the floor's farther axis from its middle: the
            // island's columns all lie within 8 blocks of its middle, none within 3 of the floor's, so none lie ahead.
            Vector3 p = Pos(w);
            float yaw = Mathf.Abs(p.x) > Mathf.Abs(p.z) ? Mathf.Sign(p.x) * 90f : p.z > 0 ? 0f : 180f;
            foreach (var f in new[] { "viewYaw", "viewShown" }) Traverse.Create(w).Field(f).SetValue(yaw);
            Game.Run(1);
            // Hunting him from the start, as it does once it notices him, it comes at him and never strolls off ahead.
            object zombie = Summon(w, "zombie", -9);
            Traverse.Create(zombie).Field("huntsPlayer").SetValue(true);
            InHand(MCItems.Create("iron_spear", 1));
            EngineHost.PressKey(KeyCode.LeftControl);
            EngineHost.PressKey(KeyCode.W);
            EngineHost.PressKey(KeyCode.Mouse1);
            for (int i = 0; i < 12 && (float)F(zombie, "hp") >= 20f; i++) { AimAt(w, (Vector3)F(zombie, "p") + Vector3.up); Game.Run(5); }
            Assert.True((float)F(zombie, "hp") < 20f);
        }
        finally
        {
            foreach (var k in new[] { KeyCode.Mouse1, KeyCode.W, KeyCode.LeftControl }) EngineHost.ReleaseKey(k);
            foreach (var f in new[] { "viewYaw", "viewShown" }) Traverse.Create(w).Field(f).SetValue(0f);
            EngineHost.MoveMouse(Vector2.zero);
            Game.Run(1);
            w.Out(false);
        }
    }

    [Fact]
    public void AStepOffTheBazaarsDoorIslandFallsIntoTheVoid()
    {
        DungeonEntryTests.OwnRun("steve");
        Assert.Contains("Into a bazaar's void.", Game.Type("hnr-bazaar"));
        Game.Run(120);
        // About 2.3 blocks on towards the shop island, then left: the door island's rim rises behind and beside
        // the door, never on this row, and the shop island lies farther on, whatever the void's seed.
        Game.Type("hold W");
        Game.Run(43);
        Game.Type("release W");
        string said = Game.Type("hold A") + Game.Run(300);
        Game.Type("release A");
        Assert.Contains("[bazaar] fell into the void", said);
    }

    /// <summary>Into a bazaar's void and across to its shop island (put there, not sprint-jumped across the gap),
    /// standing <paramref name="away"/> in front of <paramref name="what"/>, facing it.</summary>
    static ENT_Player AtTheShop(Func<Vector3> what, float away)
    {
        Game.Run(60);
        Assert.Contains("Into a bazaar's void.", Game.Type("hnr-bazaar"));
        Game.Run(30);
        ENT_Player pl = ENT_Player.playerObject;
        Vector3 at = what();
        // on the shop island's ground, which stands higher or lower with the void's seed
        Physics.Raycast(new Vector3(at.x, at.y + 2f, at.z - away), Vector3.down, out RaycastHit ground, 10f, ~0, QueryTriggerInteraction.Ignore);
        pl.Teleport(new Vector3(at.x, ground.point.y, at.z - away), Quaternion.identity);
        // A level look, whatever the mouse did before.
        (pl.camRoot != pl.gameObject ? pl.camRoot.transform : pl.cam.transform).localEulerAngles = Vector3.zero;
        Game.Run(2);
        return pl;
    }

    /// <summary>The one in the bazaar now open (those of bazaars left stay, switched off).</summary>
    static T Live<T>() where T : Component => UnityEngine.Object.FindObjectsOfType<T>().Single(x => x.gameObject.activeInHierarchy);

    /// <summary>The pickaxe (hotbar slot 1, the right hand) swung at a point: the right button held and let go.</summary>
    static void Swing(ENT_Player pl, Vector3 at)
    {
        Vector3 from = pl.transform.position;
        pl.Teleport(from, Quaternion.LookRotation(new Vector3(at.x - from.x, 0, at.z - from.z)));
        Game.Type("key Alpha1");
        EngineHost.PressKey(KeyCode.Mouse1);
        Game.Run(40);
        EngineHost.ReleaseKey(KeyCode.Mouse1);
        Game.Run(2);
    }

    [Fact]
    public void OxidesPaperDroppedOnTheCounterBecomesAGolemThatASwingWakes()
    {
        DungeonEntryTests.OwnRun("steve");
        bool had = HNRCharacters.UnlockedIds.Remove("cuprum");
        try
        {
            Game.Type("hnr-paper");
            ENT_Player pl = AtTheShop(() => Live<CounterZone>().GetComponent<Collider>().bounds.center, 1.2f);
            MinerInv.Selected = Array.FindIndex(MinerInv.Slots, s => s.Any(CuprumUnlock.Is));
            string said = Game.Type("key Q") + Game.Run(1800);
            Assert.Contains("[cuprum] the paper given to TESTIFICATE", said);
            Assert.Contains("[cuprum] forged: the golem waits on the counter", said);
            int from = Game.Log.Length;
            Swing(pl, Live<CuprumGolem>().transform.position);
            Game.Run(600);
            Assert.Contains("[cuprum] the golem wakes", Game.Log.Substring(from));
            Assert.True(Achievements.Has("oxide_friend"));
        }
        finally { if (had) HNRCharacters.Unlock("cuprum"); }
    }

    /// <summary>A spawned paper's world copy is gone once it is picked up: dropped on the counter, it is made again from
    /// its prefab and given.</summary>
    [Fact]
    public void OxidesPaperSpawnedAndDroppedOnTheCounterIsGivenToTestificate()
    {
        DungeonEntryTests.OwnRun("steve");
        bool had = HNRCharacters.UnlockedIds.Remove("cuprum");
        try
        {
            AtTheShop(() => Live<CounterZone>().GetComponent<Collider>().bounds.center, 1.2f);
            // into the free left hand, swapped into the selected slot (F) and dropped (Q)
            Assert.Contains("Paper in the left hand", Game.Type("spawnitem Item_HNR_OxidePaper") + Game.Run(3));
            Assert.Contains("[cuprum] the paper given to TESTIFICATE", Game.Type("key F") + Game.Type("key Q") + Game.Run(5));
        }
        finally { if (had) HNRCharacters.Unlock("cuprum"); }
    }

    /// <summary>His counter's box lies on the Ignore Raycast layer: a click and a spear thrown over it reach him.</summary>
    [Fact]
    public void AClickAndASpearOverTheCounterReachTestificate()
    {
        DungeonEntryTests.OwnRun("steve");
        AtTheShop(() => Live<CounterZone>().GetComponent<Collider>().bounds.center, 1.2f);
        Game.Type("key Mouse0");
        Assert.True(Live<Testificate>().Nodding);
        Assert.Contains("Iron Spear (4.75) in the left hand", Game.Type("spawnitem Item_MinerSpear_Iron") + Game.Run(60));
        Assert.Contains("[testificate] shot (projectile)", Game.Type("hold Mouse0") + Game.Run(25) + Game.Type("release Mouse0") + Game.Run(40));
    }

    [Fact]
    public void ASwingAtTestificateStrikesHimDown()
    {
        DungeonEntryTests.OwnRun("steve");
        ENT_Player pl = AtTheShop(() => Live<Testificate>().transform.position, 1.5f);
        int from = Game.Log.Length;
        Swing(pl, Live<Testificate>().transform.position + Vector3.up);
        Assert.Contains("[testificate] struck", Game.Log.Substring(from));
        Assert.Contains("[testificate] gone, and its shop with it", Game.Run(300));
    }

    [Fact]
    public void AGlitchedLogCraftedInTheInventoryGivesGlitchedPlanksDrawnTorn()
    {
        DungeonEntryTests.OwnRun("steve");
        Game.Run(30);
        // As the Chaos bag's copy comes out: glitched. Hotbar slot 2, then the inventory screen (E).
        MinerInv.Insert(Glitched.Mark(MCItems.Create("oak_log", 1)), 1, false);
        Game.Type("key E");
        // The inventory's slot pixels at 1920x1080: the screen draws at scale 3 from (232, 97).
        foreach (var (x, y) in new[] { (26, 142), (98, 18), (154, 28), (44, 142) })
        {
            EngineHost.MoveMouse(new Vector2((232 + x + 8) * 3, 1080 - (97 + y + 8) * 3));
            Game.Run(1);
            EngineHost.Click(0);
            Game.Run(2);
        }
        Game.Type("key Escape");
        Item planks = MinerInv.Slots[2].Single();
        Assert.Equal(("oak_planks", 4), (MCItems.IdOf(planks), MCItems.Count(planks)));
        Assert.True(Glitched.Is(planks));
        var torn = (IDictionary)Traverse.Create(typeof(Glitched)).Field("torn").GetValue();
        Assert.NotNull(torn[MinerItems.Icon(planks)]);
    }
}
