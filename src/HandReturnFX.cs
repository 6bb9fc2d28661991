/*
 * Animates a detached grip hand back onto the player's real hand. Begin builds a host object, sets
 * the grip's pulled flag so the grip stops placing itself, and hides the real hand's sprites. Each
 * LateUpdate moves the grip 0.15 out along the surface normal and on to the hand model over 0.24
 * s. Past the halfway point the grip shows the live sprite. Finish shows the real hand again and
 * destroys both the grip and this object. Finish also runs early if any needed reference is gone.
 */
using UnityEngine;

namespace HerobrineNotRemoved;

public class HandReturnFX : MonoBehaviour
{
    private ENT_Player.Hand hand;
    private PickaxeGripHand grip;
    private Vector3 start;
    private Vector3 outward;
    private float t;
    private const float ReturnTime = 0.24f;
    private const float Out = 0.15f;

    internal static void Begin(ENT_Player.Hand hand, PickaxeGripHand grip, Vector3 normal)
    {
        if (hand == null || grip == null) return;
        var fx = new GameObject("MinerPickaxe_HandReturn").AddComponent<HandReturnFX>();
        fx.hand = hand;
        fx.grip = grip;
        // A zero normal falls back to straight up, so the launch point always differs from the
        // start.
        fx.outward = normal.sqrMagnitude > 0f ? normal.normalized : Vector3.up;
        fx.start = grip.transform.position;
        grip.pulled = true;
        fx.Hide(true);
    }

    private void Hide(bool hide)
    {
        if (hand == null) return;
        if (hand.handSprite != null) hand.handSprite.enabled = !hide;
        if (hand.handForegroundSprite != null) hand.handForegroundSprite.enabled = !hide;
    }

    private static float EaseInOut(float x)
    {
        x = Mathf.Clamp01(x);
        return x < 0.5f ? 4f * x * x * x : 1f - Mathf.Pow(-2f * x + 2f, 3f) / 2f;
    }

    private void LateUpdate()
    {
        if (hand == null || grip == null || hand.handModel == null || hand.handSprite == null)
        {
            Finish();
            return;
        }
        Hide(true);
        t = Mathf.Min(1f, t + UnityEngine.Time.deltaTime / ReturnTime);
        float e = EaseInOut(t);
        var target = hand.handModel.position;
        var launched = start + outward * Out;
        var lift = Vector3.Lerp(start, launched, e);
        var fly = Vector3.Lerp(launched, target, e);
        // The nested lerps form a quadratic Bezier; at e = 0.5 the grip sits at 0.25 start + 0.5
        // launched + 0.25 target.
        grip.transform.position = Vector3.Lerp(lift, fly, e);
        grip.livePose = e > 0.5f;
        if (t >= 1f) Finish();
    }

    private void Finish()
    {
        Hide(false);
        if (grip != null) Destroy(grip.gameObject);
        grip = null;
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        Hide(false);
    }
}
