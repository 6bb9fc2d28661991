using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // A cutscene that cannot break a climb.
    //
    // Run drives the scene's coroutine itself, so that an exception in it, or a
    // scene running past its time, ends the scene with a report and lets the
    // climber go.
    internal static class SceneGuard
    {
        private static int running;
        internal static bool Active { get { return running > 0; } }

        // Whether something may not be taken from or shown to the climber now.
        internal static bool Blocks(ENT_Player pl) { return Active || pl == null || pl.IsInventoryLocked(); }

        internal static Coroutine Run(string name, IEnumerator scene, Action letGo, float maxSeconds)
        {
            // Without a plugin instance, the scene never starts, null is returned and letGo is not
            // called.
            if (Plugin.Instance == null) return null;
            return Plugin.Instance.StartCoroutine(Drive(name, scene, letGo, maxSeconds));
        }

        private static IEnumerator Drive(string name, IEnumerator scene, Action letGo, float maxSeconds)
        {
            // While any scene runs, Blocks is true for everyone.
            running++;
            // Nothing the player was using stays open under a cutscene.
            try { MinerInvUI.Hide(); GuideBookUI.Hide(); CommandWheel.Hide(); }
            catch (Exception e) { Plugin.Log.LogWarning("[scene] " + name + ": closing the screens: " + e.Message); }
            // A stack rather than recursion: nested coroutines are run in place.
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(scene);
            string died = null;
            float held = 0f, last = Time.unscaledTime;   // counted only while the game is not paused
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                object step = null;
                bool more = false;
                try { more = top.MoveNext(); if (more) step = top.Current; }
                catch (Exception e) { died = "an error: " + e; break; }
                if (!more) { stack.Pop(); continue; }
                // A nested coroutine runs in place in the same frame, without yielding for it.
                if (step is IEnumerator child) { stack.Push(child); continue; }
                // Any other step, such as a wait, is handed to Unity.
                yield return step;

                float t = Time.unscaledTime;
                // Paused time is not counted against maxSeconds.
                if (CL_GameManager.gMan == null || !CL_GameManager.gMan.isPaused) held += t - last;
                last = t;

                // The limit is checked only after a yield.
                if (held > maxSeconds) { died = $"still running after {maxSeconds:0} seconds"; break; }
            }
            // The count drops before letGo, so Blocks is already false when the climber is
            // released.
            running--;
            // A scene that ends normally releases the climber itself, and letGo is not called.
            if (died == null) yield break;

            Plugin.Log.LogError("[scene] " + name + " scene stopped (" + died + "): letting the climber go");
            try { letGo?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogError("[scene] " + name + " scene, letting go: " + e); try { ENT_Player.playerObject?.UnLock(); } catch { } }
        }
    }
}
