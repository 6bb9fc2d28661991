using System;
using System.IO;
using System.Collections.Generic;

namespace HerobrineNotRemoved;

using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using I2.Loc;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Rewired;

using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Light = UnityEngine.Light;
using Sprite = UnityEngine.Sprite;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

// Spears carry their material and enchants. One hits and it stays;
// take hold of it and it shakes loose and comes off; it scatters into
// the voxels it came from when it breaks.

public class SpearFlight : MonoBehaviour
{
    internal Item item;
    internal string tierKey;
    internal bool claimed, riptide;
    Vector3 last;

    void LateUpdate()
    {
        // Keeps the last rendered position, so a drop on destroy lands where the spear was seen
        // and not where it moved in the frame it died.
        last = transform.position;
    }

    internal void WearOnHit(Vector3 at, Vector3 axis)
    {
        var t = MinerSpear.TierByKey(tierKey);
        if (item == null || t == null) return;
        // 0.5 of its durability off each hit (enchants stretch it)
        var left = Mathf.Max(0, MinerPickaxe.Uses(item) - 0.5f * MCEffects.WearScale(item));
        MinerPickaxe.SetUses(item, left, t);
        if (left > 0.001f) return;
        // Clearing the item before the shatter stops OnDestroy from also dropping it.
        item = null; // broken: nothing left to drop
        MinerPickaxe.PlayBreak(at);
        MinerSpear.Shatter(tierKey, at, axis);
    }

    void OnDestroy()
    {
        // Skipped when a stuck spear took the item or the scene is unloading, so nothing is
        // spawned into a scene being torn down.
        if (claimed || item == null || !gameObject.scene.isLoaded) return;
        try
        {
            // The field is cleared before PlaceInWorld, so a second OnDestroy call, or a throw
            // partway through, cannot drop it twice.
            var got = item;
            item = null;
            got.PlaceInWorld(last != Vector3.zero ? last : transform.position, true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[spear] dropped flight: {e.Message}");
        }
    }
}

// a stuck spear plays its own hit sound instead of the generic one

[HarmonyPatch(typeof(UT_PlaySoundOnStart), "Start")]
static class SpearStuckSound
{
    static bool Prefix(UT_PlaySoundOnStart __instance)
    {
    try
    {
        var stuck = __instance.GetComponent<SpearStuck>();
        // A sea gift spear makes no sound on landing.
        if (stuck != null && __instance.GetComponent<SeaGift>() != null) return false;
        if (stuck != null && Trident.IsKey(stuck.tierKey) && Trident.QuietStuck)
        {
            // QuietStuck is used up by one stuck spear: the next one plays its sound again.
            Trident.QuietStuck = false;
            return false;
        }
        if (stuck != null && Trident.IsKey(stuck.tierKey) && Trident.Impact.Length != 0)
        {
            Trident.Play(Trident.Impact, __instance.transform.position, 1f, 1f);
            return false;
        }
        // Anything that is not a stuck spear, or has no spear clips loaded, keeps the stock sound.
        if (MinerPickaxe.SpearImpact.Length == 0 || stuck == null) return true;
        MinerPickaxe.PlayOneOf(MinerPickaxe.SpearImpact, __instance.transform.position,
            0.6f, UnityEngine.Random.Range(1.5f, 1.58f));
        return false;
    }
    catch { return true; }
    }
}

// Projectile.CreateHitEffect draws hit sounds from the HitEffect or the
// projectile itself; for our spears striking terrain they are muted for
// the call, so only the stuck spear's own sound plays.

[HarmonyPatch(typeof(Projectile), "CreateHitEffect")]
static class SpearImpactSound
{
    static void Prefix(Projectile __instance, RaycastHit hit, Projectile.HitEffect effect,
        out (List<AudioClip> fx, List<AudioClip> generic)? __state)
    {
        __state = null;
    try
    {
        if (__instance == null || !__instance.name.StartsWith("Projectile_MinerSpear_")) return;
        // a body is a hit, whoever owns it
        if (hit.collider != null && hit.collider.GetComponentInParent<GameEntity>() != null) Trident.Pierced(__instance, hit.point);
        if (__instance.HasHitSurface() || MinerPickaxe.SpearImpact.Length == 0
            || hit.collider == null || hit.collider.GetComponentInParent<GameEntity>() != null) return;
        // The old lists are held in __state so the Postfix can put them back after the call; with
        // __state null nothing is touched.
        __state = (effect?.hitSounds, __instance.hitSound);
        if (effect != null) effect.hitSounds = null;
        __instance.hitSound = null;
    }
    catch (Exception e)
    {
        Plugin.Log.LogError($"[spear] impact sound: {e.Message}");
    }
    }

    static void Postfix(Projectile __instance, Projectile.HitEffect effect,
        (List<AudioClip> fx, List<AudioClip> generic)? __state)
    {
        if (__state == null) return;
        // Restored even if the original call threw, because Harmony still runs the postfix with
        // the state set.
        if (effect != null) effect.hitSounds = __state.Value.fx;
        __instance.hitSound = __state.Value.generic;
    }
}

// a spear stuck in the world: hold it long enough and it comes loose into
// that hand, drops in front of you, or breaks if it's worn out

public class SpearStuck : MonoBehaviour
{
    public string tierKey;
    Item item;

    CL_Handhold hold;

    // the voxels that work loose while you hold on

    Transform body;

    Vector3 bodyPos;
    Quaternion bodyRot;
    float held;
    bool popped;

    void Awake()
    {
        hold = GetComponent<CL_Handhold>();
        body = transform.Find("SpearVoxels");
        if (body != null)
        {
            bodyPos = body.localPosition;
            bodyRot = body.localRotation;
        }
        // claimed by the flight that just arrived, with what it carried
        var flight = MinerSpear.Claiming;
        if (flight != null && flight.item != null)
        {
            item = flight.item;
            flight.claimed = true;
            if (Enchants.Any(item)) EnchantedBody.On(gameObject);
            if (Enchants.Has(item, "aiding_runes")) gameObject.AddComponent<AidingRope>();
            var ft = MinerSpear.TierByKey(flight.tierKey);
            if (ft != null)
            {
                // what the hit cost going in
                MinerPickaxe.SetUses(item,
                    Mathf.Max(0, MinerPickaxe.Uses(item) - 0.5f * MCEffects.WearScale(item)), ft);
            }
        }
    }

    internal Item Held => item;

    /// <summary>
    /// Goes from 0 to 1 over three seconds of holding.
    /// </summary>
    internal float Loose => Mathf.Clamp01(held / 3f);

    internal Item Release()
    {
        // Setting popped first stops Update from running Pop after this call has taken the item.
        popped = true;
        try { hold?.ForceDropHands(); } catch { }
        var got = item;
        item = null;
        return got;
    }

    void Update()
    {
        if (popped || hold == null) return;
        if (hold.GetHolding()) held += Time.deltaTime;
        // Holding time only adds up; letting go pauses the pull but does not reset it.
        var t = Mathf.Clamp01(held / 3f);
        // it works loose visibly, shaking while held
        if (body != null)
        {
            body.localPosition = bodyPos + new Vector3(0f, 0f, -0.35f * MinerSpear.ScaleOf(tierKey) * t);
            body.localRotation = bodyRot * Quaternion.Euler(
                UnityEngine.Random.insideUnitSphere * (hold.GetHolding() ? t * 2.5f : 0f));
        }
        if (held >= 3f) Pop();
    }

    void Pop()
    {
        popped = true;
        // The SeaGift check runs before the hand search, so the grant happens however the spear
        // comes off.
        if (GetComponent<SeaGift>() != null) Achievements.Grant("sea_gift");
        // which hand it is on

        ENT_Player.Hand hand = null;
        var player = ENT_Player.playerObject;
        if (player?.hands != null)
            foreach (var h in player.hands)
                if (h != null && h.handhold == hold) { hand = h; break; }

        try { hold.ForceDropHands(); } catch { }

        var t = Mathf.Clamp01(held / 3f);
        // The tip sits past the drawn-out depth, 0.35 times the scale times the loose fraction,
        // plus the outward offset, so drops and shards appear outside the surface.
        var tip = transform.TransformPoint(new Vector3(0f,
            0f, -0.05f - (MinerSpear.Outward + 0.35f * t) * MinerSpear.ScaleOf(tierKey) - 0.15f));
        // Into the hand only while uses remain, the holding hand was found and the inventory took
        // it; otherwise it drops if it still has uses, and breaks if not.
        if (item != null && MinerPickaxe.Uses(item) > 0.001f && hand != null
            && MinerInv.TakeIntoHand(item, hand))
        {
            // the pull-out button was still down and would have it again

            MinerInv.IgnoreUntilReleased(hand.fireButton);
            Plugin.Log.LogInfo($"[spear] came loose into the {hand.fireButton ?? "hand"}");
            // the voxels come off the point and ride out toward the hand
            if (body != null)
            {
                SpearPullFX.Begin(hand, body, transform, -transform.forward, item);
                // Clearing body stops Update from moving voxels that now belong to the pull
                // effect.
                body = null; // the fx owns it now
            }
        }
        else if (item != null && MinerPickaxe.Uses(item) > 0.001f)
        {
            try
            {
                item.PlaceInWorld(tip, true);
                var drop = item.GetDropObject(true);
                if (drop != null)
                {
                    drop.transform.position = tip;
                    drop.transform.rotation = transform.rotation;
                    var rb = drop.GetComponent<Rigidbody>();
                    if (rb != null) rb.velocity = -transform.forward * 1.5f;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[spear] pop: {e.Message}"); }
        }
        else
        {
            MinerPickaxe.PlayBreak(tip);
            MinerSpear.Shatter(tierKey, tip, transform.forward);
            Plugin.Log.LogInfo("[spear] broke coming loose");
        }
        Destroy(gameObject);
    }
}

// the spear travelling from where it was stuck into your hand, yanked out
// first and easing into the held sprite's pose

public class SpearPullFX : MonoBehaviour
{
    ENT_Player.Hand hand;
    Transform gripPoint;
    PickaxeGripHand grip;
    SpriteRenderer target;
    Renderer bodyRenderer;
    Vector3 startCentre, centreLocal, outward;
    Quaternion startRot;
    float size = 1f, t;
    const float PullTime = 0.3f, YankOut = 0.35f, SpriteSpan = 0.9765625f;

    internal static void Begin(ENT_Player.Hand hand, Transform body, Transform stuck, Vector3 outward, Item item = null)
    {
        var fx = new GameObject("MinerSpear_Pull");
        // enchanted spears keep their glint on the way
        if (Enchants.Any(item)) EnchantedBody.On(fx).Of = item;
        fx.transform.SetPositionAndRotation(stuck.position, stuck.rotation);
        body.SetParent(fx.transform, true);
        var f = fx.AddComponent<SpearPullFX>();
        f.hand = hand;
        f.size = MinerSpear.ScaleOf(MinerPickaxe.TierOf(item));
        f.outward = outward.sqrMagnitude > 0f ? outward.normalized : Vector3.up;
        f.startRot = fx.transform.rotation; // the angle the point came out at

        f.bodyRenderer = body.GetComponent<Renderer>();
        var c = f.bodyRenderer != null ? f.bodyRenderer.bounds.center : body.position;
        f.startCentre = c;
        f.centreLocal = fx.transform.InverseTransformPoint(c);
        // a ghost arm gripping the spear, in place of the hand
        var handPos = hand.handModel != null ? hand.handModel.position : c;
        f.gripPoint = new GameObject("grip").transform;
        f.gripPoint.SetParent(fx.transform, false);
        f.gripPoint.position = handPos;
        f.grip = PickaxeGripHand.Create(hand, f.gripPoint);
        if (f.grip != null) f.grip.pulled = true;
        f.HideHand(true);
    }

    void HideHand(bool hide)
    {
        if (hand == null) return;
        if (hand.handSprite != null) hand.handSprite.enabled = !hide;
        if (hand.handForegroundSprite != null) hand.handForegroundSprite.enabled = !hide;
    }

    static float EaseInOut(float x)
    {
        x = Mathf.Clamp01(x);
        return x < 0.5f ? 4f * x * x * x : 1f - Mathf.Pow(-2f * x + 2f, 3) / 2f;
    }

    // the sprite the hand holds spears out with, for borrowing the pose;
    // null for holding anything else

    SpriteRenderer HeldSprite()
    {
        if (target != null) return target;
        try
        {
            var item = hand.GetHandItem();
            var fx = item != null ? item.GetComponent<SpearHandFX>() : null;
            if (fx != null && fx.target != null)
            {
                target = fx.target;
                // our copy draws on the held sprite's layer
                if (bodyRenderer != null) bodyRenderer.gameObject.layer = target.gameObject.layer;
            }
        }
        catch { }
        return target;
    }

    void LateUpdate()
    {
        var player = ENT_Player.playerObject;
        if (player == null || player.cam == null || hand == null) { Finish(); return; }
        var ct = player.cam.transform;
        // t climbs from 0 to 1 over PullTime; at 60 fps each frame adds about 0.056, so the pull
        // ends in about 18 frames.
        t = Mathf.Min(1f, t + Time.deltaTime / PullTime);
        var eased = EaseInOut(t);

        HideHand(true);
        // the straight-on held pose: the sprite's own rest shape (its bounds
        // hug what it draws), the spear sprite's lengthwise
        var sprite = HeldSprite();
        Vector3 handPos; Quaternion handRot; float handSize;
        if (sprite != null && sprite.sprite != null)
        {
            // The real held sprite stays hidden until Finish or OnDestroy turns it back on, so the
            // flying copy is the only one drawn.
            sprite.enabled = false;
            handPos = sprite.bounds.center;
            // The sign of the x scale times which way the sprite faces against the camera tells
            // whether the held sprite is mirrored, so the pose leans to the matching side.
            var flip = Mathf.Sign(sprite.transform.lossyScale.x)
                     * Mathf.Sign(Vector3.Dot(sprite.transform.right, ct.right));
            handRot = Quaternion.LookRotation(-ct.up, (ct.forward + ct.right * flip).normalized);
            // Sizes the spear so its length matches the held sprite's on screen; dividing by the
            // tier scale lets larger tiers still end at the sprite's size.
            handSize = sprite.sprite.bounds.size.y
                     * Mathf.Abs(sprite.transform.lossyScale.y) * SpriteSpan / (2.8f * size);
        }
        else
        {
            handPos = hand.handModel != null ? hand.handModel.position : ct.position + ct.forward;
            handRot = startRot;
            handSize = 0.05f;
        }

        var yanked = startCentre + outward * YankOut;
        // Nested lerps make a quadratic curve through the yank point, so the spear backs straight
        // out of the surface before it bends toward the hand.
        var goal = Vector3.Lerp(Vector3.Lerp(startCentre, yanked, eased),
                                Vector3.Lerp(yanked, handPos, eased), eased);
        var rot = Quaternion.Slerp(startRot, handRot, eased);
        var s = Mathf.Lerp(1f, handSize, eased);
        transform.localScale = Vector3.one * s;
        transform.rotation = rot;
        // Offsetting by the rotated, scaled centre keeps the renderer's visual centre on the curve
        // rather than the fx origin, which sits where the spear was stuck.
        transform.position = goal - rot * (centreLocal * s);

        if (grip != null)
        {
            grip.transform.position = gripPoint.position;
            // The ghost arm stays solid until the ease passes 0.55, then fades linearly to nothing
            // at 1.0.
            grip.alpha = 1f - Mathf.Clamp01((eased - 0.55f) / 0.45f);
        }
        if (t >= 1f) Finish();
    }

    void Finish()
    {
        if (target != null) target.enabled = true;
        HideHand(false);
        if (grip != null) Destroy(grip.gameObject);
        grip = null;
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        if (target != null) target.enabled = true;
        HideHand(false);
        if (grip != null) Destroy(grip.gameObject);
    }
}
