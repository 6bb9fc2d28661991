using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;

namespace HerobrineNotRemoved
{
    // Memory report, to tell growing asset counts from a growing heap. hnr-mem in the console.
    internal static class MemProbe
    {
        private static readonly Type[] Kinds = { typeof(Texture2D), typeof(RenderTexture), typeof(Material), typeof(Mesh), typeof(Sprite), typeof(AudioClip), typeof(GameObject), typeof(Shader), typeof(Font) };
        private static Dictionary<string, int> last;

        // Which objects there are, and which names dominate each kind. FindObjectsOfTypeAll
        // includes assets being kept for nothing as well as the ordinary copies, so a count
        // here reads larger than what is actually on screen.
        internal static void Report()
        {
            Plugin.Log.LogInfo($"[mem] ---- {DateTime.Now:HH:mm:ss}, {Time.realtimeSinceStartup / 60f:0.0} min in ----");
            // Shifting by 20 gives whole MB, truncated: 5,767,168 bytes shows as 5.
            Plugin.Log.LogInfo($"[mem] mono heap {GC.GetTotalMemory(false) >> 20} MB, Unity allocated {Profiler.GetTotalAllocatedMemoryLong() >> 20} MB, reserved {Profiler.GetTotalReservedMemoryLong() >> 20} MB, graphics {Profiler.GetAllocatedMemoryForGraphicsDriver() >> 20} MB");

            var counts = new Dictionary<string, int>();
            foreach (var type in Kinds)
            {
                var objects = Resources.FindObjectsOfTypeAll(type);
                long bytes = 0;
                var names = new Dictionary<string, int>();
                foreach (var o in objects)
                {
                    // This skips destroyed objects that Unity compares equal to null, yet
                    // objects.Length below still includes them.
                    if (o == null) continue;
                    // GameObjects are counted but not sized, so their line always shows 0 MB.
                    if (type != typeof(GameObject)) bytes += Profiler.GetRuntimeMemorySizeLong(o);
                    var n = string.IsNullOrEmpty(o.name) ? "(no name)" : o.name;
                    names[n] = names.TryGetValue(n, out var c) ? c + 1 : 1;
                    // The value is the running count so far, so the last write for a name leaves
                    // its final count in this kind.
                    counts[type.Name + ":" + n] = names[n];
                }
                var top = string.Join(", ", names.OrderByDescending(p => p.Value).Take(8).Select(p => $"{p.Key} x{p.Value}"));
                Plugin.Log.LogInfo($"[mem] {type.Name}: {objects.Length}, {bytes >> 20} MB - most: {top}");
            }

            // Against the last report, to see what is growing.
            if (last != null)
            {
                // A key absent from the last report counts from zero. Names that shrank or
                // vanished never appear, since only current keys are walked.
                var grown = counts.Select(p => (p.Key, d: p.Value - (last.TryGetValue(p.Key, out var o) ? o : 0))).Where(p => p.d > 0).OrderByDescending(p => p.d).Take(15);
                Plugin.Log.LogInfo("[mem] grew since the last: " + string.Join(", ", grown.Select(p => $"{p.Key} +{p.d}")));
            }
            // The whole map is replaced, so the first report after start has nothing to compare
            // against.
            last = counts;
            CommandConsole.Log("Memory report written to the log");
        }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Command
        {
            private static void Postfix()
            {
                // Failures are logged rather than thrown, so the game's own command setup still
                // completes.
                try { CommandConsole.AddCommand("hnr-mem", _ => Report(), false); }
                catch (Exception e) { Plugin.Log.LogWarning("[mem] console: " + e.Message); }
            }
        }
    }
}
