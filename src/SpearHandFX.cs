/*
 * Drives the sprites of a spear's hand each LateUpdate and, on the trident, its charge and lunge
 * view. LateUpdate recognises the rebar's held and primed sprites by name and replaces them with
 * the tier's art, the glint sprite or a brief flash after charging. On the trident, Charge times
 * how long the throw is held primed. While RiptideRun reports a lunge, Lunge hides the hand's
 * sprites and poses one shared trident model in the fist through the static ShowLunge. HideLunge,
 * called from MinerSpear.Update, hides that model once no hand shows it; EndLunge tears it down or
 * hands it to SpearPullFX.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

// Sits on the copied rebar hand of a spear: swaps the rebar's held and primed
// sprites for the spear's art. On the trident it also charges from a long prime
// and, during a lunge, hides the hand sprites and shows the trident model in the fist.
public class SpearHandFX : MonoBehaviour
{
    public SpriteRenderer target;
    public Sprite idle, primed;
    public bool trident, glint;
    public bool charged;                 // set once the throw has been held primed long enough
    /// <summary>
    /// -1 means not primed; Charge sets it on the first primed frame.
    /// </summary>
    public float primedSince = -1f;
    /// <summary>
    /// Time of the latest primed frame, used for the 0.3 s grace period before a charge is dropped.
    /// </summary>
    public float lastPrimed = -10f;
    /// <summary>
    /// Until this time, the primed sprite shows Trident.FlashPrimed.
    /// </summary>
    public float flashUntil = -1f;
    /// <summary>
    /// Renderers this hand disabled itself; they are re-enabled when the lunge weight falls.
    /// </summary>
    private readonly System.Collections.Generic.List<SpriteRenderer> hidden = new();
    /// <summary>
    /// Reused buffer for GetComponentsInChildren.
    /// </summary>
    private readonly System.Collections.Generic.List<SpriteRenderer> sprites = new();

    /// <summary>
    /// A single lunge model shared by every hand, kept across scene loads.
    /// </summary>
    private static GameObject lungeRoot;
    private static Transform lungeBody;
    private static PickaxeGripHand lungeGrip;
    private static Transform lungeGripAt;
    private SpriteRenderer handBack;
    private HandItem handItem;

    /// <summary>
    /// Frame of the latest ShowLunge; HideLunge and the fresh-lunge check compare against it.
    /// </summary>
    private static int lungeFrame = -1;
    internal static Vector3 LungeHand = new Vector3(0.05f, -0.3f, 0f);
    internal static float LungeLength = 3.6f;
    internal static float LungeGrip = 1.45f;
    internal static float LungeAim = 6f;
    private static Quaternion lungeRot = Quaternion.identity;
    internal static float LungeGripNear = 0.8f;

    internal bool Charged => charged;

    private static void ShowLunge(ENT_Player.Hand hand, Vector3 fist, int layer, Material mat)
    {
        var cam = Camera.main;
        // The model is built lazily on first use. A root that is inactive, or more than two frames
        // since the last call, counts as a fresh lunge and restarts the aim 40 degrees short of
        // the view.
        if (cam == null || Trident.ModelMesh == null) return;
        if (lungeRoot == null)
        {
            lungeRoot = new GameObject("Trident_Lunge");
            UnityEngine.Object.DontDestroyOnLoad(lungeRoot);
            lungeBody = Trident.Body(LungeLength, lungeRoot.transform, layer, null).transform;
            var r = lungeBody.GetComponent<Renderer>();
            if (r != null) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        bool fresh = !lungeRoot.activeSelf || Time.frameCount - lungeFrame > 2;
        var mr = lungeBody.GetComponent<Renderer>();
        if (mr != null && mat != null && mr.sharedMaterial != mat) mr.sharedMaterial = mat;
        lungeRoot.SetActive(true);
        lungeBody.gameObject.layer = layer;
        lungeBody.localScale = Vector3.one * (LungeLength / 31f);
        var camT = cam.transform;
        // Aims from the fist at a point LungeAim units ahead of the camera.
        var toward = Quaternion.LookRotation(
            camT.position + camT.forward * LungeAim - fist, camT.up);
        float held = RiptideRun.LungeElapsed;
        if (fresh) lungeRot = toward * Quaternion.Euler(-40f, 0f, 0f); // short of the view: slerps up
        // Frame-rate-independent smoothing: at 60 fps, the first 0.25 s closes about 1 -
        // exp(-10/60) ≈ 15% of the gap per frame, and about 21% per frame after that.
        lungeRot = Quaternion.Slerp(lungeRot, toward,
            1f - Mathf.Exp(-Time.deltaTime * (held < 0.25f ? 10f : 14f)));
        // Full shake during the dash, then a linear fade to zero over the next 0.3 s.
        float shake = held < RiptideRun.DashTime ? 1f :
            Mathf.Clamp01(1f - (held - RiptideRun.DashTime) / 0.3f);
        float sx = Mathf.PerlinNoise(Time.time * 18f, 0.3f) - 0.5f;
        float sy = Mathf.PerlinNoise(0.7f, Time.time * 18f) - 0.5f;
        var wobble = Quaternion.Euler(sx * 3f * shake, sy * 3f * shake,
            Mathf.Sin(Time.time * 2.3f) * 5f);
        // pulled back, thrust out, then eased home
        float push = held < 0.08f ? Mathf.Lerp(-0.25f, 0f, held / 0.08f) :
            held < 0.2f ?
                Mathf.Sin((held - 0.08f) / 0.12f * Mathf.PI * 0.5f) * 0.22f :
                0.22f * Mathf.Exp(-(held - 0.2f) * 8f);
        var retreat = RiptideRun.Retreat;
        // Each unit of retreat tilts the model by 35 degrees about its x axis.
        var dir = lungeRot * wobble * Quaternion.Euler(-35f * retreat, 0f, 0f);
        // Along its aim, the root sits at push minus 0.45 per unit of retreat. Push is -0.25 at 0
        // s, 0 at 0.08 s, 0.22 at 0.2 s and about 0.1 at 0.3 s.
        lungeRoot.transform.SetPositionAndRotation(
            fist + dir * Vector3.forward * (push - 0.45f * retreat), dir);
        // Puts the body's origin 3.6 × 0.5 - 1.45 = 0.35 ahead of the root along its axis.
        lungeBody.localPosition = new Vector3(0f, 0f, LungeLength * 0.5f - LungeGrip);
        if (lungeGripAt == null)
        {
            lungeGripAt = new GameObject("grip").transform;
            lungeGripAt.SetParent(lungeRoot.transform, false);
        }
        // The grip point is the root offset by the hand sprite's displacement from the hand model,
        // then pulled toward the camera; with LungeGripNear at 0.8 it keeps 80% of the distance.
        var palmHeld = lungeRoot.transform.position;
        if (hand != null && hand.handModel != null && hand.handSprite != null)
            palmHeld -= hand.handSprite.transform.position - hand.handModel.position;
        lungeGripAt.position = camT.position + (palmHeld - camT.position) * LungeGripNear;
        // Created once per lunge; HideLunge and EndLunge destroy it.
        if (lungeGrip == null && hand != null)
            lungeGrip = PickaxeGripHand.Create(hand, lungeGripAt, null);
        lungeFrame = Time.frameCount;
    }

    internal static void EndLunge(ENT_Player.Hand hand, bool back)
    {
        // The grip is removed in every case. With back set, SpearPullFX takes the body and
        // lungeBody is cleared, so the root is destroyed and rebuilt on the next lunge; otherwise
        // the root is only deactivated for reuse. If Begin throws, the body stays and the root is
        // just hidden.
        if (lungeGrip != null) UnityEngine.Object.Destroy(lungeGrip.gameObject);
        lungeGrip = null;
        if (lungeRoot == null || !lungeRoot.activeSelf) return;
        lungeGripAt = null;
        if (back && hand != null && lungeBody != null)
        {
            try
            {
                SpearPullFX.Begin(hand, lungeBody, lungeRoot.transform,
                    -lungeRoot.transform.forward, null);
                lungeBody = null;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[drowned] lunge back: " + ex.Message); }
        }
        if (lungeBody == null) { UnityEngine.Object.Destroy(lungeRoot); lungeRoot = null; }
        else lungeRoot.SetActive(false);
    }

    internal static void HideLunge()                        // once a frame passes without ShowLunge
    {
        // A ShowLunge this frame or the previous one keeps the model visible.
        if (lungeRoot == null || !lungeRoot.activeSelf || Time.frameCount - lungeFrame <= 1)
            return;
        lungeRoot.SetActive(false);
        if (lungeGrip != null) UnityEngine.Object.Destroy(lungeGrip.gameObject);
        lungeGrip = null;
    }

    private void HideAll()
    {
        // Only renderers that were enabled are recorded, so repeated calls add none twice.
        GetComponentsInChildren(true, sprites);
        foreach (var r in sprites)
            if (r.enabled) { r.enabled = false; hidden.Add(r); }
    }

    // while a lunge is on, hides the hand sprites and shows the trident model in
    // the fist; when it is over, the hidden sprites come back
    private bool Lunge()
    {
        var hi = handItem != null ? handItem : handItem = GetComponent<HandItem>();
        // While lodged, every sprite stays hidden and the normal sprite swap is skipped.
        if (hi != null && RiptideRun.LodgedFor(hi))
        { HideAll(); return true; }
        // A lunge weight below 0.5 ends the lunge view and restores the sprites this hand hid.
        if ((hi != null ? RiptideRun.LungeWeight(hi) : 0f) < 0.5f)
        {
            if (hidden.Count > 0)
            { foreach (var r in hidden) if (r != null) r.enabled = true; hidden.Clear(); }
            return false;
        }
        // Looks up the child renderer named "Item Hands" once; without it, no lunge is shown.
        if (handBack == null)
        {
            GetComponentsInChildren(true, sprites);
            foreach (var r in sprites)
                if (r.name == "Item Hands") handBack = r;
        }
        if (handBack == null) return false;
        var t = handBack.transform;
        // Pins that renderer at LungeHand so the fist position passed to ShowLunge stays fixed.
        t.localPosition = LungeHand;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
        HideAll();
        // The loyal trident uses BodyMat and the plain one PlainMat.
        ShowLunge(hi.hand, t.position, target.gameObject.layer,
            glint ? Trident.BodyMat : Trident.PlainMat);
        return true;
    }

    internal void Consume()                 // the throw reset its cycle: one thrust a reload
    { charged = false; primedSince = -1f; }

    // charged once the throw has been held primed for 3 seconds off cooldown;
    // a released hold drops the charge after 0.3 seconds
    private static readonly AccessTools.FieldRef<HandItem_Shoot, bool> Primed =
        AccessTools.FieldRefAccess<HandItem_Shoot, bool>("primed");
    /// <summary>
    /// Reads HandItem_Shoot's private "primed" field; a failed read counts as not primed. For
    /// example, primed from t = 5 and off cooldown, it charges at 8 with a 0.18 s flash; released
    /// at 9, it loses the charge after 9.3 unless primed again. A cooldown pauses charging but not
    /// the timer.
    /// </summary>
    private void Charge()
    {
        var hi = GetComponent<HandItem_Shoot>();
        bool primed = false;
        try { primed = hi != null && Primed(hi); } catch { }
        float now = Time.time;
        bool cooling = hi != null && ItemCooldowns.Cooling(hi.item);
        if (primed)
        {
            lastPrimed = now;
            if (primedSince < 0f) primedSince = now;
            if (!charged && !cooling && now - primedSince >= 3f)
            {
                charged = true;
                flashUntil = now + 0.18f;
                if (Trident.Charged.Length > 0) HerobrineFX.Play2D(Trident.Charged, 0.55f);
                Plugin.Log.LogInfo("[trident] charged: a Riptide");
            }
        }
        else
        {
            primedSince = -1f;
            if (charged && now - lastPrimed > 0.3f) charged = false;  // a released hold keeps nothing
        }
    }

    private void LateUpdate()
    {
        if (target == null || target.sprite == null) return;
        if (trident) { Charge(); if (Lunge()) return; }
        var sprite = target.sprite.name;
        // The rebar names are always recognised; the trident also matches its own swapped names,
        // so its glint and flash can keep changing from frame to frame.
        bool isPrimed = sprite == "Item_Hands_Rebar_Primed" ||
                        trident && sprite.StartsWith("spear_primed_", System.StringComparison.Ordinal),
             isHeld = sprite == "Item_Hands_Rebar" ||
                        trident && sprite.StartsWith("spear_held_", System.StringComparison.Ordinal);
        if (isPrimed)
        {
            // Priority order: the charge flash, then the glint sprite, then the tier's primed
            // sprite.
            var next = trident && Time.time < flashUntil ? Trident.FlashPrimed : null;
            if (next == null) next = glint ? Trident.HeldNow(true) : null;
            if (next == null) next = primed;
            target.sprite = next;
        }
        else if (isHeld)
        {
            var held = target;
            // The glint sprite when there is one, otherwise the tier's idle sprite.
            held.sprite = glint ? Trident.HeldNow(false) : null;
            if (held.sprite == null) held.sprite = idle;
        }
    }
}
