using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // An unscaled clock that stands still while the game is paused or the clock is frozen. While it stands, playing
    // audio sources that ignore the listener's pause are paused and registered canvases are hidden.
    internal static class SceneClock
    {
        /// <summary>
        /// pausedAt is -1 while running; pausedFor is the total unscaled time spent stopped,
        /// subtracted from Now.
        /// </summary>
        private static float pausedAt = -1f, pausedFor;
        private static readonly List<AudioSource> held = new List<AudioSource>();
        private static readonly List<Canvas> canvases = new List<Canvas>();
        private static readonly List<Canvas> hidden = new List<Canvas>();
        private static int frozen;

        // Fires true as the clock stops and false as it starts again.
        internal static event Action<bool> Changed;
        internal static bool Paused { get { Settle(); return pausedAt >= 0f; } }
        /// <summary>
        /// While stopped, Now stays at the moment of stopping: stopped at 10 s after 4 s of earlier
        /// pauses gives 6 until resumed.
        /// </summary>
        internal static float Now { get { Settle(); return (pausedAt >= 0f ? pausedAt : Time.unscaledTime) - pausedFor; } }
        /// <summary>
        /// Reading Paused calls Settle, so a stale pause is released before the delta is chosen.
        /// </summary>
        internal static float Delta { get { return Paused ? 0f : Time.unscaledDeltaTime; } }

        internal static CustomYieldInstruction Wait(float seconds) { return new Waiting(Now + seconds); }

        // Registers a canvas to be hidden while the clock stands.
        internal static void HideOnPause(Canvas c)
        {
            canvases.RemoveAll(x => x == null);
            if (c != null && !canvases.Contains(c)) canvases.Add(c);
        }

        // Starts the clock again once nothing holds it: not frozen, and the game no longer paused (or gone).
        private static void Settle()
        {
            // A missing game manager counts as not paused, so the clock cannot stay stopped once
            // it is gone.
            if (pausedAt >= 0f && frozen == 0 && (CL_GameManager.gMan == null || !CL_GameManager.gMan.isPaused))
                Resume();
        }

        // Stops the clock until every Freeze has its Thaw. Nests.
        internal static void Freeze() { frozen++; Hold(); }
        /// <summary>
        /// Never goes below zero, so an extra Thaw does nothing harmful to the count.
        /// </summary>
        internal static void Thaw() { if (frozen > 0) frozen--; Settle(); }

        private static void Hold()
        {
            // Already stopped: a second stop must not overwrite pausedAt or pause sources again.
            if (pausedAt >= 0f) return;
            pausedAt = Time.unscaledTime;

            held.Clear();
            foreach (var audio in UnityEngine.Object.FindObjectsByType<AudioSource>(
                FindObjectsSortMode.None))
            {
                // Only sources that ignore the listener's pause are held here; the rest are left
                // to the game's pause.
                if (audio == null || !audio.ignoreListenerPause || !audio.isPlaying) continue;
                audio.Pause();
                held.Add(audio);
            }

            hidden.Clear();
            canvases.RemoveAll(x => x == null);
            foreach (var c in canvases)
                if (c.enabled) { c.enabled = false; hidden.Add(c); }

            Fire(true);
        }

        private static void Resume()
        {
            if (pausedAt < 0f) return;
            // Added before pausedAt is reset, since it needs the stop time.
            pausedFor += Time.unscaledTime - pausedAt;
            pausedAt = -1f;

            foreach (var audio in held)
                if (audio != null) audio.UnPause();
            held.Clear();
            foreach (var c in hidden)
                if (c != null) c.enabled = true;
            hidden.Clear();

            Fire(false);
        }

        // A listener that throws is logged, not passed on.
        private static void Fire(bool paused)
        {
            try { Changed?.Invoke(paused); }
            catch (Exception e) { Plugin.Log.LogWarning("[sceneclock] " + e.Message); }
        }

        private sealed class Waiting : CustomYieldInstruction
        {
            private readonly float until;
            internal Waiting(float until) { this.until = until; }
            /// <summary>
            /// Measured on the clock, so the wait is longer by any time spent paused.
            /// </summary>
            public override bool keepWaiting { get { return Now < until; } }
        }

        // Stops the clock when the game goes from running to paused.
        [HarmonyPatch(typeof(CL_GameManager), nameof(CL_GameManager.Pause))]
        private static class PausePatch
        {
            /// <summary>
            /// The state before Pause is kept so the clock stops only on a running-to-paused
            /// change.
            /// </summary>
            private static void Prefix(CL_GameManager __instance, out bool __state)
                => __state = __instance != null && __instance.isPaused;
            private static void Postfix(CL_GameManager __instance, bool __state)
            {
                if (!__state && __instance != null && __instance.isPaused) Hold();
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), nameof(CL_GameManager.UnPause))]
        private static class UnPausePatch
        {
            /// <summary>
            /// While frozen, unpausing the game leaves the clock stopped until the last Thaw.
            /// </summary>
            private static void Postfix() { if (frozen == 0) Resume(); }
        }
    }
}
