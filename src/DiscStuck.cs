/*
 * Keeps a disc stuck in a wall as a handhold. Awake finds the handhold and the DiscVoxels body,
 * claims the item left in MinerDisc.ClaimItem and charges half a use of wear. While the player
 * holds on, Update draws the body outward and shakes it. After 1.5 seconds of total holding, Pop
 * lets go and sends the item to the hand or the floor, or shatters it. Release is the other way
 * out: it hands the item to the caller and stops Update.
 */
using System;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // A disc stuck in a wall, kept there as a handhold. Holding on to it
    // long enough pulls it out into the hand that held it.
    public class DiscStuck : MonoBehaviour
    {
        public string tierKey;

        Item item;
        CL_Handhold hold;
        Transform body;
        Vector3 bodyPos;
        Quaternion bodyRot;
        float held;
        bool popped;

        void Awake()
        {
            hold = GetComponent<CL_Handhold>();
            // Without a DiscVoxels child, the hold still works, but nothing moves and Pop drops
            // the item from the object's own position.
            body = transform.Find("DiscVoxels");
            if (body != null)
            {
                bodyPos = body.localPosition;
                bodyRot = body.localRotation;
            }
            // Takes the item handed over by the throw, and the wear of
            // sticking.
            if (MinerDisc.ClaimItem != null)
            {
                item = MinerDisc.ClaimItem;
                MinerDisc.ClaimItem = null;
                // Clearing ClaimItem straight away means only the first DiscStuck to wake takes
                // the item; ClaimTaken records that it was taken.
                MinerDisc.ClaimTaken = true;
                if (Enchants.Any(item))
                    EnchantedBody.On(gameObject).Of = item;
                MinerPickaxe.Tier t = MinerPickaxe.TierByKey(tierKey);
                if (t != null && !t.unbreakable)
                    MinerPickaxe.SetUses(item, Mathf.Max(0f, MinerPickaxe.Uses(item)
                        - 0.5f * MCEffects.WearScale(item)), t);
            }
        }

        internal Item Held => item;

        // Lets go of the hold and hands over the item; from here on the
        // caller owns it.
        internal Item Release()
        {
            // Setting popped stops Update, so a released disc can no longer pop itself.
            popped = true;
            try { hold?.ForceDropHands(); } catch { }
            Item it = item;
            item = null;
            return it;
        }

        void Update()
        {
            if (popped || hold == null)
                return;
            bool was = hold.GetHolding();
            // held only grows: letting go pauses it but keeps the time, so separate grabs add up
            // toward 1.5 seconds.
            if (was)
                held += Time.deltaTime;
            // The longer it is held, the further it comes out of the wall.
            float t = Mathf.Clamp01(held / 1.5f);
            if (body != null)
            {
                // At t 0.5 (0.75 seconds held), the body sits 0.07 back along local −z; the shake
                // of up to 3t degrees shows only while held.
                body.localPosition = bodyPos
                    + new Vector3(0f, 0f, -0.14f * t);
                body.localRotation = Quaternion.Euler(
                    UnityEngine.Random.insideUnitSphere * (was ? t * 3f : 0f))
                    * bodyRot;
            }
            if (held >= 1.5f)
                Pop(false);
        }

        void Pop(bool taken)
        {
            popped = true;
            ENT_Player.Hand owner = null;
            ENT_Player pl = ENT_Player.playerObject;
            // Finds the hand gripping this handhold before ForceDropHands lets go of it.
            if (pl?.hands != null)
                foreach (ENT_Player.Hand h in pl.hands)
                    if (h != null && h.handhold == hold)
                    {
                        owner = h;
                        break;
                    }
            try { hold.ForceDropHands(); } catch { }
            Vector3 at = body != null ? body.position : transform.position;
            // With no claimed item, the stuck disc simply vanishes.
            if (item == null)
            {
                Destroy(gameObject);
                return;
            }
            MinerDisc.Play(MinerDisc.PullSnd, at, 0.5f,
                MinerDisc.PitchOf(tierKey)
                * UnityEngine.Random.Range(1.1f, 1.25f));
            // A disc with uses left goes to the gripping hand if it can, otherwise it drops; a
            // worn-out one shatters.
            if (item != null && MinerPickaxe.Uses(item) > 0.001f
                && owner != null && MinerInv.TakeIntoHand(item, owner))
            {
                MinerInv.IgnoreUntilReleased(owner.fireButton);
                Plugin.Log.LogInfo("[disc] " + (taken ? "taken out" : "came loose")
                    + " into the " + (owner.fireButton ?? "hand"));
                // The disc's body flies from the wall into the hand.
                if (body != null)
                {
                    DiscPullFX.Begin(owner, body, -transform.forward, item);
                    // The body was reparented under the pull effect's holder, so it outlives this
                    // object.
                    body = null;
                }
            }
            else if (item != null && MinerPickaxe.Uses(item) > 0.001f)
            {
                try
                {
                    // Dropped a quarter unit out from the wall and pushed outward at 1.5, with
                    // -forward as the outward direction, as for the pull effect.
                    Vector3 drop = at - transform.forward * 0.25f;
                    item.PlaceInWorld(drop, true);
                    Item_Object io = item.GetDropObject(true);
                    if (io != null)
                    {
                        io.transform.position = drop;
                        Rigidbody rb = io.GetComponent<Rigidbody>();
                        if (rb != null)
                            rb.linearVelocity = -transform.forward * 1.5f;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[disc] pop: " + e.Message);
                }
            }
            else
            {
                MinerPickaxe.PlayBreak(at);
                MinerDisc.Shatter(tierKey, at, transform.right);
                Plugin.Log.LogInfo("[disc] broke coming loose");
            }
            item = null;
            Destroy(gameObject);
        }
    }
}
