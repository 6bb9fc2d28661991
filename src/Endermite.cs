/*
 * builds the endermite by cloning the blink eye's world prefab and a grub's hand, then patches
 * hand methods so holding aims and letting go crushes it. Register copies the eye's blink settings
 * into statics, strips the cloned hand of the grub's parts, sounds and use, and adds both prefabs
 * to the target database. Letting go stores one static Pending and starts a coroutine. Go then
 * teleports the player, reached from the grub's Activate or from the coroutine after a delay, and
 * its done flag lets it run only once. The coroutine later discards the item.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved;

// the endermite: held, it aims; let go, it is crushed and you pop out at the aimed spot,
// as with the blink eye. its hand is the slug grub's fist, stripped of the grub's own use.
internal static class Endermite
{
    internal const string Prefab = "Item_HNR_Endermite";
    /// <summary>
    /// Id is the key handed to MCItems for creation and ownership, while Prefab is the prefabName
    /// that Is matches and the clone's object name.
    /// </summary>
    internal const string Id = "wk:Item_HNR_Endermite";
    internal const string Title = "Endermite";
    internal static readonly Color Purple = new Color(0.74f, 0.3f, 1f);

    /// <summary>
    /// set only as Register's last step, so Create returns null until registration has fully
    /// succeeded.
    /// </summary>
    internal static Item_Object Obj;
    internal static Material PartMat;
    internal static LayerMask BlinkMask;
    /// <summary>
    /// keeps 10 until Register copies the blink eye's own distance.
    /// </summary>
    internal static float BlinkDistance = 10f;
    /// <summary>
    /// null when the eye does not use its buff, and Go then adds no buff.
    /// </summary>
    internal static BuffContainer TeleportBuff;
    /// <summary>
    /// resolved by name once; if the type is not found, Call and Blink do nothing.
    /// </summary>
    internal static readonly Type BlinkableType = AccessTools.TypeByName("Blinkable");

    internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "endermite");

    internal static bool Is(Item it) => it != null && it.prefabName == Prefab;
    /// <summary>
    /// the hand counts as ours only if it holds an item and that item passes Is.
    /// </summary>
    private static bool Ours(HandItem h) => h != null && h.item != null && Is(h.item);

    internal static Item Create()
    {
        if (Obj == null) { return null; }
        return EnderChest.Bind(MCItems.Create(Id, 1));
    }

    // the hand the endermite holds: the slug grub's fist, else any grub hand
    private static HandItem_Buff_Grub GrubHand(List<CL_AssetManager.WKDatabaseHolder> holders)
    {
        // remembers the first grub hand seen in holder order, so the slug grub's hand wins
        // wherever it is and any other grub hand is only the fallback.
        HandItem_Buff_Grub any = null;
        foreach (var h in holders)
        {
            var map = h?.database?.itemPrefabs;
            if (map == null) { continue; }
            foreach (var p in map)
            {
                if (p == null) { continue; }
                var hh = p.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Buff_Grub;
                if (hh == null) { continue; }
                if (hh.gameObject.name == "Item_Hands_SlugGrub") { return hh; }
                if (any == null) { any = hh; }
            }
        }
        return any;
    }

    /// <summary>
    /// depth-first search that checks t itself before its children and returns the first match, or
    /// null.
    /// </summary>
    private static Transform Find(Transform t, string name)
    {
        if (t.name == name) { return t; }
        foreach (Transform c in t)
        {
            var f = Find(c, name);
            if (f != null) { return f; }
        }
        return null;
    }

    internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container)
    {
        var eye = MinerPickaxe.FindItem(holders, "Item_BlinkEye");
        var tex = MinerPickaxe.Load(Path.Combine(Dir, "mite.png"));
        var icon = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", "Item_HNR_Endermite.png"));
        var eyeHand = eye != null ? eye.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_BlinkEye : null;
        var grub = GrubHand(holders);
        // a missing eye, eye hand, grub hand or texture aborts before any static is touched; a
        // missing icon does not abort and only keeps the eye's sprite.
        if (eye == null || eyeHand == null || grub == null || tex == null)
        {
            Plugin.Log.LogWarning($"[endermite] none: eye {eye != null}, its hand {eyeHand != null}, the grub's hand {grub != null}, its texture {tex != null}");
            return;
        }
        // these statics are read later by the crush and aiming, so they hold whatever eye was
        // found in this call.
        BlinkMask = eyeHand.blinkMask;
        BlinkDistance = eyeHand.blinkDistance;
        TeleportBuff = eyeHand.useBuff ? eyeHand.teleportBuff : null;

        var go = UnityEngine.Object.Instantiate(eye, container);
        go.name = Prefab;
        var item = go.GetComponent<Item_Object>();
        var it = item.itemData;
        it.prefabName = Prefab;
        it.itemAsset = item;
        it.allowCosmetics = false;
        it.itemName = Title;
        // fresh lists are built from the old ones, with null becoming empty, before the data list
        // is edited.
        it.itemTags = new List<string>(it.itemTags ?? new List<string>());
        it.data = new List<string>(it.data ?? new List<string>());
        // drops every entry beginning "uses:", so the endermite carries no use count taken from
        // the eye.
        it.data.RemoveAll(d => d != null && d.StartsWith("uses:"));
        if (icon != null)
        {
            // pixels per unit is four times the width, so a 16-pixel-wide icon gives 64 and the
            // sprite is a quarter unit wide.
            it.normalSprite = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f), icon.width * 4f);
        }
        // the world item hides its renderers and gets a small collider of its own
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = false;
        }
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            // removed immediately rather than at frame end, so the box collider added next is the
            // only collider left.
            UnityEngine.Object.DestroyImmediate(c);
        }
        // dividing by the x scale keeps the collider about 0.3 units wide in the world; at scale
        // 0.5 the local size is 0.6, and the Max guard stops a zero scale dividing by zero.
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.29999998f / Mathf.Max(0.0001f, Mathf.Abs(go.transform.localScale.x));
        go.AddComponent<EndermiteWorld>();
        // purple sparkle
        foreach (var l in go.GetComponentsInChildren<CL_Lamp>(true))
        {
            l.startColor = l.color = Purple;
        }

        var hand = UnityEngine.Object.Instantiate(grub.gameObject, container);
        hand.name = "Item_Hands_Endermite";
        foreach (var mb in hand.GetComponentsInChildren<MonoBehaviour>(true))
        {
            var t = mb.GetType().Name;
            // these helpers are removed by type name, so the clone keeps none of them.
            if (t == "UT_AchievementSetter" || t == "UT_ScoreSetter" || t == "UT_HeightCheck"
                || t == "UT_RandomTimer" || t == "FX_SpriteOutline")
            {
                UnityEngine.Object.DestroyImmediate(mb);
            }
        }
        // strip the grub's body parts, keeping her gib, and remember their material
        var parts = Find(hand.transform, "Slub_Root");
        if (parts != null)
        {
            // children are gathered first and destroyed afterwards, because destroying while
            // iterating the transform would change the set being walked.
            var gone = new List<GameObject>();
            foreach (Transform t in parts)
            {
                if (t.name == "Gib_Medium")
                {
                    continue;
                }
                // the material comes from the first stripped part that has a sprite renderer with
                // one and is never overwritten after that.
                if (PartMat == null)
                {
                    var c = t.GetComponentInChildren<SpriteRenderer>(true);
                    if (c != null && c.sharedMaterial != null)
                    {
                        PartMat = c.sharedMaterial;
                    }
                }
                gone.Add(t.gameObject);
            }
            foreach (var g in gone)
            {
                UnityEngine.Object.DestroyImmediate(g);
            }
            var root = parts.GetComponent<SpriteRenderer>();
            if (root != null)
            {
                root.enabled = false;
            }
        }
        // purple in the burst
        foreach (var ps in hand.GetComponentsInChildren<ParticleSystem>(true))
        {
            var m = ps.main;
            // the Gib_Blood system gets the darker purple range and every other system gets the
            // lighter one.
            m.startColor = ps.gameObject.name == "Gib_Blood"
                ? new ParticleSystem.MinMaxGradient(new Color(0.34f, 0.13f, 0.46f), new Color(0.6f, 0.3f, 0.76f))
                : new ParticleSystem.MinMaxGradient(new Color(0.78f, 0.56f, 0.96f), new Color(0.6f, 0.36f, 0.84f));
        }
        // no slug use - Activate is the crush, the aim sprite is the hold
        var hg = hand.GetComponent<HandItem_Buff_Grub>();
        hg.useStats = new List<string>();
        hg.audioClip = null;
        hg.petClip = null;
        hg.petFinishClip = null;
        hg.healAmount = 0f;
        hg.onEatType = "";
        hand.AddComponent<EndermiteHand>();

        // the world item now points at the stripped clone instead of the eye's hand.
        it.handItemAsset = hg;
        target.database.itemPrefabs.Add(go);
        // refreshed after the add so the database's lookups include the new prefab.
        target.RefreshDictionary();
        MCItems.AddOwn(Id, item);
        Obj = item;
        EndRot.LoadSounds();
        SilenceGrub(hand);
        Plugin.Log.LogInfo($"[endermite] endermite registered (the grub's fist: {grub.gameObject.name}, its parts {(parts != null ? "out" : "NOT FOUND")})");
    }

    // the endermite has its own sounds, so the grub's clips come off the hand
    private static void SilenceGrub(GameObject hg)
    {
        var ut = hg.GetComponent<UT_AudioClipHandler>();
        if (ut?.groups == null) { return; }
        foreach (var g in ut.groups)
        {
            foreach (var s in g.audioSets ?? new List<UT_AudioClipHandler.AudioSet>())
            {
                s.clips = new List<AudioClip>();
            }
        }
    }

    // ----- the crush: pop out, the endermite goes, its use happens -----
    private sealed class Pending
    {
        internal HandItem hand;
        internal Item item;
        internal Vector3 target;
        internal Component blinkable;
        /// <summary>
        /// set by the first Go call; later calls from Activate or the fallback return at once.
        /// </summary>
        internal bool done;
    }
    /// <summary>
    /// only one crush can be pending; a new release replaces it, and Go clears it only while it is
    /// still the same one.
    /// </summary>
    private static Pending pending;

    private static IEnumerator Fallback(Pending p)
    {
        // gives Activate 1.1 seconds to trigger the crush before the fallback runs it itself.
        yield return new WaitForSeconds(1.1f);
        if (!p.done)
        {
            Go(p);
        }
        // the crush always ends the item
        yield return new WaitForSeconds(0.8f);
        try
        {
            if (p.item != null && !p.item.hasBeenDestroyed && Inventory.instance != null
                && (Inventory.instance.bagItems.Contains(p.item) || MinerInv.HandHolding(p.item) >= 0))
            {
                MinerInv.Discard(p.item);
                MinerInv.Rebuild();
                MinerInv.Sync();
            }
        }
        catch { }
    }

    private static void Go(Pending p)
    {
        if (p.done) { return; }
        p.done = true;
        if (pending == p) { pending = null; }
        var player = ENT_Player.playerObject;
        // the endermite pops in the hand
        try { p.hand?.GetComponent<EndermiteHand>()?.Pop(); } catch { }
        EndRot.Play("kill", 0, 0.75f, 1f, 1.15f);
        // the pop and kill sound still happen for a missing or dead player, but the teleport and
        // effects do not.
        if (player == null || player.dead) { return; }
        try
        {
            var from = player.transform.position;
            // let go of any hold before the jump
            player.DropHang(0f, 1f, false, "drop", false);
            player.Teleport(p.target);
            // looked up by reflection on every crush; if the method is absent the call is skipped.
            try { AccessTools.Method(typeof(ENT_Player), "SetCrouched")?.Invoke(player, new object[] { true }); } catch { }
            player.ClearGrapple();
            // a copy is added so each crush gets its own buff container rather than the shared
            // template.
            if (TeleportBuff != null) { player.AddNewBuff(TeleportBuff.CopyBuffContainer()); }
            Blink(p.blinkable);
            // 24 particles mark the spot left behind, and 32 mark the arrival point read after the
            // teleport.
            Burst(from, 24);
            Burst(player.transform.position, 32);
            PortalExit.Show(Path.Combine(Dir, "portal.png"));
            // the teleport sound
            EnderPearl.Warp();
            Plugin.Log.LogInfo($"[endermite] crushed: {from} -> {p.target}");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[endermite] crush: " + e.Message); }
    }

    // the blink eye way: end waiting, go there, side effects, and the kill
    internal static void Call(Component b, string method)
    {
        if (b == null || BlinkableType == null) { return; }
        // invokes a parameterless method by name; a missing method or any exception is ignored.
        try { AccessTools.Method(BlinkableType, method)?.Invoke(b, null); } catch { }
    }

    private static void Blink(Component b)
    {
        if (b == null || BlinkableType == null) { return; }
        try
        {
            Call(b, "OnBlinkEnd");
            Call(b, "OnBlinkTeleport");
            // the target is killed only when CanBlinkFrag returns a true bool, through its
            // hitbox's entity, with 100 damage of type "telefrag" credited to the player.
            if (AccessTools.Method(BlinkableType, "CanBlinkFrag")?.Invoke(b, null) is bool frag && frag)
            {
                var go = AccessTools.Method(BlinkableType, "GetBlinkableGameObject")?.Invoke(b, null) as GameObject;
                go?.GetComponent<Hitbox>()?.GetGameEntity()?.Kill("gib",
                    Damageable.DamageInfo.CreateDamageInfo(100f, "telefrag", new List<string>(), ENT_Player.GetPlayer()));
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[endermite] blinkable: " + e.Message); }
    }

    // the exit burst: purple squares flying out from a point
    private static void Burst(Vector3 at, int n)
    {
        var frames = HerobrineFX.GenericFrames;
        if (frames == null || frames.Length == 0) { return; }
        float len = 1.25f;
        for (int i = 0; i < n; i++)
        {
            // each axis is drawn then scaled by 1.25, so x and z fall within ±0.5 and y within
            // ±0.75.
            var dir = new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(-0.4f, 0.4f)) * len;
            MCParticles.Portal(frames[UnityEngine.Random.Range(0, frames.Length)], at, dir, Purple);
        }
    }

    // ----- the hand: aim sprite while held, crush on let-go -----
    [HarmonyPatch(typeof(HandItem_Buff), "Use")]
    [HarmonyPriority(Priority.First)]
    private static class UsePatch
    {
        private static bool Prefix(HandItem_Buff __instance)
        {
            // for our hand the original Use never runs; aiming starts only while the hand is not
            // yet used.
            if (!Ours(__instance)) { return true; }
            if (!__instance.used) { __instance.GetComponent<EndermiteHand>()?.StartAim(); }
            return false;
        }
    }

    [HarmonyPatch(typeof(HandItem), "StopUse")]
    [HarmonyPriority(Priority.First)]
    private static class ReleasePatch
    {
        private static bool Prefix(HandItem __instance)
        {
            // for our hand the original StopUse never runs, even when the release is ignored.
            if (!Ours(__instance)) { return true; }
            try
            {
                var aim = __instance.GetComponent<EndermiteHand>();
                // nothing happens if the hand is already used, lacks its aim component, or Release
                // reports no target.
                if (__instance.used || aim == null || !aim.Release(out var target, out var blinkable))
                {
                    return false;
                }
                // marked used so later presses and releases are ignored until the item is gone.
                __instance.used = true;
                __instance.anim.SetTrigger("Use");
                CL_CameraControl.Shake.Invoke(0.015f);
                pending = new Pending { hand = __instance, item = __instance.item, target = target, blinkable = blinkable };
                aim.Squash();
                // if the plugin instance is null no fallback starts, and the crush then depends on
                // Activate alone.
                Plugin.Instance?.StartCoroutine(Fallback(pending));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[endermite] let go: " + e.Message); }
            return false;
        }
    }

    [HarmonyPatch(typeof(HandItem_Buff_Grub), "Activate")]
    [HarmonyPriority(Priority.First)]
    private static class CrushPatch
    {
        private static bool Prefix(HandItem_Buff_Grub __instance)
        {
            if (!Ours(__instance)) { return true; }
            // the grub's own Activate never runs for ours; Go runs only when the pending crush
            // belongs to this hand.
            if (pending != null && pending.hand == __instance) { Go(pending); }
            return false;
        }
    }

    // the endermite gives no grub buff and can't be petted
    [HarmonyPatch(typeof(HandItem_Buff_Grub), "StartBuff")]
    private static class NoBuffPatch
    {
        /// <summary>
        /// false skips the original for our hand, and other grubs run as usual.
        /// </summary>
        private static bool Prefix(HandItem_Buff_Grub __instance) => !Ours(__instance);
    }

    [HarmonyPatch(typeof(HandItem_Buff_Grub), "CanPet")]
    private static class NoPetPatch
    {
        private static void Postfix(HandItem_Buff_Grub __instance, ref bool __result)
        {
            // forced after the original runs, so ours can never be petted.
            if (Ours(__instance)) { __result = false; }
        }
    }
}
