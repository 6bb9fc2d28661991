using System;
using System.Collections;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Runs a scripted scene as a coroutine with nested enumerators. If the scene throws or runs longer than allowed
    // (time while the game is paused not counted), it is stopped and the climber is let go.
    internal static class SceneGuard
    {
        private static int running;

        internal static bool Active { get { return running > 0; } }

        // True while a scene runs, when there is no player, or when the player's inventory is locked.
        internal static bool Blocks(ENT_Player pl) { return Active || pl == null || pl.IsInventoryLocked(); }

        internal static Coroutine Run(string name, IEnumerator scene, Action letGo, float maxSeconds)
        {
            if (Plugin.Instance == null) return null;
            return Plugin.Instance.StartCoroutine(Drive(name, scene, letGo, maxSeconds));
        }

        private static IEnumerator Drive(string name, IEnumerator scene, Action letGo, float maxSeconds)
        {
            // Open screens are closed before the scene starts.
            running++;
            // A failure closing a screen is logged and the scene still runs.
            try { MinerInvUI.Hide(); GuideBookUI.Hide(); CommandWheel.Hide(); }
            catch (Exception e) { Plugin.Log.LogWarning("[scene] " + name + ": closing the screens: " + e.Message); }
            var stack = new System.Collections.Generic.Stack<IEnumerator>();
            stack.Push(scene);
            string error = null;
            float worked = 0f, last = Time.unscaledTime;
            // Nested enumerators are run in place on a stack, so an inner IEnumerator yielded by
            // the scene runs to its end before the outer one goes on.
            while (stack.Count > 0)
            {
                var e = stack.Peek();
                object item = null;
                bool moved;
                try { moved = e.MoveNext(); if (moved) item = e.Current; }
                catch (Exception ex) { error = "an error: " + ex; break; }
                // A finished enumerator is popped and its parent resumed in the same frame.
                if (!moved) { stack.Pop(); continue; }
                if (item is IEnumerator nested) { stack.Push(nested); continue; }
                yield return item;

                // Time is measured after each yield; timing starts when the coroutine starts.
                float now = Time.unscaledTime, step = now - last;
                // Time the game stood paused is not counted.
                if (CL_GameManager.gMan == null || !CL_GameManager.gMan.isPaused) worked += step;
                last = now;
                // Checked only after a yield, so a step that never yields cannot be stopped here.
                if (maxSeconds < worked) { error = $"still running after {maxSeconds:0} seconds"; break; }
            }
            // Decremented on both normal and failed ends, before the climber is let go.
            running--;
            if (error == null) { yield break; }

            Plugin.Log.LogError($"[scene] {name} scene stopped ({error}): letting the climber go");
            try { letGo?.Invoke(); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[scene] {name} scene, letting go: {e}");
                // Tried only when letGo itself throws.
                try { ENT_Player.playerObject?.UnLock(); } catch { /* nothing more can be done */ }
            }
        }
    }
}
