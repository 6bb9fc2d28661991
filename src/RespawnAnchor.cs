using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The respawn anchor: the save terminal's backup made the mod's own (AnchorWindow runs it on the
    /// terminal's window, put there by the patches below). Anchoring keeps the body as it stands at
    /// that terminal - where, its health, what it carries - and the next death brings it back there
    /// once, as it was kept; what it carried when it died is lost. A terminal anchors only once a
    /// run. The anchor lives in a game flag, so it goes with the run's saves, and anchoring also makes
    /// the run's last session: leaving the run where it cannot be saved comes back at the anchor,
    /// which is then spent.
    /// </summary>
    internal static class RespawnAnchor
    {
        private const string Flag = "hnr-anchor";

        /// <summary>An anchor: the terminal, the game time it was set at, and the body as kept.</summary>
        [Serializable]
        internal sealed class Anchor
        {
            public string terminal;
            public float setAt;
            public ENT_Player.SaveData body;
        }

        [Serializable]
        private sealed class State
        {
            public Anchor current;
            public List<string> used = new List<string>();
        }

        private static State state = new State();
        private static string readData;
        // The items of the kept body, made once per anchor for Carrying.
        private static List<Item> kept;

        internal static string Dir => Path.Combine(HNRMenu.Dir, "anchor");
        internal static Sprite Picture, IconSet, IconSetOpen;
        /// <summary>The swirl's frames (swirl_0.png, swirl_1.png...), or null when there are none.</summary>
        internal static Sprite[] Swirl;
        internal static AudioClip[] Charge = new AudioClip[0], SetSpawn = new AudioClip[0];
        private static bool artLoaded;

        private static readonly AccessTools.FieldRef<CL_GameManager, bool> Reviving =
            AccessTools.FieldRefAccess<CL_GameManager, bool>("reviving");

        /// <summary>Reads the run's anchor from its flag; the art and the sounds load the first time.</summary>
        internal static void Load()
        {
            Read();
            if (artLoaded) return;
            artLoaded = true;
            Picture = SpriteOf("picture.png");
            IconSet = SpriteOf("icon_set.png");
            IconSetOpen = SpriteOf("icon_set_open.png");
            var frames = new List<Sprite>();
            Torch.LoadFrames(frames, Dir, "swirl_");
            Swirl = frames.Count > 0 ? frames.ToArray() : null;
            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(Drowned.Clips(Dir, "charge", 4, c => Charge = c));
                Plugin.Instance.StartCoroutine(Drowned.Clips(Dir, "set", 4, c => SetSpawn = c));
            }
        }

        private static Sprite SpriteOf(string file)
        {
            Texture2D t = MinerPickaxe.Load(Path.Combine(Dir, file));
            return t == null ? null : Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>The anchor held now, or null when there is none (or it is spent).</summary>
        internal static Anchor Current { get { Read(); return state.current; } }

        /// <summary>The anchor held at this terminal, or null.</summary>
        internal static Anchor At(string terminal)
        {
            Read();
            return state.current != null && state.current.terminal == terminal ? state.current : null;
        }

        /// <summary>This terminal has anchored a body this run already.</summary>
        internal static bool UsedAt(string terminal) { Read(); return state.used.Contains(terminal); }

        /// <summary>One clip of a set at random, or null for an empty set.</summary>
        internal static AudioClip Any(AudioClip[] set) =>
            set != null && set.Length > 0 ? set[UnityEngine.Random.Range(0, set.Length)] : null;

        /// <summary>A death now comes back at the anchor instead of ending the run.</summary>
        internal static bool WillRevive
        {
            get
            {
                ENT_Player pl = ENT_Player.playerObject;
                return ModToggle.On && pl != null && Current != null && Current.body != null;
            }
        }

        /// <summary>
        /// Anchors the player's body to the terminal as it is now, replacing an earlier anchor; the
        /// terminal is used up for the run. The run's last session is made here too.
        /// </summary>
        internal static void Set(string terminal)
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null || string.IsNullOrEmpty(terminal)) return;
            Read();
            float now = CL_GameManager.gMan != null ? CL_GameManager.gMan.GetGameTime() : 0f;
            state.current = new Anchor { terminal = terminal, setAt = now, body = ENT_Player.SaveData.GetSave(pl) };
            if (!state.used.Contains(terminal)) state.used.Add(terminal);
            Write();
            try { CL_SaveManager.instance?.SaveSession(false, true, true, "anchor", true); }
            catch (Exception e) { Plugin.Log.LogWarning("[anchor] session: " + e.Message); }
            Plugin.Log.LogInfo("[anchor] body anchored at " + terminal + " carrying " + state.current.body.inventory.Count + " item(s)");
        }

        /// <summary>
        /// Whether the kept body carries an item that matches: it comes back with the body, so it
        /// still counts as the player's.
        /// </summary>
        internal static bool Carrying(Predicate<Item> match)
        {
            Anchor a = Current;
            if (a?.body?.inventory == null || match == null) return false;
            if (kept == null)
            {
                kept = new List<Item>();
                foreach (string s in a.body.inventory)
                {
                    // An item that no longer reads is left out rather than failing the search.
                    try { Item it = Item.CreateFromSaveInfo(JsonUtility.FromJson<SaveableInfo>(s)); if (it != null) kept.Add(it); }
                    catch (Exception e) { Plugin.Log.LogWarning("[anchor] kept item: " + e.Message); }
                }
            }
            return kept.Exists(match);
        }

        // The flag is read again only when its text has changed (a new anchor, a loaded save).
        private static void Read()
        {
            string data = null;
            try { data = CL_GameManager.GetGameFlag(Flag)?.data; } catch { }
            if (data == readData && state != null) return;
            readData = data;
            kept = null;
            state = null;
            if (!string.IsNullOrEmpty(data))
                try { state = JsonUtility.FromJson<State>(data); }
                catch (Exception e) { Plugin.Log.LogWarning("[anchor] unreadable: " + e.Message); }
            state ??= new State();
            state.used ??= new List<string>();
            // The serializer writes an empty anchor for none, told apart by its missing terminal.
            if (state.current != null && string.IsNullOrEmpty(state.current.terminal)) state.current = null;
        }

        private static void Write()
        {
            string data = JsonUtility.ToJson(state);
            try { CL_GameManager.SetGameFlag(Flag, true, data, false, false); readData = data; kept = null; }
            catch (Exception e) { Plugin.Log.LogWarning("[anchor] flag: " + e.Message); }
        }

        // The anchor is spent, so the next death ends the run.
        private static void Spend()
        {
            Read();
            state.current = null;
            Write();
        }

        // The body comes back at the anchor: the revive overlay covers it, the body is put back as it
        // was kept (what it carried now is wiped), and the game's reviving state ends.
        private static IEnumerator Return(CL_GameManager gm, Anchor a, string type)
        {
            Plugin.Log.LogInfo("[anchor] died (" + type + "): back at the anchor of " + a.terminal);
            CanvasGroup overlay = CL_UIManager.instance != null ? CL_UIManager.instance.reviveGroup : null;
            if (overlay != null) { overlay.gameObject.SetActive(true); overlay.alpha = 1f; }
            yield return new WaitForSecondsRealtime(1f);
            ENT_Player pl = ENT_Player.playerObject;
            try
            {
                if (pl != null)
                {
                    pl.Revive();
                    a.body.LoadIntoPlayer(pl, true);
                    pl.Teleport(a.body.position, pl.transform.rotation);
                    MinerInv.Rebuild();
                    // John does not wait at the anchor.
                    John.Revived();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[anchor] return: " + e.Message); }
            if (gm != null) Reviving(gm) = false;
            while (overlay != null && overlay.alpha > 0f)
            {
                overlay.alpha -= Time.unscaledDeltaTime;
                yield return null;
            }
            if (overlay != null) overlay.gameObject.SetActive(false);
        }

        // Puts the anchor on every save terminal page under root that lacks it.
        private static void Attach(Component root)
        {
            if (root == null || !ModToggle.On) return;
            foreach (App_SavePage page in root.GetComponentsInChildren<App_SavePage>(true))
                if (page.GetComponent<AnchorWindow>() == null)
                    page.gameObject.AddComponent<AnchorWindow>().Refresh();
        }

        /// A death with an anchor held is not the end: the game's own death is skipped.
        [HarmonyPatch(typeof(CL_GameManager), nameof(CL_GameManager.Die))]
        [HarmonyPriority(Priority.First)]
        private static class DiePatch
        {
            private static bool Prefix(CL_GameManager __instance, string type)
            {
                try
                {
                    if (Reviving(__instance) || CL_GameManager.runHasEnded || !WillRevive) return true;
                    Anchor a = Current;
                    Spend();
                    Reviving(__instance) = true;
                    __instance.StartCoroutine(Return(__instance, a, type));
                    return false;
                }
                catch (Exception e) { Plugin.Log.LogWarning("[anchor] revive: " + e.Message); return true; }
            }
        }

        /// A run loaded from the anchor's own session (left from the pause screen) has come back at
        /// its anchor: the anchor is spent.
        [HarmonyPatch(typeof(CL_SaveManager), "LoadSave")]
        private static class LoadPatch
        {
            private static void Postfix(CL_SaveManager.SessionSave sessionSave)
            {
                try
                {
                    Anchor a = Current;
                    if (sessionSave?.saveState == null || a == null || Mathf.Abs(sessionSave.saveState.gameTime - a.setAt) > 0.01f) return;
                    Spend();
                    Plugin.Log.LogInfo("[anchor] the run came back at its anchor: spent");
                }
                catch (Exception e) { Plugin.Log.LogWarning("[anchor] load: " + e.Message); }
            }
        }

        // The terminal's pages, whether already in the computer or opened later as windows.
        [HarmonyPatch(typeof(OS_Computer_Interface), nameof(OS_Computer_Interface.Start))]
        private static class ComputerPatch
        {
            private static void Postfix(OS_Computer_Interface __instance)
            {
                try { Attach(__instance); }
                catch (Exception e) { Plugin.Log.LogWarning("[anchor] terminal: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(OS_File), nameof(OS_File.OpenFile))]
        private static class OpenPatch
        {
            private static void Postfix(OS_File __instance)
            {
                try { Attach(__instance.GetComponentInParent<OS_Manager>() ?? OS_Manager.GetCurrentOS()); }
                catch (Exception e) { Plugin.Log.LogWarning("[anchor] window: " + e.Message); }
            }
        }
    }
}
