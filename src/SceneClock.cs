using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    // A clock that keeps unscaled time but stands still while the game is
    // paused or something has frozen it. While it stands, the looping sounds
    // that ignore the listener pause are paused and the registered canvases
    // hidden; both come back when it runs again.
    internal static class SceneClock
    {
        /// <summary>
        /// This is the total unscaled seconds spent stopped. If the clock stood from 10 to 13, Now
        /// at 20 reads 17.
        /// </summary>
        private static float pausedFor;                       // clock unwound from pauses, ever
        private static readonly List<AudioSource> held = new List<AudioSource>();

        // Canvases hidden while the clock stands still.
        private static readonly List<Canvas> canvases = new List<Canvas>();
        private static readonly List<Canvas> hidden = new List<Canvas>();
        internal static void HideOnPause(Canvas c)
        {
            canvases.RemoveAll(x => x == null);
            if (c != null && !canvases.Contains(c)) canvases.Add(c);
        }

        // Who is holding the clock still besides the game's pause. Reasons nest.
        private static int frozen;
        internal static void Freeze() { frozen++; Hold(); }
        internal static void Thaw()
        {
            // Extra thaws are ignored, so the count never goes below zero.
            if (frozen > 0) frozen--;

            // The clock resumes only if nothing else holds it and the game is not paused.
            Settle();
        }

        // Resumes a stopped clock once nothing holds it any more.
        private static void Settle()
        {
            if (pausedAt < 0f || frozen != 0) return;
            if (CL_GameManager.gMan == null || !CL_GameManager.gMan.isPaused) Resume();
        }

        internal static bool Paused
        {
            // Reading the clock settles it, so a hold that has already ended resumes here.
            get { Settle(); return pausedAt >= 0f; }
        }

        internal static float Now
        {
            get { Settle(); return (pausedAt >= 0f ? pausedAt : Time.unscaledTime) - pausedFor; }
        }

        internal static float Delta { get { return Paused ? 0f : Time.unscaledDeltaTime; } }

        // A wait against this clock.
        internal static CustomYieldInstruction Wait(float seconds) { return new Waiting(Now + seconds); }

        private sealed class Waiting : CustomYieldInstruction
        {
            private readonly float until;
            internal Waiting(float until) { this.until = until; }
            /// <summary>
            /// The target is in clock time, so pauses lengthen the wait in real time.
            /// </summary>
            public override bool keepWaiting { get { return Now < until; } }
        }

        // Told true when the clock stops and false when it runs again.
        internal static event Action<bool> Changed;

        /// <summary>
        /// A value of -1 means running. Otherwise this is the unscaled time the clock stopped at.
        /// </summary>
        private static float pausedAt = -1f;

        private static void Hold()
        {
            // A second stop keeps the first moment, so pausedFor is not counted twice.
            if (pausedAt >= 0f) return;
            pausedAt = Time.unscaledTime;
            held.Clear();
            foreach (AudioSource a in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                // Only playing sources that ignore the listener pause are paused and remembered
                // here.
                if (a == null || !a.ignoreListenerPause || !a.isPlaying) continue;
                a.Pause();
                held.Add(a);
            }
            hidden.Clear();
            canvases.RemoveAll(x => x == null);
            foreach (Canvas c in canvases)
            {
                // Canvases already hidden are not recorded, so Resume does not show them.
                if (!c.enabled) continue;
                c.enabled = false;
                hidden.Add(c);
            }
            Fire(true);
        }

        private static void Resume()
        {
            if (pausedAt < 0f) return;
            pausedFor += Time.unscaledTime - pausedAt;
            pausedAt = -1f;
            foreach (AudioSource a in held) if (a != null) a.UnPause();
            held.Clear();
            foreach (Canvas c in hidden) if (c != null) c.enabled = true;
            hidden.Clear();
            Fire(false);
        }

        private static void Fire(bool paused)
        {
            // A listener that throws is logged and does not stop the clock changing.
            try { Changed?.Invoke(paused); }
            catch (Exception e) { Plugin.Log.LogWarning("[sceneclock] " + e.Message); }
        }

        // The game's own pausing.
        [HarmonyPatch(typeof(CL_GameManager), nameof(CL_GameManager.Pause))]
        private static class PausePatch
        {
            private static void Prefix(CL_GameManager __instance, out bool __state)
            {
                // Remembers whether the game was already paused, so Hold runs only on a change
                // into pause.
                __state = __instance != null && __instance.isPaused;
            }

            private static void Postfix(CL_GameManager __instance, bool __state)
            {
                if (!__state && __instance != null && __instance.isPaused) Hold();
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), nameof(CL_GameManager.UnPause))]
        private static class UnPausePatch
        {
            private static void Postfix()
            {
                // While frozen, the game's unpause leaves the clock stopped. The last Thaw resumes
                // it.
                if (frozen == 0) Resume();
            }
        }
    }
}
