/*
 * Animates a stuck disc's body flying out of the wall into a hand. Begin moves the body under a
 * new holder object, records its start pose and calls MinerDisc.Incoming. LateUpdate then eases
 * the body over 0.3 seconds out along the wall normal and on to the hand, turning and rescaling it
 * as it goes. Finish reports the catch and destroys the holder, and runs early if the player,
 * camera, hand or body is gone.
 */
using UnityEngine;

namespace HerobrineNotRemoved
{
    // The stuck disc's body flying out of the wall and into the hand that
    // pulled it free.
    public class DiscPullFX : MonoBehaviour
    {
        ENT_Player.Hand hand;
        Transform body;
        Vector3 start;
        Vector3 outward;
        Quaternion startRot;
        float t;
        float startScale;

        const float PullTime = 0.3f;
        const float YankOut = 0.4f;
        const float Depth = 0.5f;

        internal static void Begin(ENT_Player.Hand hand, Transform body,
            Vector3 outward, Item item)
        {
            GameObject go = new GameObject("MinerDisc_Pull");
            go.transform.position = body.position;
            body.SetParent(go.transform, true);
            body.localPosition = Vector3.zero;
            if (Enchants.Any(item))
                EnchantedBody.On(go).Of = item;
            DiscPullFX fx = go.AddComponent<DiscPullFX>();
            fx.hand = hand;
            fx.body = body;
            fx.start = body.position;
            fx.startRot = body.rotation;
            fx.startScale = body.localScale.x;
            // A zero vector cannot be normalized, so in that case the yank goes straight up.
            fx.outward = outward.sqrMagnitude > 0f ? outward.normalized : Vector3.up;
            MinerDisc.Incoming(hand.id, YankOut);
        }

        void LateUpdate()
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null || pl.cam == null || hand == null || body == null)
            {
                Finish(); // gone with the world / its player
                return;
            }
            Transform cam = pl.cam.transform;
            t = Mathf.Min(1f, t + Time.deltaTime / PullTime);
            // Cubic ease-in-out: t 0.25 gives k 0.0625, t 0.5 gives 0.5, and t 0.75 gives 0.9375.
            float k = t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
            // Aims at where the held disc shows its catch on screen;
            // otherwise at the hand model, or a spot in front of the camera.
            Vector3 target = hand.handModel != null
                ? hand.handModel.position : cam.position + cam.forward * 0.6f;
            float endscale = startScale * 0.25f;
            DiscHand dh = null;
            // Any exception from GetHandItem is swallowed, which leaves the fallback target and
            // end scale in place.
            try { dh = hand.GetHandItem() as DiscHand; }
            catch { }
            // When the held disc reports its catch point on screen, the body aims there at depth
            // 0.5. Its end scale then follows the view's half-height at depth cz: with a 60° field
            // of view and cz 1 that half-height is 0.577, so endscale is about 0.66.
            if (dh != null && dh.CatchOnView(out Vector2 vp, out float cz)
                && cz > 0.001f)
            {
                target = pl.cam.ViewportToWorldPoint(new Vector3(vp.x, vp.y, 0.5f));
                float v = cz * Mathf.Tan(pl.cam.fieldOfView
                    * 0.5f * Mathf.Deg2Rad);
                endscale = v / 0.875f;
            }
            Vector3 yanked = start + outward * YankOut;
            // Nested lerps trace a quadratic Bézier through the yanked point, so the body backs
            // out of the wall before curving to the target.
            body.position = Vector3.Lerp(Vector3.Lerp(start, yanked, k),
                Vector3.Lerp(yanked, target, k), k);
            Quaternion lookAt = Quaternion.LookRotation(cam.forward, cam.up);
            body.rotation = Quaternion.Slerp(startRot, lookAt, k)
                * Quaternion.Euler(0f, 0f, k * 720f);
            body.localScale = Vector3.one * Mathf.Lerp(startScale, endscale, k);
            if (t >= 1f)
                Finish();
        }

        void Finish()
        {
            // The pull is over: the hand has the disc.
            if (hand != null)
                MinerDisc.Caught(hand.id);
            Destroy(gameObject);
        }
    }
}
