/*
 * Builds the Leh Bag item by cloning the Item_Hammer prefab and giving it a voxel body, an icon
 * and a hand, then loads its sounds from the asset folder. Using a bag opens the bag screen unless
 * that bag is cooling down. The screen's input goes to Duplicate. A hit puts the item and a clone
 * into the inventory. A miss discards the item and calls Explode, which sets the cooldown, plays
 * the blast and can hurt the player. While ChaosOpen is set, the title, the cooldown and the
 * duplication all go to TrolordChaos instead. Textures, burst frames and clips are loaded once and
 * kept in static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved;

// The Leh Bag: put one item in and it has a one-in-three chance to be duplicated. On a miss
// the item is lost, the bag blows up, hurts the player and cools down.
internal static class LehBag
{
    /// <summary>
    /// Is compares an item's prefabName against this value, and Duplicate passes it to Explode as
    /// the cooldown key.
    /// </summary>
    internal const string Prefab = "Item_LehBag";
    internal const string HeldId = "lehbag:bag";       // MCItems: the held body
    internal const string Id = "leh_bag";
    internal const string Title = "Leh Bag";
    internal const float Chance = 1f / 3f;
    internal const float Rest = 30f;
    /// <summary>
    /// The damage is Hurt times maxHealth divided by 20. A player with 100 max health takes 30.
    /// </summary>
    internal const float Hurt = 6f;                   // out of 20 health, scaled to max health

    internal static string Dir =>
        Path.Combine(Plugin.AssetDir, "miner", "popbob");
    private static Texture2D flat;
    private static Texture2D icon;
    private static Sprite[] burst;
    internal static Item_Object Obj;
    internal static bool ChaosOpen;
    /// <summary>
    /// A failed load leaves the field null, so every later access tries the load again.
    /// </summary>
    private static Texture2D Flat => flat != null
        ? flat : flat = MinerPickaxe.Load(Path.Combine(Dir, "leh_bag.png"));
    internal static Texture2D Icon => icon != null
        ? icon : icon = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir,
            "miner", "icons", "Item_LehBag.png"));

    private static GameObject Body(Texture2D tex)
    {
        var g = new GameObject("LehBagBody");
        g.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(tex, 0);
        g.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(tex, false);
        g.transform.localScale = Vector3.one * 0.5f;
        return g;
    }

    internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
        CL_AssetManager.WKDatabaseHolder target, Transform container)
    {
        // RegisterBag returns null when the hammer prefab or the texture is missing. Obj then
        // stays null, and Grant, Cooling and CoolingSeconds do nothing.
        Obj = RegisterBag(holders, target, container, Prefab, Title, HeldId, "LehBag", Flat,
            Icon);
        if (Obj == null) return;
        if (Plugin.Instance != null)
            Plugin.Instance.StartCoroutine(LoadSounds());
        Plugin.Log.LogInfo("[lehbag] Leh Bag registered");
    }

    // A bag item built from the hammer prefab, with its own body, icon and hand.
    internal static Item_Object RegisterBag(List<CL_AssetManager.WKDatabaseHolder> holders,
        CL_AssetManager.WKDatabaseHolder target, Transform container, string prefab,
        string title, string heldId, string handName, Texture2D tex, Texture2D icon)
    {
        var src = MinerPickaxe.FindItem(holders, "Item_Hammer");
        if (src == null || tex == null)
            return null;
        // The factory captures tex and builds a fresh body each time the held item asks for one.
        MCItems.CustomBodies[heldId] = () => Body(tex);

        var g = UnityEngine.Object.Instantiate(src, container);
        g.name = prefab;
        var it = g.GetComponent<Item_Object>();
        var data = it.itemData;
        data.prefabName = prefab;
        data.itemAsset = it;
        data.allowCosmetics = false;
        data.itemName = title;
        data.itemTags = new List<string> { "lehbag" };
        data.data = new List<string>();
        data.upDirection = Vector3.forward;
        // pixelsPerUnit is four times the icon width, so the sprite is always a quarter unit wide.
        // A 16 px icon gives 64 pixels per unit.
        if (icon != null)
            data.normalSprite = Sprite.Create(icon,
                new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f),
                icon.width * 4f);

        // The hammer's own visuals are hidden and its colliders removed at once. The voxel body
        // and a thin 0.5 by 0.5 by 0.125 box replace them.
        foreach (var r in g.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var c in g.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(c);
        var body = Body(tex);
        body.transform.SetParent(g.transform, false);
        body.layer = g.layer;
        var col = g.AddComponent<BoxCollider>();
        col.size = new Vector3(0.5f, 0.5f, 0.125f);
        var hand = MCItems.BuddyHandFor(heldId, handName, container);
        if (hand != null) data.handItemAsset = hand;
        // Refreshing the dictionary after the add lets lookups by prefab name find the new item.
        target.database.itemPrefabs.Add(g);
        target.RefreshDictionary();
        return it;
    }

    private static IEnumerator LoadSounds()
    {
        // The three sets load one after another. Until each set finishes, its array stays empty.
        yield return Load("insert", 3, ".ogg", AudioType.OGGVORBIS, c => insert = c);
        yield return Load("dupe", 3, ".ogg", AudioType.OGGVORBIS, c => dupe = c);
        yield return Load("boom_", 4, ".wav", AudioType.WAV, c => boom = c);
    }

    // Loads name1..nameN from the bag's folder; missing files are skipped.
    private static IEnumerator Load(string name, int n, string ext, AudioType type,
        Action<AudioClip[]> done)
    {
        var list = new List<AudioClip>();
        // Files are numbered from 1, as in insert1.ogg to insert3.ogg or boom_1.wav to boom_4.wav.
        // Missing or failed files just shorten the array.
        for (var i = 1; i <= n; i++)
        {
            var path = Path.Combine(Dir, name + i + ext);
            if (!File.Exists(path)) continue;
            // The using declaration disposes each request at the end of its loop pass.
            using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, type);
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
                list.Add(HnrClip.Named(req));
        }
        done(list.ToArray());
    }

    internal static void Grant()
    {
        if (Obj == null) return;
        MinerPickaxe.GrantInstead(Obj.itemData.GetClone(null, false), "leh bag");
    }

    internal static bool Is(Item it)
    {
        return it != null && it.prefabName == Prefab;
    }

    internal static bool Cooling => Obj != null && ItemCooldowns.Cooling(Obj.itemData);

    internal static int CoolingSeconds()
    {
        if (Obj == null) return 0;
        // The cooldown fraction is scaled by the 30 s rest and rounded up. A fraction of 0.5 gives
        // 15, and 0.01 gives 1.
        return Mathf.CeilToInt(ItemCooldowns.Fraction(Obj.itemData) * Rest);
    }

    internal static bool Takes(Item it)
    {
        // emeralds, relics and bags don't go in
        return it != null && !Emeralds.Is(it) && !Relics.Is(it) && !Is(it) && !TrolordChaos.Is(it);
    }

    internal static string ScreenTitle => ChaosOpen
        ? "Chaos"
        : Title;
    internal static bool ScreenCooling => ChaosOpen
        ? TrolordChaos.Cooling
        : Cooling;

    internal static int ScreenCoolingSeconds()
    {
        return ChaosOpen
            ? TrolordChaos.CoolingSeconds()
            : CoolingSeconds();
    }

    internal static void Use(Item bag)
    {
        // The chaos bag shares this screen but keeps its own cooldown.
        var chaos = TrolordChaos.Is(bag);
        // Each bag checks its own cooldown. A cooling bag plays the fail sound and the screen
        // stays closed.
        if (chaos ? TrolordChaos.Cooling : Cooling)
        {
            CommandBlock.Fail();
            return;
        }
        MinerInvUI.OpenLehBag(chaos);
    }

    internal static void PlayDupe()
    {
        CommandBlock.Play2D(dupe, 1f, UnityEngine.Random.Range(0.95f, 1.05f));
    }

    internal static void PlayInsert()
    {
        CommandBlock.Play2D(insert, 0.8f, UnityEngine.Random.Range(0.9f, 1.1f));
    }

    // A 1/3 chance to double. Otherwise the item is lost and the bag blows up.
    internal static bool Duplicate(List<Item> input)
    {
        // While the chaos screen is open, its own duplication rule replaces this one.
        if (ChaosOpen) return TrolordChaos.Duplicate(input);
        // Empty input counts as a success, and nothing happens.
        if (input.Count == 0) return true;
        // Only the first entry is gambled on.
        var one = input[0];
        // UnityEngine.Random.value is at most 1, so values below one third give about a
        // one-in-three hit.
        if (UnityEngine.Random.value < Chance)
        {
            // The clone is made before the list is cleared. Insert returns how many items did not
            // fit, and any leftover is stored and then dropped.
            var copy = one.GetClone(null, false);
            input.Clear();
            // whatever does not fit in the bag is dropped into the world
            foreach (var it in new[] { one, copy })
                if (MinerInv.Insert(it, -1, false) > 0)
                {
                    MinerInv.EnsureStored(it);
                    MinerInv.DropToWorld(it);
                }
            MinerInv.RetagAll();
            MinerInv.Sync();
            PlayDupe();
            Plugin.Log.LogInfo($"[lehbag] duplicated: {MinerItems.Name(one)} x{MCItems.Count(one)}");
            return true;
        }
        // On a miss the inventory is retagged and synced before the blast, so the lost item is
        // gone before the player is hurt.
        input.Clear();
        MinerInv.Discard(one);
        MinerInv.RetagAll();
        MinerInv.Sync();
        Explode(Prefab, Rest, true);
        return false;
    }

    // Puts the bag on cooldown, plays the blast and, when asked, hurts the player.
    internal static void Explode(string prefab, float rest, bool hurt)
    {
        var pl = ENT_Player.playerObject;
        // The cooldown is keyed by the prefab name and rest passed in, which lets another bag
        // reuse this blast with its own values.
        ItemCooldowns.Set(prefab, rest);
        CommandBlock.Play2D(boom, 1f, UnityEngine.Random.Range(0.9f, 1.05f));
        // The sound and the cooldown still happen without a player. The visuals and the damage
        // need one.
        if (pl == null) return;
        if (Dungeon.Active && Dungeon.World != null)
        {
            Dungeon.World.BagBurst();
        }
        else
        {
            // Without a camera, the burst is placed relative to the player transform, 0.7 ahead
            // and 0.15 below eye level.
            var cam = pl.cam != null ? pl.cam.transform : pl.transform;
            Burst(cam.position + cam.forward * 0.7f - cam.up * 0.15f, cam);
            try
            {
                CL_CameraControl.ShakeAtPosition.Invoke(cam.position, 0.12f, Rest);
            }
            catch
            {
                // the shake is cosmetic
            }
        }
        if (!hurt)
        {
            Plugin.Log.LogInfo("[lehbag] blew up (no harm)");
            return;
        }
        try
        {
            // A damage failure is only logged as a warning, so "blew up" is still logged
            // afterwards.
            pl.Damage(new Damageable.DamageInfo
            {
                amount = Hurt * pl.maxHealth / 20f,
                type = "lehbag",
                tags = new List<string>(),
                position = Vector3.zero,
                direction = Vector3.zero,
                intensity = 0f,
            });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[lehbag] hurt: " + e.Message);
        }
        Plugin.Log.LogInfo("[lehbag] blew up");
    }

    private static void Burst(Vector3 at, Transform cam)
    {
        // The 16 frames are loaded on the first burst, and missing frames are skipped. If none
        // load, the empty array is cached and later bursts show nothing.
        if (burst == null)
        {
            var frames = new List<Sprite>();
            for (var i = 0; i < 16; i++)
            {
                var tex = MinerPickaxe.Load(Path.Combine(Dir, "boom", $"boom_{i}.png"));
                if (tex != null)
                    frames.Add(Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), tex.width));
            }
            burst = frames.ToArray();
        }
        if (burst.Length == 0)
            return;
        // Nine sprites are scattered around the point, each tinted a random grey from 0.6 to 1.
        for (var n = 0; n < 9; n++)
        {
            var off = cam.right * UnityEngine.Random.Range(-0.45f, 0.45f)
                + cam.up * UnityEngine.Random.Range(-0.3f, 0.35f)
                + cam.forward * UnityEngine.Random.Range(-0.1f, 0.25f);
            var shade = UnityEngine.Random.Range(0.6f, 1f);
            MCParticles.Sprite(burst, at + off,
                Vector3.zero, 0f, 1f,
                UnityEngine.Random.Range(6, 16),
                UnityEngine.Random.Range(0.35f, 0.7f),
                new Color(shade, shade, shade, 1f));
        }
    }

    /// <summary>
    /// The clip arrays start empty rather than null, so the play calls receive an empty array until
    /// loading finishes.
    /// </summary>
    private static AudioClip[] insert = new AudioClip[0];
    private static AudioClip[] dupe = new AudioClip[0];
    private static AudioClip[] boom = new AudioClip[0];
}
