using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Hardcore is a run you choose. It is kept as a game flag on the run, so it
    // comes back with the run; a run without the flag is not a Hardcore run.
    internal static class RunMode
    {
        private const string Flag = "hnr-mode";
        private const string HardValue = "hardcore";

        /// <summary>
        /// Everything that hurts costs half again, so 10 damage becomes 15.
        /// </summary>
        internal const float HurtTaken = 1.5f;     // everything that hurts you costs half again
        internal const float BossHarm = 0.5f;
        internal const float HoldsGone = 0.6f;

        internal static readonly MCEffect Doomed = new MCEffect
        {
            id = "hardcore", name = "Hardcore", about = new[] { "Doomed." },
            iconFile = Path.Combine("..", "hnr", "mode", "effect_hardcore.png"), harmful = true,
        };

        internal static bool ChosenHard;
        internal static bool? ForRun;

        // Answered once per frame; the flag is read again only on a new frame.
        internal static bool Hard
        {
            get
            {
                // The answer is kept for the frame, so the flag is read at most once per frame
                // however often this is asked.
                int f = Time.frameCount;
                if (f == hardFrame) return hardIs;
                hardFrame = f;
                // The cached answer is cleared first, so every early return below is also
                // remembered as false for the rest of the frame.
                hardIs = false;
                // Outside a run or inside the Maze it is never Hardcore, even when the run carries
                // the flag.
                if (!HnrMachines.Run || Maze.Inside) return false;
                if (ForRun == true) return hardIs = true;

                bool hard = false;
                // A failing flag read counts as not Hardcore.
                try { hard = CL_GameManager.GetGameFlag(Flag)?.data == HardValue; }
                catch { }
                // Once the flag has been seen, ForRun latches true and later frames skip the flag
                // read. An explicit false is never overwritten.
                if (hard && ForRun == null) ForRun = true;
                return hardIs = hard;
            }
        }
        private static int hardFrame = -1;
        private static bool hardIs;

        internal static void Begin()
        {
            // This forces the next read of Hard to look again, even in the same frame.
            hardFrame = -1;
            // The flag is written only for a run chosen as Hardcore, and no flag is ever removed
            // here.
            if (ForRun != true) return;
            try { CL_GameManager.SetGameFlag(Flag, true, HardValue, false, false); }
            catch (Exception e) { Plugin.Log.LogWarning("[mode] flag: " + e.Message); }
            Plugin.Log.LogInfo("[mode] a Hardcore run");
        }


        // The list of worn effects with this mod's own added. Kept apart - the
        // game's own list is never touched - and built again only when what it
        // is made of changes.
        private static List<MCEffect> withBase;
        private static List<MCEffect> with;
        private static bool withHard, withSick, withSpared;
        private static MCEffect withBlessed;
        private static bool withGold;
        internal static List<MCEffect> Worn(List<MCEffect> own, bool spared = false, MCEffect blessed = null)
        {
            bool hard = Hard, sick = WitherCurse.On, gold = GoldenSign.On;
            // With nothing to add, the game's own list is returned as it is.
            if (!hard && !sick && !gold && blessed == null) return own;
            // The copy is rebuilt when the game hands over a different list or any input changes.
            // Otherwise the same copy is returned every time.
            if (!ReferenceEquals(withBase, own) || with == null
                || withHard != hard || withSick != sick || withSpared != spared
                || !ReferenceEquals(withBlessed, blessed) || withGold != gold)
            {
                with = new List<MCEffect>(own);
                if (gold) with.Add(GoldenSign.Effect);
                withGold = gold;
                if (blessed != null) with.Add(blessed);
                withBlessed = blessed;
                if (sick) with.Add(spared ? WitherCurse.Immune : WitherCurse.Effect);
                withSpared = spared;
                // Hardcore always goes last, after gold, blessed and sickness.
                if (hard) with.Add(Doomed);
                withBase = own; withHard = hard; withSick = sick;
            }
            return with;
        }

        // Only what hurts the player, and not the wither sickness, which is told
        // apart by the tag it carries.
        [HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.Damage))]
        private static class DamagePatch
        {
            /// <summary>
            /// This runs first, so later prefixes see the raised amount.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ENT_Player __instance, Damageable.DamageInfo info)
            {
                // Zero or negative amounts are left as they are.
                if (info == null || info.amount <= 0f) return;
                if (__instance != ENT_Player.playerObject || !Hard) return;
                if (info.tags != null && info.tags.Contains("hnr_wither_sickness")) return;
                info.amount *= HurtTaken;
            }
        }
    }
}
