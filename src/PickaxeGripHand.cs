/*
 * Draws a sprite-only copy of one player hand at a hold transform. Create must build it, because a
 * plain AddComponent leaves the renderer null. When not pulled, each LateUpdate places it at the
 * hold, jittered by grip drain and shake, or eases it in from a camera-local point over 0.13 s.
 * Once pulled is set, position is left to other code (HandReturnFX, PickaxePullFX), which also
 * drives livePose and alpha. The object then faces the camera, and its child copies the real
 * sprite's offset, rotation and scale relative to the hand model. The child also takes the
 * sprite's layer, sorting, colour, flip, cosmetics and stamina tint.
 */
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

// The hand that holds the lodged pickaxe: it stays at the handle while the real hand's sprite is copied onto it.
public class PickaxeGripHand : MonoBehaviour
{
    // The hand's private colour getters, bound once through Harmony.
    private static readonly System.Func<ENT_Player.Hand, Color> DrainColor = AccessTools.MethodDelegate<System.Func<ENT_Player.Hand, Color>>(AccessTools.Method(typeof(ENT_Player.Hand), "GetStaminaDrainColor"));
    private static readonly System.Func<ENT_Player.Hand, Color> DrainOutlineColor = AccessTools.MethodDelegate<System.Func<ENT_Player.Hand, Color>>(AccessTools.Method(typeof(ENT_Player.Hand), "GetStaminaDrainOutlineColor"));
    private static readonly System.Func<ENT_Player.Hand, Color> OutlineMaskColor = AccessTools.MethodDelegate<System.Func<ENT_Player.Hand, Color>>(AccessTools.Method(typeof(ENT_Player.Hand), "GetHandOutlineMaskColor"));
    private ENT_Player.Hand hand;
    private Transform hold;
    private SpriteRenderer sr;
    private Hand_SpriteController stamina;
    private Vector3? fromLocal;
    private const float TravelTime = 0.13f;
    /// <summary>
    /// A value of 1 means the ease-in is finished; Create sets 0 only when a start point is given.
    /// </summary>
    private float travel = 1f;
    internal bool pulled;
    // When set, the grip shows the live hand's own sprite instead of the grab pose.
    internal bool livePose;
    /// <summary>
    /// Multiplies the source sprite's alpha each frame, so 0 makes the grip invisible.
    /// </summary>
    internal float alpha = 1f;

    // One cached base material per hand slot.
    private static readonly Material[] baseMats = new Material[4];

    private static Material BaseFor(ENT_Player.Hand hand, Material fallback)
    {
        // Slot numbers outside 0 to 3 are clamped, so they share an end slot's material.
        int slot = Mathf.Clamp(MinerPickaxe.SlotOf(hand), 0, 3);
        // The material is copied once per slot, from HandMat when set, otherwise from the first
        // source material passed in; later fallbacks are ignored.
        if (baseMats[slot] == null) baseMats[slot] = new Material(MinerPickaxe.HandMat != null ? MinerPickaxe.HandMat : fallback) { name = "MinerPickaxe_GripHand_" + slot };
        return baseMats[slot];
    }

    internal static PickaxeGripHand Create(ENT_Player.Hand hand, Transform hold, Vector3? fromLocal = null)
    {
        if (hand == null || hand.handSprite == null) return null;
        var go = new GameObject("MinerPickaxe_GripHand");
        var g = go.AddComponent<PickaxeGripHand>();
        g.hand = hand;
        g.hold = hold;
        var child = new GameObject("Sprite");
        child.transform.SetParent(go.transform, false);
        g.sr = child.AddComponent<SpriteRenderer>();
        g.stamina = child.AddComponent<Hand_SpriteController>();
        // Hidden until the first LateUpdate gives it a sprite and position.
        g.sr.enabled = false;
        // With a camera-local start point given, the grip travels from there to the handle.
        g.fromLocal = fromLocal;
        g.travel = fromLocal.HasValue ? 0f : 1f;
        return g;
    }

    private int swappedFrame = -1;

    private void LateUpdate()
    {
        var player = ENT_Player.playerObject;
        if (hand == null || ((hold == null && !pulled) || player == null || player.cam == null || hand.handModel == null || hand.handSprite == null)) return;
        // Stops a second LateUpdate run in the same frame from moving and jittering the grip
        // twice.
        if (swappedFrame == Time.frameCount) return;
        swappedFrame = Time.frameCount;
        var cam = player.cam.transform;
        var host = hand.handModel;
        var src = hand.handSprite;
        // Fraction of grip used up; for example, gripStrength 3 of timer 4 gives 0.25, and full
        // grip gives 0.
        float gripDraw = Mathf.Clamp01(1f - hand.gripStrength / player.gripStrengthTimer);
        float gripShake = 0f;
        try { gripShake = hand.GetShake(); } catch { }

        // At the handle, shaking with grip drain; once pulled, the position is driven elsewhere.
        if (!pulled)
        {
            // Jitter radius is (gripDraw + shake × 10) × 0.02, so 0.25 drain with no shake gives
            // 0.005.
            var pos = hold.position + Random.insideUnitSphere * (gripDraw + gripShake * 10f) * 0.02f;
            if (travel < 1f && fromLocal.HasValue)
            {
                travel = Mathf.Min(1f, travel + Time.deltaTime / TravelTime);
                // The start point is re-evaluated through the camera each frame, so it follows the
                // view while easing.
                pos = Vector3.Lerp(cam.TransformPoint(fromLocal.Value), pos, MinerPickaxe.EaseOutCubic(travel));
            }
            transform.position = pos;
        }
        // Looking from a point one unit behind the camera turns the quad to face the view, rolled
        // to the camera's up.
        transform.rotation = Quaternion.LookRotation(transform.position - (cam.position - cam.forward), cam.up);
        transform.localScale = host.lossyScale;

        var t = sr.transform;
        t.localPosition = host.InverseTransformPoint(src.transform.position);
        t.localRotation = Quaternion.Inverse(host.rotation) * src.transform.rotation;
        var host_lossy = host.lossyScale;
        var src_lossy = src.transform.lossyScale;
        // Each axis is the ratio of the sprite's world scale to the hand model's, with 1 used
        // where the model's axis is zero.
        t.localScale = new Vector3(host_lossy.x != 0f ? src_lossy.x / host_lossy.x : 1f, host_lossy.y != 0f ? src_lossy.y / host_lossy.y : 1f, host_lossy.z != 0f ? src_lossy.z / host_lossy.z : 1f);

        gameObject.layer = t.gameObject.layer = src.gameObject.layer;
        // Without livePose, or with no source sprite, the hand's grab pose is drawn.
        sr.sprite = livePose && src.sprite != null ? src.sprite : hand.GetPoseSprite("grab");
        sr.enabled = true;
        sr.sharedMaterial = BaseFor(hand, src.sharedMaterial);
        sr.sortingLayerID = src.sortingLayerID;
        sr.sortingOrder = src.sortingOrder;
        var c = src.color;
        c.a *= alpha;
        sr.color = c;
        sr.flipX = src.flipX;
        sr.flipY = src.flipY;

        // Cosmetics swap the hand's sprites, as they do on the real hand.
        var cosmetics = hand.currentCosmetics;
        if (cosmetics != null)
        {
            foreach (var cos in cosmetics)
            {
                if (cos == null) continue;
                // Each cosmetic is tried on its own, so one that throws does not stop the rest.
                try { cos.SpriteSwap(gameObject, hand); } catch { }
            }
        }

        if (stamina != null)
        {
            try
            {
                // Same drain fraction as gripDraw, but not clamped.
                stamina.SetStaminaInfo(DrainColor(hand), DrainOutlineColor(hand), OutlineMaskColor(hand), 1f - hand.gripStrength / player.gripStrengthTimer);
            }
            catch { }
        }
    }
}
