/*
 * Holds the Herobrine behaviour's per-instance timers, pose buffers and keyframe tables, and runs
 * the orbit phase in which he circles the arena. Each frame OrbitTick pins him to a point on the
 * ring, zeroes his motion and eases his head and body towards what he is watching. OrbitDodge
 * throws him across the ring through a portal. Most timers hold -1 while idle and a Time.time
 * deadline while armed. Harmony postfixes open walls round Rho's altar and add two console
 * commands, and two helper classes carry coroutines that shrink a rift and load a portal sound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.Networking;
using DG.Tweening;
using TMPro;

namespace HerobrineNotRemoved
{
    public partial class Herobrine : MonoBehaviour
    {
        internal float speed = 4f;   // slow enough to read, fast enough to catch you
        readonly List<Vector3> path = new List<Vector3>();
        float backAt = -1f;             // where to look until then (-1: look at you as usual)
        float hurtUntil = -1f;      // the hurt face's clock: he is taking hits until this passes
        float teleportAt = -1f;
        /// <summary>
        /// The seven terms sum to 307.5, his starting life in the last fight.
        /// </summary>
        internal float rageLife = 60 + 20 + 25 + 50 + 15 + 100 + 37.5f;
        internal float stasisUntil = -1;
        int rageApples = 2;             // the last fight starts with two
        float shieldUntil = -1;
        internal int blockedFrame = -1;
        readonly HerobrinePath.Search spotSearch = new HerobrinePath.Search();
        float height = Height;
        float circleSign = 1, circleRadius = 4;
        float crouchTapAt = -1;
        float takeoffAt = -1;
        bool hasApple = true;
        float resistUntil = -1f;
        int bowStage = -1;
        float drawStart = -1;
        float switchBackAt = -1;

        float leadGuess = 1;
        float dropGuess = 1;
        float strafeSign = 1;
        readonly HerobrinePath.Search aimSearch = new HerobrinePath.Search();
        /// <summary>
        /// Two zero entries followed by straight up and straight down.
        /// </summary>
        private readonly Vector3[] candidates = new[] { Vector3.zero, Vector3.zero, Vector3.up, Vector3.down };
        float nextStep = 1f;
        float rageLandSince = -1f;
        float dashStart = -1f;
        float nextDash = -1f;
        float attackTime = -1f;
        float fbStart = -1f;
        float fbNextAt = -1f;
        /// <summary>
        /// Filled from FbKeys, whose rows have eleven numbers: a time that rises from 0 to 4.5, a
        /// second value that is only ever 0, 1 or 2, and nine more matching this buffer's length.
        /// </summary>
        readonly float[] fbPose = new float[9];
        readonly float[] fbBreakPose = new float[9];
        float nextMinionAt = -1f;
        float looseAt = -1f;
        float noticeAt = -1f;
        float throwAt = -1f;
        float zapSeenAt = -1f;
        float startleAt = -1f;
        float saidAt = -1f;
        readonly float[] lifeX = new float[10];
        readonly float[] lifeV = new float[10];
        /// <summary>
        /// Seven entries, the same count as the values after the first two in each ThrowKeys row.
        /// </summary>
        readonly float[] throwPose = new float[7];
        float orbitDir = 1f;

        /// <summary>
        /// Static, so one cache is shared by every Herobrine in the scene.
        /// </summary>
        static readonly Dictionary<string, Mesh> partMeshes = new Dictionary<string, Mesh>();
        static readonly Vector3 PickPos = new Vector3(1, -9.5f, 6);
        static readonly Quaternion PickRot = new Quaternion(0.67438f, 0.21263f, 0.67438f, 0.21263f);
        internal static float PinnedUntil = -1;
        static readonly Vector3 ShieldPos = new Vector3(-1.8786f, -10.4207f, 0.607f);
        static readonly Quaternion ShieldRot = new Quaternion(0.37361f, -0.19996f, -0.08283f, 0.90198f);
        static readonly Stopwatch spotClock = new Stopwatch();
        static readonly Vector3[] Outward = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        /// <summary>
        /// Static preallocated buffers (16 colliders here, 32 ray hits below) shared by all
        /// instances.
        /// </summary>
        private static readonly UnityEngine.Collider[] overlapHits = new UnityEngine.Collider[16];
        static readonly Stopwatch frameClock = new Stopwatch();
        static readonly UnityEngine.Color ResistColour = new UnityEngine.Color(0.5686275f, 0.27450982f, 0.9411765f);   // the lit portal, which is what it is
        static readonly Vector3 ApplePos = new Vector3(1, -9.0f, 5);
        static readonly Quaternion AppleRot = new Quaternion(0.70711f, 0, 0, 0.70711f);
        internal static readonly Vector3 BowPos = new Vector3(0, -7.5f, 0);
        internal static readonly Quaternion BowRot = new Quaternion(0.57889f, 0.28175f, 0.69795f, 0.31365f);
        static readonly float[] GroundHeights = { 0.45f, 0.9f };
        static readonly float[] AirHeights = { 0.25f, 0.55f, 0.9f };
        static readonly RaycastHit[] castHits = new RaycastHit[32];
        static float showingSteveAt = -1f;
        static readonly float[][] FbKeys =
        {
            new[] { 0f, 0f, -0.314f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f },
            new[] { 0.3f, 2f, 0.55f, 0f, 0.35f, 0.55f, 0f, -0.35f, 0.3f, 0.35f, 0f },
            new[] { 0.9f, 0f, -1.75f, -0.5f, 0f, -1.55f, 0.3f, 0f, 0f, 0.15f, 0f },
            new[] { 1.05f, 0f, -2.3f, -0.15f, 0f, -1.55f, 0.3f, 0f, 0f, 0.15f, 0f },
            new[] { 1.15f, 1f, -1.35f, -0.8f, 0f, -1.55f, 0.3f, 0f, 0.05f, 0.15f, 0f },
            new[] { 1.32f, 0f, -2.3f, -0.15f, 0f, -1.6f, 0.3f, 0f, 0f, 0.15f, 0f },
            new[] { 1.42f, 1f, -1.35f, -0.8f, 0f, -1.6f, 0.3f, 0f, 0.05f, 0.15f, 0f },
            new[] { 1.75f, 0f, -1.95f, -0.45f, 0.1f, -1.95f, 0.45f, -0.1f, -0.1f, 0.2f, 0f },
            new[] { 3.1f, 0f, -2.1f, -0.4f, 0.1f, -2.1f, 0.4f, -0.1f, -0.18f, 0.25f, 0f },
            new[] { 3.45f, 2f, -2.95f, -0.2f, 0.15f, -2.95f, 0.2f, -0.15f, -0.42f, 0.45f, 0.25f },
            new[] { 3.55f, 1f, -1.15f, -0.25f, 0.05f, -1.15f, 0.25f, -0.05f, 0.45f, -0.1f, 0.05f },
            new[] { 3.95f, 2f, -0.9f, 0f, 0f, -0.9f, 0f, 0f, 0.2f, 0.1f, 0.55f },
            new[] { 4.5f, 0f, -0.314f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.45f },
        };
        /// <summary>
        /// Each key's time lies between 1.42 and 3.55, inside the span of FbKeys' times.
        /// </summary>
        static readonly float[][] FbBallKeys =
        {
            new[] { 1.42f, 0f, 25f, 15f, 0.15f },
            new[] { 1.75f, 0f, 26f, 17f, 0.3f },
            new[] { 3.1f, 0f, 27f, 18f, 1f },
            new[] { 3.45f, 0f, 41f, 1f, 1f },
            new[] { 3.55f, 0f, 22f, 18f, 1f },
        };
        /// <summary>
        /// The first and last rows hold the same pose, 1.35 apart in time, so the throw ends where
        /// it started.
        /// </summary>
        static readonly float[][] ThrowKeys =
        {
            new[] { 0f, 0f, 0.35f, 0f, 1.15f, 0.3f, 0f, -1.1f, -0.1f },
            new[] { 0.14f, 2f, -1.75f, -0.4f, 0.1f, -1.45f, 0.35f, 0f, 0.12f },
            new[] { 0.2f, 0f, -2.3f, -0.15f, 0f, -1.55f, 0.3f, 0f, 0.14f },
            new[] { 0.26f, 1f, -1.35f, -0.8f, 0f, -1.55f, 0.3f, 0f, 0.18f },
            new[] { 0.37f, 0f, -2.3f, -0.15f, 0f, -1.6f, 0.3f, 0f, 0.14f },
            new[] { 0.44f, 1f, -1.35f, -0.8f, 0f, -1.6f, 0.3f, 0f, 0.2f },
            new[] { 0.56f, 2f, -0.2f, 0f, 0.8f, -1.85f, 0.15f, -0.05f, 0.05f },
            new[] { 0.7f, 2f, 0.25f, 0f, 1f, -2.95f, 0.15f, -0.25f, -0.32f },
            new[] { 0.78f, 1f, 0.15f, 0f, 0.95f, -1.25f, 0.2f, -0.05f, 0.42f },
            new[] { 1f, 2f, 0.3f, 0f, 1.1f, -0.85f, 0f, -0.15f, 0.22f },
            new[] { 1.35f, 0f, 0.35f, 0f, 1.15f, 0.3f, 0f, -1.1f, -0.1f },
        };
        /// <summary>
        /// Five lines.
        /// </summary>
        internal static readonly string[] StormLines = { "Your way, hm?", "I can do things my own way too.", "I couldn't help but notice you found my servant.", "Thank you for the skulls. I cannot simply conjure them, their magic only answers to the real thing.", "Not enough of them. But it will do, for now." };

        void OrbitTick(ENT_Player pl, float dt)
        {
            // The deadline goes back to -1 before the dodge so the stinger's teleport happens only
            // once.
            if (teleportAt >= 0f && Time.time >= teleportAt) { teleportAt = -1f; OrbitDodge("struck through"); }   // the stinger has landed wherever he went: back off the point and round again
            // Turns him visible again if the first renderer has been switched off.
            if (renderers != null && renderers.Length > 0 && renderers[0] != null && !renderers[0].enabled) Show(true);
            ShowHurt();
            // orbitDir is +1 or -1, so flipping it reverses the way round without changing pace.
            orbitAng += orbitDir * OrbitSpeed * OrbitPace() * dt;
            WaryTick(dt);
            // The phase stays within ±0.35 and repeats about every 7.85 s (2π / 0.8).
            float phase = Mathf.Sin(Time.time * 0.8f) * 0.35f;   // the ring rocks a little, as if it's the air and not him moving
            Vector3 to = Orbit(orbitAng, phase) + StartleOffset();
            // Both tick positions equal the new point, so nothing that interpolates between them
            // sees him slide.
            transform.position = lastTickPos = prevTickPos = to;
            vel = velocity = intent = Vector3.zero; limbAmount = prevLimbAmount = 0f;   // stopped and still, and anything that repaths off his position reads a position that isn't moving
            // castW covers its whole 0 to 1 range in 0.35 s, whatever dt is.
            castW = Mathf.MoveTowards(castW, castTarget, dt / 0.35f);
            // Priority: the cast point once castW passes halfway, then WaryLook's answer, then the
            // player's camera, then a point 1 unit above the player's feet.
            Vector3 pt = castW > 0.5f ? castAt : (WaryLook(pl) ?? (pl.cam != null ? pl.cam.transform.position : pl.transform.position + Vector3.up));
            // Measured from his eyes at nine tenths of his height.
            Vector3 d = pt - (transform.position + Vector3.up * (height * 0.9f));
            // Yaw 0 faces +z; pitch is negated so a target above reads negative, e.g. d = (0, 1,
            // 1) gives pitch -45.
            float wantYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, wantPitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            if (Lively)
            {
                float w = WaryS;
                // The spring rate is picked by WaryS band: below 0 gives 70, below 0.6 gives 170,
                // below WaryBack 90, below 3.1 50, and 120 from 3.1 up.
                LookSpring(pt, w < 0 ? 70f : w < 0.6f ? 170f : w < WaryBack ? 90f : w < 3.1f ? 50f : 120f, dt);
            }
            else { camYaw = Mathf.MoveTowardsAngle(camYaw, wantYaw, 240f * dt); camPitch = Mathf.MoveTowards(camPitch, Mathf.Clamp(wantPitch, -80f, 80f), 160f * dt); }
            float span = Mathf.DeltaAngle(bodyYaw, camYaw);
            // Frame-rate independent easing: at 60 fps and rate 2.5 the body closes about 4% of
            // the gap each frame; from WaryS 3.1 the rate rises to 4.
            bodyYaw += span * (1 - Mathf.Exp(-dt * (WaryS >= 3.1f ? 4f : 2.5f)));
            // However slow the easing, the body never trails the head by more than 45
            // degrees.
            if (Mathf.Abs(Mathf.DeltaAngle(bodyYaw, camYaw)) > 45f) bodyYaw = camYaw - Mathf.Sign(Mathf.DeltaAngle(bodyYaw, camYaw)) * 45f;
            // prevBodyYaw is matched for the same no-interpolation reason as the positions.
            prevBodyYaw = bodyYaw; tickClock = 0f;
            Animate(dt);
        }
        void OrbitDodge(string why)
        {
            // Never teleports while he is held in any seized state.
            if (seized != Seized.None) return;
            // π plus up to ±0.7 rad (about ±40°) lands him roughly opposite, and 40% of dodges
            // also reverse orbitDir.
            Vector3 here = transform.position; orbitAng += Mathf.PI + UnityEngine.Random.Range(-0.7f, 0.7f); if (UnityEngine.Random.value < 0.4f) orbitDir = -orbitDir;   // aim at the other side of the room, with a spread, and once in a while the way round goes instead
            // Phase 0 puts him on the bare ring; the next OrbitTick brings back the rocking
            // offset.
            Vector3 there = Orbit(orbitAng, 0);
            HerobrineFX.Play(HerobrineFX.EndermanPortal, here + Vector3.up, 1f);   // the door opens where he was...
            HerobrineFX.Portal(here, there, 0.8f, Height);                          // ...he's carried there...
            // Setting all three positions together stops any in-between frame drawing him halfway
            // across.
            transform.position = lastTickPos = prevTickPos = there;                // ...and it shuts behind him
            HerobrineFX.Play(HerobrineFX.EndermanPortal, there + Vector3.up, 1f);
            Plugin.Log.LogInfo("[herobrine] up round the arena, " + why + ": away to the other side");
        }
        void OrbitPose(ref float rArmX, ref float rArmY, ref float rArmZ, ref float lArmX, ref float lArmY, ref float lArmZ, ref float rLegX, ref float lLegX, float headX, float headY)
        {
            // sway stays within ±0.03.
            float t = Time.time, sway = Mathf.Sin(t * 1.3f) * 0.03f;   // barely: the arms out and still, the head doing the work
            const float up = 0.62f, fwd = 0.32f, across = 0.5f;   // both arms out wide, as if the air's holding him
            // The left arm gets up - sway while the right gets up + sway, so the two rise and fall
            // in opposition; forward and across are mirrored.
            float upR = up + sway, fwdR = fwd, acrossR = -across, upL = upR - sway * 2, fwdL = -fwd, acrossL = across;
            // At castW 0 the right arm is out wide; at castW 1 it points along the head, its X
            // turned down by a quarter turn plus headX.
            rArmX = Mathf.Lerp(upR, -Mathf.PI / 2 + headX, castW); rArmY = Mathf.Lerp(fwdR, headY, castW); rArmZ = Mathf.Lerp(acrossR, 0, castW);   // canted out wide, and laid straight at the thing when he's bending it
            lArmX = upL; lArmY = fwdL; lArmZ = acrossL;   // the other arm just watches the dark
            // The small fixed offsets (0.05 and 0.08) keep the legs slightly bent while they swing
            // in opposition.
            rLegX = Mathf.Sin(t * 0.9f) * 0.06f + 0.05f; lLegX = -Mathf.Sin(t * 0.9f) * 0.06f + 0.08f;
        }
        void StormCallGone()
        {
            // Returns early only when he is not orbiting and no storm call is held.
            if (!orbiting && stormCall == null) return;   // nothing to take back
            StormQuiet = BarHidden = false;
            if (rift != null) Destroy(rift.gameObject);  // the rift goes too
        }

        /// <summary>
        /// Groups a spot search's running state: counts tried and searched, the best point and its
        /// score, candidate centre and feet points, a start time, and a HerobrinePath.Search.
        /// </summary>
        private sealed class SpotSearch
        {
            public bool blink;
            public bool rested;
            public int tried;
            public int searches;
            public float bestScore;
            public float startedAt;
            public Vector3 best;
            public Vector3 candCentre;
            public Vector3 candFeet;
            public HerobrinePath.Search astar;
        }
        [HarmonyPatch(typeof(ENV_RhoAltar), "Start")]
        static class AltarOpen
        {
            /// <summary>
            /// Postfix on the altar's Start.
            /// </summary>
            static void Postfix(ENV_RhoAltar __instance)
            {
                try
                {
                    if (!HnrMachines.Run || __instance == null) return;   // our own world only
                    // Searches under the enclosing M_Level, or the whole scene root when there is
                    // none.
                    Transform root = __instance.GetComponentInParent<M_Level>()?.transform ?? __instance.transform.root;
                    int opened = 0;
                    // Includes inactive objects and matches "Safety" anywhere in the name,
                    // ignoring case.
                    foreach (UT_FaceController f in root.GetComponentsInChildren<UT_FaceController>(true))
                        if (f.name.IndexOf("Safety", StringComparison.OrdinalIgnoreCase) >= 0)
                            foreach (Collider c in f.GetComponentsInChildren<Collider>(true))
                                if (!c.isTrigger && c.enabled) { c.enabled = false; opened++; }
                    if (opened > 0) Plugin.Log.LogInfo($"[herobrine] Rho's safe area opened to him ({opened} wall(s) round {root.name})");
                }
                catch (Exception e) { Plugin.Log.LogWarning("[herobrine] altar: " + e.Message); }
            }
        }
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        static class FadingCommands
        {
            static void Postfix()
            {
                try
                {
                    CommandConsole.AddCommand("hnr-herobrine-life", new Action<string[]>((string[] args) =>
                    {
                        // Acts on the first registered Herobrine with rage set; later ones are
                        // ignored.
                        Herobrine h = HerobrineManager.All.Find(x => x != null && x.rage);
                        if (h == null || !h.vulnerable) { CommandConsole.Log("Only with the arena's Herobrine, after Rho's trade."); return; }
                        // The invariant culture means "50.5" parses the same whatever the system
                        // locale is.
                        if (args == null || args.Length == 0 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float pct)) { CommandConsole.Log("hnr-herobrine-life <percent>"); return; }
                        // The percent is clamped to 1–100 of RageLife, so 0 gives 1% and 150 gives
                        // full life.
                        h.rageLife = h.RageLife * Mathf.Clamp(pct, 1f, 100f) / 100f;
                        CommandConsole.Log($"Herobrine at {Mathf.Clamp(pct, 1f, 100f):0}% of his life.");
                    }), true);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[herobrine] console: " + e.Message); }
            }
        }
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        static class StormCallCommands
        {
            static void Postfix()
            {
                try
                {
                    CommandConsole.AddCommand("hnr-herobrine-storm", new Action<string[]>((string[] args) =>
                    {
                        Herobrine h = HerobrineManager.All.Find(x => x != null && x.rage);
                        if (h == null || !h.vulnerable) { CommandConsole.Log("Only with the arena's Herobrine, after Rho's trade."); return; }
                        // Refused while he is already orbiting; otherwise stormCalled is cleared
                        // before CallStorm.
                        if (h.orbiting) { CommandConsole.Log("He has called it already."); return; }
                        h.stormCalled = false;
                        h.CallStorm();
                    }), true);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[herobrine] console: " + e.Message); }
            }
        }
        private sealed class RiftClose
        {
            public SpaceFracture fracture;

            internal IEnumerator Run()
            {
                float t0 = SceneClock.Now;
                // This stops early if the fracture is destroyed elsewhere, and otherwise runs one
                // frame per step until 0.9 s has passed.
                while (fracture != null && SceneClock.Now < t0 + 0.9f)
                {
                    // k runs from 0 to 1 over 0.9 s, and the scale steps down in eighths
                    // along 1 - k². At k = 0.5, (1 - 0.25) * 8 = 6, so the scale is 0.75; at k =
                    // 0.9, 0.19 * 8 = 1.52 rounds up to 2, so 0.25. While k < 1 the ceiling keeps
                    // it at 1/8 or more.
                    float k = Mathf.Clamp01((SceneClock.Now - t0) / 0.9f), scale = Mathf.Ceil((1 - k * k) * 8) / 8;
                    // The 0.02 floor never applies while the loop runs, since the eighth steps
                    // stop at 1/8.
                    fracture.transform.localScale = new Vector3(Mathf.Max(0.02f, scale), Mathf.Max(0.02f, scale), 1); yield return null;
                }
                // Destroyed here only if nothing else removed it first.
                if (fracture != null) Destroy(fracture.gameObject);
            }
        }
        private sealed class PortalSoundLoad
        {
            public Vector3 at;

            /// <summary>
            /// portalOpen and portalOpenLoading are reached without an instance, so they are static
            /// and shared by every Herobrine.
            /// </summary>
            internal IEnumerator Run()
            {
                string p = Path.Combine(EndPortalFX.Dir, "endportal.ogg");
                if (File.Exists(p))
                {
                    using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
                    { yield return www.SendWebRequest(); if (www.result == UnityWebRequest.Result.Success) portalOpen = HnrClip.Named(www); }
                }
                // Cleared whether the file was missing, failed or loaded.
                portalOpenLoading = false;
                // Plays any clip already held in portalOpen, even if this run loaded nothing.
                if (portalOpen != null) HerobrineFX.Play(new[] { portalOpen }, at, 1f);
            }
        }
        enum HeldItem { Pickaxe, Bow, None }   // which held pose the servant's swings are given
        internal enum Look { Herobrine, Steve, Half }
        /// <summary>
        /// Chase, Stare, Circle and Lunge.
        /// </summary>
        enum Mode { Chase, Stare, Circle, Lunge }
        /// <summary>
        /// None is the only state in which OrbitDodge will move him.
        /// </summary>
        enum Seized { None, Pulled, Loose }
    }
}
