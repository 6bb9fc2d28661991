using System;
using UnityEngine;

namespace HerobrineNotRemoved;

// The sword Hermit left him on: a static mesh nailed to him. Holding it on free hands just makes it
// shake. After about three seconds of it he gives up and the sword comes out of the body and into
// your hand.
public class PinnedSword : MonoBehaviour
{
    internal PinnedBones bones;     // strains while the sword is held, falls when it comes out

    private CL_Handhold hold;
    private Transform body;
    private Vector3 bodyPos;
    private Quaternion bodyRot;
    private float held;
    private bool popped;

    private void Awake()
    {
        hold = GetComponent<CL_Handhold>();
        body = transform.Find("SwordVoxels");
        if (body != null) { bodyPos = body.localPosition; bodyRot = body.localRotation; }
    }

    internal bool Holding => !popped && hold != null && hold.GetHolding();

    private void Update()
    {
        if (popped || hold == null) return;
        // Time only accumulates while held; letting go freezes progress rather than resetting it,
        // so three seconds can be spread over several grabs.
        if (hold.GetHolding()) held += Time.deltaTime;
        // Progress 0..1 over three seconds, e.g. 1.5 s held gives t = 0.5: blade 0.125 back, shake
        // up to 1.85 degrees.
        float t = Mathf.Clamp01(held / 3f);
        if (body != null)
        {
            body.localPosition = bodyPos + new Vector3(0f, 0f, -0.25f * t);   // the blade slides out of him
            // Random rotation is recomputed from the rest pose each frame, so shaking never
            // drifts; released, it snaps back to bodyRot.
            body.localRotation = bodyRot * Quaternion.Euler(UnityEngine.Random.insideUnitSphere * (hold.GetHolding() ? 0.6f + t * 2.5f : 0f));
        }
        if (bones != null) bones.Strain = hold.GetHolding() ? 0.3f + t * 0.7f : 0f;
        if (held >= 3f) Pop();
    }

    private void Pop()
    {
        // Set first so Update and Holding stop at once, even if something below throws.
        popped = true;
        // if a hand is still closed on it, take it off them so it doesn't end up in two places
        ENT_Player.Hand holder = null;
        ENT_Player p = ENT_Player.playerObject;
        // Find which hand is on this handhold before ForceDropHands clears it; afterwards there is
        // no way to tell which hand should receive the sword.
        if (p?.hands != null) foreach (var h in p.hands) if (h != null && h.handhold == hold) { holder = h; break; }
        try { hold.ForceDropHands(); } catch { }

        // into their hand, as a stone sword with its own durability (a clone so it isn't this object)
        var tier = MinerPickaxe.TierByMcId("stone_sword");
        if (tier?.obj != null)
        {
            Item sword = tier.obj.itemData.GetClone(null, false);
            MinerPickaxe.SetUses(sword, tier.maxUses, tier);
            bool inHand = holder != null && MinerInv.TakeIntoHand(sword, holder);
            // The button that pulled it is still down, so it must not count as a use until
            // released.
            if (inHand) MinerInv.IgnoreUntilReleased(holder.fireButton);
            else
            {
                // no hand free: drop it at his feet with its durability on it
                try
                {
                    Vector3 at = transform.position - transform.forward * 0.9f;
                    sword.PlaceInWorld(at, true);
                    Item_Object drop = sword.GetDropObject(true);
                    if (drop != null) drop.transform.position = at;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[wbones] sword: " + ex.Message); }
            }
        }
        bones?.Fall();      // the whole of him collapses into the chair
        Achievements.Grant("wbones_freed", false, 3.6f, false);
        Plugin.Log.LogInfo("[wbones] the sword out: he falls");
        Destroy(gameObject);
    }
}
