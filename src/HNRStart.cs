using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>Starts and continues game modes under one of the mod's characters: the character's
    /// trinket stands in the mode's picks while the run is set up, and the player's own picks are
    /// handed back afterwards.</summary>
    internal static class HNRStart
    {
        /// <summary>The mode the mod started, if any.</summary>
        internal static M_Gamemode ActiveMode;
        private static string restoreMode;
        private static List<string> restoreTrinkets;
        /// <summary>The session flag that records which character a saved run belongs to.</summary>
        internal const string WhoFlag = "hnr-who";
        /// <summary>The character of the run being played.</summary>
        internal static HNRCharacters.Character ActiveWho;
        /// <summary>The game's own delete of a session save.</summary>
        private static readonly MethodInfo DeleteSave = AccessTools.Method(typeof(CL_SaveManager), "DeleteSessionSave");
        private static readonly FieldInfo BaseGamemode = AccessTools.Field(typeof(CL_GameManager), "baseGamemode");

        /// <summary>A saved run found on disk: its mode, its character, its area and when it was saved.</summary>
        internal sealed class Saved { internal M_Gamemode mode; internal HNRCharacters.Character who; internal string area; internal DateTime when; }

        /// <summary>The saved run of a mode, if it belongs to one of the characters: the session flag
        /// names the character, and without it the player's perks in the save do.</summary>
        internal static Saved SavedRun(M_Gamemode m)
        {
            if (m == null) return null;
            try
            {
                // Cheap first: the save is only read when its file exists.
                var id = m.gamemodeName.ToLower() ?? "";
                if (!System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, "Sessions", id + "-save.session"))) return null;
                var save = CL_SaveManager.LoadSessionFromFile(id);
                // Only version 2 saves are read; any other version counts as no saved run.
                if (save == null || save.version != 2) return null;
                // The session flag first, then the player's perks.
                string who = null;
                var flagData = save.sessionFlags?.Find((CL_GameManager.SessionFlag f) => f?.name == WhoFlag);
                // An empty flag counts as no flag, so the perks decide.
                if (flagData != null && !string.IsNullOrEmpty(flagData.data)) who = flagData.data;
                if (who == null)
                {
                    var data = save.playerSave?.playerData;
                    if (data != null)
                        who = HNRCharacters.IdOf((string p) => data.HasPerk(p));
                }
                var character = HNRCharacters.All.Find((HNRCharacters.Character c) => c.id == who);
                // This also covers who being null: a save that names no known character is not one
                // of the mod's runs.
                if (character == null) return null;
                string area = "";
                try { area = CL_SaveManager.GetSessionArea(m.gamemodeName) ?? ""; } catch { /* no area to read */ }
                return new Saved { mode = m, who = character, area = area, when = System.IO.File.GetLastWriteTime(System.IO.Path.Combine(Application.persistentDataPath, "Sessions", id + "-save.session")) };
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[hnr] saved run of {m.gamemodeName}: {ex.Message}"); return null; }
        }

        /// <summary>Deletes every saved session that belongs to one of the characters; every other
        /// save, and every save that can't be read, is kept.</summary>
        internal static int ForgetSavedRuns()
        {
            int removed = 0;
            try
            {
                // The folder itself, not the game's list of saves.
                var dir = System.IO.Path.Combine(Application.persistentDataPath, "Sessions");
                if (!System.IO.Directory.Exists(dir)) return 0;
                foreach (var file in System.IO.Directory.GetFiles(dir, "*-save.session"))
                {
                    // Each file has its own catch, so one bad file doesn't stop the rest from
                    // being checked.
                    try
                    {
                        var name = System.IO.Path.GetFileName(file);
                        // This strips the fixed suffix, so "campaign-save.session" gives
                        // "campaign".
                        var def = name.Substring(0, name.Length - "-save.session".Length);
                        var save = CL_SaveManager.LoadSessionFromFile(def);
                        // An unreadable save is kept.
                        if (save == null) continue;
                        // The session flag first, then the player's perks.
                        string who = null;
                        var flagData = save.sessionFlags?.Find((CL_GameManager.SessionFlag f) => f?.name == WhoFlag);
                        if (flagData != null && !string.IsNullOrEmpty(flagData.data)) who = flagData.data;
                        if (who == null)
                        {
                            var data = save.playerSave?.playerData;
                            if (data != null)
                                who = HNRCharacters.IdOf((string p) => data.HasPerk(p));
                        }
                        // Saves that belong to no character are kept.
                        if (HNRCharacters.All.Find((HNRCharacters.Character c) => c.id == who) == null) continue;

                        System.IO.File.Delete(file);
                        removed++;
                        Plugin.Log.LogInfo($"[hnr] reset: the saved run {def} ({who}) gone");
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning($"[hnr] reset: a saved run: {ex.Message}"); }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[hnr] reset: the saved runs: {ex.Message}"); }
            return removed;
        }

        /// <summary>Which modes count as the campaign: while the set is empty, the mode named
        /// "campaign" alone.</summary>
        internal static readonly HashSet<string> CampaignModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static bool IsCampaign(M_Gamemode m)
        {
            if (m == null) return false;
            // A non-empty set replaces the name test entirely. Set lookups ignore case but not
            // surrounding spaces, while the name test trims first.
            return CampaignModes.Count > 0 ? CampaignModes.Contains(m.gamemodeName) : m.gamemodeName.Trim().Equals("campaign", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True while a character plays a campaign mode.</summary>
        internal static bool CampaignRun => ActiveWho != null && IsCampaign(ActiveMode);

        /// <summary>
        /// restoreMode and restoreTrinkets are left alone here; Postfix clears them.
        /// </summary>
        internal static void EndSession() { ActiveMode = null; ActiveWho = null; }

        /// <summary>Takes every character's trinket out of the modes' own pick lists.</summary>
        internal static int Sweep()
        {
            int n = 0;
            try
            {
                var data = StatManager.saveData?.gameModes;
                if (data == null) return 0;
                foreach (var g in data)
                    if (g?.activeTrinkets != null) n += g.activeTrinkets.RemoveAll(MinerBuilder.IsCharacterTrinket);
                if (n > 0) { StatManager.instance?.SaveStats(true); Plugin.Log.LogInfo($"[hnr] {n} character trinket(s) taken out of the modes' own picks"); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[hnr] sweep: {ex.Message}"); }
            return n;
        }

        /// <summary>The mode's picks without any character's trinket: the player's own choices.</summary>

        private static List<string> PlayersOwn(string mode)
        {
            // A mode with no picks yields an empty list. FindAll returns a new list, so the copy
            // is unaffected when the mode's picks are replaced.
            var t = StatManager.saveData.GetGamemodeTrinkets(mode) ?? new List<string>();
            return t.FindAll((string tr) => !MinerBuilder.IsCharacterTrinket(tr));
        }

        internal static void Start(M_Gamemode m, HNRCharacters.Character who)
        {
            // Steve is swapped in first, so in the maze ActiveWho and the trinket put in the picks
            // both belong to Steve.
            who = AsSteve(m, who);
            ActiveMode = m;
            ActiveWho = who;
            string resource = m.GetGamemodeName(true);
            CL_GameManager.gamemode = m;
            // gMan is null outside a running game, and BaseGamemode is null if the field can't be
            // found; either way this step is skipped.
            try { if (CL_GameManager.gMan != null) BaseGamemode?.SetValue(CL_GameManager.gMan, m); }
            catch { }
            // This runs before the picks are read and replaced, in both Start and Continue.
            StatManager.saveData.SetupGamemode(resource);
            restoreMode = resource;
            // The player's picks are copied before the next line overwrites them; after that swap
            // they could only be read back as the character's trinket, and the player's own
            // choices would be lost.
            restoreTrinkets = PlayersOwn(resource);
            StatManager.saveData.SetGamemodeTrinkets(resource, new List<string> { who.trinket });
            // A new world discards any existing save of the mode, and the two flags below stop the
            // scene load from resuming it.
            try { DeleteSave?.Invoke(null, new object[] { m.gamemodeName, false }); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[hnr] delete save: {ex.Message}"); }
            CL_SaveManager.isSavedRun = false;
            CL_SaveManager.loadSessionSaveOnLoad = false;
            try { StatManager.instance?.SaveStats(true); }
            catch { }
            Plugin.Log.LogInfo($"[hnr] new world: {resource} as {who.name}");
            UnityEngine.SceneManagement.SceneManager.LoadScene(m.gamemodeScene);
        }

        /// <summary>In the maze the character is always Steve, when Steve is known; every other mode
        /// keeps the character it was given.</summary>
        internal static HNRCharacters.Character AsSteve(M_Gamemode m, HNRCharacters.Character who)
        {
            if (!Maze.IsMode(m)) return who;
            // If no character has the id "steve", the given character is kept.
            var steve = HNRCharacters.All.Find((HNRCharacters.Character c) => c.id == "steve");
            return steve ?? who;
        }

        /// <summary>Continues a saved run under its character, loading the session save on load.</summary>
        internal static void Continue(Saved s)
        {
            s.who = AsSteve(s.mode, s.who);
            M_Gamemode m = s.mode;
            ActiveMode = m;
            ActiveWho = s.who;
            string resource = m.GetGamemodeName(true);
            CL_GameManager.gamemode = m;
            try { if (CL_GameManager.gMan != null) BaseGamemode?.SetValue(CL_GameManager.gMan, m); }
            catch { }
            StatManager.saveData.SetupGamemode(resource);
            restoreMode = resource;
            restoreTrinkets = PlayersOwn(resource);
            StatManager.saveData.SetGamemodeTrinkets(resource, new List<string> { s.who.trinket });
            // The save is kept and loaded when the scene loads. Unlike Start, nothing is deleted
            // here.
            CL_SaveManager.loadSessionSaveOnLoad = true;
            try { StatManager.instance?.SaveStats(true); }
            catch { }
            Plugin.Log.LogInfo($"[hnr] continuing: {resource} as {s.who.name}");
            UnityEngine.SceneManagement.SceneManager.LoadScene(m.gamemodeScene);
        }

        /// <summary>Deletes the current run's session save under every name the game may file it
        /// under, and marks the run as not saved.</summary>
        internal static void ForgetRun()
        {
            // The set drops duplicate names, so each name the run may be saved under is deleted
            // once.
            var names = new HashSet<(string, bool)>();
            // This name is read only when the game manager, its base mode and the current mode all
            // exist.
            try { if (CL_GameManager.gMan != null && CL_GameManager.GetBaseGamemode() != null && CL_GameManager.gamemode != null) names.Add((CL_GameManager.GetGamemodeName(false, true), false)); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[hnr] forget run (main mode): {ex.Message}"); }
            foreach (var m in new[] { CL_GameManager.gamemode, ActiveMode, CL_GameManager.gMan != null ? CL_GameManager.GetBaseGamemode() : null } )
            {
                if (m == null) continue;
                names.Add((m.gamemodeName, false));
                try { names.Add((m.GetGamemodeName(false), false)); } catch { }
            }
            foreach (var (name, workshop) in names)
            {
                // Empty names are skipped; the game is never asked to delete them.
                if (string.IsNullOrEmpty(name)) continue;
                try { DeleteSave?.Invoke(null, new object[] { name, workshop }); }
                catch (Exception ex) { Plugin.Log.LogWarning($"[hnr] forget run: {ex.Message}"); }
            }
            Plugin.Log.LogInfo($"[hnr] run forgotten: {string.Join(", ", names)}");
            CL_SaveManager.isSavedRun = false;
            CL_SaveManager.loadSessionSaveOnLoad = false;
        }

        /// <summary>Whether the game has a session save for this mode.</summary>
        internal static bool HasSave(M_Gamemode m)
        {
            // A failing check counts as no save.
            try { return CL_SaveManager.SessionFileExists(m.gamemodeName, false); }
            catch { return false; }
        }

        /// <summary>Records the run's character in the session flag.</summary>
        internal static void MarkRun()
        {
            try
            {
                // The active character, or else whichever character the player object is.
                string id = ActiveWho?.id ?? HNRCharacters.IdOf(ENT_Player.playerObject);
                if (!string.IsNullOrEmpty(id)) CL_GameManager.SetGameFlag(WhoFlag, true, id);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[hnr] mark run: {ex.Message}"); }
        }

        /// <summary>On a fresh start of the mod's own mode the character's trinket stands in the picks
        /// and the player's picks are handed back afterwards; any other run has the characters'
        /// trinkets taken out of its picks.</summary>
        [HarmonyPatch(typeof(M_Gamemode), nameof(M_Gamemode.StartFreshGamemode))]
        private static class RestorePatch
        {
            private static void Prefix()
            {
                try
                {
                    var m = CL_GameManager.gamemode;
                    Plugin.Log.LogInfo($"[hnr] fresh start: {(restoreMode != null ? "set up already" : "not set up")}, ours {ActiveMode?.GetGamemodeName(true) ?? "-"} as {ActiveWho?.name ?? "-"}, now {m?.GetGamemodeName(true) ?? "-"}, picks [{string.Join(", ", m != null ? StatManager.saveData.GetGamemodeTrinkets(m.GetGamemodeName(true)) ?? new List<string>() : new List<string>() as IList<string>)}]");
                    // A set restoreMode means Start or Continue already swapped the picks.
                    // Swapping again would replace restoreTrinkets with an empty list, and the
                    // player's picks would never come back.
                    if (restoreMode != null) return; // set up already
                    // Any mismatch between the mod's mode and the starting mode counts as a normal
                    // run, including the case where the mod started nothing.
                    if (ActiveMode == null || ActiveWho == null || m == null || m.GetGamemodeName(true) != ActiveMode.GetGamemodeName(true))
                    {
                        // A normal run: no character stands in its picks.
                        if (m != null)
                        {
                            var list = StatManager.saveData.GetGamemodeTrinkets(m.GetGamemodeName(true));
                            if (list != null && list.RemoveAll(MinerBuilder.IsCharacterTrinket) > 0)
                                Plugin.Log.LogInfo($"[hnr] a normal run: the characters' trinkets taken out of its picks");
                        }
                        return;
                    }
                    // The same mode started again after an earlier Postfix cleared restoreMode,
                    // such as a restart, gets the character's trinket again.
                    string mode = ActiveMode.GetGamemodeName(true);
                    restoreMode = mode;
                    restoreTrinkets = PlayersOwn(mode);
                    StatManager.saveData.SetGamemodeTrinkets(mode, new List<string> { ActiveWho.trinket });
                    Plugin.Log.LogInfo($"[hnr] {mode} again, as {ActiveWho.name}");
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"[hnr] restart: {ex.Message}"); }
            }

            private static void Postfix()
            {
                // This runs after the game's fresh start, so the character flag lands in the new
                // session. It is written even when no picks were swapped.
                if (ActiveWho != null) MarkRun();
                if (restoreMode == null) return;
                try { StatManager.saveData.SetGamemodeTrinkets(restoreMode, restoreTrinkets); }
                catch (Exception ex) { Plugin.Log.LogWarning($"[hnr] restore trinkets: {ex.Message}"); }
                // This is cleared even when the restore failed, so the next start sets up again
                // instead of returning early.
                restoreMode = null;
                restoreTrinkets = null;
            }
        }
    }
}
