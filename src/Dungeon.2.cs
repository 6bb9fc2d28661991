/*
 * Keeps one dungeon world, built on first entry, and lets the rest of the mod enter it and ask it
 * about items and attack strength, with fixed answers while no world exists. Harmony postfixes on
 * the game manager keep time frozen and audio paused while inside, and add console commands to
 * enter with a chosen theme and biome, to summon, and to move to a ring.
 */
using System;
using System.Globalization;
using DG.Tweening;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Rewired;

namespace HerobrineNotRemoved
{
    internal static class Dungeon
    {
        /// <summary>
        /// Kept after leaving, so later entries reuse the built world; Active and Dying also check
        /// inside, not just non-null.
        /// </summary>
        private static DungeonWorld world;
        internal static bool Active => world != null && world.inside;
        internal static DungeonWorld World => world;
        internal static bool Dying => world != null && world.inside && world.DeathPlaying;

        // True if the thing was kept, and the caller must not let it leave.
        internal static bool Vanish(Item it) => world != null && world.VanishLoose(it);
        /// <summary>
        /// Falls back to 1 when no world exists.
        /// </summary>
        internal static float AttackStrength => world != null ? world.Strength() : 1f;
        internal static void Drop(Item it) => world?.Throw(it);
        internal static bool HasOut(Predicate<Item> which) => world != null && world.HasOut(which);

        internal static bool CanEnter(out string why)
        {
            ENT_Player p = ENT_Player.playerObject; CL_GameManager gm = CL_GameManager.gMan;
            why = null;
            // Reasons are checked in order and only the first failing one is kept; a null reason
            // means entry is allowed.
            if (p == null || gm == null || !HnrMachines.Run || !MinerInv.Active) why = "Only in a Herobrine Not Removed run.";
            else if (Active) why = "Already inside.";
            else if (p.dead || gm.isPaused || SceneGuard.Active || KingDeath.Active || RhoScene.Frozen) why = "Not now.";
            return why == null;
        }

        internal static void Enter(string fracture = null)
        {
            if (!CanEnter(out string why)) { Plugin.Log.LogInfo("[dungeon] not entered: " + why); return; }
            // On any exception an existing world is sent Out(false), so a half-finished entry does
            // not leave it marked inside.
            try
            {
                if (world == null)
                {
                    GameObject go = new GameObject("HNR_Dungeon");
                    // The world object survives scene loads, which is what lets it be reused.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    world = go.AddComponent<DungeonWorld>();
                    // A failed build destroys the object and clears the field, so the next Enter
                    // builds from scratch.
                    if (!world.Build()) { UnityEngine.Object.Destroy(go); world = null; return; }
                }
                world.In(fracture);
            }
            catch (Exception e) { Plugin.Log.LogError("[dungeon] in: " + e); world?.Out(false); }
        }

        // While inside, the timescale is forced to zero every time the game changes it, and audio stays paused.
        [HarmonyPatch(typeof(CL_GameManager), "RefreshTimescale")]
        private static class TimescalePatch
        {
            /// <summary>
            /// Runs after the game's own timescale update, so while inside it overrides whatever
            /// the game just set.
            /// </summary>
            private static void Postfix() { if (Active) Time.timeScale = 0f; }
        }

        [HarmonyPatch(typeof(CL_GameManager), "UnPause")]
        private static class UnPausePatch
        {
            private static void Postfix() { if (Active) AudioListener.pause = true; }
        }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Commands
        {
            private static void Postfix()
            {
                try
                {
                    CommandConsole.AddCommand("hnr-dungeon", (Action<string[]>)(a =>
                    {
                        if (!Dungeon.CanEnter(out string why)) { CommandConsole.Log(why); return; }
                        // Missing arguments become null; these static fields are set before Enter
                        // so the world can read them.
                        DungeonWorld.AskedTheme = a != null && a.Length > 0 ? a[0] : null;
                        DungeonWorld.AskedBiome = a != null && a.Length > 1 ? a[1] : null;
                        // A fresh GUID makes each console entry's fracture label distinct.
                        Dungeon.Enter("console " + Guid.NewGuid().ToString("N"));
                    }), true);
                    CommandConsole.AddCommand("hnr-summon", (Action<string[]>)(a =>
                    {
                        if (world == null || !world.inside) { CommandConsole.Log("Not in the dungeon."); return; }
                        CommandConsole.Log(world.Summon(a != null && a.Length > 0 ? a[0] : ""));
                    }), true);
                    CommandConsole.AddCommand("hnr-ring", (Action<string[]>)(a =>
                    {
                        if (world == null || !world.inside) { CommandConsole.Log("Not in the dungeon."); return; }
                        // Parsed with the invariant culture so "2.5" works in any locale; a
                        // missing or unparsable argument gives 2.
                        CommandConsole.Log(world.ToRing(a != null && a.Length > 0 && float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float d) ? d : 2f));
                    }), true);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[dungeon] console: " + e.Message); }
            }
        }
    }
}
