// Enchants and the
// enchanted book, the ender chest, the emerald currency, Eleanor's weather, rain and radio, the End Pillar's chamber, body and fists,
// the end-portal look and the End's top breaking, driven through the plug-in's own entry points.
using System.Collections.Generic;
using HerobrineNotRemoved;
using UnityEngine;
using Xunit;

public class EnchantsWeatherAndEndTests
{
    /// <summary>A fresh run of the campaign as the character, started the way the mod's menu does.</summary>
    static ENT_Player StartAs(string id)
    {
        Game.Boot();
        HNRCharacters.Unlock(id);
        HNRStart.Start(CL_AssetManager.GetGamemodeAsset("Campaign", ""), HNRCharacters.All.Find(c => c.id == id));
        Game.Run(5);
        Assert.True(HnrMachines.Run, "not the plug-in's own run");
        return ENT_Player.playerObject;
    }

    /// <summary>
    /// Builds a "basic" damage info of the given amount and carries the tags along as a list. A
    /// test can then mark a blow, as with hnr_wither_sickness, and see the plug-in treat it apart
    /// from an untagged one.
    /// </summary>
    static Damageable.DamageInfo Hit(float amount, params string[] tags)
    {
        return Damageable.DamageInfo.CreateDamageInfo(amount, "basic", new List<string>(tags));
    }

    // ---- enchants ------------------------------------------------------------------------------------------

    [Fact]
    public void HnrBookGivesAnEnchantedBookInAnOwnRunOnly()
    {
        // Playing, ending the session and playing again leaves an ordinary run that is not the
        // plug-in's own, so hnr-book must answer with its refusal.
        Game.Type("play");
        HNRStart.EndSession();
        Game.Type("play");
        Assert.Contains("Only in a Herobrine Not Removed run.", Game.Type("hnr-book sharpness"));

        // In an own run the command names the book it gave. "cursed haste" gives Haste at level II
        // together with Curse of Binding, and an unknown name gets back the usage text, whose
        // names are separated by "|".
        StartAs("steve");
        Assert.Contains("Enchanted Book (Sharpness) given.", Game.Type("hnr-book sharpness"));
        Assert.Contains("Cursed Book (Haste II, Curse of Binding) given.", Game.Type("hnr-book cursed haste"));
        Assert.Contains("hnr-book unbreaking|", Game.Type("hnr-book nonsense"));
    }

    [Fact]
    public void EnchantsCapAtTheirMaxParseOldIdsAndCurseBinds()
    {
        StartAs("steve");
        // On a haste book, four Sharpness adds stop at level 3 and two Loyalty adds stop at 1, so
        // Add saturates at each enchant's cap and never climbs past it.
        Item it = Enchants.CreateBook("haste");
        for (int i = 0; i < 4; i++) Enchants.Add(it, Enchants.Sharpness);
        Assert.Equal(3, Enchants.Level(it, Enchants.Sharpness));
        Enchants.Add(it, Enchants.Loyalty);
        Enchants.Add(it, Enchants.Loyalty);
        Assert.Equal(1, Enchants.Level(it, Enchants.Loyalty));

        // Parse turns the old id "unbreakable" into "unbreaking" and keeps level 2, while an
        // unreadable level such as "x" falls back to 1.
        Assert.Equal(new[] { ("unbreaking", 2), ("haste", 1) }, Enchants.Parse("unbreakable=2,haste=x"));
        // With Sharpness at 3 on this book, DamageFactor comes to 1.3, checked to 4 decimal
        // places.
        Assert.Equal(1.3f, Enchants.DamageFactor(it), 4);

        // Adding Curse of Binding is what puts EnderChest.BoundTag on the item, and once bound the
        // item is refused by the ender chest.
        Assert.False(it.HasTag(EnderChest.BoundTag));
        Enchants.Add(it, Enchants.BindingCurse);
        Assert.True(it.HasTag(EnderChest.BoundTag));
        Assert.False(EnderChest.Takes(it));

        // CanTake answers Fit.NoMagic when asked for Sharpness on this cursed book, so no further
        // Sharpness is allowed onto it.
        Assert.Equal(Enchants.Fit.NoMagic, Enchants.CanTake(it, Enchants.Sharpness));
    }

    // ---- the ender chest -----------------------------------------------------------------------------------

    [Fact]
    public void EnderChestIsPlacedInACampaignRunWithItsLid()
    {
        StartAs("steve");
        // Places a chest at (1,0,2) facing right, with null as the first argument. It must come
        // back named HNR_EnderChest, carry a child called "Lid" and log an "[ender]" line. The
        // chest is destroyed afterwards so it does not outlast the test.
        EnderChest chest = EnderChest.Place(null, new Vector3(1, 0, 2), Vector3.right);
        Assert.NotNull(chest);
        Assert.Equal("HNR_EnderChest", chest.name);
        Assert.NotNull(chest.transform.Find("Lid"));
        Assert.Contains("[ender] a chest set down at", Game.Log);
        Object.Destroy(chest.gameObject);
    }

    [Fact]
    public void EnderChestLoadsSavedSlotsAndKeepsAnUnreadableOneLocked()
    {
        StartAs("steve");
        Item book = Enchants.CreateBook("sharpness");
        // Saves three slots: a serialized sharpness book, an empty string and text that is not
        // JSON. Forget drops the in-memory chest, so EnsureLoaded has to read the save again from
        // the start.
        HNRCharacters.SaveEnderChest(new List<string> { JsonUtility.ToJson(book.GetSaveInfo()), "", "{not json" });
        EnderChest.Forget();
        EnderChest.EnsureLoaded();
        // The log lists the book as x1 and shows the other two slots as "-". The book keeps
        // Sharpness 1, the unreadable slot 2 is locked and the empty slot 1 is not.
        Assert.Contains("[ender] loaded: Item_EnchantedBook x1, -, -", Game.Log);
        Assert.Equal(1, Enchants.Level(EnderChest.Slots[0][0], "sharpness"));
        Assert.True(EnderChest.Locked(2));
        Assert.False(EnderChest.Locked(1));

        // Settle writes the chest back without touching the locked slot, so its raw text "{not
        // json" is kept. The chest is then forgotten and the save emptied, so later tests start
        // from a blank chest.
        EnderChest.Settle();
        Assert.Equal("{not json", HNRCharacters.EnderChestSaved[2]);
        EnderChest.Forget();
        HNRCharacters.SaveEnderChest(new List<string>());
    }

    // ---- emeralds -----------------------------------------------------------------------------------------

    [Fact]
    public void EmeraldsStandInForRoachesInAnOwnRun()
    {
        StartAs("steve");
        // Clearing first brings both counts to 0. After that, 5 roaches added in an own run become
        // 5 emeralds for the run, mirrored as "5" in the game flag hnr_emeralds.
        Game.Type("hnr-emeralds-clear");
        CL_GameManager.AddRoaches(5, false);
        Assert.Equal(5, Emeralds.Run);
        Assert.Equal("5", CL_GameManager.GetGameFlag("hnr_emeralds").data);

        // With 30 in the bank, a withdrawal hands over 20. That leaves 10 in the bank and brings
        // the run to 5 + 20 = 25.
        Emeralds.Bank = 30;
        Assert.Equal(20, CL_GameManager.WithdrawRoachesFromGlobalBank());
        Assert.Equal(10, Emeralds.Bank);
        Assert.Equal(25, Emeralds.Run);

        // A second clear zeroes both the run and the bank and reports that there are none.
        Assert.Contains("Emeralds: none, this run or in the bank.", Game.Type("hnr-emeralds-clear"));
        Assert.Equal(0, Emeralds.Run);
        Assert.Equal(0, Emeralds.Bank);
    }

    // ---- Eleanor's weather --------------------------------------------------------------------------------

    [Fact]
    public void EleanorsWeatherTurnsToRainAndSwaysHerBuffs()
    {
        ENT_Player pl = StartAs("eleanor");
        // Joins the command's reply with 360 steps of log, so the "[eleanor] rain, for" line is
        // found wherever it appears. While it rains, the status reads "Raining, N s more." and her
        // weather buff's addSpeed is capped at 0.30.
        string said = Game.Type("hnr-weather rain") + Game.Run(360);
        Assert.Contains("[eleanor] rain, for ", said);
        Assert.Matches(@"Raining, \d+ s more\.", Game.Type("hnr-weather"));
        Assert.Equal(0.30f, pl.curBuffs.GetBuffContainer("HNR_EleanorWeather").buffs.Find(b => b.id == "addSpeed").maxAmount, 3);

        // "end" stops the rain within 2 steps, and an unknown argument gets the usage text back.
        Assert.Contains("[eleanor] the rain is over", Game.Type("hnr-weather end") + Game.Run(2));
        Assert.Contains("hnr-weather [approach", Game.Type("hnr-weather nonsense"));
    }

    [Fact]
    public void EleanorsSunSoftensMobAndHerobrineKnockbackOnly()
    {
        ENT_Player pl = StartAs("eleanor");
        Game.Run(1);
        // the stand-in keeps what AddForce gives apart from vel, as a push that dies away
        var push = HarmonyLib.AccessTools.FieldRefAccess<ENT_Player, Vector3>("push");
        // push is zeroed before each AddForce so that only one force is measured at a time. An
        // 8-unit push tagged mc_mob comes out at 5, while an explosion's 8 stays at 8. The final
        // reset keeps any leftover push out of later code.
        push(pl) = Vector3.zero;
        pl.AddForce(Vector3.forward * 8f, "mc_mob");
        Assert.Equal(5f, push(pl).z, 3);
        push(pl) = Vector3.zero;
        pl.AddForce(Vector3.forward * 8f, "explosion");
        Assert.Equal(8f, push(pl).z, 3);
        push(pl) = Vector3.zero;
    }

    // ---- the End Pillar ------------------------------------------------------------------------------------

    [Fact]
    public void EndPillarsChamberStartsFullLosesMitesAndBearsOneEveryThirtySeconds()
    {
        // A fresh run starts the chamber full with 8 mites. Lose(3) leaves 5, and the first
        // ";"-separated field of hnr_endpillar_rot is an integer bitmask with one set bit per
        // mite, which gives 5 ones in binary here.
        ENT_Player pl = StartAs("endpillar");
        Game.Run(2);
        Assert.Contains("[endrot] a new run: the chamber full", Game.Log);
        Assert.Equal(8, EndRot.Count);

        EndRot.Lose(3);
        Assert.Equal(5, EndRot.Count);
        string mask = CL_GameManager.GetGameFlag("hnr_endpillar_rot").data.Split(';')[0];
        Assert.Equal(5, System.Convert.ToString(int.Parse(mask), 2).Replace("0", "").Length);

        // After 31 × 60 = 1860 steps one endermite is born, bringing the count from 5 to 6.
        Assert.Contains("[endrot] an endermite out of the nest", Game.Run(31 * 60));
        Assert.Equal(6, EndRot.Count);
    }

    [Fact]
    public void EndPillarsBlowBurstsEndermiteHeartsBeforeTheStoneAndWitherSicknessOnlyChipsStone()
    {
        ENT_Player pl = StartAs("endpillar");
        Game.Run(2);
        Assert.Equal(8, EndRot.Count);
        // unit is one of 20 health points, so 4 units is a 4-point blow. That blow bursts 2
        // endermite hearts and takes the count from 8 to 6. A 1-point blow tagged
        // hnr_wither_sickness is logged but leaves the count at 6.
        float unit = pl.maxHealth / 20f;
        pl.Damage(Hit(4f * unit));
        Assert.Contains("[endpillar] a blow of 4 points: 2 endermite heart(s) burst", Game.Log);
        Assert.Equal(6, EndRot.Count);

        pl.Damage(Hit(1f * unit, "hnr_wither_sickness"));
        Assert.Contains("[endpillar] Wither Sickness: ", Game.Log);
        Assert.Equal(6, EndRot.Count);
    }

    [Fact]
    public void EndPillarFistsTakeOverEmptyHandsWhileFighting()
    {
        ENT_Player pl = StartAs("endpillar");
        Game.Run(2);
        // The fists driver exists once the run has started. While fighting, GrabHold on hand 0
        // leaves holdTarget null, so holds are refused. The finally block turns fighting off even
        // if an assert fails, and that is what logs "climbing again".
        Assert.Equal("HNR_EndPillarFists", Object.FindObjectOfType<EndPillarFistsDriver>().name);
        EndPillarFists.SetFighting(true);
        try
        {
            Assert.Contains("[endpillar] fighting: no climbing", Game.Log);
            var hold = new GameObject("t2_hold");
            pl.hands[0].GrabHold(hold.transform, Vector3.zero, null);
            Assert.Null(pl.hands[0].holdTarget);
            Object.Destroy(hold);
        }
        finally { EndPillarFists.SetFighting(false); }
        Assert.Contains("[endpillar] climbing again", Game.Log);

        // Sets health to (1 + 2 × Count) points out of MaxPoints, scaled to maxHealth. With 8
        // mites, for example, that is 17 points. A block of 1 then breaks the guard because no
        // stone is left to pay with.
        pl.health = (1f + 2f * EndRot.Count) * pl.maxHealth / EndPillarBody.MaxPoints;
        EndPillarFists.Blocked(pl, 1f, false);
        Assert.Contains("[endpillar] its guard broken: no stone left to pay with, ten seconds", Game.Log);
    }

    [Fact]
    public void EleanorsRainFallsAroundTheCameraWhileItRains()
    {
        // After 120 steps of rain an EleanorRain object named HNR_EleanorRain exists and holds a
        // "Streaks" child.
        StartAs("eleanor");
        Game.Type("hnr-weather rain");
        Game.Run(120);
        EleanorRain rain = Object.FindObjectOfType<EleanorRain>();
        Assert.NotNull(rain);
        Assert.Equal("HNR_EleanorRain", rain.name);
        Assert.NotNull(rain.transform.Find("Streaks"));
        Game.Type("hnr-weather end");
    }

    [Fact]
    public void EleanorsRainStreaksFallOnlyWithinTheirRadius()
    {
        StartAs("eleanor");
        Game.Type("hnr-weather rain");
        Game.Run(120);
        // The streak mesh stores four corners per streak, and the mesh bounds' center is taken as
        // the eye. The loop steps k by 4 and allows up to 12.5 blocks, which is 10 with a quarter
        // of slack.
        Mesh streaks = Object.FindObjectOfType<EleanorRain>().transform.Find("Streaks").GetComponent<MeshFilter>().sharedMesh;
        Vector3[] v = streaks.vertices;
        Vector3 eye = streaks.bounds.center;
        Assert.NotEmpty(v);
        // each streak's middle, between its first two corners, stands within 10 blocks of the eye
        for (int k = 0; k < v.Length; k += 4)
            Assert.True(Vector2.Distance(new Vector2((v[k].x + v[k + 1].x) / 2f, (v[k].z + v[k + 1].z) / 2f), new Vector2(eye.x, eye.z)) <= 10f * 1.25f);
        Game.Type("hnr-weather end");
    }

    [Fact]
    public void HerRadioSongFoundAfterHnrRadioIsHeardToTheEndAndBreaksTheRadio()
    {
        // After hnr-radio and 5 steps, a radio is built by hand one unit ahead of her. It gets a
        // plain 30-second mono clip (44100 × 30 samples at 44100 Hz), a CL_Prop and an ENV_Radio.
        ENT_Player pl = StartAs("eleanor");
        Game.Type("hnr-radio");
        Game.Run(5);
        var go = new GameObject("t2_radio");
        go.transform.position = pl.transform.position + Vector3.forward;
        go.AddComponent<AudioSource>().clip = AudioClip.Create("plain_tune", 44100 * 30, 1, 44100, false);
        go.AddComponent<CL_Prop>();
        ENV_Radio radio = go.AddComponent<ENV_Radio>();
        // The first Toggle is where the radio finds her and swaps the clip to eleanor_radio_song.
        // The second toggle leaves the song playing.
        radio.Toggle();
        Assert.Contains("[eleanor] a radio found her", Game.Log);
        Assert.Equal("eleanor_radio_song", radio.aud.clip.name);
        radio.Toggle();
        Assert.True(radio.aud.isPlaying);

        // Within 120 steps the song plays to its end, grants rain_or_shine and removes the
        // EleanorRadio component from the radio object.
        Assert.Contains("[eleanor] her song is over; heard to the end", Game.Run(120));
        Assert.True(Achievements.Has("rain_or_shine"));
        Assert.Null(go.GetComponent<EleanorRadio>());
        Object.Destroy(go);
    }

    // ---- the end-portal look -------------------------------------------------

    [Fact]
    public void EndPortalMaterialsAreTheSkyAndFifteenLayersInOrder()
    {
        Game.Boot();
        // The look uses 16 materials with renderQueue 3000 + i, so they draw in index order. The
        // first is the end_sky texture and the other fifteen are layers above it.
        Material[] mats = EndPortalFX.Materials();
        Assert.Equal(16, mats.Length);
        for (int i = 0; i < 16; i++) Assert.Equal(3000 + i, mats[i].renderQueue);
        Assert.Equal("end_sky", mats[0].mainTexture.name);
    }

    [Fact]
    public void EndTopBreaksByConsoleAndTheArenaRises()
    {
        StartAs("steve");
        // Outside the End, hnr-endarena refuses with a hint. hnr-end and 60 steps put the player
        // inside, where the same command breaks the top, and within 240 steps the arena rises and
        // ArenaUp is set.
        Assert.Contains("hnr-endarena: be in the End (hnr-end), before the arena", Game.Type("hnr-endarena"));
        Game.Type("hnr-end");
        Game.Run(60);
        Assert.True(EndDimension.Inside);
        Assert.Contains("[end] the top breaks (console)", Game.Type("hnr-endarena"));
        Assert.Contains("[end] the arena rises", Game.Run(240));
        Assert.True(EndDimension.ArenaUp);
    }
}
