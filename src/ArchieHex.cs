/*
 * Runs the hex spell as a small state machine that Tick drives each frame. Use starts aiming after
 * the spell, pull and mana checks pass. Tick then aims and draws the marker until the hand's fire
 * button is pressed, and after that plays out a fixed timeline in which DoStrike spends mana and
 * spawns the body. Aiming clears when the timeline ends. All state is static, so only one cast
 * runs at a time, and Cancel can abort it. ArchieHexHold forwards handhold grabs and releases to
 * the spawned body.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    // Hex spell: aim at a spot, press fire to release, and after a short channel the body is summoned there.
    internal static partial class ArchieHex
    {
        internal const float Cost = 10f, Range = 3.5f;
        internal static bool Busy => aiming;
        /// <summary>
        /// Maps real time onto one cast timeline: -1 when idle, then up to 0.31 while aiming and
        /// until releaseAt, then a jump to 0.4 that counts on from there. For example, aiming at
        /// 10.0 and firing at 10.1 gives a releaseAt of 10.3, so the value is 0.2 at 10.2 and 0.48
        /// at 10.38.
        /// </summary>
        internal static float CastTime
        {
            get { if (!aiming) return -1f; float t = Time.time; return !released || t < releaseAt ? Mathf.Min(t - aimAt, PullFlash) : StrikeAt + (t - releaseAt); }
        }

        /// <summary>
        /// Rises smoothly from 0 to 1 over the first 0.3 s of aiming and holds there. At 0.48, the
        /// strike, it jumps to 1.6 and fades linearly to 0 at 0.95, which matches TotalTime.
        /// </summary>
        internal static float Flare
        {
            get
            {
                float t = CastTime;
                if (t < 0f) return 0f;
                if (t < 0.48f) return Mathf.SmoothStep(0f, 1f, t / 0.3f);
                return Mathf.Lerp(1.6f, 0f, Mathf.Clamp01((t - 0.48f) / 0.47f));
            }
        }

        const float PullFlash = 0.31f, StrikeAt = 0.4f, TotalTime = 0.95f;
        /// <summary>
        /// struck keeps DoStrike to one run per cast and tells Cancel whether the cast sound should
        /// still be stopped.
        /// </summary>
        static bool aiming, released, struck;
        static float aimAt, releaseAt, markAt, coreAt;
        static Vector3 point;
        static bool pointOk;

        internal static void Use()
        {
            // Ignored while a cast is already running, while another spell is selected or while a
            // pull is busy.
            if (aiming || ArchieSpells.Current != ArchieSpell.Hex || ArchiePull.Busy) return;
            if (ArchieMana.Value < Cost) { Abilities.DenySecond(); return; }
            ArchieSpells.Art();
            // Clears the released and struck flags left over from a previous cast.
            aiming = true; released = struck = false;
            aimAt = Time.time;
            ArchieSpells.Play(ArchieSpells.SndRaise, false, 0.5f, 0.9f, 0.9f);
        }

        internal static void Cancel()
        {
            if (!aiming) return;
            aiming = false;
            // Once the strike has fired, its sound is left to finish.
            if (!struck) ArchieSpells.Stop();
        }

        internal static void Tick(HandItem hi)
        {
            if (!aiming) return;
            if (!released)
            {
                Aim();
                Marker();
                if (hi != null && hi.hand != null && InputManager.GetButton(hi.hand.fireButton).Pressed)
                {
                    // Mana is checked again because it may have dropped while aiming; failing here
                    // aborts the whole cast.
                    if (!pointOk || ArchieMana.Value < Cost) { Abilities.DenySecond(); Cancel(); return; }
                    // Release is never earlier than 0.3 s after aiming began, and CastTime stays
                    // on the aiming curve until then.
                    released = true; releaseAt = Mathf.Max(Time.time, aimAt + 0.3f);
                }
                return;
            }
            float t = CastTime;
            // The strike comes 0.08 of timeline after release, from 0.4 to 0.48.
            if (!struck && t >= 0.48f) DoStrike();
            if (t >= TotalTime) aiming = false;
        }

        // Casts from the camera along its view; the point is valid only if it is far enough away.
        static void Aim()
        {
            Camera cam = Camera.main; pointOk = false;
            if (cam == null) return;
            Vector3 o = cam.transform.position; Vector3 d = cam.transform.forward;
            // A miss yields the full Range, which puts the point 3.5 units straight ahead.
            float hit = ArchieHexBody.Cast(o, 0.25f, d, Range, null, out _) ?? Range;
            point = o + d * hit;
            // Points within 0.6 units of the camera are rejected.
            pointOk = hit > 0.6f;
        }

        // Particles drifting in toward the point being aimed at.
        static void Marker()
        {
            // Throttles the emission to once every 0.03 s.
            if (!pointOk || Time.time < markAt) return;
            markAt = Time.time + 0.03f;
            const float intensity = 1.25f;
            float t = Time.time;
            // ramp grows from 0 to 1 over the first 0.8 s of aiming; it tightens the spread and
            // enlarges the sprites.
            float ramp = Mathf.Clamp01((t - aimAt) / 0.8f);
            for (int i = 0; i < 2; i++)
            {
                // The vertical part is remapped into -0.25..0.35 before normalizing, so particles
                // start near level.
                Vector3 dir = Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * 0.6f - 0.25f; dir.Normalize();
                float spread = Mathf.Lerp(0.6f, 0.45f, ramp);
                Vector3 from = point + dir * spread;
                Vector3 side = Vector3.Cross(Vector3.up, dir).normalized * (spread * 0.5f);
                // Velocity points back toward the point, with a sideways swirl added.
                Vector3 vel = (-dir * spread + side * 0.4f) / 8.0f;
                MCParticles.Sprite(ArchieSpells.Spell, from, vel, 0f, 1f, 8, Mathf.Lerp(0.035f, 0.045f, ramp), ArchieSpells.Curse(0.3f + 0.7f * Random.value));
            }
            // a pulsing glyph at the aim point
            if (t >= coreAt)
            {
                coreAt = t + 0.06f;
                // Falls back to the Spell sprites when no Star sprites are loaded.
                Sprite[] glyph = ArchieSpells.Star.Length > 0 ? ArchieSpells.Star : ArchieSpells.Spell;
                // The pulse speeds up from 7 to 15 radians per second as ramp grows.
                float glow = 0.5f + 0.5f * Mathf.Sin(t * Mathf.Lerp(7f, 15f, ramp));
                MCParticles.Sprite(glyph, point, Vector3.zero, 0f, 1f, 3, Mathf.Lerp(0.035f, 0.075f, ramp) * (0.85f + 0.3f * glow), ArchieSpells.Curse(0.75f + 0.25f * glow));
                if (Random.value < 0.15f + 0.35f * ramp)
                {
                    MCParticles.Sprite(ArchieSpells.Spell, point, Random.onUnitSphere * (0.012f * intensity) + Vector3.up * (0.006f * intensity), 0f, 0.9f, Random.Range(6, 10), 0.03f, ArchieSpells.Curse(0.9f));
                }
            }
        }

        static void DoStrike()
        {
            // Set first, so the strike cannot repeat; the effects below play even if the spawn is
            // skipped.
            struck = true;
            ArchieSpells.Play(ArchieSpells.SndCast, false, 0.55f, 0.9f, 0.9f);
            ArchieSpells.Bone();
            CL_CameraControl.Shake(0.022f);
            Camera cam = Camera.main;
            if (cam != null) ArchiePull.Ground(cam);
            // Rechecks everything, because mana or the player may have changed during the channel;
            // only then is Cost deducted.
            if (!pointOk || ArchieMana.Value < Cost || cam == null || ENT_Player.playerObject == null) return;
            ArchieMana.Set(ArchieMana.Value - Cost);
            ArchieHexBody.Spawn(point, ENT_Player.playerObject);
        }
    }

    // Handhold on the summoned body; passes grabs and releases on to it.
    public class ArchieHexHold : CL_Handhold
    {
        internal ArchieHexBody body;
        public override void Interact(Clickable.InteractionInfo info)
        {
            base.Interact(info);
            // If body is null, only the base class handles the grab.
            if (body != null && info != null) body.Grabbed(info.hand);
        }
        public override void StopInteract(ENT_Player p, ENT_Player.Hand dropHand, string s = "")
        {
            base.StopInteract(p, dropHand, s);
            if (body != null) body.Released(dropHand);
        }
    }
}
