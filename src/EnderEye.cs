/*
 * Builds an eye item by cloning the game's blink eye world object and hand item, replacing the
 * visuals with a voxel mesh built from a texture, and adding it to the target database. Its sounds
 * load in a coroutine that then retunes the cloned hand's audio sets. Harmony patches on
 * HandItem_BlinkEye act only on items whose prefab name matches. Use is refused while
 * ItemCooldowns reports the item cooling. StopUse compares uses and player position before and
 * after the call to decide whether to restore uses and start the rest. Crush is skipped.
 */
namespace HerobrineNotRemoved;

using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// The eye of ender: a short-range escape tool derived from stock's blink eye.
/// After it has carried its user somewhere, its uses are restored and it rests
/// on a cooldown; used while resting, it refuses.
/// </summary>
internal static class EnderEye
{
    /// <summary>
    /// These start empty rather than null, so code can read Length before LoadSounds has filled
    /// them.
    /// </summary>
    private static AudioClip[] launch = [];
    private static AudioClip[] place = [];
    private static AudioClip[] dead = [];
    private static AudioClip[] teleport = [];

    internal const string Prefab = "Item_HNR_EnderEye";
    internal const string Title = "Eye of Ender";
    /// <summary>
    /// Passed to ItemCooldowns.Set after a leap, keyed by the prefab name rather than by one item
    /// instance.
    /// </summary>
    internal const float Rest = 60f;

    /// <summary>How many uses the eye's data holds.</summary>
    internal const int Uses = 3;

    /// <summary>
    /// Set only at the end of a successful Register, so Make returns null until then.
    /// </summary>
    internal static Item_Object? Obj;
    internal static AudioClip? Charge;
    private static HandItem_BlinkEye? hand;
    private static Texture2D? icon;

    internal static string Dir => Path.Combine(Relics.Dir, "ender_eye");

    /// <summary>
    /// Loaded on first access and cached; a null result is not cached, so loading is retried on the
    /// next access.
    /// </summary>
    internal static Texture2D Icon => icon != null ? icon : icon = Relics.LoadIcon(Prefab);

    internal static bool Is(Item? it) => it != null && it.prefabName == Prefab;

    internal static Item? Make() => Obj == null ? null : Obj.itemData.GetClone(null, false);

    /// <summary>
    /// Builds the eye from stock's blink eye. The hand is cloned rather than
    /// edited, so the stock eye keeps its own.
    /// </summary>
    internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container)
    {
        var blinkEye = MinerPickaxe.FindItem(holders, "Item_BlinkEye");
        var tex = MinerPickaxe.Load(Path.Combine(Dir, "eye.png"));
        var stockHand = blinkEye != null ? blinkEye.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_BlinkEye : null;
        // If any part is missing, the method logs and returns before anything is added, and Obj
        // stays null.
        if (blinkEye == null || stockHand == null || tex == null)
        {
            Plugin.Log.LogWarning($"[eye] no eye of ender: blink eye {blinkEye != null}, its hand {stockHand != null}, its texture {tex != null}");
            return;
        }

        var world = Object.Instantiate(blinkEye, container);
        world.name = Prefab;
        var item = world.GetComponent<Item_Object>();
        var data = item.itemData;
        data.prefabName = Prefab;
        data.itemAsset = item;
        data.allowCosmetics = false;
        data.itemName = Title;
        // New lists are built so the edits below touch only these lists, and a null list becomes
        // empty.
        data.itemTags = new(data.itemTags ?? []);
        data.data = new(data.data ?? []);
        // Old uses entries are removed first, so the data holds exactly one entry, "uses:3".
        data.data.RemoveAll(d => d != null && d.StartsWith("uses:"));
        data.data.Add("uses:" + Uses);
        // Pixels per unit is four times the width, so the sprite is always a quarter unit wide; a
        // 16 px icon gives 64.
        if (Icon != null)
            data.normalSprite = Sprite.Create(Icon, new Rect(0, 0, Icon.width, Icon.height), new Vector2(0.5f, 0.5f), Icon.width * 4f);

        // Stock's renderers are hidden and its colliders removed; the eye is a
        // voxel mesh built from its texture, with a flat box collider for picking.
        foreach (var r in world.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        // DestroyImmediate removes the colliders now rather than at frame end, so the box collider
        // added below is the only one left.
        foreach (var c in world.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
        var body = new GameObject("EnderEyeBody");
        body.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(tex);
        body.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(tex);
        // Half scale matches the 0.5 by 0.5 box collider added to the root.
        body.transform.localScale = Vector3.one * 0.5f;
        body.transform.SetParent(world.transform, false);
        body.layer = world.layer;
        world.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.125f);

        // The world item's lamps are tinted purple.
        foreach (var lamp in world.GetComponentsInChildren<CL_Lamp>(true)) lamp.startColor = lamp.color = Endermite.Purple;

        var held = Object.Instantiate(stockHand.gameObject, container);
        held.name = "Item_Hands_EnderEye";

        // The patches below reach this component through GetComponent to call Refuse and Leapt.
        held.AddComponent<PearlHand>().endEye = true;

        hand = held.GetComponent<HandItem_BlinkEye>();
        // The shared hand material is taken from the first sprite named HND_ that has a material,
        // and only if none has been stored yet.
        if (EnderPearl.HandMat == null)
            foreach (var s in held.GetComponentsInChildren<SpriteRenderer>(true))
                if (s.sprite != null && s.sprite.name.StartsWith("HND_") && s.sharedMaterial != null)
                {
                    EnderPearl.HandMat = s.sharedMaterial;
                    break;
                }

        // Keeps the stock hand from crushing the eye when its last use is spent; CrushPatch also
        // blocks Crush itself.
        hand.crushOnLastUse = false;
        hand.squeezeAudioVolume = 0.35f;
        if (hand.squeezeAudioSource != null) hand.squeezeAudioSource.clip = null;
        foreach (var p in held.GetComponentsInChildren<ParticleSystemRenderer>(true)) p.enabled = false;
        foreach (var l in held.GetComponentsInChildren<CL_Lamp>(true))
        {
            l.intensity = 0f;
            l.range = 0f;
        }
        // The item data now points at the cloned hand, so the stock blink eye keeps its own hand.
        data.handItemAsset = hand;

        target.database.itemPrefabs.Add(world);
        // RefreshDictionary runs after the add so that lookups see the new prefab.
        target.RefreshDictionary();
        MCItems.AddOwn("wk:" + Prefab, item);
        Obj = item;
        // Without a plugin instance the coroutine never runs, and the sound arrays stay empty.
        if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSounds());
        Plugin.Log.LogInfo("[eye] eye of ender registered");
    }

    private static IEnumerator LoadSounds()
    {
        // Loads run one after another, and each callback replaces its whole array.
        yield return RelicBundle.Load("launch", 2, c => launch = c, Dir);
        yield return RelicBundle.Load("eyeplace", 3, c => place = c, Dir);
        yield return RelicBundle.Load("dead", 2, c => dead = c, Dir);
        yield return RelicBundle.Load("portal", 2, c => teleport = c, Dir);
        AudioClip[]? ch = null;
        yield return RelicBundle.Load("charge", 0, c => ch = c, Dir);
        // Charge is the first clip loaded, or null if none was.
        Charge = ch != null && ch.Length > 0 ? ch[0] : null;
        // If Register never stored a hand, the sounds still load but no audio set is retuned.
        if (hand == null) yield break;
        var t = hand.GetComponent<UT_AudioClipHandler>();
        if (t?.groups != null)
            foreach (var g in t.groups)
                foreach (var set in g.audioSets ?? [])
                {
                    // Squish sets get the teleport clips and warp sets get the launch clips. Other
                    // sets, and any set whose array is empty, keep their stock clips.
                    var c = set.name == "squish" ? teleport : set.name == "warp" ? launch : null;
                    if (c is { Length: > 0 })
                    {
                        set.clips = new List<AudioClip>(c);
                        set.minVolume = set.maxVolume = set.name == "squish" ? 0.35f : 0.6f;
                        set.minPitch = set.name == "squish" ? 1.5f : 0.9f;
                        set.maxPitch = set.name == "squish" ? 1.7f : 1.05f;
                    }
                }
        Plugin.Log.LogInfo($"[eye] sounds: {launch.Length + place.Length + dead.Length + teleport.Length} loaded");
    }

    /// <summary>Plays the eye's placing sound.</summary>
    internal static void Woke()
    {
        CommandBlock.Play2D(place, 0.7f, Random.Range(0.95f, 1.05f));
    }

    private static bool Ours(HandItem? h) => h != null && Is(h.item);

    /// <summary>A purple burst of portal particles.</summary>
    private static void Burst(Vector3 at, int n)
    {
        // Without particle frames no particles are shown.
        var frames = HerobrineFX.GenericFrames;
        if (frames == null || frames.Length == 0) return;
        const float scale = 1.25f;
        for (int i = 0; i < n; i++)
        {
            // With scale 1.25, drift falls within ±0.5 on x and z and ±0.75 on y.
            var drift = new Vector3(Random.Range(-0.4f, 0.4f), Random.Range(-0.6f, 0.6f), Random.Range(-0.4f, 0.4f)) * scale;
            MCParticles.Portal(frames[Random.Range(0, frames.Length)], at, drift, Endermite.Purple);
        }
    }

    /// <summary>While the eye rests, a use is refused with its dead sound.</summary>
    [HarmonyPatch(typeof(HandItem_BlinkEye), nameof(HandItem_BlinkEye.Use))]
    private static class SleepPatch
    {
        private static bool Prefix(HandItem_BlinkEye __instance)
        {
            // Any other blink eye, or this eye when it is not cooling, falls through to the stock
            // Use.
            if (!Ours(__instance) || !ItemCooldowns.Cooling(__instance.item)) return true;
            __instance.GetComponent<PearlHand>()?.Refuse();
            CommandBlock.Play2D(dead, 0.35f, Random.Range(1.3f, 1.5f));
            // Returning false skips the stock Use entirely.
            return false;
        }
    }

    /// <summary>
    /// After a use that spent a charge or moved the player, the uses are restored
    /// and the eye rests; an actual move also shows the portal effects.
    /// </summary>
    [HarmonyPatch(typeof(HandItem_BlinkEye), nameof(HandItem_BlinkEye.StopUse))]
    private static class LeapPatch
    {
        private static void Prefix(HandItem_BlinkEye __instance, out (Vector3 from, int uses) __state)
        {
            // A missing item or an unparsable entry leaves uses at 0.
            int.TryParse(__instance?.item?.GetFirstDataStringByType("uses"), out var uses);
            // The position and uses captured before StopUse are compared in Postfix.
            __state = (ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position : Vector3.zero, uses);
        }

        private static void Postfix(HandItem_BlinkEye __instance, (Vector3 from, int uses) __state)
        {
            try
            {
                if (!Ours(__instance)) return;
                var p = ENT_Player.playerObject;
                int.TryParse(__instance.item.GetFirstDataStringByType("uses"), out var uses);
                // A squared distance of 0.25 means the player must have moved at least 0.5 units.
                var moved = p != null && (p.transform.position - __state.from).sqrMagnitude >= 0.25f;
                // Example: uses that go from 3 to 2 count as a spent charge. Uses that stay at 3
                // with a 0.4 unit move return here.
                if (uses >= __state.uses && !moved) return;
                // The uses entry is rewritten only when it differs from the full count.
                if (uses != Uses) __instance.item.SetFirstDataStringsofType("uses", Uses.ToString());
                ItemCooldowns.Set(Prefab, Rest);
                __instance.GetComponent<PearlHand>()?.Leapt();
                // A charge spent without a move starts the rest but shows no effects.
                if (p == null || !moved) return;
                // 24 particles appear at the departure point and 32 at the arrival point.
                Burst(__state.from, 24);
                Burst(p.transform.position, 32);
                PortalExit.Show(Path.Combine(Endermite.Dir, "portal.png"));
                if (teleport.Length > 0)
                    CommandBlock.Play2D(teleport, 0.8f, Random.Range(0.62f, 0.7f));
            }
            catch (System.Exception ex)
            {
                // The exception is logged and not rethrown, so it does not propagate out of the
                // patched StopUse call.
                Plugin.Log.LogWarning("[eye] leap: " + ex.Message);
            }
        }
    }

    /// <summary>Stock's crush is skipped for this eye.</summary>
    [HarmonyPatch(typeof(HandItem_BlinkEye), nameof(HandItem_BlinkEye.Crush))]
    private static class CrushPatch
    {
        /// <summary>
        /// Returns false for this eye, which skips the stock Crush; every other blink eye crushes
        /// as usual.
        /// </summary>
        private static bool Prefix(HandItem_BlinkEye __instance) => !Ours(__instance);
    }
}
