/*
 * A billboarded fireball that, once flying, advances in fixed 0.05 s ticks and explodes on what it
 * meets. Make builds the object with its sprite, glow and optional looping crackle. Hold sizes it
 * before it flies, Launch starts straight flight, and Seek gives it a homing target and an impact
 * callback. Each tick, Step moves it and tests the player, Herobrine (after a deflection) and
 * solid geometry along that tick's segment, then calls Burst, which damages by distance and
 * destroys the object. A static list of enabled balls lets the two Harmony prefixes on melee Hit
 * send a ball in front of the camera back along the view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>Herobrine's thrown fireball.</summary>
    public class HerobrineFireball : MonoBehaviour
    {
        /// <summary>
        /// Also the knockback scale in Burst (force = 0.55 × hit) and the glow's green channel;
        /// flight speed itself is set in Launch.
        /// </summary>
        internal const float Speed = 0.55f;
        internal const float ReturnSpeed = 1.0f;
        /// <summary>
        /// Multiplier on scale, homing speed, hit radii and blast reach; Burst divides distances by
        /// it, so the 2.5 blast radius reaches 3.125 world units.
        /// </summary>
        internal const float ExplosionPower = 1.25f;
        /// <summary>
        /// Simulation step in seconds, so 20 steps per second; every per-step velocity below is in
        /// units per tick.
        /// </summary>
        private const float Tick = 0.05f;
        /// <summary>
        /// Added on top of the full-strength blast only when Step found a direct segment hit on the
        /// player.
        /// </summary>
        private const float DirectDamage = 6f; // three hearts on the hit itself

        /// <summary>
        /// pos is the simulated position at the latest tick and prev the one before it; Update
        /// draws the object between them so motion stays smooth at any frame rate.
        /// </summary>
        private Vector3 vel, pos, prev;
        /// <summary>
        /// clock holds elapsed time not yet consumed by ticks; born is the spawn time that drives
        /// the glow flicker.
        /// </summary>
        private float clock, born;
        /// <summary>
        /// Seconds of flight since Launch or the last deflection; going past 10 s fizzles the ball.
        /// </summary>
        private float lifeClock;
        /// <summary>
        /// Only a flying ball is stepped or deflected; deflected stops it hitting the player, lets
        /// it hit Herobrine, and blocks a second deflection.
        /// </summary>
        private bool flying, deflected;
        /// <summary>
        /// Layer mask of solids, used for the sweep and for the cover linecasts in Burst.
        /// </summary>
        private int mask;
        private Herobrine owner;
        private AudioSource crackle;
        private Light glow;
        /// <summary>
        /// Size in world units before the ExplosionPower scale; Hold changes it and Launch resets
        /// it to 1.
        /// </summary>
        private float size = 0.15f;
        /// <summary>
        /// Set by Seek: while seek is non-null, Step homes on its result and Burst hands the impact
        /// to onHit instead of doing damage.
        /// </summary>
        private Func<Vector3> seek;
        private Action<Vector3> onHit;
        private float seekSpeed;

        /// <summary>
        /// Every enabled fireball, maintained by OnEnable and OnDisable, so a melee swing can find
        /// balls to deflect.
        /// </summary>
        private static readonly List<HerobrineFireball> live = new List<HerobrineFireball>();
        /// <summary>
        /// Frame of the last handled swing, so both prefixes firing in one frame deflect only once.
        /// </summary>
        private static int struckFrame = -1;
        /// <summary>
        /// Shared result buffer for the sphere cast; at most 16 hits per sweep are stored.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];
        private void OnEnable() => live.Add(this);
        private void OnDisable() => live.Remove(this);

        /// <summary>
        /// Returns null when the art fails to load, so callers must check. Inside the End dimension
        /// the ball is parented to its root with its world position kept.
        /// </summary>
        internal static HerobrineFireball Make(Vector3 at)
        {
            if(!HerobrineFireballArt.Load()) return null;

            var go = new GameObject("HerobrineFireball");
            if(EndDimension.Inside) go.transform.SetParent(EndDimension.Root, true);
            go.transform.position = at;

            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = HerobrineFireballArt.Ball;
            sr.sharedMaterial = HerobrineFireballArt.BallMat;
            // Adding the component runs OnEnable, which registers the ball in the live list at
            // once.
            var fb = go.AddComponent<HerobrineFireball>();
            fb.born = Time.time;

            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1, Speed, 0.2f);
            light.range = 6;
            light.intensity = 0.5f;
            light.shadows = LightShadows.None;
            fb.glow = light;

            // The crackle loop exists only when at least one fire clip loaded; Update checks for
            // null before touching it.
            if(HerobrineFireballArt.Fire.Length > 0)
            {
                var src = go.AddComponent<AudioSource>();
                src.clip = HerobrineFireballArt.Fire[0];
                src.loop = true;
                src.volume = 0.2f;
                src.spatialBlend = 1;
                src.minDistance = 3;
                src.maxDistance = 40;
                if(AudioManager.instance != null) src.outputAudioMixerGroup = AudioManager.instance.gameMixer;
                src.Play();
                fb.crackle = src;
            }
            return fb;
        }

        /// <summary>
        /// While the ball is held, Update still billboards it and scales its sprite, glow and
        /// crackle by size, but nothing moves it because flying is false.
        /// </summary>
        internal void Hold(Vector3 at, float blocks)
        {
            transform.position = at;
            size = blocks;
        }

        /// <summary>
        /// The first velocity points straight at the target at blocksPerTick × 1.25 per tick. Seek
        /// does not set flying, and Launch replaces vel with its own.
        /// </summary>
        internal void Seek(Func<Vector3> target, Action<Vector3> hit, float blocksPerTick)
        {
            seek = target;
            onHit = hit;
            seekSpeed = blocksPerTick;
            vel = (target() - transform.position).normalized * (blocksPerTick * ExplosionPower);
        }

        /// <summary>
        /// Starts straight flight at 0.6875 units per tick (13.75 units per second) at full size
        /// and restarts the lifetime; setting prev equal to pos avoids a jump on the first
        /// interpolated frame.
        /// </summary>
        internal void Launch(Vector3 dir, Herobrine from, int solids)
        {
            owner = from;
            mask = solids;
            flying = true;
            size = 1f;
            vel = dir.normalized * 0.6875f;
            pos = prev = transform.position;
            lifeClock = 0f;
        }

        /// <summary>
        /// Ends the ball without damage: a high-pitched fizz (pitch 2.6, varied by up to ±0.8), ten
        /// smoke puffs spread by the current size, then Destroy.
        /// </summary>
        internal void Fizzle()
        {
            var at = transform.position;
            HerobrineFX.PlayNear(HerobrineFireballArt.Fizz, at, 0.6f, 6, 2.6f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.8f);
            for(int i = 0; i < 10; i++)
                MCParticles.Sprite(HerobrineFX.GenericFrames, at + UnityEngine.Random.insideUnitSphere * 0.4f * size,
                    (Vector3.up * 0.06f + UnityEngine.Random.insideUnitSphere * 0.05f) * ExplosionPower,
                    -0.1f, 0.92f, UnityEngine.Random.Range(10, 18), 0.14f, new Color(0.45f, 0.45f, 0.45f));

            Destroy(gameObject);
        }

        private void Update()
        {
            // Returning before the clock advances means a frozen scene builds up no backlog of
            // ticks to replay later.
            if(RhoScene.Frozen) return;

            var cam = Camera.main;
            // Copies the camera's rotation so the sprite always faces the view.
            if(cam != null) transform.rotation = cam.transform.rotation;
            transform.localScale = Vector3.one * (size * ExplosionPower);

            var t = Time.time - born;
            // The glow brightens with size and flickers with Perlin noise; at size 1 it is 2.2
            // plus up to 0.8.
            if(glow != null) glow.intensity = 0.5f + 1.7f * size + Mathf.PerlinNoise(t * 9, 0.3f) * 0.8f;
            if(crackle != null) crackle.volume = 0.2f + 0.6f * size;

            if(!flying) return;
            clock += Time.deltaTime;
            // Fixed-step loop capped at four ticks per frame; after a long frame the surplus stays
            // in clock and is worked off on later frames. A true result from Step means the object
            // is being destroyed, so nothing further may touch it.
            for(int i = 0; clock >= Tick && i < 4; i++)
            {
                clock -= Tick;
                if(Step()) return;
            }
            // Interpolates between the last two ticks; the clamp holds the ball at pos while clock
            // still carries a backlog.
            transform.position = Vector3.Lerp(prev, pos, Mathf.Clamp01(clock / Tick));
        }

        internal static void Struck(HandItem_Melee m)
        {
            if(m != null) Struck(m.hand);
        }

        internal static void Struck(ENT_Player.Hand hand)
        {
            // Ignores the swing when no balls exist or when this frame's swing was already
            // handled.
            if(live.Count == 0 || struckFrame == Time.frameCount) return;
            var sp = ENT_Player.playerObject;
            if(sp == null || sp.dead || sp.hands == null || hand == null) return;
            // Only a hand belonging to the local player object counts.
            if(Array.IndexOf(sp.hands, hand) < 0) return;
            struckFrame = Time.frameCount;

            var cam = Camera.main;
            // Loops over a copy so any change to live during the loop cannot break the iteration.
            foreach(var fb in live.ToArray())
                if(fb != null && fb.flying && !fb.deflected) fb.TryDeflect(cam);
        }

        private void TryDeflect(Camera cam)
        {
            var sp = ENT_Player.playerObject;
            if(sp == null || sp.dead || cam == null) return;

            var eye = cam.transform.position;
            var fwd = cam.transform.forward;
            var at = transform.position;
            // The deflection zone is a cylinder along the view ray: 0 to 6.25 units ahead and at
            // most 1.375 (0.55 × 2.5) off the ray. A ball 4 units ahead and 1 unit aside is sent
            // back; one 1.5 units aside is not.
            float along = Vector3.Dot(at - eye, fwd);
            if(along < 0f || along > 6.25f) return;

            var d = eye + fwd * along - at;
            if(d.magnitude > 0.55f * 2.5f) return;

            deflected = true;
            // Clearing seek makes a homing ball fly straight at 1.25 units per tick along the
            // view. Resetting pos, prev, clock and lifeClock restarts interpolation and the 10 s
            // lifetime from this point.
            seek = null;
            vel = fwd * ExplosionPower;
            pos = prev = at;
            clock = 0f;
            lifeClock = 0f;

            HerobrineFX.PlayNear(HerobrineFX.Strong, at, 1f, 4, 1f);
            HerobrineFX.PlayNear(HerobrineFireballArt.GhastFireball, at, 0.7f, 8, 1.3f);
            for(int i = 0; i < 12; i++)
                MCParticles.Sprite(HerobrineFireballArt.Flame, at + UnityEngine.Random.insideUnitSphere * 0.3f,
                    (fwd * 0.1f + UnityEngine.Random.insideUnitSphere * 0.12f) * ExplosionPower, 0f, 0.9f, UnityEngine.Random.Range(6, 12), 0.08f, Color.white);

            // The shake amount equals one tick length, 0.05.
            CL_CameraControl.Shake?.Invoke(Tick);
            Plugin.Log.LogInfo("[herobrine] the fireball struck back");
        }

        private bool Step()
        {
            prev = pos;
            lifeClock += Tick;
            float p = ExplosionPower;
            MCParticles.Sprite(HerobrineFX.GenericFrames, pos + UnityEngine.Random.insideUnitSphere * 0.15f,
                UnityEngine.Random.insideUnitSphere * 0.01f * p, -0.1f, 0.9f, UnityEngine.Random.Range(8, 14), 0.14f, new Color(0.4f, 0.4f, 0.4f));
            if(UnityEngine.Random.value < 0.5f)
                MCParticles.Sprite(HerobrineFireballArt.Flame, pos + UnityEngine.Random.insideUnitSphere * 0.3f,
                    UnityEngine.Random.insideUnitSphere * 0.02f * p, 0f, 0.96f, UnityEngine.Random.Range(5, 9), 0.07f, Color.white);

            // 10 s is 200 ticks; the depth check ends balls that have fallen out of the world.
            if(lifeClock > 10f || pos.y < -2000f)
            {
                Fizzle();
                return true;
            }

            // a charged shot homes onto its target instead of continuing on the line it left on
            if(seek != null)
            {
                // Speed is fixed at seekSpeed × 1.25 per tick, and the heading turns at most 0.5
                // rad per tick toward the target. The ball bursts once the target is within one
                // step plus 0.375: seekSpeed 0.4 gives 0.5 per tick and a trigger range of 0.875.
                // Homing skips the player, Herobrine and terrain tests.
                var aim = seek();
                var to = aim - pos;
                float gain = seekSpeed * p;
                if(to.magnitude <= gain + 0.3f * p) return Burst(aim, false, false);
                vel = Vector3.RotateTowards(vel, to, 0.5f, 0f).normalized * gain;
                pos += vel;
                return false;
            }

            var sp = ENT_Player.playerObject;
            float spd = vel.magnitude;
            // fwd is the unit heading; the max guards the division for a ball with zero velocity.
            var fwd = vel / Mathf.Max(spd, 1e-5f);

            // Skipped once deflected. This finds the point on this tick's segment closest to the
            // body centre and treats the body as a vertical capsule of radius rr. With a
            // 0.4-radius, 2-high controller, rr is 0.9 and the vertical offset is shortened by 0.1
            // before the comparison.
            if(sp != null && !sp.dead && !deflected)
            {
                var body = sp.cCon != null ? sp.cCon.bounds.center : sp.transform.position + Vector3.up;
                float rr = (sp.cCon != null ? sp.cCon.radius : 0.4f) + 0.4f * p;
                var closest = pos + fwd * Mathf.Clamp(Vector3.Dot(body - pos, fwd), 0, spd);
                var relative = body - closest;
                float halfH = sp.cCon != null ? sp.cCon.height * 0.5f : 0.9f;
                relative.y = Mathf.Max(0f, Mathf.Abs(relative.y) - Mathf.Max(0f, halfH - rr));
                if(relative.magnitude < rr) return Burst(closest, true, false);
            }

            // After a deflection, the segment is tested against Herobrine's body centre with a
            // 1.125 (0.9 × 1.25) radius, which reports hitHim to Burst.
            if(deflected && owner != null && !owner.Banished)
            {
                var tg = owner.BodyCentre;
                var closest = pos + fwd * Mathf.Clamp(Vector3.Dot(tg - pos, fwd), 0, spd);
                if((tg - closest).magnitude < 0.9f * p) return Burst(closest, false, true);
            }

            // Sweeps a 0.3125-radius sphere over this tick's full travel against solids only,
            // ignoring triggers.
            int n = Physics.SphereCastNonAlloc(pos, 0.25f * p, fwd, hits, spd, mask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            var where = Vector3.zero;
            for(int i = 0; i < n; i++)
            {
                var h = hits[i];
                if(h.collider == null) continue;
                // Skips other balls, the player (tested above) and, until deflected, Herobrine,
                // then keeps the nearest remaining hit. A zero distance means the sphere started
                // inside a collider, so the burst happens at pos.
                if(h.collider.GetComponentInParent<HerobrineFireball>() != null) continue;
                if(h.collider.GetComponentInParent<ENT_Player>() != null) continue; // handled above
                if(h.collider.GetComponentInParent<Herobrine>() != null && !deflected) continue;
                if(h.distance < nearest) { nearest = h.distance; where = h.distance > 0 ? pos + fwd * h.distance : pos; }
            }
            if(nearest < float.MaxValue) return Burst(where, false, false);

            // Nothing was hit, so the ball advances one tick's velocity.
            pos += vel;
            return false;
        }

        /// <summary>
        /// Spawns the explosion effects and a short flash. It then either hands a homing ball's
        /// impact to onHit or damages the player, mobs and (after a deflection) Herobrine. It
        /// always destroys the ball and returns true so Step and Update stop.
        /// </summary>
        private bool Burst(Vector3 at, bool hitClimber, bool hitHim)
        {
            float p = ExplosionPower;
            float radius = 2.5f;
            var sp = ENT_Player.playerObject;

            for(int i = 0; i < 16; i++)
            {
                float g = UnityEngine.Random.value * 0.4f + 0.6f;
                MCParticles.Sprite(FlintSteel.Explosion,
                    at + UnityEngine.Random.insideUnitSphere * p * 1.6f, Vector3.zero, 0f, 1f,
                    6 + UnityEngine.Random.Range(0, 4),
                    2f * (1f - UnityEngine.Random.value * 0.5f) * 0.5f, new Color(g, g, g));
            }
            for(int i = 0; i < 14; i++)
                MCParticles.Sprite(HerobrineFX.GenericFrames, at + UnityEngine.Random.insideUnitSphere * p,
                    (Vector3.up * 0.04f + UnityEngine.Random.insideUnitSphere * 0.08f) * p, -0.1f, 0.9f,
                    UnityEngine.Random.Range(14, 26), 0.25f, new Color(0.4f, 0.4f, 0.4f));
            for(int i = 0; i < 22; i++)
                MCParticles.Sprite(HerobrineFireballArt.Flame, at + UnityEngine.Random.insideUnitSphere * 0.4f,
                    UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.1f, 0.3f) * p, 0.01f, 0.86f,
                    UnityEngine.Random.Range(8, 16), 0.1f, Color.white);

            HerobrineFX.PlayNear(HerobrineFireballArt.Explode, at, 1f, 10, (1f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f) * 0.7f);

            var flash = new GameObject("HerobrineFireballFlash") { transform = { position = at } };
            var light = flash.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.6f, 0.25f);
            light.range = 10;
            light.intensity = 4;
            light.shadows = LightShadows.None;
            // The flash removes itself after 0.15 s, apart from the ball.
            UnityEngine.Object.Destroy(flash, 0.15f);

            // Homing bursts do no damage here. onHit is cleared before it is invoked so it runs at
            // most once; Destroy takes effect at the end of the frame, so calling the callback
            // after it still works.
            if(seek != null)
            {
                CL_CameraControl.Shake?.Invoke(0.06f);
                var hit = onHit;
                onHit = null;
                Destroy(gameObject);
                hit?.Invoke(at);
                return true;
            }

            if(sp != null && !sp.dead)
            {
                var to = sp.cCon != null ? sp.cCon.bounds.ClosestPoint(at) : sp.transform.position + Vector3.up;

                // Dividing by ExplosionPower gives d in unscaled blocks; the shake fades from 0.3
                // at d = 0 to none at d ≥ 10.
                float d = Vector3.Distance(at, to) / p;
                CL_CameraControl.Shake?.Invoke(Mathf.Lerp(0.3f, 0f, Mathf.Clamp01(d / 10f)));

                // Falloff is 1 − d/2.5, forced to 1 for a direct hit; d = 1.25 gives 0.5.
                float hit = hitClimber ? 1f : Mathf.Clamp01(1f - d / radius);
                if(hit > 0f)
                {
                    var centre = sp.cCon != null ? sp.cCon.bounds.center : to;
                    // The blast drops to 30 % only when solids block both the body centre and the
                    // nearest bounds point; direct hits ignore cover.
                    if(!hitClimber && Physics.Linecast(at, centre, mask, QueryTriggerInteraction.Ignore)
                       && Physics.Linecast(at, to, mask, QueryTriggerInteraction.Ignore))
                        hit *= 0.3f;

                    // Damage on a 20-point scale is (hit² + hit)/2 × 17.5 + 1, plus 6 when direct.
                    // A direct hit deals 24.5 and hit 0.5 deals about 7.56; the amount is then
                    // rescaled to the player's maxHealth.
                    float dealt = (hit * hit + hit) / 2f * 7f * radius + 1f + (hitClimber ? DirectDamage : 0f);

                    // Points from the blast to the body, falling back to straight up when the two
                    // coincide.
                    var away = to - at;
                    away = away.sqrMagnitude > 1e-4f ? away.normalized : Vector3.up;

                    try
                    {
                        sp.Damage(new Damageable.DamageInfo
                        {
                            amount = dealt * sp.maxHealth / 20f,
                            type = "herobrine",
                            tags = new List<string>(),
                            position = at,
                            direction = away,
                            sourceObject = gameObject,
                            intensity = 0.9f,
                        });
                        // Knockback is skipped in a frame where a shield blocked and while frozen;
                        // its strength is 0.55 × hit along away, tilted upward.
                        if(MCShield.BlockedFrame != Time.frameCount && !RhoScene.Frozen)
                            sp.AddForce((away + Vector3.up * 0.5f).normalized * (Speed * hit), "herobrine");
                    }
                    catch(Exception e) { Plugin.Log.LogWarning("[herobrine] fireball: " + e.Message); }

                    Plugin.Log.LogInfo($"[herobrine] the fireball burst on the climber for {dealt:0.#}" + (hitClimber ? " (direct)" : ""));
                }
            }

            // Mobs use the same falloff and formula, with no cover check, direct bonus or
            // maxHealth scaling; looping over a copy keeps the loop valid if the list changes.
            foreach(var m in MCMob.All.ToArray())
                if(m != null && !m.Dead)
                {
                    var mhit = Mathf.Clamp01(1f - Vector3.Distance(at, m.Centre) / p / radius);
                    if(mhit > 0) m.HurtMC((mhit * mhit + mhit) / 2f * 7f * radius + 1f, at);
                }

            // Herobrine is hurt only by a ball deflected back at him: full strength on hitHim,
            // otherwise the same distance falloff.
            if(deflected && owner != null && !owner.Banished)
            {
                float tdist = Vector3.Distance(at, owner.BodyCentre) / p;
                float thit = hitHim ? 1f : Mathf.Clamp01(1f - tdist / radius);
                if(hitHim || thit > 0) owner.FireballStruck(at, thit, hitHim);
            }

            Destroy(gameObject);
            return true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(HandItem_Melee), "Hit")]
    internal static class FireballStrikeBack
    {
        /// <summary>
        /// A prefix runs before the melee Hit method itself; exceptions are logged and swallowed so
        /// the swing still proceeds.
        /// </summary>
        private static void Prefix(HandItem_Melee __instance)
        {
            try { HerobrineFireball.Struck(__instance); }
            catch(Exception e) { Plugin.Log.LogWarning("[herobrine] strike back: " + e.Message); }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(MCToolMelee), "Hit")]
    internal static class FireballStrikeBackTool
    {
        /// <summary>
        /// Same entry for tool swings; the per-frame guard in Struck stops a double deflection if
        /// both prefixes run in one frame.
        /// </summary>
        private static void Prefix(MCToolMelee __instance)
        {
            try { HerobrineFireball.Struck(__instance); }
            catch(Exception e) { Plugin.Log.LogWarning("[herobrine] strike back: " + e.Message); }
        }
    }
}
