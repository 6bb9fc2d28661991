using System;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Developer console command `hnr-location`: casts down from the climber's feet to find the ground and
    // the level it belongs to (falling back to the game's current level), then records the spot in that
    // level's own frame - feet point, look direction, flat facing and its yaw, ground normal - together
    // with the ground's name and the world point. The JSON line is appended to hnr_locations.jsonl,
    // copied to the clipboard and logged.
    internal static class HnrLocation
    {
        /// <summary>
        /// Appended to on every call and never truncated, so each capture adds one JSON line under
        /// the BepInEx config folder.
        /// </summary>
        internal static string FilePath => Path.Combine(Paths.ConfigPath, "hnr_locations.jsonl");
        /// <summary>
        /// Formats with invariant culture and at most three decimals, dropping trailing zeros (1.5f
        /// gives "1.5", 2f gives "2"), so comma-decimal locales cannot break the JSON.
        /// </summary>
        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        private static string V(Vector3 v) => "[" + F(v.x) + "," + F(v.y) + "," + F(v.z) + "]";

        private static void Take(string[] args)
        {
            try
            {
                var player = ENT_Player.playerObject;
                var cam = Camera.main;
                if (player == null || cam == null) { CommandConsole.Log("hnr-location: no climber here"); return; }
                // The ray starts half a unit above the feet so a floor flush with them is still
                // hit; with the 6-unit cast, ground up to 5.5 units below the feet is found.
                var origin = player.transform.position + Vector3.up * 0.5f;
                // If nothing is hit, the feet position and an upward normal stand in as the ground
                // point.
                var point = player.transform.position;
                var normal = Vector3.up;
                Collider ground = null;
                var best = float.MaxValue;
                // RaycastAll returns hits in no set order, so the loop keeps the nearest one; all
                // layers are tested and triggers are ignored.
                foreach (var h in Physics.RaycastAll(origin, Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore))
                {
                    // Colliders on the climber itself are skipped so the body is never taken for
                    // ground.
                    if (h.collider == null || h.collider.transform.IsChildOf(player.transform) || h.distance >= best) continue;
                    best = h.distance; point = h.point; normal = h.normal; ground = h.collider;
                }
                M_Level lev = ground != null ? ground.GetComponentInParent<M_Level>() : null;
                var byGround = lev != null;
                // byGround stays false here, which the console message and the JSON report.
                if (lev == null && WorldLoader.initialized && WorldLoader.instance.GetCurrentLevel() != null)
                    lev = WorldLoader.instance.GetCurrentLevel().GetLevel();
                if (lev == null) { CommandConsole.Log("hnr-location: no level here"); return; }
                var tr = lev.transform;
                // Removes "(Clone)" from instantiated objects so the name matches the level's
                // prefab name.
                var name = (tr.name ?? "").Replace("(Clone)", "").Trim();
                var fwd = cam.transform.forward;
                var flat = new Vector3(fwd.x, 0f, fwd.z);
                var local = tr.InverseTransformPoint(point);
                var look = tr.InverseTransformDirection(fwd);
                // Looking straight up or down leaves a near-zero flat vector, so world forward is
                // used instead of normalizing it.
                var facing = tr.InverseTransformDirection(flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward);
                var locn = tr.InverseTransformDirection(normal);
                // Yaw is measured from the level's +Z toward +X: facing (1,0,0) gives 90, facing
                // (0,0,1) gives 0.
                var yaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
                // Double quotes become apostrophes so the label cannot close the hand-built JSON
                // string early.
                var label = args != null && args.Length > 0 ? string.Join(" ", args).Replace("\"", "'") : "";
                var line = "{\"label\":\"" + label + "\",\"level\":\"" + name + "\",\"point\":" + V(local)
                         + ",\"look\":" + V(look) + ",\"facing\":" + V(facing) + ",\"yaw\":" + F(yaw) + ",\"normal\":" + V(locn)
                         + ",\"ground\":\"" + (ground != null ? ground.name.Replace("\"", "'") : "") + "\",\"byGround\":" + (byGround ? "true" : "false")
                         + ",\"world\":" + V(point) + ",\"at\":\"" + DateTime.Now.ToString("HH:mm:ss") + "\"}";
                // A failed write only logs a warning; the clipboard copy and console output still
                // happen.
                try { File.AppendAllText(FilePath, line + "\n"); } catch (Exception e) { Plugin.Log.LogWarning("[location] file: " + e.Message); }
                try { GUIUtility.systemCopyBuffer = line; } catch { }
                Plugin.Log.LogInfo("[location] " + line);
                CommandConsole.Log((label.Length > 0 ? label + ": " : "") + name + (byGround ? "" : " (the game's current level: no level ground under the feet)"));
                CommandConsole.Log("feet " + V(local) + "  facing yaw " + F(yaw) + "  ground " + (ground != null ? ground.name : "none"));
                CommandConsole.Log("kept in hnr_locations.jsonl, and copied");
            }
            catch (Exception e)
            {
                CommandConsole.Log("hnr-location: " + e.Message);
                Plugin.Log.LogWarning("[location] " + e);
            }
        }

        /// <summary>
        /// Runs as a Harmony postfix on the game's command setup, so the command is added after the
        /// game registers its own.
        /// </summary>
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Commands
        {
            private static void Postfix()
            {
                try { CommandConsole.AddCommand("hnr-location", Take, true); }
                catch (Exception e) { Plugin.Log.LogWarning("[location] command: " + e.Message); }
            }
        }
    }
}
