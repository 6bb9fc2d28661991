/*
 * Simulates one arrow from launch to impact. Shoot builds the arrow object, sets its velocity,
 * shooter and mask, and adds it to a shared static list that is capped at twenty. Update runs the
 * flight in fixed 0.05 s ticks and draws the arrow between the last two tick positions. Each Step
 * first checks the climber's capsule and a raycast over that tick's travel. It then damages the
 * climber, embeds the arrow in a surface, or applies drag and gravity. A stuck arrow wobbles
 * briefly and is destroyed fifteen seconds later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{
    /// <summary>A shot arrow: flies in fixed ticks under drag and gravity, sticks
    /// where it hits, and damages the climber it strikes.</summary>
    public class HerobrineArrow : MonoBehaviour
    {
        /// <summary>
        /// Seconds per tick; vel is the displacement per tick, so its magnitude is both the speed
        /// and the ray length.
        /// </summary>
        const float Tick = 0.05f;

        /// <summary>
        /// prev and pos are the positions at the last two ticks; pos is seeded on the first Update.
        /// </summary>
        Vector3 vel, prev, pos;
        /// <summary>
        /// stuckAt stays -1 while flying; once set, the flight loop and the drawn-position update
        /// both stop.
        /// </summary>
        float clock, shake, stuckAt = -1;
        bool crit, started;
        int mask;
        Herobrine shooter;
        string type = "herobrine_arrow";

        internal static void Shoot(Herobrine shooter, Vector3 at, Vector3 velocity, bool crit, int mask,
                                   string type = "herobrine_arrow")
        {
            if (HerobrineBow.ArrowMesh == null) return;

            var go = new GameObject("HerobrineArrow");
            go.transform.position = at;
            go.transform.rotation = Quaternion.LookRotation(velocity);
            // Two crossed copies of the mesh, so the arrow reads from every side.
            foreach (var roll in new float[] { 0f, 90f })
            {
                var side = new GameObject("ArrowSide");
                side.transform.SetParent(go.transform, false);
                side.transform.localRotation = Quaternion.Euler(0f, 0f, roll) * Quaternion.Euler(0f, -90f, 0f);
                side.transform.localScale = Vector3.one * 1.125f;
                side.AddComponent<MeshFilter>().sharedMesh = HerobrineBow.ArrowMesh;
                var rend = side.AddComponent<MeshRenderer>();
                rend.sharedMaterial = HerobrineBow.ArrowMat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            var arrow = go.AddComponent<HerobrineArrow>();
            arrow.vel = velocity;
            arrow.prev = at;
            arrow.crit = crit;
            arrow.shooter = shooter;
            arrow.type = type;
            // The Player layer is always added, so the raycast can reach player colliders even if
            // the caller's mask leaves them out.
            arrow.mask = mask | (1 << LayerMask.NameToLayer("Player"));
            live.Add(arrow);
            // At most twenty arrows exist at once; the oldest go first.
            while (live.Count > 20)
            {
                // Destroy is deferred, so the entry is removed here; the later OnDestroy Remove
                // then finds nothing.
                if (live[0] != null) Destroy(live[0].gameObject);
                live.RemoveAt(0);
            }
        }

        /// <summary>
        /// Extra reach added to the capsule radius, 0.4375 in total.
        /// </summary>
        const float ClimberHitRadius = 0.25f + 0.1875f;
        static readonly List<HerobrineArrow> live = new List<HerobrineArrow>();
        static readonly RaycastHit[] arrowHits = new RaycastHit[16];

        void OnDestroy() { live.Remove(this); }

        void Update()
        {
            // While the scene is frozen the arrow pauses and resumes where it was.
            if (RhoScene.Frozen) return;
            // Shoot sets only prev, so pos and prev are taken from the transform on the first
            // unfrozen frame.
            if (started == false) { started = true; pos = prev = transform.position; }
            if (stuckAt >= 0)
            {
                if (shake > 0)
                {
                    // Shake drops by one per tick's worth of time, so 7 runs out after 0.35 s.
                    shake = Mathf.Max(0f, shake - Time.deltaTime / Tick);
                    // The roll in degrees is -sin(3·shake)·shake, so the wobble shrinks as shake
                    // decays.
                    transform.rotation = Quaternion.LookRotation(vel) * Quaternion.Euler(0f, 0f, -Mathf.Sin(shake * 3f) * shake);
                }
                // A stuck arrow is removed after fifteen seconds.
                if (Time.time - stuckAt > 15f) Destroy(gameObject);
                return;
            }

            // Whole ticks, so the shot flies the same whatever the frame rate; at most
            // four of them per frame.
            clock += Time.deltaTime;
            // Time beyond four ticks stays in clock and is caught up on later frames. For example,
            // a 0.3 s frame runs four ticks and leaves 0.1 s.
            for (int steps = 0; clock >= Tick && steps < 4 && stuckAt < 0; steps++) { clock -= Tick; Step(); }
            if (stuckAt < 0)
            {
                // With 0.025 s left over, the arrow is drawn halfway between prev and pos.
                transform.position = Vector3.Lerp(prev, pos, Mathf.Clamp01(clock / Tick));
                if (vel.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(vel);
            }
            if (pos.y < -2000f) Destroy(gameObject);
        }

        void Step()
        {
            prev = pos;
            float speed = vel.magnitude;
            // Near zero speed, the hit tests are skipped and only drag and gravity apply.
            if (speed > 1e-5f)
            {
                var stepDir = vel / speed;

                // Where along this step the climber's capsule is reached, if at all.
                float climberAt = ClimberAlong(speed, out var climberHit);

                // Nearest hit along this step, ignoring Herobrine, other arrows and mobs.
                RaycastHit stud = default;
                bool studHit = false;
                // The ray spans exactly this tick's displacement, from the position before the
                // move.
                int n = Physics.RaycastNonAlloc(pos, stepDir, arrowHits,
                                                speed, mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    var hit = arrowHits[i];
                    if (hit.collider == null) continue;
                    if (hit.collider.GetComponentInParent<Herobrine>() != null) continue;
                    if (hit.collider.GetComponentInParent<HerobrineArrow>() != null) continue;
                    if (hit.collider.GetComponentInParent<MCMob>() != null) continue;
                    // The hits come back unordered, so the nearest kept hit is picked by hand from
                    // at most sixteen.
                    if (studHit == false || hit.distance < stud.distance) { stud = hit; studHit = true; }
                }

                // The climber wins a tie with a surface at the same distance.
                if (climberAt >= 0 && (studHit == false || climberAt <= stud.distance))
                {
                    HitClimber(ENT_Player.playerObject, climberHit);
                    return;
                }
                if (studHit)
                {
                    var pl = stud.collider.GetComponentInParent<ENT_Player>();
                    if (pl != null) { HitClimber(pl, stud.point); return; }
                    // The arrow backs off 0.1875 along its path so that it sits in the surface,
                    // and it does not advance this tick.
                    pos = stud.point - stepDir * 0.1875f;
                    transform.position = pos;
                    transform.rotation = Quaternion.LookRotation(vel);
                    stuckAt = Time.time;
                    shake = 7f;
                    // The pitch is 1.2 divided by a value from 0.9 to 1.1, so it falls roughly
                    // between 1.09 and 1.33.
                    HerobrineFX.PlayNear(HerobrineFX.BowHit, stud.point, 1f, 4f, 1.2f / (Random.value * 0.2f + 0.9f));
                    return;
                }
            }
            // The motion is applied after the tests, so each test covers the path about to be
            // flown.
            pos += vel;
            vel *= 0.99f;        // air drag
            // Drag is applied before gravity. A vertical speed of 1 becomes 0.99 − 0.0625 =
            // 0.9275.
            vel.y -= 0.0625f;
        }

        /// <summary>Distance along this step at which the path comes within reach of the
        /// climber's vertical capsule, or -1; point is where that happens.</summary>
        float ClimberAlong(float len, out Vector3 point)
        {
            point = pos;
            var pl = ENT_Player.playerObject;
            if (pl == null || pl.dead || pl.cCon == null) return -1f;
            Bounds b = pl.cCon.bounds;
            float radius = pl.cCon.radius + ClimberHitRadius;
            // This is the half length of the capsule's straight middle segment; the rounded ends
            // are covered by radius.
            float half = Mathf.Max(0f, b.extents.y - pl.cCon.radius);
            Vector3 c = b.center;
            Vector3 bottom = c - Vector3.up * half, top = c + Vector3.up * half;
            var dir = vel / len;
            const int steps = 12;
            // Thirteen evenly spaced points are sampled, including both ends of the step. With len
            // 2, they are 1/6 apart.
            for (int i = 0; i <= steps; i++)
            {
                float along = len * i / steps;
                Vector3 p = pos + dir * along;
                // This is the point on the capsule's axis segment nearest to the sample.
                var w = new Vector3(c.x, Mathf.Clamp(p.y, bottom.y, top.y), c.z);
                if ((p - w).magnitude <= radius) { point = p; return along; }
            }
            return -1f;
        }

        void HitClimber(ENT_Player pl, Vector3 at)
        {
            // A speed of 3 gives ceil(4.8) = 5 hearts. A critical hit then adds Random.Range(0,
            // 4), that is 0 to 3.
            int hearts = Mathf.CeilToInt(vel.magnitude / 1.25f * 2f);
            if (crit) hearts += Random.Range(0, hearts / 2 + 2);

            if (pl.dead == false)
            {
                try
                {
                    // Hearts are scaled so that twenty equal maxHealth. For example, 5 hearts
                    // against 100 maximum health deal 25.
                    pl.Damage(new Damageable.DamageInfo
                    {
                        amount = hearts * pl.maxHealth / 20f,
                        type = type,
                        tags = new System.Collections.Generic.List<string>(),
                        position = at - vel.normalized,
                        direction = vel.normalized,
                        sourceObject = gameObject,
                        intensity = 0.8f
                    });
                    // Knockback along the arrow's horizontal direction, lifted slightly.
                    var horiz = new Vector3(vel.x, 0f, vel.z).normalized;
                    if (RhoScene.Frozen == false)
                        pl.AddForce((horiz + Vector3.up * 0.3f).normalized * 0.2f, "herobrine");
                }
                catch (Exception e) { Plugin.Log.LogWarning("[herobrine] arrow: " + e.Message); }
                Plugin.Log.LogInfo("[herobrine] arrow struck the climber for " + hearts + (crit ? " (critical)" : ""));
                // The shooter is told only when a living climber was struck.
                if (shooter != null) shooter.ArrowLanded();
            }
            HerobrineFX.PlayNear(HerobrineFX.BowHit, at, 1f, 4f, 1.2f / (Random.value * 0.2f + 0.9f));
            // Setting stuckAt ends the tick loop for this frame and skips the position update
            // before the deferred Destroy.
            stuckAt = Time.time;
            Destroy(gameObject);
        }
    }
}
