using System;
using System.Globalization;
using DG.Tweening;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The Hex's dungeon: a separate world the climber steps into from a live run. While inside,
    /// the live game's time is held still and its audio stays paused.
    /// </summary>
    internal static class Dungeon
    {
        private static DungeonWorld world;

        /// <summary>
        /// Stepping out keeps the world, so this also needs the inside flag.
        /// </summary>
        internal static bool Active => world != null && world.inside;
        internal static DungeonWorld World => world;
        /// <summary>Inside, with the death scene playing.</summary>
        internal static bool Dying => world != null && world.inside && world.DeathPlaying;
        /// <summary>Busy doing that: dying or winning, either way the machines stand still.</summary>
        internal static bool Busy => world != null && world.inside && (world.DeathPlaying || world.Winning);
        /// <summary>Deletes a loose item inside the dungeon. Anywhere else, no.</summary>
        internal static bool Vanish(Item it) => world != null && world.VanishLoose(it);

        /// <summary>What a hit is worth down there.</summary>
        internal static float AttackStrength => world != null ? world.Strength() : 1f;

        /// <summary>Thrown into the dungeon's own world.</summary>
        internal static void Drop(Item it) => world?.Throw(it);

        /// <summary>Is a tool of that sort out in the dungeon's world?</summary>
        internal static bool HasOut(Predicate<Item> which) => world != null && world.HasOut(which);

        /// <summary>Only in a run, not already inside, alive and not paused or held by a scene.</summary>
        internal static bool CanEnter(out string why)
        {
            var p = ENT_Player.playerObject;
            var gm = CL_GameManager.gMan;
            why = null;
            // The run check comes first, so outside a run that reason wins even for a dead
            // climber.
            if (p == null || gm == null || !HnrMachines.Run || !MinerInv.Active) why = "Only in a Herobrine Not Removed run.";
            else if (Active) why = "Already inside.";
            else if (p.dead || gm.isPaused || SceneGuard.Active || KingDeath.Active || RhoScene.Frozen) why = "Not now.";
            return why == null;
        }

        /// <summary>Builds the dungeon world once, then steps into it. fracture = where it puts you.</summary>
        internal static void Enter(string fracture = null)
        {
            if (!CanEnter(out var why)) { Plugin.Log.LogInfo("[dungeon] not entered: " + why); return; }
            try
            {
                if (world == null)
                {
                    var go = new GameObject("HNR_Dungeon");
                    // The world outlives scene loads and is built only once; later entries reuse
                    // it.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    world = go.AddComponent<DungeonWorld>();
                    // A failed build leaves nothing behind, so the next Enter tries a fresh build
                    // instead of reusing a half-made world.
                    if (!world.Build()) { UnityEngine.Object.Destroy(go); world = null; return; }
                }
                world.In(fracture);
            }
            catch (Exception ex) { Plugin.Log.LogError("[dungeon] in: " + ex); world?.Out(false); }
        }

        // ---- The seams --------------------------------------------------------------
        [HarmonyPatch(typeof(CL_GameManager), "RefreshTimescale")]
        private static class TimescalePatch { private static void Postfix() { if (Active) Time.timeScale = 0f; } }

        /// <summary>
        /// Unpausing would start the audio again, so while inside it is paused again after the
        /// game's own unpause has run.
        /// </summary>
        [HarmonyPatch(typeof(CL_GameManager), "UnPause")]
        private static class UnPausePatch { private static void Postfix() { if (Active) AudioListener.pause = true; } }

        // Console commands, added once per scene load: "hnr-dungeon [theme] [biome]" to play one,
        // "hnr-summon ..." for a spawn, "hnr-ring [metres]" for a ring, "hnr-hex" for a Hex.
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Commands
        {
            private static void Postfix()
            {
                // If one registration throws, the ones before it stay and the rest are skipped,
                // with only a warning.
                try
                {
                    CommandConsole.AddCommand("hnr-dungeon", new Action<string[]>(a =>
                    {
                        // Checked here as well so the reason shows in the console; Enter only
                        // writes it to the plugin log.
                        if (!CanEnter(out var why)) { CommandConsole.Log(why); return; }
                        // Missing arguments leave these null. They are set only once entry is
                        // allowed.
                        DungeonWorld.AskedTheme = (a != null && a.Length > 0) ? a[0] : null;
                        DungeonWorld.AskedBiome = (a != null && a.Length > 1) ? a[1] : null;
                        // Each console entry gets its own fracture: a new Guid in "N" form, 32 hex
                        // digits with no dashes.
                        Enter("console " + Guid.NewGuid().ToString("N"));
                    }), true);

                    CommandConsole.AddCommand("hnr-summon", new Action<string[]>(a =>
                    {
                        if (world == null || !world.inside) { CommandConsole.Log("Not in the dungeon."); return; }
                        CommandConsole.Log(world.Summon(a != null && a.Length > 0 ? a[0] : ""));
                    }), true);

                    CommandConsole.AddCommand("hnr-ring", new Action<string[]>(a =>
                    {
                        if (world == null || !world.inside) { CommandConsole.Log("Not in the dungeon."); return; }
                        float m = 2f;
                        // Defaults to 2 metres. Invariant culture makes "2.5" parse the same in
                        // every locale, and text that won't parse keeps the 2.
                        if (a != null && a.Length > 0 && float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) m = d;
                        CommandConsole.Log(world.ToRing(m));
                    }), true);

                    CommandConsole.AddCommand("hnr-hex", new Action<string[]>(a =>
                    {
                        var p = ENT_Player.playerObject;
                        var c = Camera.main;
                        // Inside, the dungeon picks the spot. Outside, the Hex appears 2 m in
                        // front of the camera.
                        if (world != null && world.inside) { CommandConsole.Log(world.SpawnHex(world.HexFront())); return; }
                        if (p == null || c == null) { CommandConsole.Log("No climber."); return; }
                        ArchieHexBody.Spawn(c.transform.position + c.transform.forward * 2f, p);
                        CommandConsole.Log("Hex.");
                    }), true);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[dungeon] console: " + ex.Message); }
            }
        }
    }
}
