using UnityEngine;

namespace HerobrineNotRemoved;

// The pull: the pickaxe is yanked out along the surface normal and flies to the held-item pose, while the grip hand rides its handle and fades.
public class PickaxePullFX : MonoBehaviour
{
    private ENT_Player.Hand hand;
    /// <summary>
    /// The slot that was captured at Begin, not the hand's current slot.
    /// </summary>
    internal int HandId => slot;
    // The slot is sampled at Begin, so Finish clears the same entry.
    private int slot = -1;
    private GameObject visual;
    private PickaxeGripHand grip;
    private Vector3 start;
    private Vector3 outward;
    private Quaternion startRot;
    private float t;
    private const float PullTime = 0.24f;
    private const float YankOut = 0.3f;
    private const float HandleTilt = 10.8f;
    private static Vector3[] meshVerts;

    internal static PickaxePullFX Begin(ENT_Player.Hand hand, GameObject visual, PickaxeGripHand grip, Vector3 normal)
    {
        var fx = new GameObject("MinerPickaxe_Pull").AddComponent<PickaxePullFX>();
        fx.hand = hand;
        fx.slot = MinerPickaxe.SlotOf(hand);
        fx.visual = visual;
        fx.grip = grip;
        // A zero normal falls back to world up so the yank still has a direction.
        fx.outward = normal.sqrMagnitude > 0f ? normal.normalized : Vector3.up;
        if (visual != null)
        {
            // Soft-parents or thunks left on the visual would fight the flight - strip them, then untether.
            foreach (var f in visual.GetComponents<UT_SoftParent>()) Destroy(f);
            foreach (var l in visual.GetComponents<PickaxeThunk>()) Destroy(l);
            visual.transform.SetParent(null, true);
            // 0.6 is the starting size the flight scales from.
            visual.transform.localScale = Vector3.one * 0.6f;
            fx.start = visual.transform.position;
            fx.startRot = visual.transform.rotation;
        }
        if (grip != null) grip.pulled = true;
        // Render on the held sprite's own layer.
        try
        {
            var held = hand.GetHandItem();
            var s = held != null ? held.transform.Find("Sprite") : null;
            if (visual != null && s != null) visual.layer = s.gameObject.layer;
        }
        catch { }
        return fx;
    }

    private static float EaseInOut(float x)
    {
        x = Mathf.Clamp01(x);
        // Cubic ease-in-out: 0.25 gives 0.0625, 0.5 gives 0.5, 0.75 gives 0.9375.
        return x < 0.5f ? 4f * x * x * x : 1f - Mathf.Pow(-2f * x + 2f, 3f) / 2f;
    }

    // Where the item sits in the hand right now, oriented against the camera and sized to the held sprite.
    private bool HeldPose(Transform cam, out Vector3 pos, out Quaternion rot, out float scale)
    {
        pos = Vector3.zero; rot = Quaternion.identity; scale = 0.6f;
        HandItem held;
        try { held = hand.GetHandItem(); } catch { held = null; }
        var sprite = held != null ? held.transform.Find("Sprite") : null;
        if (sprite == null) return false;
        pos = sprite.TransformPoint(MinerPickaxe.HeldCentre);
        // Flips when the sprite is mirrored or faces against camera right, so the model matches
        // the sprite's facing.
        float sign = Mathf.Sign(sprite.lossyScale.x) * Mathf.Sign(Vector3.Dot(sprite.right, cam.right));
        float pitch = HandleTilt * Mathf.Deg2Rad;
        var tip = cam.up * Mathf.Cos(pitch) + cam.right * (Mathf.Sin(pitch) * sign);
        var n = Vector3.Cross(cam.forward, tip).normalized * sign;
        var world = Quaternion.LookRotation(Vector3.Cross(tip, n), n);
        // The voxel model's own axes, pointed where the sprite points.
        var body = Quaternion.LookRotation(Vector3.Cross(MinerPickaxe.StickUp, MinerPickaxe.TipSide), MinerPickaxe.TipSide);
        rot = world * Quaternion.Inverse(body);
        // Fit the mesh's on-screen height to the held sprite's.
        if (meshVerts == null && MinerPickaxe.VoxelMesh != null) meshVerts = MinerPickaxe.VoxelMesh.vertices;
        float lo = float.MaxValue, hi = float.MinValue;
        if (meshVerts != null)
        {
            foreach (var v in meshVerts)
            {
                float h = Vector3.Dot(rot * v, cam.up);
                lo = Mathf.Min(lo, h);
                hi = Mathf.Max(hi, h);
            }
        }
        // A flat or missing mesh gives span 1, so scale is just held height times the sprite's
        // scale.
        float span = hi > lo ? hi - lo : 1f;
        scale = MinerPickaxe.HeldHeight * Mathf.Abs(sprite.lossyScale.y) / span;
        return true;
    }

    private void LateUpdate()
    {
        var player = ENT_Player.playerObject;
        if (player == null || player.cam == null || visual == null)
        {
            Finish();
            return;
        }
        var cam = player.cam.transform;
        // Recomputed each frame from the live held pose, so the flight lands where the hand is now
        // even if the camera moved.
        t = Mathf.Min(1f, t + UnityEngine.Time.deltaTime / PullTime);
        float e = EaseInOut(t);
        // Out along the surface normal, then on to the held pose of this frame.
        if (HeldPose(cam, out var target, out var targetRot, out float heldScale))
        {
            Vector3 launched = start + outward * YankOut;
            var lift = Vector3.Lerp(start, launched, e);
            var fly = Vector3.Lerp(launched, target, e);
            // Blends lift toward fly by the same ease, giving a curve that leaves along the normal
            // before turning to the target.
            visual.transform.position = Vector3.Lerp(lift, fly, e);
            visual.transform.rotation = Quaternion.Slerp(startRot, targetRot, e);
            visual.transform.localScale = Vector3.one * Mathf.Lerp(0.6f, heldScale, e);
        }
        else
        {
            // No pose to fly to - move out and shrink away.
            visual.transform.position = start + outward * (YankOut * e);
            visual.transform.localScale = Vector3.one * 0.6f * (1f - e);
        }
        // The grip rides the handle and fades out toward the end.
        if (grip != null)
        {
            grip.transform.position = visual.transform.TransformPoint(MinerPickaxe.StickBottom + MinerPickaxe.StickUp * 0.09375f);
            // Fully opaque until e is 0.55, then linear to zero at 1: e = 0.775 gives 0.5.
            grip.alpha = 1f - Mathf.Clamp01((e - 0.55f) / 0.45f);
        }
        if (t >= 1f) Finish();
    }

    internal void Finish()
    {
        if (visual != null) Destroy(visual);
        if (grip != null) Destroy(grip.gameObject);
        visual = null;
        grip = null;
        // Called before the object is destroyed so the pull registry is cleared even when the pull
        // ends early.
        MinerPickaxe.EndPull(HandId, this);
        Destroy(gameObject);
    }
}
