/*
 * Drives the flaming skull attack: a charge, a release that spits a fireball, and the health it
 * costs. Hold runs the charge each frame from the button state. It hands off to Douse on an early
 * release, to Cough when health is short, and to Spit on a full charge. Spit spawns the
 * projectile, takes the health, kicks the player and stamps spatAt. Pose reads the charging flag
 * and the spatAt, coughAt and dousedAt times to drive WitheromeoShoulder's jerk, turn, gulp and
 * mouth values. It falls back to idle wisps when none of these apply. Burst is the separate
 * landing reaction, scaled by the camera's distance from the impact.
 */
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Flaming skull spit at the aim spot. 0.55s to gather, let go early = spits
    // nothing, -0.15 max health per shot, 0.3s dry spell between them.
    internal static class WitheromeoSkull
    {
        /// <summary>
        /// Timings are in seconds of Time.time. Cost is a fraction of max health. Spat, Coughed and
        /// Doused are the lengths of the matching poses, and Doused and Cooldown also serve as
        /// plain numbers in the particle and flicker maths below.
        /// </summary>
        private const float ChargeTime = 0.55f;
        private const float Cooldown   = 0.30f;
        private const float Cost       = 0.15f;
        private const float Spat       = 0.42f;
        private const float Coughed    = 0.50f;
        private const float Doused     = 0.25f;
        private const float Recoil     = 1.1f;
        private const float ShakeReach = 22f;
        private const float ThrowReach = 6f;

        /// <summary>
        /// Starting at -9 makes every "Time.time - x &lt; window" test false at startup, so no
        /// cooldown or pose is active before the first action.
        /// </summary>
        private static float spatAt = -9f, coughAt = -9f, dousedAt = -9f;
        private static float chargeAt, nextWisp, nextDraw;
        private static bool charging, ready;
        /// <summary>
        /// Set while Pose is writing WitheromeoShoulder values, so the jerk, turn and gulp are
        /// zeroed once when posing ends rather than every frame.
        /// </summary>
        private static bool posing;
        private static Vector2 fromJerk;
        private static float fromTurn;

        /// <summary>
        /// Clears the cooldown stamps, stops any charge, turns the glow off and, if a pose was
        /// live, zeroes the shoulder jerk, turn and gulp. WitheromeoStances.Take calls this on
        /// every stance change.
        /// </summary>
        internal static void Reset()
        {
            spatAt = coughAt = dousedAt = -9f;
            charging = ready = false;
            Glow(Vector3.zero, 0f);
            if (posing)
            {
                posing = false;
                WitheromeoShoulder.Jerk = Vector2.zero;
                WitheromeoShoulder.JerkTurn = 0f;
                WitheromeoShoulder.Gulp = 0f;
            }
        }

        // health only; revives and god are not blocked
        private static bool Affords(ENT_Player pl)
        {
            // A shot must leave at least a twentieth of max health, less a 0.001 tolerance. With
            // maxHealth 100, the cost is 15 and the floor 5, so health must be at least about 20.
            return pl.health - Cost * pl.maxHealth >= pl.maxHealth / 20f - 0.001f;
        }

        /// <summary>
        /// free gates the whole attack. When it is false, a charge in progress is dropped without a
        /// smoke puff. down starts a charge and held keeps it going.
        /// </summary>
        internal static void Hold(ENT_Player pl, Camera cam, bool free, bool down, bool held)
        {
            if (!free)
            {
                if (charging) Douse(cam, false);
                return;
            }

            if (!charging)
            {
                // A charge starts only on a press, and only 0.3s after the last spit and 0.5s
                // after the last cough. It also needs a fireball prefab to spawn.
                if (!down || Time.time - spatAt < Cooldown || Time.time - coughAt < Coughed) return;
                if ((FlintSteel.SkullFireball ?? FlintSteel.PlainFireball) == null) return;
                if (!Affords(pl)) { Cough(cam); return; }
                charging = true; ready = false;
                chargeAt = Time.time; nextDraw = 0f;
                WitheromeoBeam.Sound("skull_charge", 0.45f, Random.Range(0.97f, 1.04f));
                return;
            }

            Vector3 mouth = WitheromeoBeam.MouthWorld(cam);
            // k runs from 0 to 1 over 0.55s of holding. Ready fires only once, on the first frame
            // k reaches 1, because ready then stays true.
            float k = Mathf.Clamp01((Time.time - chargeAt) / ChargeTime);
            if (!ready && k >= 1f) { ready = true; Ready(mouth, cam); }
            Gather(mouth, cam, k);

            // While held, the frame ends after the gather effects. On release, an unfinished
            // charge is doused with smoke. A finished one still re-checks health, since it may
            // have dropped during the charge.
            if (held) return;
            if (!ready) { Douse(cam, true); return; }
            if (!Affords(pl)) { charging = ready = false; Glow(mouth, 0f); Cough(cam); return; }
            Spit(pl, cam, mouth);
        }

        // -------------------------------------------------------- gathering

        private static void Gather(Vector3 mouth, Camera cam, float k)
        {
            // once ready, the glow flickers
            float b = ready ? 0.75f + Doused * Mathf.PerlinNoise(Time.time * 14f, 0.5f) : 1f;
            Glow(mouth - cam.transform.forward * 0.05f, Mathf.SmoothStep(0f, 1f, k) * 1.8f * b);

            if (Time.time < nextDraw) return;
            // Particle bursts are throttled. Before ready the gap shrinks from 0.07s to 0.03s as k
            // grows; once ready it is 0.06s.
            nextDraw = Time.time + (ready ? 0.06f : Mathf.Lerp(0.07f, 0.03f, k));

            // before ready: sparks drawn in towards the mouth, more of them
            // as it builds up
            if (!ready)
            {
                int drops = k < 0.5f ? 1 : 2;
                for (int i = 0; i < drops; i++)
                {
                    // Each spark starts 0.18 to 0.32 from the mouth, and its velocity of a sixth
                    // of the offset carries it back in.
                    Vector3 p = mouth + Random.onUnitSphere * Random.Range(0.18f, 0.32f);
                    MCParticles.Sprite(FlintSteel.Flame, p, (mouth - p) / 6f, 0f, 1f, 6,
                        Mathf.Lerp(0.03f, 0.05f, k), Color.white);
                }
                return;
            }

            // Once ready, the mouth smoulders instead: a small jitter of flame, and smoke about a
            // third of the time.
            Vector3 vel = Random.insideUnitSphere * (Cost * 0.05f);
            MCParticles.Sprite(FlintSteel.Flame, mouth + Random.insideUnitSphere * .03f, vel, 0f, .9f,
                Random.Range(3, 6), 0.05f, Color.white);
            if (Random.value < 0.35f)
                MCParticles.Sprite(FlintSteel.Smoke, mouth + Random.insideUnitSphere * .04f,
                    (Vector3.up * 0.5f + Random.insideUnitSphere * (Cost + 0.05f)) * 0.05f, -0.06f, 0.9f,
                    Random.Range(8, 14), 0.05f, new Color(0.14f, 0.12f, 0.17f, 0.7f));
        }

        private static void Ready(Vector3 mouth, Camera cam)
        {
            WitheromeoBeam.Sound("skull_ready", 0.5f, Random.Range(0.98f, 1.06f));
            for (int i = 0; i < 9; i++)
            {
                Vector3 fwd = (Random.onUnitSphere * Random.Range(1.2f, 2.4f) + cam.transform.forward * 0.6f) * 0.05f;
                MCParticles.Sprite(FlintSteel.Flame, mouth, fwd, 0f, 0.82f,
                    Random.Range(4, 8), 0.05f, Color.white);
            }
            CL_CameraControl.Shake(0.006f);
        }

        /// <summary>
        /// Always ends the charge and the glow. Only a puffed douse stamps dousedAt, which starts
        /// Pose's ease-back, and it needs a camera to find the mouth.
        /// </summary>
        private static void Douse(Camera cam, bool puff)
        {
            charging = ready = false;
            Glow(Vector3.zero, 0f);
            if (!puff || cam == null) return;
            dousedAt = Time.time;
            Vector3 at = WitheromeoBeam.MouthWorld(cam);
            for (int i = 0; i < 5; i++)
                MCParticles.Sprite(FlintSteel.Smoke, at + Random.insideUnitSphere * .05f,
                    (Vector3.up * 0.6f + Random.insideUnitSphere * Cooldown) * 0.05f, -0.08f, 0.9f,
                    Random.Range(8, 14), 0.07f, new Color(0.14f, 0.13f, 0.16f, 0.8f));
        }

        private static void Cough(Camera cam)
        {
            // Stamping coughAt both blocks new charges for 0.5s and starts Pose's cough shake.
            coughAt = Time.time;
            WitheromeoBeam.Sound("fly_tired", 0.5f, 1.15f);
            Vector3 at = WitheromeoBeam.MouthWorld(cam);
            for (int i = 0; i < 7; i++)
                MCParticles.Sprite(FlintSteel.Smoke, at + Random.insideUnitSphere * .06f,
                    (cam.transform.forward * Random.Range(0.4f, 1f) + Vector3.up * 0.5f
                     + Random.insideUnitSphere * Cooldown) * 0.05f, -0.08f, 0.88f,
                    Random.Range(10, 18), 0.09f, new Color(0.14f, 0.13f, 0.16f, 0.85f));
        }

        // ------------------------------------------------------------- spit

        private static void Spit(ENT_Player pl, Camera cam, Vector3 mouth)
        {
            charging = ready = false;
            Glow(mouth, 0f);
            spatAt = Time.time;

            // where the torso was, so the spit pose starts from it
            fromJerk = WitheromeoShoulder.Jerk;
            fromTurn = WitheromeoShoulder.JerkTurn;

            Transform t = cam.transform;
            Vector3 dir = t.forward;
            // The aim ray starts at the camera, but the skull leaves the mouth. When the ray hits
            // something more than 1.2 away, the direction is re-aimed from the mouth to the hit
            // point. Closer hits, or none, keep the camera's forward.
            if (Physics.Raycast(t.position, t.forward, out RaycastHit hit,
                                500f, (int)FlintSteel.AimMask, QueryTriggerInteraction.Collide)
                && hit.distance > 1.2f)
                dir = (hit.point - mouth).normalized;

            GameObject go = Object.Instantiate(FlintSteel.SkullFireball ?? FlintSteel.PlainFireball, mouth, Quaternion.LookRotation(dir));
            // flag it as a skull before it wakes up
            FlintSteelFireball fb = go.GetComponentInChildren<FlintSteelFireball>(true);
            if (fb != null) fb.skull = true;
            go.SetActive(true);
            Projectile proj = go.GetComponent<Projectile>();
            proj.damageTags.Add("player");
            proj.AddIgnore(pl.gameObject);
            proj.Initialize(dir * 30f, pl, null);

            // -0.15 of the max, never below a twentieth of it
            float before = pl.health;
            // With maxHealth 100, health 30 drops to 15. Health 18 would drop to 3, so it is held
            // at the floor of 5.
            pl.health = Mathf.Max(pl.maxHealth / 20f, pl.health - Cost * pl.maxHealth);
            // Passes the amount actually removed, which can be less than the cost when the floor
            // applies.
            WitheromeoBar.Quietly(before - pl.health);

            for (int i = 0; i < 12; i++)
            {
                Vector3 v = (dir * Random.Range(1.5f, 4.0f) + Random.insideUnitSphere * .9f) * 0.05f;
                MCParticles.Sprite(FlintSteel.Flame, mouth + Random.insideUnitSphere * .08f, v, 0f, 0.88f,
                    Random.Range(5, 10), 0.07f, Color.white);
            }
            for (int i = 0; i < 8; i++)
            {
                Vector3 v = (dir * Random.Range(0.3f, 1.0f) + Vector3.up * 0.4f
                             + Random.insideUnitSphere * 0.4f) * 0.05f;
                MCParticles.Sprite(FlintSteel.Smoke, mouth + Random.insideUnitSphere * .1f, v, -0.1f, 0.9f,
                    Random.Range(10, 18), 0.12f,
                    (i % 3 == 0) ? new Color(0.20f, 0.14f, 0.27f, 0.9f) : new Color(0.13f, 0.12f, 0.15f, 0.9f));
            }

            WitheromeoBeam.Sound("skull_shoot", 0.55f, Random.Range(0.96f, 1.06f));

            // recoil
            Kick(pl, t.forward);

            Plugin.Log.LogInfo($"[witheromeo] a flaming skull spat ({before:0.#} -> {pl.health:0.#} health)");
        }

        /// <summary>
        /// Shakes the camera, then pushes the player back along the reversed look direction. Each
        /// push is wrapped so that an exception in one is discarded and the rest still runs.
        /// </summary>
        private static void Kick(ENT_Player pl, Vector3 look)
        {
            CL_CameraControl.Shake(0.035f);
            try
            {
                // On the ground the push is scaled by 0.25, giving 0.275. In the air the full 1.1
                // goes through the other AddForce overload.
                if (pl.cCon != null && pl.cCon.isGrounded)
                    pl.AddForce(-look * Recoil * Doused, "");
                else
                    pl.AddForce(-look * Recoil, 0.6f, "", 0.5f);
            }
            catch { }
            try
            {
                pl.AddRotationVelocity(new Vector3(-Random.Range(9f, 12f), Random.Range(2f, 4.5f), 0f));
            }
            catch { }
        }

        // --------------------------------------------- when a skull lands

        // what a flaming skull's landing does to the player, by distance
        internal static void Burst(Vector3 at)
        {
            ENT_Player pl = ENT_Player.playerObject;
            Camera cam = Camera.main;
            if (pl == null || pl.dead || cam == null) return;

            // amt falls linearly from 1 at the camera to 0 at 22. Beyond that, Burst does nothing.
            float d = Vector3.Distance(cam.transform.position, at);
            float amt = Mathf.Clamp01(1f - d / ShakeReach);
            if (amt <= 0f) return;

            // a jolt up close, a tremor further out, nothing past ~22m
            CL_CameraControl.Shake(0.07f * amt * amt + 0.008f * amt);

            if (d < ThrowReach)
            {
                // close enough to catch it: a pop and a tumble
                float g = 1f - d / ThrowReach;
                Vector3 away = cam.transform.position - at;
                // An impact at the camera's own position has no direction, so the push goes
                // straight up instead.
                away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up;
                try { pl.AddForce((away + Vector3.up * 0.35f).normalized * 0.7f * g, 0.8f, "", 0.4f); } catch { }
                try
                {
                    float s = 14f * g;
                    pl.AddRotationVelocity(new Vector3(Random.Range(-1f, 1f) * s, Random.Range(-1f, 1f) * s,
                                                       Random.Range(-1f, 1f) * (6f * g)));
                }
                catch { }
            }
        }

        // ------------------------------------------------------------ visuals

        private static Light glow;
        /// <summary>
        /// One point light, created on first use and kept across scene loads, is moved and reused
        /// by every caller. Any intensity at or below 0.001 just disables it.
        /// </summary>
        private static void Glow(Vector3 at, float intensity)
        {
            if (intensity <= 0.001f)
            {
                if (glow != null && glow.enabled) glow.enabled = false;
                return;
            }
            if (glow == null)
            {
                GameObject g = new GameObject("HNR_WitheromeoSkullGlow");
                Object.DontDestroyOnLoad(g);
                glow = g.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(1f, 0.55f, 0.2f);
                glow.range = 4f;
                glow.shadows = LightShadows.None;
            }
            glow.enabled = true;
            glow.transform.position = at;
            glow.intensity = intensity;
        }

        // the toss: gathering, spat, coughing, or easing back after a douse;
        // otherwise the idle wisps
        internal static void Pose(Camera cam, bool ui)
        {
            float now = Time.time;
            float sinceSpat = now - spatAt, sinceCough = now - coughAt, sinceDouse = now - dousedAt;
            Vector2 jerk;
            float turn, mouthWant;
            float rate = 30f, gulp = 0f;

            if (charging)
            {
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - chargeAt) / ChargeTime));
                // The tremor is faint and scales with k while gathering, then jumps to full once
                // ready. The mouth opens from 0.2 to 0.85 during the gather and then pulses
                // between 0.76 and 1.
                float shiver = ready ? 1f : 0.3f * k;
                jerk = new Vector2(0.03f, -0.028f) * k
                     + new Vector2(Mathf.Sin(now * 47f), Mathf.Sin(now * 39f + 1f)) * (0.0024f * shiver);
                turn = 8f * k + Mathf.Sin(now * 33f) * 1.6f * shiver;
                mouthWant = ready ? 0.88f + 0.12f * Mathf.Sin(now * 18f) : 0.2f + 0.65f * k;
                rate = 9f;
                gulp = 0.25f * k;
            }
            else if (sinceSpat < Spat)
            {
                Vector2 back = new Vector2(-0.03f, 0.028f), thrust = new Vector2(0.034f, -0.03f);
                // The spit pose has three phases. From 0 to 0.05s it winds back from the captured
                // pose, from 0.05 to 0.15s it thrusts forward past centre, and from 0.15 to 0.42s
                // it settles to rest.
                if (sinceSpat < 0.05f)
                {
                    float m = sinceSpat / 0.05f;
                    jerk = Vector2.Lerp(fromJerk, back, m);
                    turn = Mathf.Lerp(fromTurn, -7f, m);
                    mouthWant = 1f;
                    rate = 40f;
                    gulp = 0.35f * m;
                }
                else if (sinceSpat < 0.15f)
                {
                    float m = Mathf.SmoothStep(0f, 1f, (sinceSpat - 0.05f) / 0.1f);
                    jerk = Vector2.Lerp(back, thrust, m);
                    turn = Mathf.Lerp(-7f, 9f, m);
                    mouthWant = 1f;
                    gulp = 0.35f * (1f - m);
                }
                else
                {
                    float m = Mathf.SmoothStep(0f, 1f, (sinceSpat - 0.15f) / (Spat - 0.15f));
                    jerk = Vector2.Lerp(thrust, Vector2.zero, m);
                    turn = Mathf.Lerp(9f, 0f, m);
                    mouthWant = Mathf.Lerp(0.7f, 0.1f, m);
                    rate = 8f;
                }
            }
            else if (sinceCough < Coughed)
            {
                // p runs from 0 to 1 over the cough. The turn and the sideways jerk shake at 60
                // rad/s and fade linearly, while the dip and the mouth each rise and fall once.
                float p = sinceCough / Coughed;
                float q = (1f - p) * Mathf.Sin(sinceCough * 60f);
                jerk = new Vector2(0.006f * q, -0.008f * Mathf.Sin(p * Mathf.PI));
                turn = 5f * q;
                mouthWant = Mathf.Sin(Mathf.Min(1f, p * 1.6f) * Mathf.PI) * 0.45f;
                rate = 20f;
            }
            else if (sinceDouse < Doused && posing)
            {
                // Lerping from the shoulder's current values on every frame makes the return to
                // zero close in faster than linear.
                float r = Mathf.SmoothStep(0f, 1f, sinceDouse / Doused);
                jerk = Vector2.Lerp(WitheromeoShoulder.Jerk, Vector2.zero, r);
                turn = Mathf.Lerp(WitheromeoShoulder.JerkTurn, 0f, r);
                mouthWant = 0f;
                rate = 12f;
            }
            else
            {
                // Leaving every pose zeroes the jerk, turn and gulp once, guarded by posing, then
                // shows the idle wisps.
                if (posing)
                {
                    posing = false;
                    WitheromeoShoulder.Jerk = Vector2.zero;
                    WitheromeoShoulder.JerkTurn = 0f;
                    WitheromeoShoulder.Gulp = 0f;
                }
                Wisp(cam, ui);
                return;
            }

            // Only the pose branches reach here, so posing records that the shoulder is being
            // driven.
            posing = true;
            WitheromeoShoulder.Jerk = jerk;
            WitheromeoShoulder.JerkTurn = turn;
            WitheromeoShoulder.Gulp = gulp;
            WitheromeoShoulder.MouthWant = mouthWant;
            WitheromeoShoulder.MouthRate = rate;
        }

        private static void Wisp(Camera cam, bool ui)
        {
            ENT_Player pl = ENT_Player.playerObject;
            // Wisps are skipped while a UI is open, within 0.3s of a spit, or while a shot can't
            // be afforded. Their presence therefore matches whether a shot can be afforded.
            if (ui || pl == null || Time.time < nextWisp || Time.time - spatAt < Cooldown
                || !Affords(pl)) return;
            // Each wisp is followed by a random 0.25 to 0.45s gap, and about 30% of wisps add a
            // small flame.
            nextWisp = Time.time + Random.Range(Doused, 0.45f);
            Vector3 at = WitheromeoBeam.MouthWorld(cam);
            MCParticles.Sprite(FlintSteel.Smoke, at + Random.insideUnitSphere * .04f,
                (Vector3.up * .5f + Random.insideUnitSphere * Cost) * 0.05f, -.06f, .9f,
                Random.Range(10, 16), .05f, new Color(.14f, .12f, .17f, .6f));
            if (Random.value < Cooldown)
                MCParticles.Sprite(FlintSteel.Flame, at + Random.insideUnitSphere * .03f,
                    (Vector3.up * .4f + Random.insideUnitSphere * .2f) * 0.05f, 0f, .9f,
                    Random.Range(4, 7), .03f, Color.white);
        }
    }
}
