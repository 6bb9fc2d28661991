/*
 * Simulates Herobrine's arrows as objects that drive themselves. Shoot builds an arrow from two
 * crossed quads, registers it in a shared, capped list and gives it a velocity measured per tick.
 * Update runs a fixed 20 Hz simulation through Step and draws the arrow interpolated between the
 * last two simulated positions. Each Step sweeps the tick's travel against the world and against
 * the player's widened hitbox. The arrow then sticks where it struck, passes a player hit to
 * HitClimber, or applies drag and gravity. Stuck arrows wobble and are destroyed 15 seconds later.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Runtime.CompilerServices;

namespace HerobrineNotRemoved
{
    public class HerobrineArrow : MonoBehaviour
    {
        const float Tick = 0.05f; // one physics pass, 20 Hz
        const float ClimberHitRadius = 0.4375f;
        /// <summary>
        /// Shared by all arrows in creation order. Shoot trims from the front, and OnDestroy
        /// removes each arrow, so the count follows the arrows still alive.
        /// </summary>
        static readonly List<HerobrineArrow> live = new List<HerobrineArrow>();
        /// <summary>
        /// One reusable hit buffer serves every arrow, so a single sweep reports at most 16 hits.
        /// </summary>
        static readonly RaycastHit[] arrowHits = new RaycastHit[16];
        /// <summary>
        /// vel is the displacement per 0.05 s tick, not per second. prev is the position one tick
        /// back and is the start point for interpolation.
        /// </summary>
        Vector3 vel, prev;
        /// <summary>
        /// stuckAt holds the Time.time at which the arrow stuck, or -1 while it is flying. shake
        /// counts the wobble ticks still to play.
        /// </summary>
        float clock, stuckAt = -1f, shake;
        bool crit;
        int mask;
        Herobrine shooter;
        string type = "herobrine_arrow"; // base damage type
        /// <summary>
        /// velocity is in blocks per tick. Returns silently when the arrow mesh did not load, so a
        /// failed HerobrineBow.Load means no arrows ever spawn.
        /// </summary>
        internal static void Shoot(Herobrine shooter, Vector3 at, Vector3 velocity, bool crit, int mask, string type = "herobrine_arrow")
        {
            if (HerobrineBow.ArrowMesh == null) return;
            GameObject o = new GameObject("HerobrineArrow");
            o.transform.position = at; o.transform.rotation = Quaternion.LookRotation(velocity);
            foreach (float flip in new float[] { 0, 90 }) // crossed pair of planes along the shaft: no side-on hollow
            {
                GameObject s = new GameObject("ArrowSide");
                s.transform.SetParent(o.transform, false);
                s.transform.localRotation = Quaternion.Euler(0, 0, flip) * Quaternion.Euler(0, -90, 0);
                // Each quad is scaled by 3/8 × 3 = 1.125.
                s.transform.localScale = Vector3.one * (3f / 8f * 3f);
                s.AddComponent<MeshFilter>().sharedMesh = HerobrineBow.ArrowMesh;
                Renderer r = s.AddComponent<MeshRenderer>(); r.sharedMaterial = HerobrineBow.ArrowMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            HerobrineArrow a = o.AddComponent<HerobrineArrow>();
            a.vel = velocity; a.prev = at; a.crit = crit; a.shooter = shooter; a.type = type;
            // Adds the Player layer so the raycast in Step can hit the player's colliders even
            // when the caller's mask leaves them out.
            a.mask = mask | (1 << LayerMask.NameToLayer("Player")); // arrows land on the climber
            live.Add(a);
            // Removes the oldest first: the 21st arrow destroys live[0]. Entries already destroyed
            // are simply dropped from the list.
            while (live.Count > 20) { if (live[0] != null) UnityEngine.Object.Destroy(live[0].gameObject); live.RemoveAt(0); } // at most 20 arrows at once
        }
        void OnDestroy() { live.Remove(this); }
        bool started;
        Vector3 pos; // simulated at 20 Hz, drawn interpolated at the frame rate
        void Update()
        {
            if (RhoScene.Frozen) return; // nothing moves while the scene is frozen
            // Both positions start from the spawn point, so the first interpolated frame does not
            // jump.
            if (!started) { started = true; pos = prev = transform.position; }
            if (stuckAt >= 0)
            {
                if (shake > 0) // a stuck arrow wobbles for 7 ticks
                {
                    // shake is measured in ticks, so subtracting deltaTime/Tick makes 7 ticks last
                    // about 0.35 s. The roll of sin(3·shake)·shake degrees fades out with it.
                    shake = Mathf.Max(0, shake - Time.deltaTime / Tick);
                    transform.rotation = Quaternion.LookRotation(vel) * Quaternion.Euler(0, 0, -Mathf.Sin(shake * 3f) * shake);
                }
                if (Time.time - stuckAt > 15f) UnityEngine.Object.Destroy(gameObject);
                return;
            }
            clock += Time.deltaTime;
            // Fixed-step accumulator that runs at most four ticks per frame and carries leftover
            // time in clock. The loop also stops as soon as a tick sticks the arrow.
            for (int guard = 0; clock >= Tick && stuckAt < 0 && guard < 4; guard++) { clock -= Tick; Step(); }
            if (stuckAt < 0)
            {
                // clock/Tick is the fraction of the next tick already elapsed. For example, clock
                // 0.025 draws the arrow halfway between prev and pos.
                transform.position = Vector3.Lerp(prev, pos, Mathf.Clamp01(clock / Tick));
                if (vel.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(vel);
            }
            // Culls arrows that never hit anything once they fall far below the level.
            if (pos.y < -2000f) UnityEngine.Object.Destroy(gameObject);
        }
        void Step()
        {
            prev = pos;
            // Because vel is already the tick's displacement, len is both the sweep length and the
            // speed.
            float len = vel.magnitude; // route hits on the swept segment, nearest first, player hitbox included
            if (len > 1e-5f)
            {
                float hitClimber = ClimberAlong(len, out Vector3 climberPoint);
                RaycastHit hit = default;
                bool have = false;
                int n = Physics.RaycastNonAlloc(pos, vel / len, arrowHits, len, mask, QueryTriggerInteraction.Ignore); // no per-tick allocation
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = arrowHits[i];
                    // Skips colliders belonging to Herobrine, other arrows, MCMob and John, so the
                    // arrow passes through them. The loop keeps the nearest remaining hit by
                    // comparing distances.
                    if (h.collider == null || h.collider.GetComponentInParent<Herobrine>() != null || h.collider.GetComponentInParent<HerobrineArrow>() != null
                        || h.collider.GetComponentInParent<MCMob>() != null || h.collider.GetComponentInParent<John>() != null) continue;
                    if (!have || h.distance < hit.distance) { hit = h; have = true; }
                }
                // When the climber sample and the world hit are equally near, the climber wins, so
                // an arrow grazing the player beside a wall still deals damage.
                if (hitClimber >= 0 && (!have || hitClimber <= hit.distance)) { HitClimber(ENT_Player.playerObject, climberPoint); return; }
                if (have)
                {
                    ENT_Player struck = hit.collider.GetComponentInParent<ENT_Player>();
                    if (struck != null) { HitClimber(struck, hit.point); return; }
                    pos = hit.point - vel / len * (3f / 16f); // the arrow rests 3/16 of a block short of the hit point
                    transform.position = pos; transform.rotation = Quaternion.LookRotation(vel);
                    stuckAt = Time.time; shake = 7;
                    // The pitch 1.2 / (0.9 to 1.1) falls roughly between 1.09 and 1.33.
                    HerobrineFX.PlayNear(HerobrineFX.BowHit, hit.point, 1f, 4f, 1.2f / (UnityEngine.Random.value * 0.2f + 0.9f));
                    return;
                }
            }
            pos += vel;
            // Drag and gravity are applied after the move. Each tick keeps 99% of the velocity,
            // then removes 0.0625 blocks per tick from its vertical part.
            vel *= 0.99f; vel.y -= 0.0625f;
        }
        /// Distance along the sweep at which the arrow center meets the player's hitbox (the
        /// CharacterController capsule widened by ClimberHitRadius), sampled at 13 points along the sweep.
        float ClimberAlong(float len, out Vector3 point)
        {
            // Set to the start position by default. It is only meaningful when a non-negative
            // distance is returned.
            point = pos;
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null || pl.dead || pl.cCon == null) return -1f;
            Bounds b = pl.cCon.bounds;
            float reach = pl.cCon.radius + ClimberHitRadius;
            // half is the distance from the capsule centre to each end-sphere centre, so lower and
            // upper bound the capsule's vertical axis.
            float half = Mathf.Max(0f, b.extents.y - pl.cCon.radius);
            Vector3 lower = b.center - Vector3.up * half, upper = b.center + Vector3.up * half;
            Vector3 dir = vel / len;
            const int steps = 12;
            for (int i = 0; i <= steps; i++)
            {
                float along = len * i / steps;
                Vector3 p = pos + dir * along;
                float y = Mathf.Clamp(p.y, lower.y, upper.y);
                Vector3 near = new Vector3(b.center.x, y, b.center.z);
                // The nearest axis point is the centre column at the sample's height, clamped to
                // the axis. The first of 13 samples, spaced len/12 apart, that lies within reach
                // counts as the hit. Example: a capsule radius of 0.5 gives a reach of 0.9375.
                if ((p - near).magnitude <= reach) { point = p; return along; }
            }
            return -1f;
        }
        void HitClimber(ENT_Player pl, Vector3 at)
        {
            // Example: a speed of 3 blocks per tick gives 3 / 1.25 × 2 = 4.8, rounded up to 5.
            int dmg = Mathf.CeilToInt(vel.magnitude / 1.25f * 2f); // speed / 1.25 x 2, rounded up
            // The int overload of Range excludes its upper bound, so 5 base damage adds 0 to 3
            // more.
            if (crit) dmg += UnityEngine.Random.Range(0, dmg / 2 + 2);
            if (!pl.dead)
            {
                try
                {
                    // dmg is on a 20-point health scale and is converted to the player's scale.
                    // With maxHealth 100, a hit of 5 becomes 25.
                    pl.Damage(new Damageable.DamageInfo { amount = dmg * pl.maxHealth / 20f, type = type, tags = new List<string>(), position = at - vel.normalized, direction = vel.normalized, sourceObject = gameObject, intensity = 0.8f });
                    Vector3 push = new Vector3(vel.x, 0, vel.z).normalized; // knockback along the flight, scaled
                    if (!RhoScene.Frozen) pl.AddForce((push + Vector3.up * 0.3f).normalized * 0.2f, "herobrine");
                } catch (Exception e) { Plugin.Log.LogWarning("[herobrine] arrow: " + e.Message); }
                Plugin.Log.LogInfo("[herobrine] arrow struck the climber for " + dmg + (crit ? " (critical)" : ""));
                // The shooter is told only when the player was alive to be damaged.
                if (shooter != null) shooter.ArrowLanded(); // tell the shooter it landed
            }
            HerobrineFX.PlayNear(HerobrineFX.BowHit, at, 1f, 4f, 1.2f / (UnityEngine.Random.value * 0.2f + 0.9f));
            stuckAt = Time.time; // stops further ticks before the deferred destroy
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
