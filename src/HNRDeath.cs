/*
 * Puts up a death screen drawn with immediate-mode GUI when a run ends, offering a retry or a
 * return to the menu. A Harmony postfix on CL_GameManager.Die turns the death type into a cause
 * line, reads the score and calls Show, which creates one persistent host on first use and resets
 * its state. While the screen is open, LateUpdate keeps the fade cleared and the cursor free each
 * frame, and OnGUI scales and draws it. The static ourDeath flag is set by Show and cleared on any
 * scene change, and while it is set a prefix suppresses the game's score screen unless the run was
 * won. Buttons ignore clicks for the first second and once busy is set, so Leave runs a single
 * time before Retry starts a mode or BackToMenu loads the menu.
 */
using System;
using System.Collections;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    // The death screen: "You Died!", the cause of death, the final score, and two buttons -
    // "Retry" starts the same mode again as the same character, "Back to Menu" returns to the
    // main menu on its title page.
    public class HNRDeath : MonoBehaviour
    {
        /// <summary>
        /// The one component every static call works through, created lazily in Show and kept
        /// across scene loads.
        /// </summary>
        static HNRDeath instance;
        // set while our own death screen is shown, so the game's score screen stays away
        static bool ourDeath;

        /// <summary>
        /// busy is set by Leave and disables both buttons until the next Show clears it.
        /// </summary>
        bool open, busy;
        float openedAt;
        string cause = "", score = "0";
        /// <summary>
        /// Virtual screen size and mouse position in scaled pixels, recomputed on every OnGUI call.
        /// </summary>
        float scale = 2f, W, H, mx, my;
        Texture2D button, buttonHover, buttonOff;
        AudioClip click;
        AudioSource sfx;

        internal static bool Showing => instance != null && instance.open;
        /// <summary>
        /// When set, DiePatch does nothing and any score screen that isn't a win is skipped.
        /// </summary>
        internal static bool Hushed;

        internal static void Show(string cause, string score)
        {
            if (instance == null)
            {
                var host = new GameObject("HNRDeath");
                UnityEngine.Object.DontDestroyOnLoad(host);
                instance = host.AddComponent<HNRDeath>();
            }
            instance.open = true;
            ourDeath = true;
            instance.busy = false;
            instance.openedAt = Time.unscaledTime;
            instance.cause = cause ?? "";
            instance.score = score ?? "0";
            Plugin.Log.LogInfo($"[hnr] death screen: {cause}");
        }

        /// <summary>
        /// Reads CL_GameManager's private "reviving" field, so a death that is being revived
        /// doesn't open the screen.
        /// </summary>
        static readonly AccessTools.FieldRef<CL_GameManager, bool> Reviving = AccessTools.FieldRefAccess<CL_GameManager, bool>("reviving");

        [HarmonyPatch(typeof(CL_GameManager), nameof(CL_GameManager.Die))]
        static class DiePatch
        {
            static void Postfix(CL_GameManager __instance, string type)
            {
                try
                {
                    // only a real end of the run, not a revive, and not while the screen is already up
                    if (Hushed || !MinerInv.Active || Reviving(__instance)
                        || !CL_GameManager.runHasEnded || Showing) return;
                    // The character whose id matches the current player; when none matches, the
                    // name falls back to "Steve".
                    var me = HNRCharacters.All.Find(c => c.id == HNRCharacters.IdOf(ENT_Player.playerObject));
                    string who = me == null ? "Steve" : me.callName ?? me.name;
                    string msg;
                    if (type == "herobrine") msg = $"{who} was slain by Herobrine";
                    else if (type == "herobrine_arrow") msg = $"{who} was shot by Herobrine";
                    else if (type == "hnr_void") msg = $"{who} fell out of the world";
                    else if (type == "hnr_lava") msg = $"{who} tried to swim in lava";
                    else if (type == "hnr_infire") msg = $"{who} went up in flames";
                    else if (type == "hnr_onfire") msg = $"{who} burned to death";
                    else if (type == "hnr_drown") msg = $"{who} drowned";
                    else if (type != null && type.StartsWith("hnr_slain_"))
                        msg = $"{who} was slain by {DungeonWorld.MobName(type.Substring(10))}";
                    else if (type != null && type.StartsWith("hnr_shot_"))
                        msg = $"{who} was shot by {DungeonWorld.MobName(type.Substring(9))}";
                    else if (type != null && type.StartsWith("hnr_blown_"))
                        msg = $"{who} was blown up by {DungeonWorld.MobName(type.Substring(10))}";
                    else if (type == "hnr_wither") msg = $"{who} withered away";
                    else
                    {
                        // Any other type is looked up in the "deathmessages" table by its own key,
                        // falling back to the "basic" entry when that gives nothing.
                        msg = CL_LocalizationManager.GetLocalization("deathmessages", type);
                        if (string.IsNullOrEmpty(msg)) msg = CL_LocalizationManager.GetLocalization("deathmessages", "basic");
                    }
                    string sc = "0";
                    // The score is floored to a whole number; any exception leaves "0".
                    try { sc = Mathf.FloorToInt(CL_GameManager.gamemode.GetPlayerScore(false)).ToString(); } catch { }
                    Show(msg, sc);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[hnr] death screen: {e.Message}"); }
            }
        }

        // The game's own score screen is skipped after a death this screen handles; a win still shows it.
        [HarmonyPatch(typeof(StatManager), nameof(StatManager.ShowScoreScreen))]
        static class NoScoreScreen
        {
            /// <summary>
            /// Returning false skips the original method: a win always shows it, anything else only
            /// when neither flag is set.
            /// </summary>
            static bool Prefix(bool win) => win || !ourDeath && !Hushed;
        }

        /// <summary>
        /// Turns off the layout pass, so OnGUI gets no Layout events.
        /// </summary>
        void Awake() => useGUILayout = false;

        void Start()
        {
            string dir = HNRMenu.Dir;
            button = MinerPickaxe.Load(Path.Combine(dir, "button.png"));
            buttonHover = MinerPickaxe.Load(Path.Combine(dir, "button_highlighted.png"));
            buttonOff = MinerPickaxe.Load(Path.Combine(dir, "button_disabled.png"));
            sfx = gameObject.AddComponent<AudioSource>();
            sfx.playOnAwake = false; sfx.spatialBlend = 0f; sfx.ignoreListenerPause = true;
            StartCoroutine(LoadClick(Path.Combine(dir, "click.ogg")));
            // any scene change closes the screen
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += (a, b) =>
            {
                ourDeath = false;
                open = false;
            };
        }

        IEnumerator LoadClick(string p)
        {
            // With no file, click stays null and Leave plays nothing.
            if (!File.Exists(p)) yield break;
            using var www = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS);
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success) click = HnrClip.Named(www);
        }

        // While the screen is up: no fade over it, and a free, visible cursor.
        void LateUpdate()
        {
            if (!open) return;
            try
            {
                // A zero fade target every frame keeps the game's fade from covering the screen;
                // errors here are ignored.
                if (CL_GameManager.gMan?.uiMan != null) CL_GameManager.gMan.uiMan.SetFadeTarget(0f);
            }
            catch { }
            CL_GameManager.showCursor = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        void OnGUI()
        {
            if (!open) return;
            var e = Event.current;
            int maxScale = 1;
            while (Screen.width / (maxScale + 1) >= 320 && Screen.height / (maxScale + 1) >= 240) maxScale++;
            scale = maxScale;
            W = Mathf.Floor(Screen.width / scale); H = Mathf.Floor(Screen.height / scale);
            mx = e.mousePosition.x / scale; my = e.mousePosition.y / scale;
            bool click = e.type == EventType.MouseDown && e.button == 0;

            // A lower depth draws on top of GUI with a higher value.
            GUI.depth = -2000;
            var old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try { Draw(e, click); }
            finally { GUI.matrix = old; }
            // Consumed after Draw has seen it, so the click reaches the buttons but no GUI
            // underneath.
            if (click || e.type == EventType.ScrollWheel) e.Use();
        }

        void Draw(Event e, bool click)
        {
            // Drawing happens only on Repaint, but hit testing runs on every event, which is how a
            // MouseDown reaches the buttons.
            bool repaint = e.type == EventType.Repaint;
            float age = Time.unscaledTime - openedAt;

            if (repaint)
            {
                var top = MCAssets.Argb(0x60500000);
                var bottom = MCAssets.Argb(0xA0603030);
                // A vertical gradient in two-pixel bands, blended by y/H; the extra pixel of width
                // covers the floored W.
                for (int y = 0; y < H; y += 2) MCAssets.Fill(0, y, W + 1, 2, Color.Lerp(top, bottom, y / H));
                // the title at double size, then the cause and the score
                var old = GUI.matrix;
                GUI.matrix = old * Matrix4x4.Scale(new Vector3(2f, 2f, 1f));
                // Inside the doubled matrix the virtual width is W/2, so the centre is at W/4.
                MCFont.Draw("You Died!", Mathf.Floor(W / 4f - MCFont.Width("You Died!") / 2f), 30, Color.white, true);
                GUI.matrix = old;
                if (cause.Length > 0) MCFont.Draw(cause, Mathf.Floor(W / 2f - MCFont.Width(cause) / 2f), 85, Color.white, true);
                string prefix = "Score: ";
                // Prefix and score are centred as one run, with the score drawn in yellow right
                // after the prefix.
                float sx = Mathf.Floor(W / 2f - (MCFont.Width(prefix) + MCFont.Width(score)) / 2f);
                MCFont.Draw(prefix, sx, 100, Color.white, true);
                MCFont.Draw(score, sx + MCFont.Width(prefix), 100, new Color(1f, 1f, 0.33f), true);
            }

            // Clicks during the first second after opening, or once Leave has run, do nothing.
            bool usable = age >= 1f && !busy;
            float bx = Mathf.Floor(W / 2f - 100);
            // Returning after Retry keeps the same event from also reaching the second button.
            if (Button(new Rect(bx, Mathf.Floor(H / 4f + 72), 200, 20), "Retry", usable, repaint) && click) { Retry(); return; }
            if (Button(new Rect(bx, Mathf.Floor(H / 4f + 96), 200, 20), "Back to Menu", usable, repaint) && click) BackToMenu();
        }

        // A button drawn in two halves from the button texture, with its label coloured by state.
        bool Button(Rect r, string label, bool enabled, bool repaint)
        {
            // A disabled button is never hot, so it never reports a click.
            bool hot = enabled && r.Contains(new Vector2(mx, my));
            if (repaint)
            {
                var tex = !enabled ? buttonOff : hot ? buttonHover : button;
                float half = Mathf.Floor(r.width / 2f);
                MCAssets.Blit(tex, r.x, r.y, 0f, 0f, half, 20);
                // the texture is 200 wide: the right half is taken from its right end
                MCAssets.Blit(tex, r.x + half, r.y, 200 - (r.width - half), 0f, r.width - half, 20);
                Color c = !enabled ? new Color(0.63f, 0.63f, 0.63f) : hot ? new Color(1f, 1f, 0.63f) : Color.white;
                MCFont.Draw(label, Mathf.Floor(r.center.x - MCFont.Width(label) / 2f), r.y + 6, c, true);
            }
            return hot;
        }

        // Closes the screen: the click sound, the game's audio volume and timescale back to normal.
        void Leave()
        {
            // Set first so the buttons go dead and BackToMenu won't run Leave a second time.
            busy = true;
            if (click != null) SafeAudio.OneShot(sfx, click, 0.5f);
            try { AudioManager.ResetGameAudioVolume(); } catch { }
            CL_GameManager.SetTimescale(1f);
            open = false;
        }

        // The same mode again, as the same character; back to the menu if there is no mode.
        void Retry()
        {
            // The mode and character recorded by HNRStart come first, then the current gamemode,
            // the current player's match, and finally the selected character.
            var mode = HNRStart.ActiveMode ?? CL_GameManager.gamemode;
            var who = HNRStart.ActiveWho ?? HNRCharacters.All.Find(c => c.id == HNRCharacters.IdOf(ENT_Player.playerObject))
                      ?? HNRCharacters.Selected;
            Leave();
            Plugin.Log.LogInfo($"[hnr] retry: {mode?.GetGamemodeName(true) ?? "-"} as {who?.name ?? "-"} " +
                               $"(ours {HNRStart.ActiveWho?.name ?? "-"})");
            // busy is already set here, so BackToMenu goes straight to loading the menu.
            if (mode == null) { BackToMenu(); return; }
            HNRStart.Start(mode, who);
        }

        // The main menu, opened on its title page.
        void BackToMenu()
        {
            // Skipped when Retry has already run Leave.
            if (!busy) Leave();
            HNRMenu.OpenOnTitle = true;
            // The gamemode is cleared before loading; the resulting scene change then closes the
            // screen and clears ourDeath through the handler added in Start.
            CL_GameManager.gamemode = null;
            CL_GameManager.gMan.LoadScene("Main-Menu", false);
        }
    }
}
