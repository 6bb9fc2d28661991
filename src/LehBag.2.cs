/*
 * Builds a custom item by cloning the hammer prefab, then handles its use: the first held item is
 * either cloned into a second copy or discarded with a blast effect. Register must run first,
 * because it sets Obj, which Grant, Cooling, CoolingSeconds and the explosion cooldown all check.
 * Register also starts a coroutine that fills the three clip arrays from files. The textures and
 * burst sprites load on first access and are cached in static fields.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved;

// Leh Bag — each use rolls a 1/3 chance to duplicate the item it holds; success doubles
// the item. Otherwise it explodes, hurting the player and putting the bag on cooldown.
internal static class LehBag
{
    internal const string Prefab = "Item_LehBag";
    internal const string HeldId = "lehbag:bag";
    internal const string Id = "leh_bag";
    internal const string Title = "Leh Bag";
    /// <summary>
    /// Compared against Random.value, which lies in 0..1, so about one use in three duplicates.
    /// </summary>
    internal const float Chance = 1f / 3f;
    /// <summary>
    /// Serves three purposes: the cooldown set on explosion, the multiplier that turns the cooldown
    /// fraction into seconds, and the last argument of the camera shake.
    /// </summary>
    internal const float Rest = 30;
    /// <summary>
    /// Scaled against a 20-point health base: with maxHealth 100, the damage is 6 * 100 / 20 = 30.
    /// </summary>
    internal const float Hurt = 6;

    internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "popbob");

    internal static Item_Object Obj;
    private static Texture2D flat, icon;
    private static Sprite[] burst;
    /// <summary>
    /// These start as empty arrays rather than null until LoadSounds replaces each one.
    /// </summary>
    private static AudioClip[] insert = new AudioClip[0], dupe = new AudioClip[0], boom = new AudioClip[0];

    /// <summary>
    /// A null result is not cached, so a missing texture is looked up again on every access.
    /// </summary>
    private static Texture2D Flat => flat != null ? flat : (flat = MinerPickaxe.Load(Path.Combine(Dir, "leh_bag.png")));

    internal static Texture2D Icon => icon != null ? icon : (icon = MinerPickaxe.Load(Path.Combine(
        Plugin.AssetDir, "miner", "icons", "Item_LehBag.png")));

    private static GameObject Body()
    {
        var go = new GameObject("LehBagBody");
        // Each call returns a new object; the method itself is stored in CustomBodies as the
        // factory for the held body.
        go.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Flat, 0);
        go.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Flat);
        go.transform.localScale = Vector3.one * 0.5f;
        return go;
    }

    internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
        CL_AssetManager.WKDatabaseHolder target, Transform container)
    {
        var baseBomb = MinerPickaxe.FindItem(holders, "Item_Hammer");
        // Returns before any change if the hammer or texture is missing, so Obj stays null and
        // Grant and the cooldown stay inert.
        if (baseBomb == null || Flat == null) return;

        MCItems.CustomBodies[HeldId] = Body;

        var go = Object.Instantiate(baseBomb, container);
        go.name = Prefab;
        var io = go.GetComponent<Item_Object>();
        var it = io.itemData;
        it.prefabName = Prefab;
        it.itemAsset = io;
        it.allowCosmetics = false;
        it.itemName = Title;
        it.itemTags = new List<string> { "lehbag" };
        it.data = new List<string>();
        it.upDirection = Vector3.forward;
        // Pixels per unit is width * 4, so the sprite is a quarter unit wide at any texture size.
        if (Icon != null) it.normalSprite = Sprite.Create(Icon,
            new Rect(0, 0, Icon.width, Icon.height), new Vector2(0.5f, 0.5f), Icon.width * 4);

        // The hammer's visuals are hidden and its colliders removed at once, leaving the voxel
        // body and one thin box as the only collider.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
        var body = Body();
        body.transform.SetParent(go.transform, false);
        body.layer = go.layer;
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.5f, 0.5f, 0.125f);

        var hand = MCItems.BuddyHandFor(HeldId, "LehBag", container);
        if (hand != null) it.handItemAsset = hand;

        target.database.itemPrefabs.Add(go);
        // Rebuilt after the add so that lookups include the new prefab.
        target.RefreshDictionary();
        Obj = io;
        if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSounds());
        Plugin.Log.LogInfo("[lehbag] Leh Bag registered");
    }

    private static IEnumerator LoadSounds()
    {
        yield return Load("insert", 3, ".ogg", AudioType.OGGVORBIS, c => insert = c);
        yield return Load("dupe", 3, ".ogg", AudioType.OGGVORBIS, c => dupe = c);
        yield return Load("boom_", 4, ".wav", AudioType.WAV, c => boom = c);
    }

    /// <summary>
    /// Tries name1..nameN, so "boom_" with n = 4 means boom_1.wav to boom_4.wav. Missing files and
    /// failed requests are skipped, and done is always called, possibly with an empty array.
    /// </summary>
    private static IEnumerator Load(string name, int n, string ext, AudioType type, System.Action<AudioClip[]> done)
    {
        var list = new List<AudioClip>();
        for (int i = 1; i <= n; i++)
        {
            var p = Path.Combine(Dir, name + i + ext);
            if (!File.Exists(p)) continue;
            // The using declaration disposes each request at the end of its loop iteration.
            using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + p, type);
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success) list.Add(HnrClip.Named(req));
        }
        done(list.ToArray());
    }

    /// <summary>
    /// Hands over a clone, so the registered template's itemData is never given away.
    /// </summary>
    internal static void Grant() { if (Obj != null) MinerPickaxe.GrantInstead(Obj.itemData.GetClone(), Title.ToLower()); }

    internal static bool Is(Item it) => it != null && it.prefabName == Prefab;
    internal static bool Cooling => Obj != null && ItemCooldowns.Cooling(Obj.itemData);
    /// <summary>
    /// A fraction of 0.5 gives 15 seconds; 0.01 gives 0.3, which rounds up to 1, so the value only
    /// reaches 0 when cooling ends.
    /// </summary>
    internal static int CoolingSeconds() =>
        Obj == null ? 0 : Mathf.CeilToInt(ItemCooldowns.Fraction(Obj.itemData) * Rest);

    // What it will take into its pockets to hold: anything, except an emerald or more leh bag.
    internal static bool Takes(Item it) => it != null && !Emeralds.Is(it) && !Is(it);

    internal static void PlayInsert() => CommandBlock.Play2D(insert, 0.8f, Random.Range(0.9f, 1.1f));

    // One use. Returns whether the bag keeps its place in the backpack.
    internal static bool Duplicate(List<Item> input)
    {
        // An empty list costs nothing: the bag stays, with no cooldown and no sound.
        if (input.Count == 0) return true;
        // Only input[0] is used; Clear empties the list in both branches, and other entries get no
        // insert or discard here.
        var first = input[0];
        if (Random.value < Chance)
        {
            var twin = first.GetClone();
            input.Clear();
            foreach (var it in new[] { first, twin })
            {
                // A positive result from Insert sends that item through EnsureStored and
                // DropToWorld.
                if (MinerInv.Insert(it) > 0)
                {
                    MinerInv.EnsureStored(it);
                    MinerInv.DropToWorld(it);
                }
            }
            // Both branches retag and sync after changing the inventory.
            MinerInv.RetagAll();
            MinerInv.Sync();
            CommandBlock.Play2D(dupe, 1f, Random.Range(0.95f, 1.05f));
            Plugin.Log.LogInfo($"[lehbag] duplicated: {MinerItems.Name(first)} x{MCItems.Count(first)}");
            return true;
        }
        input.Clear();
        MinerInv.Discard(first);
        MinerInv.RetagAll();
        MinerInv.Sync();
        Explode();
        // False tells the caller the bag loses its place.
        return false;
    }

    private static void Explode()
    {
        var pc = ENT_Player.playerObject;
        // The cooldown and sound happen even without a player; only the visuals and damage need
        // one.
        if (Obj != null) ItemCooldowns.Set(Prefab, Rest);
        CommandBlock.Play2D(boom, 1f, Random.Range(0.9f, 1.05f));
        if (pc == null) return;
        // The camera is preferred so the burst sits 0.7 ahead of and 0.15 below the view.
        var t = pc.cam != null ? pc.cam.transform : pc.transform;
        Burst(t.position + t.forward * 0.7f - t.up * 0.15f, t);
        // Shake failures are ignored silently, while damage failures below are logged.
        try { CL_CameraControl.ShakeAtPosition.Invoke(t.position, 0.12f, Rest); } catch { }
        try
        {
            pc.Damage(new Damageable.DamageInfo
            {
                amount = Hurt * pc.maxHealth / 20f, type = "lehbag",
                tags = new List<string>(), position = Vector3.zero,
                direction = Vector3.zero, intensity = 0f
            });
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"[lehbag] hurt: {e.Message}"); }
        Plugin.Log.LogInfo("[lehbag] blew up");
    }

    private static void Burst(Vector3 at, Transform cam)
    {
        // Loaded once; an empty result is still cached, so missing frames are not retried.
        if (burst is null)
        {
            var list = new List<Sprite>();
            for (int i = 0; i < 16; i++)
            {
                // Frames boom_0 to boom_15; pixels per unit equals width, so each sprite is one
                // unit wide.
                var tex = MinerPickaxe.Load(Path.Combine(Dir, "boom", $"boom_{i}.png"));
                if (tex != null) list.Add(Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), tex.width));
            }
            burst = list.ToArray();
        }
        if (burst.Length == 0) return;
        // Nine sprites at random offsets in a small box around the point, each given a grey tint
        // with brightness between 0.6 and 1.
        for (int i = 0; i < 9; i++)
        {
            var off = cam.right * Random.Range(-0.45f, 0.45f) + cam.up * Random.Range(-0.3f, 0.35f)
                      + cam.forward * Random.Range(-0.1f, 0.25f);
            var b = Random.Range(0.6f, 1f);
            // The integer Random.Range excludes its upper bound, giving 6 to 15.
            MCParticles.Sprite(burst, at + off, Vector3.zero, 0f, 1f, Random.Range(6, 16),
                Random.Range(0.35f, 0.7f), new Color(b, b, b, 1f));
        }
    }
}
