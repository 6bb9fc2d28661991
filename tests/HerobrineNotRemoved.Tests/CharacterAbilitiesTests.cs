// The characters' abilities: combat fatigue on a tool's swing, Archie's spell wheel, the Pull and Write spells, Derek's sight,
// Cuprum's oxidation turn, and the Aiding Runes rope.
using System.Linq;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class CharacterAbilitiesTests
{
    /// <summary>A target that writes down each blow it takes.</summary>
    class Dummy : MonoBehaviour, Damageable
    {
        public System.Collections.Generic.List<float> Blows = new System.Collections.Generic.List<float>();
        public bool Damage(Damageable.DamageInfo info) { Blows.Add(info.amount); return true; }
    }

    /// <summary>A quick click of the use button.</summary>
    static void Swing()
    {
        EngineHost.PressKey(KeyCode.Mouse1);
        Game.Run(1);
        EngineHost.ReleaseKey(KeyCode.Mouse1);
        Game.Run(2);
    }

    [Fact]
    public void ASwingRightAfterAnotherIsWeakerAndTheToolKeepsItsDamage()
    {
        // Alex's iron sword: a tool (MCToolMelee) whose swing asks CombatFatigue how rested the arm is.
        ENT_Player pl = DungeonEntryTests.OwnRun("alex");
        string sword = MinerPickaxe.TierByMcId("iron_sword").obj.itemData.prefabName;
        int slot = Enumerable.Range(0, 9).First(i => MinerInv.Slots[i].Count > 0 && MinerInv.Slots[i][0].prefabName == sword);
        Game.Type("key Alpha" + (slot + 1));     // picked on the hotbar
        Game.Run(2);
        Item it = MinerInv.HandItem(MinerInv.MainId);
        Assert.Equal(sword, it?.prefabName);
        var m = Assert.IsType<MCToolMelee>(it.GetHandItem());
        float dmg = m.damage;
        Transform cam = pl.cam.transform;
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        try
        {
            box.transform.position = cam.position + cam.forward * 1f;
            box.AddComponent<ObjectTagger>().tags.Add("Damageable");
            var dummy = box.AddComponent<Dummy>();
            Game.Run(180);                        // the arm rests to full strength
            Swing();
            Swing();                              // straight after: the arm has next to no strength
            Assert.Equal(2, dummy.Blows.Count);
            Assert.Equal(dmg, dummy.Blows[0], 2);
            Assert.True(dummy.Blows[1] < dmg * 0.5f, "second blow " + dummy.Blows[1] + " of " + dmg);
            Assert.Equal(dmg, m.damage);
        }
        finally { Object.Destroy(box); }
    }

    [Fact]
    public void ArchiesSpellWheelTurnsToTheNextSpellAndStaysPutWhileASpellIsBusy()
    {
        StaffOut(ArchieSpell.Pull, 50);
        try
        {
            KeyCode k = HNRSettings.SpellKey;
            EngineHost.PressKey(k);
            Game.Run(1);
            EngineHost.Scroll(new Vector2(0f, -1f));
            Game.Run(1);
            Assert.Equal(ArchieSpell.Hex, ArchieSpells.Shown);
            EngineHost.ReleaseKey(k);
            Game.Run(2);
            Assert.Equal(ArchieSpell.Hex, ArchieSpells.Current);

            ArchieSpells.DungeonBusy = true;
            EngineHost.PressKey(k);
            Game.Run(1);
            EngineHost.Scroll(new Vector2(0f, -1f));
            Game.Run(1);
            EngineHost.ReleaseKey(k);
            Game.Run(2);
            Assert.Equal(ArchieSpell.Hex, ArchieSpells.Current);
        }
        finally
        {
            ArchieSpells.DungeonBusy = false;
            ArchieSpells.Current = ArchieSpell.Pull;
            ArchieStaff.Away();                   // put away without the key, so no cooldown is left behind
        }
    }

    /// <summary>Archie with his staff out, the spell chosen and the mana given, by console.</summary>
    static void StaffOut(ArchieSpell spell, int mana)
    {
        DungeonEntryTests.OwnRun("archie");
        for (int i = 0; i < 60 && Abilities.Of(ENT_Player.playerObject)?.Cooling > 0f; i++) Game.Run(10);   // the ability key cools
        if (!ArchieStaff.Out) Game.Type("key " + HNRSettings.AbilityKey);
        Assert.True(ArchieStaff.Out);
        ArchieSpells.Current = spell;
        Assert.Contains("Archie's mana: " + mana, Game.Type("hnr-mana " + mana));
    }

    static KeyCode StaffButton => KeyCode.Mouse0 + MinerInv.HandHolding(ArchieStaff.HeldItem);

    [Fact]
    public void PullSpendsTwoManaAndBringsTheAimedItemToTheCamera()
    {
        StaffOut(ArchieSpell.Pull, 50);
        Transform cam = Camera.main.transform;
        var io = Object.Instantiate(CL_AssetManager.GetAssetGameObject("Item_Hammer", "")).GetComponent<Item_Object>();
        try
        {
            io.transform.position = cam.position + cam.forward * 5f;
            Game.Run(15);
            Assert.Equal(io, ArchiePull.Target);
            EngineHost.PressKey(StaffButton);
            Game.Run(2);
            EngineHost.ReleaseKey(StaffButton);
            Game.Run(35);                         // the strike comes 0.48 s into the cast
            Assert.Equal(48f, ArchieMana.Value);
            Assert.NotNull(io.GetComponent<ArchiePulled>());
            Game.Run(150);
            Assert.True(Vector3.Distance(io.transform.position, cam.position) < 2.5f, "at " + Vector3.Distance(io.transform.position, cam.position));
        }
        finally
        {
            if (io != null) Object.Destroy(io.gameObject);
            ArchieStaff.Away();                   // put away without the key, so no cooldown is left behind
        }
    }

    [Fact]
    public void WriteFizzlesWhenLetGoEarlyAndWritesABookForSeventyManaWhenFullyCharged()
    {
        StaffOut(ArchieSpell.Write, 100);
        try
        {
            EngineHost.PressKey(StaffButton);
            Game.Run(60);                         // one second of ten: let go early
            EngineHost.ReleaseKey(StaffButton);
            Game.Run(60);
            Assert.Equal(100f, ArchieMana.Value);

            int books = Object.FindObjectsOfType<WriteForming>().Length;
            EngineHost.PressKey(StaffButton);
            Game.Run(620);                        // the full ten seconds
            EngineHost.ReleaseKey(StaffButton);
            Game.Run(90);                         // the slam lands 0.6 s after
            Assert.Equal(30f, ArchieMana.Value);
            Assert.Equal(books + 1, Object.FindObjectsOfType<WriteForming>().Length);
        }
        finally
        {
            ArchieSpells.Cancel();
            ArchieStaff.Away();
        }
    }

    [Fact]
    public void DereksSightShowsANearItemOnlyThroughAWall()
    {
        DungeonEntryTests.OwnRun("derek");
        Game.Run(60);
        int others = DerekSight.Shown;                                    // the levels' own far off (the bazaar's door)
        Transform cam = Camera.main.transform;
        var io = Object.Instantiate(CL_AssetManager.GetAssetGameObject("Item_Hammer", "")).GetComponent<Item_Object>();
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        try
        {
            io.transform.position = cam.position + cam.forward * 8f;
            wall.transform.position = cam.position + cam.forward * 50f;   // out of the way first
            Game.Run(60);
            Assert.Equal(others, DerekSight.Shown);                       // in plain view: no icon
            wall.transform.position = cam.position + cam.forward * 4f;
            wall.transform.rotation = cam.rotation;
            wall.transform.localScale = new Vector3(6f, 6f, 0.2f);
            Game.Run(60);
            Assert.Equal(others + 1, DerekSight.Shown);                   // behind the wall: shown
        }
        finally { Object.Destroy(io.gameObject); Object.Destroy(wall); }
    }

    [Fact]
    public void CuprumTurnsGreenStepByStepAfterABlow()
    {
        DungeonEntryTests.OwnRun("cuprum");
        ENT_Player pl = ENT_Player.playerObject;
        pl.maxHealth = 100f; pl.health = 100f;
        Game.Run(300);                            // any turn still going ends
        Color bare = CuprumOxide.Skin.GetPixel(0, 0);
        // his own hands over the chosen ones: the right his alone, the left's last
        Assert.Equal(new[] { "cuprum_hands" }, pl.hands[1].currentCosmetics.Select(c => c.name));
        Assert.Equal("cuprum_hands_left", pl.hands[0].currentCosmetics.Last().name);
        Item held = CL_AssetManager.GetAssetGameObject("Item_Hammer", "").GetComponent<Item_Object>().itemData.GetClone();
        Inventory.instance.AddItemToHand(held, pl.hands[0]);     // drawn with the left's last hands, over the chosen
        Assert.Same(pl.hands[0].currentCosmetics.Last().cosmeticData.swapSprites.Single().replacementSprites[0],
            held.GetHandItem().GetComponentsInChildren<SpriteRenderer>(true).Single(r => r.name == "Hand").sprite);
        // the hand sprite his right hand wears, turned in place as the figure is
        Texture2D hand = pl.hands[1].currentCosmetics.Single(c => c.name == "cuprum_hands").cosmeticData.swapSprites.Single().replacementSprites[0].texture;
        Assert.Equal(bare, hand.GetPixel(0, 0));
        pl.Damage(new Damageable.DamageInfo { amount = 15f });      // two hearts of his eight: a step
        CuprumOxide runner = Object.FindObjectsOfType<CuprumOxide>().Single();
        Assert.True(runner.enabled, "no turn started");
        Game.Run(3);
        Assert.True(runner.enabled, "the turn is not gradual");
        Game.Run(300);
        Assert.False(runner.enabled, "the turn never ends");
        Assert.Equal(bare, CuprumOxide.Skin.GetPixel(0, 0));
        pl.Damage(new Damageable.DamageInfo { amount = 15f });      // four: past the figure's turn at half way
        Game.Run(300);
        Assert.NotEqual(bare, CuprumOxide.Skin.GetPixel(0, 0));
        Assert.Equal(CuprumOxide.Skin.GetPixel(0, 0), hand.GetPixel(0, 0));
        Assert.All(Enumerable.Range(0, 3), j => Assert.NotNull(CuprumOxide.Shard(7, j)));   // a lost heart breaks in three
        GameObject wall = ToolsTests.WallAhead();
        try
        {
            EngineHost.PressKey(KeyCode.Mouse1);     // his copper hoe, swung charged: bitten into the wall
            Game.Run(60);
            EngineHost.ReleaseKey(KeyCode.Mouse1);
            Assert.Contains("[pickaxe] hoe_copper bit into ToolsTests_Wall", Game.Run(2));
            // the hand gripping it draws his own hand, as green
            Assert.Same(hand, Object.FindObjectsOfType<PickaxeGripHand>().Single().GetComponentInChildren<SpriteRenderer>().sprite.texture);
        }
        finally { Object.Destroy(wall); }
    }

    [Fact]
    public void AnAidingRunesTridentLetsDownARopeWhereItSticksAndDrawsItInWhenCalledHome()
    {
        ENT_Player pl = DungeonEntryTests.OwnRun("drowned");
        Item trident = Inventory.instance.GetAllItems().First(i => i.prefabName == "Item_MinerSpear_Trident");
        Enchants.Add(trident, "aiding_runes");
        Game.Run(2);
        int slot = System.Array.FindIndex(MinerInv.Slots, l => l.Contains(trident));
        Game.Type("key Alpha" + (slot + 1));     // in the main (right) hand
        Game.Run(2);
        Transform cam = pl.cam.transform;
        var wall = new GameObject("CharacterAbilitiesTests_Wall");
        wall.transform.position = cam.position + cam.forward * 5f;
        wall.transform.rotation = cam.rotation;
        wall.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 0.2f);
        try
        {
            EngineHost.PressKey(KeyCode.Mouse1);  // held, then let go: thrown
            string said = Game.Run(40);
            EngineHost.ReleaseKey(KeyCode.Mouse1);
            Assert.Contains("[runes] a rope let down", said + Game.Run(10));
            AidingRope rope = Object.FindObjectsOfType<SpearStuck>().Single().GetComponent<AidingRope>();
            Assert.True(rope.Live);
            pl.transform.position += new Vector3(150f, 0f, 0f);   // far behind: it is called home
            Game.Run(60);
            Assert.True(rope == null || !rope.Live, "the rope is still out");
            Assert.Contains("[trident] home in the inventory", Game.Run(600));
        }
        finally { Object.Destroy(wall); }
    }
}
