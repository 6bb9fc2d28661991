/*
 * Flies a thrown disc back to the player as its own object, which sits in the static Live list
 * while enabled. Begin builds the object with the disc body and spin, aims it along its velocity
 * and plays a swing sound. Each unpaused Update pulls the velocity toward the player's chest and
 * sphere-casts the step for walls. On a hit, the disc sticks in the wall, breaks on a prop, or
 * bounces. Near the chest, or after 12 seconds, Catch puts the item into a hand or the inventory.
 * The item field tracks ownership: each path that hands the item on nulls it, and OnDestroy
 * returns anything still held to the inventory.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // A thrown disc on its way back: it homes in on the player until it is
    // caught in a hand or lands in the inventory.
    public class DiscReturn : MonoBehaviour
    {
        /// <summary>
        /// Filled and emptied by OnEnable and OnDisable, so it lists only enabled returning discs.
        /// </summary>
        internal static readonly List<DiscReturn> Live = new List<DiscReturn>();

        Item item;
        string tierKey;
        int hand;
        Vector3 vel;
        float born;
        float nextClack;
        float nextWhoosh;

        internal Item Carrying => item;

        const float Pull = 70f;
        const float MaxSpeed = 26f;
        const float Radius = 0.14f;
        const float NoClipAfter = 4f;
        const float CatchAt = 1.4f;
        // For this long after the throw, a disc still flying away from the
        // player sticks in the wall it hits instead of bouncing off.
        const float StickWhile = 1.2f;

        // Props already struck on the way back; each one costs the pick
        // wear, once.
        readonly HashSet<int> struck = new HashSet<int>();
        /// <summary>
        /// -1 marks the layer mask as not yet built; Wall fills it in on its first cast.
        /// </summary>
        int mask = -1;

        /// <summary>
        /// One buffer shared by every instance; a cast finding more than 12 hits only sees 12 of
        /// them.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[12];

        internal static void Begin(Item item, string tierKey, Vector3 at,
            Vector3 vel, int hand)
        {
            GameObject go = new GameObject("Disc_Returning");
            go.transform.position = at;
            DiscReturn dr = go.AddComponent<DiscReturn>();
            dr.item = item;
            // When no key is passed, the tier key is looked up from the item.
            dr.tierKey = tierKey ?? MinerPickaxe.TierOf(item)?.key;
            dr.hand = hand;
            dr.vel = vel;
            dr.born = Time.time;
            dr.nextWhoosh = Time.time + 0.1f;
            MinerDisc.Body(dr.tierKey, go.transform, 0, 0.75f);
            go.AddComponent<DiscSpin>();
            if (Enchants.Any(item))
                EnchantedBody.On(go).Of = item;
            if (vel.sqrMagnitude > 0.0001f)
                go.transform.rotation = Quaternion.LookRotation(vel, Vector3.up);
            MinerPickaxe.PlayOneOf(MinerPickaxe.SwordSwing, at, 0.25f,
                UnityEngine.Random.Range(0.85f, 0.95f));
        }

        void OnEnable() { Live.Add(this); }
        void OnDisable() { Live.Remove(this); }

        void Update()
        {
            if (RhoScene.Frozen || (CL_GameManager.gMan != null
                && CL_GameManager.gMan.isPaused)) return;
            ENT_Player pl = ENT_Player.playerObject;
            // Without a living player, the item is placed in the world where the disc is.
            if (pl == null || pl.dead) { Drop(); return; }
            float dt = Time.deltaTime;
            Vector3 chest = pl.cCon != null ? pl.cCon.bounds.center
                : pl.transform.position + Vector3.up;
            Vector3 to = chest - transform.position;
            float age = Time.time - born;

            // Close enough, or too long coming, gets caught.
            if ((to.magnitude < CatchAt && age > 0.1f) || age > 12f)
            {
                Catch(pl);
                return;
            }

            Vector3 dir = to.normalized;
            // A Pull of 70 adds 70 units per second of speed toward the chest, about 1.17 per
            // frame at 60 fps.
            vel += dir * Pull * dt;
            // Damping the sideways part keeps it from circling the player.
            Vector3 side = vel - Vector3.Project(vel, dir);
            // At 60 fps, dt * 2.5 is about 0.042, so roughly 4% of the sideways speed is removed
            // each frame.
            vel -= side * Mathf.Clamp01(dt * 2.5f);
            if (vel.magnitude > MaxSpeed) vel = vel.normalized * MaxSpeed;

            Vector3 step = vel * dt;
            // heading is true while the velocity points away from the chest, which is one of the
            // conditions for sticking.
            bool heading = Vector3.Dot(vel, dir) < 0f;
            // Walls are only tested in the first 4 seconds; after that the disc passes through
            // everything on its way to the player.
            if (age < NoClipAfter && Wall(step, out RaycastHit hit))
            {
                // Early on and still flying away from the player: it sticks
                // in the wall instead of bouncing off.
                if (heading && age < StickWhile
                    && hit.collider.GetComponentInParent<CL_Prop>() == null
                    && MinerDisc.StickAt(item, tierKey, hit, vel))
                {
                    item = null; // the handhold owns it now
                    Destroy(gameObject);
                    return;
                }
                // A prop the disc breaks itself on ends the flight.
                if (StrikeProp(hit))
                    return;
                // Pushes the disc 0.16 off the surface, more than the 0.14 cast radius, so the
                // next cast does not start inside the wall. The bounce keeps 70% of the speed.
                transform.position = hit.point + hit.normal * 0.16f;
                vel = Vector3.Reflect(vel, hit.normal) * 0.7f;
                if (Time.time >= nextClack)
                {
                    // At most one clink every 0.15 seconds while the disc rattles against walls.
                    nextClack = Time.time + 0.15f;
                    MinerDisc.Play(MinerDisc.ClinkSnd, hit.point, 0.5f,
                        MinerDisc.PitchOf(tierKey)
                        * UnityEngine.Random.Range(1.1f, 1.3f));
                }
            }
            else
            {
                transform.position += step;
            }
            // Turns toward the flight direction by a fraction of about dt * 10 per frame instead
            // of snapping.
            if (vel.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(vel, Vector3.up), Mathf.Clamp01(dt * 10f));
            if (Time.time >= nextWhoosh)
            {
                // A whoosh every 0.2 seconds in flight, quieter and higher than the throw sound.
                nextWhoosh = Time.time + 0.2f;
                MinerPickaxe.PlayOneOf(MinerPickaxe.SwordSwing, transform.position,
                    0.16f, UnityEngine.Random.Range(1.7f, 1.95f));
            }
        }

        /// <summary>
        /// Returns true only when the strike wore the disc out and destroyed this object. Every
        /// other outcome, including a push without damage, returns false and lets Update carry on
        /// bouncing.
        /// </summary>
        bool StrikeProp(RaycastHit hit)
        {
            try
            {
                CL_Prop crate = hit.collider != null
                    ? hit.collider.GetComponentInParent<CL_Prop>() : null;
                // struck.Add returns false for a prop already in the set, so each prop is pushed
                // and damaged at most once per flight.
                if (crate == null || crate.dead || !struck.Add(crate.GetInstanceID()))
                    return false;
                Projectile tier;
                // An unknown or null tier key finds no projectile stats and leaves the prop alone,
                // though the prop still counts as struck.
                if (!MinerDisc.Shots.TryGetValue(tierKey ?? "", out tier) || tier == null)
                    return false;
                Vector3 force = vel * tier.hitForceMultiplier
                    + vel.normalized * tier.hitForceBase;
                crate.AddForceAtPosition(force, hit.point, tier.hitForceTag);
                Damageable dmg = hit.collider.GetComponent<Damageable>()
                    ?? hit.collider.GetComponentInParent<Damageable>();
                if (dmg == null)
                    return false;
                Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(
                    tier.damage * Enchants.DamageFactor(item), tier.damageType,
                    tier.damageTags ?? new List<string>(), null);
                info.position = hit.point;
                info.force = force;
                info.direction = vel.normalized;
                info.tags.Add("projectile");
                dmg.Damage(info);
                MinerDisc.Play(MinerDisc.HitSnd, hit.point, 0.8f,
                    MinerDisc.PitchOf(tierKey) * UnityEngine.Random.Range(0.95f, 1.1f));
                // The same wear a thrown voxel costs the pick.
                MinerPickaxe.Tier t = MinerPickaxe.TierByKey(tierKey);
                if (t == null || t.unbreakable || item == null)
                    return false;
                // Each struck prop costs half a use times the item's wear scale, floored at zero:
                // 3 uses at scale 1 leave 2.5.
                float left = Mathf.Max(0f, MinerPickaxe.Uses(item)
                    - 0.5f * MCEffects.WearScale(item));
                MinerPickaxe.SetUses(item, left, t);
                if (left > 0.001f)
                    return false;
                // The worn-out item is discarded rather than returned, so OnDestroy does not put
                // it back.
                item = null;
                MinerPickaxe.PlayBreak(hit.point);
                MinerDisc.Shatter(tierKey, hit.point, Vector3.Cross(vel, Vector3.up));
                Destroy(gameObject);
                return true;
            }
            catch (Exception e)
            {
                // A failure is logged and treated as no strike, so the disc keeps bouncing.
                Plugin.Log.LogWarning("[disc] home, a crate: " + e.Message);
                return false;
            }
        }

        // Sphere-casts the step and returns the nearest hit that counts as
        // a wall.
        bool Wall(Vector3 step, out RaycastHit best)
        {
            best = default(RaycastHit);
            float dist = step.magnitude;
            if (dist < 1e-5f) return false;
            // Built once per disc: the standard layers plus Interactable.
            if (mask == -1)
            {
                HerobrineManager.Standard(out _, out LayerMask lm);
                mask = (int)lm | LayerMask.GetMask("Interactable");
            }
            int n = Physics.SphereCastNonAlloc(transform.position, Radius,
                step / dist, hits, dist, mask, QueryTriggerInteraction.Ignore);
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                GameEntity host = h.collider == null ? null
                    : h.collider.GetComponentInParent<GameEntity>();
                // Hits at distance zero are overlaps at the cast's start; skipping them lets a
                // disc that already touches a surface move away from it.
                if (h.collider == null || h.distance <= 0f)
                    continue;
                // The player, Herobrine, mobs, John, stuck discs and every entity other than a
                // prop never block the flight.
                if (h.collider.GetComponentInParent<ENT_Player>() != null)
                    continue;
                if (h.collider.GetComponentInParent<Herobrine>() != null)
                    continue;
                if (h.collider.GetComponentInParent<MCMob>() != null)
                    continue;
                // Other entities are not walls; props are.
                if (host != null && !(host is CL_Prop))
                    continue;
                if (h.collider.GetComponentInParent<John>() != null)
                    continue;
                if (h.collider.GetComponentInParent<DiscStuck>() != null)
                    continue;
                if (!found || h.distance < best.distance)
                {
                    best = h;
                    found = true;
                }
            }
            return found;
        }

        void Catch(ENT_Player pl)
        {
            // A hand index out of range gives no hand, and the item goes to the inventory.
            ENT_Player.Hand hand = this.hand >= 0 && pl.hands != null
                && this.hand < pl.hands.Length ? pl.hands[this.hand] : null;
            bool in_hand = false;
            try
            {
                // The hand takes the disc only if it is empty, not on an openable, and the player
                // is not move-locked.
                if (hand != null && hand.GetHandItem() == null
                    && hand.interactState != ENT_Player.InteractType.OPENABLE
                    && !pl.IsMoveLocked())
                {
                    in_hand = MinerInv.TakeIntoHand(item, hand);
                    // Without the slot inventory the hand takes it directly.
                    if (!in_hand && !MinerInv.Active)
                    {
                        hand.DropHand(false);
                        Inventory.instance.AddItemToHand(item, hand.id);
                        in_hand = true;
                    }
                }
                if (!in_hand)
                {
                    item.bagPosition = new Vector3(0f, 0f, 1f)
                        + UnityEngine.Random.insideUnitSphere * 0.01f;
                    item.bagRotation = Quaternion.LookRotation(item.upDirection);
                    Inventory.instance.AddItemToInventoryCenter(item);
                }
                else
                {
                    // As in DiscStuck.Pop, the fire button is passed to IgnoreUntilReleased right
                    // after the hand takes the disc.
                    MinerInv.IgnoreUntilReleased(hand.fireButton);
                    MinerDisc.Caught(hand.id);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[disc] catch: " + e.Message);
            }
            // The sounds play whether or not the handover succeeded.
            MinerDisc.Play(MinerDisc.CatchSnd, transform.position, 0.5f,
                MinerDisc.PitchOf(tierKey)
                * UnityEngine.Random.Range(1.05f, 1.2f));
            Trident.Play(Trident.Pop, transform.position, 0.3f,
                ((UnityEngine.Random.value - UnityEngine.Random.value) * 0.7f + 1f) * 2f);
            Plugin.Log.LogInfo("[disc] home"
                + (in_hand ? " in the hand" : " in the inventory"));
            item = null; // owned either way; OnDestroy must not double it
            Destroy(gameObject);
        }

        void Drop()
        {
            if (item != null)
            {
                // A failing PlaceInWorld is swallowed, and the item is still nulled, so OnDestroy
                // will not also add it to the inventory.
                try { item.PlaceInWorld(transform.position, true); }
                catch { }
                item = null;
            }
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Reached only when destruction came through none of the paths that null the item; the
            // item then goes to the inventory centre, and errors are swallowed.
            if (item == null)
                return;
            try { Inventory.instance?.AddItemToInventoryCenter(item); }
            catch { }
            item = null;
        }
    }
}
