using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Starts and continues a character's run in a gamemode: the character's own trinket is put into
    /// the mode's pick list for the run and taken out again afterwards, so the mode keeps the picks
    /// the player made for itself.
    /// </summary>
    internal static class HNRStart
    {
        /// <summary>Names of the campaign gamemodes (compared ignoring case). When empty, only the
        /// mode named "campaign" counts as one.</summary>
        internal static readonly HashSet<string> CampaignModes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Looked up by name through reflection; when the method is not found this is null and the
        /// deletes below are skipped without a word.
        /// </summary>
        private static readonly MethodInfo DeleteSave = AccessTools.Method(typeof(CL_SaveManager), "DeleteSessionSave");
        private static readonly FieldInfo BaseGamemode = AccessTools.Field(typeof(CL_GameManager), "baseGamemode");

        /// <summary>The mode whose picks are restored after the fresh start, and the player's own
        /// trinkets to put back (without ours).</summary>
        private static string restoreMode;
        /// <summary>
        /// Null while nothing is pending; restoreMode being non-null is what tells the fresh-start
        /// patch that Start or Continue has already set the picks up.
        /// </summary>
        private static List<string> restoreTrinkets;

        /// <summary>The session flag that records which character a saved world belongs to.</summary>
        internal const string WhoFlag = "hnr-who";

        /// <summary>The mode and the character of the world being played now.</summary>
        internal static M_Gamemode ActiveMode;
        internal static HNRCharacters.Character ActiveWho;

        /// <summary>Deletes the session saves of every mode the current run may have been saved under,
        /// and disarms any pending load.</summary>
        internal static void ForgetRun()
        {
            // A set, so a mode reached through more than one of the sources below is deleted once;
            // the hard-mode flag is part of the key, so both forms of a name are kept apart.
            var modeNames = new HashSet<(string, bool)>();
            void Remember(M_Gamemode m)
            {
                if (m == null) return;
                modeNames.Add((m.gamemodeName, m.IsHardMode()));

                // A world can be saved under another form of the mode's name: forget under both.
                try { modeNames.Add((m.GetGamemodeName(false), m.IsHardMode())); }
                catch { }
            }

            // Each source is read in its own try so that a failure in one still lets the others be
            // forgotten.
            try
            {
                // The mode the run has been played under, as the saving code spells it.
                if (CL_GameManager.gMan != null
                    && CL_GameManager.GetBaseGamemode() != null
                    && CL_GameManager.gamemode != null)
                    modeNames.Add((CL_GameManager.GetGamemodeName(false), CL_GameManager.IsHardmode()));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hnr] forget run (main mode): {e.Message}"); }

            // And every mode the character has touched: the current one, the active one and the base one.
            foreach (M_Gamemode m in new[] { CL_GameManager.gamemode, ActiveMode,
                     CL_GameManager.gMan != null ? CL_GameManager.GetBaseGamemode() : null })
                Remember(m);

            // Empty names are skipped rather than handed to the delete; a failing delete is logged
            // and the rest still run.
            foreach (var (mode, hardmode) in modeNames)
                if (!string.IsNullOrEmpty(mode))
                    try { DeleteSave?.Invoke(null, new object[] { mode, hardmode }); }
                    catch (Exception e) { Plugin.Log.LogWarning($"[hnr] forget run: {e.Message}"); }

            Plugin.Log.LogInfo(
                $"[hnr] run forgotten: {string.Join(", ", modeNames)}");

            // No file stands behind the run any more: arm no load.
            CL_SaveManager.isSavedRun = false;
            // Cleared after the deletes so that no load is armed for a session file that is now
            // gone.
            CL_SaveManager.loadSessionSaveOnLoad = false;
        }

        /// <summary>Whether a mode has a session save the game itself would offer to continue.</summary>
        internal static bool HasSave(M_Gamemode m)
        {
            try { return CL_SaveManager.SessionFileExists(m.gamemodeName, m.IsHardMode()); }
            catch { return false; }
        }

        /// <summary>A saved world of a character: its mode, its character, its area and when it was saved.</summary>
        internal sealed class Saved
        {
            internal M_Gamemode mode;
            internal HNRCharacters.Character who;
            internal string area;
            internal DateTime when;
        }

        /// <summary>Records the character of the current run in the session flags.</summary>
        internal static void MarkRun()
        {
            try
            {
                // The active character comes first; without one, the character is read off the
                // player object.
                string id = ActiveWho?.id ?? HNRCharacters.IdOf(ENT_Player.playerObject);
                if (!string.IsNullOrEmpty(id))
                    CL_GameManager.SetGameFlag(WhoFlag, true, id);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hnr] mark run: {e.Message}"); }
        }

        /// <summary>
        /// The world a character's earlier run has left saved for a mode, read off the session file
        /// itself: the character comes from the flag the run left, or, for an older world without
        /// it, from the character trinket among the player's perks.
        /// </summary>
        internal static Saved SavedRun(M_Gamemode m)
        {
            if (m == null) return null;
            try
            {
                // Built the way the session file is named: for example a hard "Campaign" becomes
                // "campaign-hardmode", read from Sessions/campaign-hardmode-save.session.
                string mode = m.gamemodeName.ToLower() + (m.IsHardMode() ? "-hardmode" : "");
                string path = Path.Combine(Application.persistentDataPath, "Sessions", mode + "-save.session");
                // With no file, no load is tried, so a missing save gives null rather than a
                // logged warning.
                if (!File.Exists(path)) return null;
                var save = CL_SaveManager.LoadSessionFromFile(mode);
                // Only version 2 saves are read; any other version counts as no saved run.
                if (save == null || save.version != 2) return null;
                string id = save.sessionFlags?.Find(f => f != null && f.name == WhoFlag)?.data;
                // An older world has no flag, so the character is worked out from the trinket
                // among the saved perks.
                if (string.IsNullOrEmpty(id))
                {
                    var player = save.playerSave?.playerData;
                    if (player != null)
                        id = HNRCharacters.IdOf(p => player.HasPerk(p));
                }
                var who = HNRCharacters.All.Find(c => c.id == id);
                // A save whose id matches no known character is not offered as that character's
                // run.
                if (who == null) return null;
                string area = "";
                // The area is optional: on failure or null it stays empty and the save is still
                // returned.
                try { area = CL_SaveManager.GetSessionArea(m.gamemodeName, m.IsHardMode()) ?? ""; } catch { }
                // The file's last write time stands for when the world was saved.
                return new Saved { mode = m, who = who, area = area, when = File.GetLastWriteTime(path) };
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[hnr] saved run of {m.gamemodeName}: {e.Message}");
                return null;
            }
        }

        /// <summary>Whether a mode is a campaign mode.</summary>
        internal static bool IsCampaign(M_Gamemode m)
        {
            if (m == null) return false;
            // With no configured names, "campaign" is matched after trimming and ignoring case;
            // once any name is configured, only those names count, with no trimming.
            if (CampaignModes.Count <= 0)
                return m.gamemodeName.Trim().Equals("campaign", StringComparison.OrdinalIgnoreCase);
            return CampaignModes.Contains(m.gamemodeName);
        }

        /// <summary>Whether a character is being played in a campaign mode.</summary>
        internal static bool CampaignRun => ActiveWho != null && IsCampaign(ActiveMode);

        /// <summary>On a fresh start of a mode: puts the character's trinket in for the start when it
        /// is the active character's mode, and restores the player's own picks afterwards. A normal
        /// run gets the characters' trinkets taken out of its picks.</summary>
        [HarmonyPatch(typeof(M_Gamemode), "StartFreshGamemode")]
        private static class RestorePatch
        {
            private static void Prefix()
            {
                try
                {
                    M_Gamemode g = CL_GameManager.gamemode;
                    Plugin.Log.LogInfo(
                        $"[hnr] fresh start: {(restoreMode != null ? "set up already" : "not set up")}, ours {ActiveMode?.GetGamemodeName(true) ?? "-"} as " +
                        $"{ActiveWho?.name ?? "-"}, now {g?.GetGamemodeName(true) ?? "-"}, picks [" +
                        string.Join(", ", (g != null ? StatManager.saveData.GetGamemodeTrinkets(g.GetGamemodeName(true)) : null) ?? new List<string>()) + "]");

                    // Start and Continue have already stored the player's picks; storing them
                    // again here would overwrite the saved list with the character's single
                    // trinket.
                    if (restoreMode != null) return; // already set up by Start or Continue

                    // Any other mode, or no active character, is treated as a normal run.
                    if (ActiveMode == null || ActiveWho == null || g == null || g.GetGamemodeName(true) != ActiveMode.GetGamemodeName(true))
                    {
                        // A normal run: no character trinkets among its picks.
                        if (g != null)
                        {
                            // The list is changed in place; nothing is saved here, so only this
                            // run's copy is cleaned unless the stats are saved later.
                            if (StatManager.saveData.GetGamemodeTrinkets(g.GetGamemodeName(true)) is { } held)
                                if (held.RemoveAll(MinerBuilder.IsCharacterTrinket) > 0)
                                    Plugin.Log.LogInfo("[hnr] a normal run: the characters' trinkets taken out of its picks");
                        }
                        return;
                    }
                    string mode = ActiveMode.GetGamemodeName(true);
                    restoreMode = mode;
                    // The player's picks are taken before they are overwritten, without character
                    // trinkets, so that none leak back on restore.
                    restoreTrinkets = PlayersOwn(mode);
                    StatManager.saveData.SetGamemodeTrinkets(mode, new List<string> { ActiveWho.trinket });
                    Plugin.Log.LogInfo($"[hnr] {mode} again, as {ActiveWho.name}");
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[hnr] restart: {e.Message}"); }
            }

            /// <summary>
            /// Runs after the fresh start has read the picks, so the player's own list goes back
            /// only once the character's trinket has done its work.
            /// </summary>
            private static void Postfix()
            {
                // The flag is set whether or not the picks were set up here, so every fresh
                // session of the character is tagged.
                if (ActiveWho != null) MarkRun();        // a fresh session needs the character flag again
                if (restoreMode == null) return;
                try { StatManager.saveData.SetGamemodeTrinkets(restoreMode, restoreTrinkets); }
                catch (Exception e) { Plugin.Log.LogWarning($"[hnr] restore trinkets: {e.Message}"); }
                // Cleared so that the next fresh start sets itself up again instead of returning
                // early.
                restoreMode = null;
                restoreTrinkets = null;
            }
        }

        /// <summary>The mode's own trinkets, without ours.</summary>
        private static List<string> PlayersOwn(string mode) =>
            (StatManager.saveData.GetGamemodeTrinkets(mode) ?? new List<string>())
                .FindAll(t => !MinerBuilder.IsCharacterTrinket(t));

        /// <summary>Takes every character trinket out of every mode's own pick list, saves the stats
        /// if any was removed, and returns how many were.</summary>
        internal static int Sweep()
        {
            int n = 0;
            try
            {
                var modes = StatManager.saveData?.gameModes;
                if (modes == null) return 0;
                foreach (StatManager.SaveData.GameModeData g in modes)
                    if (g?.activeTrinkets != null)
                        n += g.activeTrinkets.RemoveAll(MinerBuilder.IsCharacterTrinket);
                if (n > 0)
                {
                    // The stats are saved only when something was removed, so a sweep that finds
                    // nothing writes no file.
                    StatManager.instance?.SaveStats(true);
                    Plugin.Log.LogInfo($"[hnr] {n} character trinket(s) taken out of the modes' own picks");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hnr] sweep: {e.Message}"); }
            return n;
        }

        /// <summary>Ends the character's session.</summary>
        internal static void EndSession() { ActiveMode = null; ActiveWho = null; }

        /// <summary>Starts a new world of a mode as a character: the character's trinket as the only
        /// pick, any old session save of the mode deleted, then the mode's scene loaded.</summary>
        internal static void Start(M_Gamemode m, HNRCharacters.Character who)
        {
            // Applied before the character is stored, so the maze mode's choice also reaches the
            // flag and the trinket.
            who = AsSteve(m, who);
            ActiveMode = m;
            ActiveWho = who;
            string mode = m.GetGamemodeName(true);
            CL_GameManager.gamemode = m;
            // Set as well as the current mode, since ForgetRun and the save naming also read the
            // base mode.
            try { if (CL_GameManager.gMan != null) BaseGamemode?.SetValue(CL_GameManager.gMan, m); }
            catch { }
            // The mode's data has to exist before its trinket list can be read or set.
            StatManager.saveData.SetupGamemode(mode);
            restoreMode = mode;
            // Set up before the scene loads, so the fresh-start prefix sees restoreMode and leaves
            // the picks as they are.
            restoreTrinkets = PlayersOwn(mode);
            StatManager.saveData.SetGamemodeTrinkets(mode, new List<string> { who.trinket });
            // Any old save is deleted so that the new world cannot be continued from the earlier
            // run.
            try { DeleteSave?.Invoke(null, new object[] { m.gamemodeName, m.IsHardMode() }); }
            catch (Exception e) { Plugin.Log.LogWarning($"[hnr] delete save: {e.Message}"); }

            // A fresh world: nothing to load.
            CL_SaveManager.isSavedRun = false;
            CL_SaveManager.loadSessionSaveOnLoad = false;

            // Saved so that the single-trinket pick list is on disk before the scene loads.
            try { StatManager.instance?.SaveStats(true); }
            catch { }
            Plugin.Log.LogInfo($"[hnr] new world: {mode} as {who.name}");
            SceneManager.LoadScene(m.gamemodeScene);
        }

        /// <summary>In the maze mode every character is played as "steve" (when that character exists).</summary>
        internal static HNRCharacters.Character AsSteve(M_Gamemode m,
                HNRCharacters.Character who) =>
            !Maze.IsMode(m) ? who
            : (HNRCharacters.All.Find(c => c.id == "steve") ?? who);

        /// <summary>Continues a saved world: the character's trinket as the only pick, the session
        /// save armed to load, then the mode's scene loaded.</summary>
        internal static void Continue(Saved s)
        {
            // Written back into s, so the caller's Saved holds the character that is actually
            // played.
            s.who = AsSteve(s.mode, s.who);
            M_Gamemode m = s.mode;
            ActiveMode = m;
            ActiveWho = s.who;
            string mode = m.GetGamemodeName(true);
            CL_GameManager.gamemode = m;
            try { if (CL_GameManager.gMan != null) BaseGamemode?.SetValue(CL_GameManager.gMan, m); }
            catch { }
            StatManager.saveData.SetupGamemode(mode);
            restoreMode = mode;
            restoreTrinkets = PlayersOwn(mode);
            StatManager.saveData.SetGamemodeTrinkets(mode, new List<string> { s.who.trinket });
            // Armed so that the scene's load reads the session save; this is the one step that
            // differs from Start.
            CL_SaveManager.loadSessionSaveOnLoad = true;
            try { StatManager.instance?.SaveStats(true); }
            catch { }
            Plugin.Log.LogInfo($"[hnr] continuing: {mode} as {s.who.name}");
            SceneManager.LoadScene(m.gamemodeScene);
        }
    }
}
