/*
 * Replaces the game's pause menu with a screen drawn by hand through Unity's IMGUI. A Harmony
 * postfix on CL_GameManager.Pause hides the game's own pause panel and calls Show, and a postfix
 * on UnPause closes the screen. While a screen is up, OnGUI picks a whole-number scale, draws the
 * dim wash, rebuilds the rows once per opening by walking the hidden settings pane (Harvest), then
 * calls the drawer for the current Screen. Update handles Escape and the timeouts of bind
 * listening. Rows read and write the game's settings by name through SettingsManager, and key
 * binds go through Rewired's InputMapper and its user data store. A stack of screens lets Back
 * retrace the path, saving settings on the way back to the game menu and applying a pending
 * resolution on leaving Video.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    // The game's pause screen, redrawn in the resource pack's style. Its rows are read from the
    // game's own settings menu: the video and sound settings, the gameplay and accessibility
    // toggles and the key binds. The buttons do what the game's do (save and quit, leave the
    // run, end it, restart it).
    public class HNRPause : MonoBehaviour
    {
        /// <summary>
        /// Runs after the game's Pause. Exceptions are logged instead of thrown, so the game's own
        /// pause still finishes when this screen fails to open.
        /// </summary>
        [HarmonyPatch(typeof(CL_GameManager), "Pause")]
        static class PausePatch
        {
            static void Postfix(CL_GameManager __instance)
            {
                try
                {
                    // Nothing is taken over unless the component exists and HnrMachines.Run is
                    // set; otherwise the game's pause menu is left as it is.
                    if (instance == null || !HnrMachines.Run) return;
                    // Only a Pause that really paused and showed the game's menu is replaced, so a
                    // Pause that opened no menu is left alone.
                    if (!__instance.isPaused || __instance.pauseMenu == null ||
                        !__instance.pauseMenu.activeSelf) return;
                    // The game's own pause menu stays hidden; it is still what the settings
                    // are read from.
                    __instance.pauseMenu.SetActive(false);
                    // Show only sets state; the first OnGUI after it reads the settings and draws.
                    instance.Show();
                }
                catch (Exception e) { Plugin.Log.LogWarning("[pause] " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), "UnPause")]
        static class UnPausePatch
        {
            /// <summary>
            /// Runs after every UnPause, including those the game starts itself, so the screen does
            /// not outlive the pause.
            /// </summary>
            static void Postfix()
            {
                // Passing false keeps Close from asking the game to unpause a second time.
                if (instance != null && instance.screen != Screen.Closed) instance.Close(false);
            }
        }

        // The screens this one draws.
        enum Screen { Closed, Game, Options, Video, Sound, Controls, Gameplay, Accessibility,
            /// <summary>
            /// While Closed, Update and OnGUI return at once. Confirm is the yes/cancel prompt
            /// filled in by Ask.
            /// </summary>
            KeyBinds, PadBinds, Confirm }

        // A row's kind. A link opens another screen.
        enum Kind { Link, Toggle, Slider, Cycle, Resolution, Colors, Bind, SwapKey, MainHand, AbilityKey }
        /// <summary>
        /// One row of a page. Only the fields its kind uses are set: sliders use setting, min, max,
        /// whole and digits; toggles use setting, binder and tied; cycles use setting and options;
        /// colors use setting; links use link and linkEnabled; binds use action, range and pad.
        /// Resolution, SwapKey, AbilityKey and MainHand carry only a label and read their state
        /// elsewhere.
        /// </summary>
        sealed class Opt
        {
            /// <summary>
            /// Chooses both how Widget draws the row and how a click on it is handled.
            /// </summary>
            public Kind kind;
            /// <summary>
            /// Shown before the value, as "Label: value".
            /// </summary>
            public string label;
            /// <summary>
            /// The game's setting name passed to SettingsManager; "hnr.voicevolume" marks the mod's
            /// own Voices slider.
            /// </summary>
            public string setting;
            public Screen link;
            /// <summary>
            /// whole rounds the value to an integer when set and when shown.
            /// </summary>
            public float min, max; public bool whole;   // as the game's slider is
            public string[] options;                    // a cycle's choices
            /// <summary>
            /// With invertTied false the row is usable only while the tied setting is off; with it
            /// true, only while it is on.
            /// </summary>
            public string tied; public bool invertTied; // greyed out by another setting
            /// <summary>
            /// Kept so a toggle's click can run the same callback the game's own toggle would.
            /// </summary>
            public ToggleSettingsBinder binder;         // the game's toggle, whose update callback is run
            /// <summary>
            /// The Rewired action name, which half of its axis the row binds, and whether it is a
            /// controller row.
            /// </summary>
            public string action; public AxisRange range; public bool pad;
            /// <summary>
            /// False greys out a link whose page has nothing on it.
            /// </summary>
            public bool linkEnabled = true;
            /// <summary>
            /// The rounding the game's slider binder asks for; the default of 2 holds for rows not
            /// read from a binder, such as Voices.
            /// </summary>
            public int digits = 2;
        }

        /// <summary>
        /// The one component, set in Awake; the static Harmony patches reach the screen through it.
        /// </summary>
        static HNRPause instance;
        // Whether the screen is up.
        internal static bool Open => instance != null && instance.screen != Screen.Closed;

        /// <summary>
        /// The screens passed through to reach the current one; GoTo pushes, Back pops, and Show
        /// and Close empty it.
        /// </summary>
        readonly Stack<Screen> trail = new Stack<Screen>();
        /// <summary>
        /// The screen on display; Closed when none is.
        /// </summary>
        Screen screen;
        /// <summary>
        /// The widget art; any of these can be null, and only the list background and separators
        /// are checked for that before drawing.
        /// </summary>
        Texture2D button, buttonHover, buttonOff, slider, sliderHover, handle, handleHover;
        Texture2D headerSep, footerSep, listBack, dim;
        /// <summary>
        /// Stays null until LoadClick finishes, and stays null if the file is missing or fails to
        /// load.
        /// </summary>
        AudioClip click;
        AudioSource sfx;
        /// <summary>
        /// Recomputed on every OnGUI pass; all layout numbers below are in these scaled-down units.
        /// </summary>
        float scale = 2f;
        // Escape in the frame the screen opened in does not close it.
        int openedFrame = -10;
        /// <summary>
        /// W and H are the screen size in scaled units, and mx and my the mouse in the same units;
        /// the list drawers shift or hide the mouse while their clip is active and restore it
        /// afterwards.
        /// </summary>
        float W, H, mx, my;
        /// <summary>
        /// A left mouse-down in this GUI event, forced false while a bind is being listened for, so
        /// no button reacts to a click the bind could take.
        /// </summary>
        bool clicked;
        /// <summary>
        /// The unscaled time the current screen was arrived at; WidgetAlpha fades in from it.
        /// </summary>
        float openedAt;

        /// <summary>
        /// How far the current list is scrolled, in scaled units; Arrive resets it to 0.
        /// </summary>
        float listScroll;
        /// <summary>
        /// The prompt shown by DrawConfirm. askDo is cleared before it runs, so a second click on
        /// the yes button does nothing.
        /// </summary>
        string askTitle, askYes; string[] askLines; Action askDo;
        /// <summary>
        /// The rows of each options screen, rebuilt by Harvest; a screen with no entry draws an
        /// empty list.
        /// </summary>
        readonly Dictionary<Screen, List<Opt>> pages = new Dictionary<Screen, List<Opt>>();
        /// <summary>
        /// The rows of the key binds page and the controller binds page.
        /// </summary>
        readonly List<Opt> kbm = new List<Opt>(), pad = new List<Opt>();
        /// <summary>
        /// Cleared by Show, so the rows are read afresh each time the menu opens, then set by the
        /// first Harvest.
        /// </summary>
        bool harvested;
        /// <summary>
        /// The field-of-view slider, taken off the video page to head the Options screen.
        /// </summary>
        Opt fov;
        /// <summary>
        /// Limits the long listing of rows to the first Harvest of the session.
        /// </summary>
        bool loggedHarvest;
        /// <summary>
        /// An index into Screen.resolutions that was chosen but not yet applied, or -1. The change
        /// lands in ApplyPending when the Video screen is left or the menu closes, not on each
        /// click.
        /// </summary>
        int pendingRes = -1;
        /// <summary>
        /// The slider under drag. It keeps getting drag events when the mouse leaves the list
        /// window or the row scrolls out of view, and is cleared on mouse-up and in Arrive.
        /// </summary>
        Opt dragging;
        /// <summary>
        /// The list window runs from Header + 2 to H - Footer - 2, and the Done buttons sit 7 units
        /// into the footer.
        /// </summary>
        const float Header = 33, Footer = 33;   // the game's screen reserves these

        // Swap Hands and the ability are keys of the mod's own, read straight from the
        // keyboard or the mouse.
        bool swapListening; bool swapArmed; Kind swapFor = Kind.SwapKey;
        /// <summary>
        /// The frame in which swap listening started or ended. ListenSwap ignores that frame, and
        /// Escape goes back a screen only two frames after it, so the key that ended listening does
        /// not also leave the screen.
        /// </summary>
        int swapListenFrame = -10;

        // Rewired's own mapper, as the game's binds use it.
        readonly InputMapper mapKeys = new InputMapper(), mapMouse = new InputMapper(), mapPad = new InputMapper();
        /// <summary>
        /// listenUntil is set 5 seconds ahead by Listen and again by Arm; Update stops listening
        /// half a second after it.
        /// </summary>
        Opt listening; float listenUntil;
        /// <summary>
        /// The map and element-map id of the bind in place when listening armed, so OnMapped can
        /// remove it when the new bind lands in the other keyboard or mouse map.
        /// </summary>
        ControllerMap replaceMap; int replaceId = -1;
        /// <summary>
        /// Also marks that the mappers have been started, so StopListening stops them only then.
        /// </summary>
        bool armed;               // the mouse button that picked the row is let go
        int listenFrame;          // a mapper refuses a mouse button still held when it starts

        /// <summary>
        /// Looked up through Harmony's AccessTools; if it is not found the field is null and
        /// DeleteSave skips the call through ?.Invoke.
        /// </summary>
        static readonly System.Reflection.MethodInfo DeleteSessionSave =
            AccessTools.Method(typeof(CL_SaveManager), "DeleteSessionSave");
        /// <summary>
        /// Adds the component once; later calls do nothing while the instance lives.
        /// </summary>
        internal static void Ensure(GameObject host)
        {
            if (instance != null) return;
            instance = host.AddComponent<HNRPause>();
        }

        // The pack's widget files are loaded from its folder.
        void Awake()
        {
            // Set here as well as in Ensure, so the patches find the component however it was
            // added.
            instance = this;
            useGUILayout = false;   // the panels are placed by hand

            // The widget files sit in a "widgets" folder under HNRMenu.Dir.
            string dir = Path.Combine(HNRMenu.Dir, "widgets");
            // Loads each PNG through MinerPickaxe.Load; drawing with a null result is skipped only
            // for the separators and the list background.
            Texture2D L(string i) => MinerPickaxe.Load(Path.Combine(dir, i));
            button = L("button.png"); buttonHover = L("button_highlighted.png");
            buttonOff = L("button_disabled.png");
            slider = L("slider.png"); sliderHover = L("slider_highlighted.png");
            handle = L("slider_handle.png"); handleHover = L("slider_handle_highlighted.png");
            headerSep = L("inworld_header_separator.png"); footerSep = L("inworld_footer_separator.png");
            listBack = L("inworld_menu_list_background.png");
            // Repeat wrapping lets Frame tile these textures by giving texture coordinates larger
            // than 1.
            if (listBack != null) listBack.wrapMode = TextureWrapMode.Repeat;
            foreach (var t in new[] { headerSep, footerSep })
                if (t != null) t.wrapMode = TextureWrapMode.Repeat;
            // A dark wash over the world, a shade deeper toward the bottom.
            dim = new Texture2D(1, 2, TextureFormat.RGBA32, false);
            // Clamp and bilinear filtering make the two pixels blend smoothly when stretched over
            // the whole screen; the colour in row 1 shows at the top and the one in row 0 at the
            // bottom.
            dim.wrapMode = TextureWrapMode.Clamp; dim.filterMode = FilterMode.Bilinear;
            dim.SetPixel(0, 1, MCAssets.Argb(3222278160u));
            dim.SetPixel(0, 0, MCAssets.Argb(3490713616u));
            dim.Apply(false);

            // The click's own source on this object, 2D since spatialBlend is 0.
            sfx = gameObject.AddComponent<AudioSource>();
            sfx.playOnAwake = false; sfx.spatialBlend = 0f;
            // A paused listener would otherwise silence the click while the menu is up.
            sfx.ignoreListenerPause = true; // the game has paused
            // Loads in the background; Play does nothing until the clip arrives.
            StartCoroutine(LoadClick());

            // Rewired's own mapper: Escape cancels a bind rather than taking it, and the same
            // key can back two actions.
            foreach (var m in new[] { mapKeys, mapMouse, mapPad })
            {
                // Five seconds, the same span Listen and Arm give listenUntil.
                m.options.timeout = 5;
                // Mouse movement is not taken as a bind, so moving the mouse while listening binds
                // nothing.
                m.options.ignoreMouseXAxis = m.options.ignoreMouseYAxis = true;
                m.options.allowButtonsOnFullAxisAssignment = true;
                m.options.checkForConflicts = false;
                m.options.allowKeyboardModifierKeyAsPrimary = true;
                m.options.holdDurationToMapKeyboardModifierKeyAsPrimary = 0f;
                // Every element of a mouse or controller passes, and every keyboard key but
                // Escape; Escape still reaches Update, which then cancels the listening.
                m.options.isElementAllowedCallback = p => p.controllerType != ControllerType.Keyboard ||
                                                          p.keyboardKey != KeyboardKeyCode.Escape;
                // All three mappers report to the same handlers, and each handler stops all three.
                m.InputMappedEvent += OnMapped;
                m.StoppedEvent += OnStopped;
            }
        }

        IEnumerator LoadClick()
        {
            var path = Path.Combine(HNRMenu.Dir, "click.ogg");
            if (!File.Exists(path)) yield break;
            using (var w = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
            {
                yield return w.SendWebRequest();
                if (w.result == UnityWebRequest.Result.Success) click = HnrClip.Named(w);
            }
        }

        /// <summary>
        /// Plays the click at a quarter of full volume, or does nothing if the clip or the source
        /// is missing.
        /// </summary>
        void Play()
        {
            if (click == null || sfx == null) return;
            // The mixer group is set at the first click once AudioManager exists, routing the
            // click through the game's UI mixer group.
            if (sfx.outputAudioMixerGroup == null && AudioManager.instance != null)
                sfx.outputAudioMixerGroup = AudioManager.instance.UIMixer;
            SafeAudio.OneShot(sfx, click, 0.25f);
        }

        // --- opening and closing ---

        void Show()
        {
            // Starts at the Game Menu with an empty trail. Clearing harvested makes the next OnGUI
            // reread the settings pane, so the rows match the game's menu as it is now.
            trail.Clear();
            screen = Screen.Game; openedAt = Time.unscaledTime;
            openedFrame = Time.frameCount; harvested = false;
        }

        /// <summary>
        /// Listening is stopped first, so Rewired's UI maps are back on; then the pending
        /// resolution is applied and the settings are saved before the screen is marked closed.
        /// </summary>
        void Close(bool unpause)
        {
            StopListening();
            ApplyPending();
            SaveSettings();
            screen = Screen.Closed; trail.Clear();
            MinerInvUI.NoteClosed();

            // True only from Back to Game and from Back with an empty trail; false when called
            // from the UnPause postfix or before a scene change.
            if (unpause && CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)
                CL_GameManager.gMan.UnPause();
        }

        // The screens opened on the way here are kept, so Back returns through them.
        void GoTo(Screen s) { trail.Push(screen); Arrive(s); }
        /// <summary>
        /// Resets the scroll, the drag and the fade without touching the trail, so Back can use it
        /// after popping.
        /// </summary>
        void Arrive(Screen s) { screen = s; openedAt = Time.unscaledTime; listScroll = 0; dragging = null; }
        /// <summary>
        /// Reached from Escape and from the Done and Cancel buttons. For example, after Game to
        /// Options to Video the trail holds Game and Options; Back from Video applies the
        /// resolution and pops Options, and Back again pops Game and saves the settings.
        /// </summary>
        void Back()
        {
            if (screen == Screen.Video) ApplyPending();
            // With nothing behind, Back closes the menu and unpauses the game.
            if (trail.Count == 0) { Close(true); return; }
            var s = trail.Pop();
            if (s == Screen.Game) SaveSettings();
            Arrive(s);
        }

        /// <summary>
        /// A failed save is logged and otherwise ignored.
        /// </summary>
        static void SaveSettings()
        {
            try { SettingsManager.instance?.SaveSettings(); }
            catch (Exception e) { Plugin.Log.LogWarning("[pause] save settings: " + e.Message); }
        }

        /// <summary>
        /// Works while the game is paused because it counts frames and unscaled time.
        /// </summary>
        void Update()
        {
            if (screen == Screen.Closed) return;
            var gm = CL_GameManager.gMan;
            // If the game unpaused some other way or the run flag dropped, the screen simply drops
            // to Closed without saving or unpausing, and any listening is stopped.
            if (gm == null || !gm.isPaused || !HnrMachines.Run) { screen = Screen.Closed; StopListening(); return; }

            // A listening button waits until no mouse button is held.
            if (listening != null && !armed && Time.frameCount > listenFrame && !MouseHeld()) Arm();
            // A swap key only takes mouse buttons once every mouse button has been let go after
            // the click that picked the row.
            if (swapListening && !swapArmed && Time.frameCount > swapListenFrame && !MouseHeld()) swapArmed = true;
            // This also ends a listen that never armed because a mouse button stayed held, 5.5
            // seconds after it began.
            if (listening != null && Time.unscaledTime > listenUntil + 0.5f) StopListening();

            // Escape cancels a bind being listened for; otherwise it goes back a screen.
            if (Time.frameCount > openedFrame && Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape while listening for a bind cancels it; stamping swapListenFrame keeps the
                // same press from also going back a screen.
                if (listening != null || swapListening)
                {
                    StopListening(); swapListening = false; swapListenFrame = Time.frameCount;
                }
                else if (Time.frameCount > swapListenFrame + 1) { Play(); Back(); }
            }
        }

        // --- the frame ---

        void OnGUI()
        {
            // OnGUI runs several times a frame (layout, repaint and input events), and each pass
            // recomputes the scale and the mouse, so hit tests and drawing agree.
            if (screen == Screen.Closed) return;
            var e = Event.current;

            // A whole-number scale, so the pixel art is never left between pixels.
            int sc = 1; while (UnityEngine.Screen.width / (sc + 1) >= 320 && UnityEngine.Screen.height / (sc + 1) >= 240) sc++;
            scale = sc;
            W = Mathf.Floor(UnityEngine.Screen.width / scale); H = Mathf.Floor(UnityEngine.Screen.height / scale);
            mx = e.mousePosition.x / scale; my = e.mousePosition.y / scale;
            // Only the left button clicks.
            clicked = e.type == EventType.MouseDown && e.button == 0 && listening == null;
            // While a swap key is listened for, every event goes to ListenSwap before anything is
            // drawn.
            if (swapListening) ListenSwap(e);

            // A lower depth draws over other OnGUI scripts with a higher one.
            GUI.depth = -3000; // over the whole game UI
            var save = GUI.matrix; var color = GUI.color;
            // From here on, every rectangle is in scaled units.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            try
            {
                // One extra unit each way covers what flooring W and H cut off.
                if (e.type == EventType.Repaint) GUI.DrawTexture(new Rect(0, 0, W + 1, H + 1), dim);
                // Harvest runs inside the drawing pass so the rows exist before any screen uses
                // them; after the first call of an opening it returns at once.
                Harvest();
                switch (screen)
                {
                    case Screen.Game:       DrawGame(); break;
                    case Screen.Confirm:    DrawConfirm(); break;
                    case Screen.KeyBinds:   DrawBinds("Key Binds", kbm); break;
                    case Screen.PadBinds:   DrawBinds("Controller Binds", pad); break;
                    default:                DrawOptions(e); break;
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("[pause] gui: " + ex); screen = Screen.Closed; }
            finally { GUI.matrix = save; GUI.color = color; }
            // A mouse-up anywhere ends a slider drag.
            if (e.type == EventType.MouseUp) dragging = null;
            // Using the event keeps the click, scroll or drag from reaching the game's UI under
            // this screen.
            if (clicked || e.type == EventType.ScrollWheel || e.type == EventType.MouseDrag)
                if (screen != Screen.Closed) e.Use();
        }

        // The widgets fade in over 0.15s on opening a screen.
        float WidgetAlpha { get { return Mathf.Clamp01((Time.unscaledTime - openedAt) / 0.15f); } }

        /// <summary>
        /// Flooring the left edge keeps the text on whole pixels.
        /// </summary>
        void Centered(string text, float y, Color c)
        {
            MCFont.Draw(text, Mathf.Floor(W / 2f - MCFont.Width(text) / 2f), y, c, true);
        }

        // A button drawn from its two halves, so any width keeps both ends of the art.
        bool Button(Rect r, string label, bool enabled = true, bool hot = false)
        {
            // A disabled button never shows hover and never reports a click.
            bool over = enabled && r.Contains(new Vector2(mx, my));
            // Drawing happens only in the repaint pass; the click test below runs in every pass,
            // but clicked is true only in a mouse-down one.
            if (Event.current.type == EventType.Repaint)
            {
                float alpha = WidgetAlpha;
                GUI.color = new Color(1, 1, 1, alpha);
                var tex = !enabled ? buttonOff : (over ? buttonHover : button);
                // The art is 200 by 20 texels. The left half of the button comes from the start of
                // the art and the rest from its end; for a width of 150, half is 75 and tail is
                // 125, so texels 0 to 75 and 125 to 200 are drawn.
                float half = Mathf.Floor(r.width / 2), tail = 200 - (r.width - half);
                MCAssets.Blit(tex, r.x, r.y, 0, 0, half, 20);
                MCAssets.Blit(tex, r.x + half, r.y, tail, 0, r.width - half, 20);
                GUI.color = Color.white;
                // Grey when disabled, pale yellow when hovered or marked hot, white otherwise, all
                // at the fade's alpha.
                var col = !enabled ? new Color(0.63f, 0.63f, 0.63f, alpha)
                        : (hot || over ? new Color(1f, 1f, 0.63f, alpha) : new Color(1, 1, 1, alpha));
                Label(label, r, col);
            }
            // True only in the mouse-down pass over an enabled button, after the click sound.
            if (over && clicked) { Play(); return true; }
            return false;
        }
        // A label wider than its widget scrolls slowly back and forth across it.
        static void Label(string text, Rect r, Color c)
        {
            // Two units are kept clear at each side of the widget.
            float pad = r.width - 4;
            int w = MCFont.Width(text);
            float y = r.y + Mathf.Floor((r.height - 8) / 2);
            if (w <= pad) { MCFont.Draw(text, Mathf.Floor(r.center.x - w / 2f), y, c, true); return; }
            // How far the text sticks out past the clear space.
            float overflow = w - pad;
            double t = Time.unscaledTime, cycle = Math.Max(overflow * 0.5, 3.0);
            // The offset eases between overflow and 0 and back over one cycle, which lasts
            // overflow/2 seconds and at least 3. For text 180 wide on a 150-wide button, pad is
            // 146, overflow is 34 and a cycle is 17 seconds: at t = 0 the offset is 34 (the end
            // shows), at a quarter cycle 17, at half a cycle 0 (the start shows).
            float off = (float)((Math.Sin(Math.PI / 2 * Math.Cos(2 * Math.PI * t / cycle)) / 2 + 0.5) * overflow);
            // The clip hides whatever scrolls outside the padded area.
            GUI.BeginClip(new Rect(r.x + 2, r.y, pad, r.height));
            // Inside the clip the coordinates start at the clip's corner, so y is taken relative
            // to the widget.
            MCFont.Draw(text, Mathf.Floor(-off), y - r.y, c, true);
            GUI.EndClip();
        }
        /// <summary>
        /// The Game Menu: a full-width row 204 units wide, or two 98-wide halves with an 8-unit
        /// gap, with rows 24 units apart and a 40-unit gap after the Options row.
        /// </summary>
        void DrawGame()
        {
            float a = WidgetAlpha;
            if (Event.current.type == EventType.Repaint)
                Centered("Game Menu", 40, new Color(1, 1, 1, a));
            float x0 = Mathf.Floor(W / 2f - 102);
            Rect full(float yy) => new Rect(x0, yy, 204, 20);
            Rect left(float yy) => new Rect(x0, yy, 98, 20);
            Rect right(float yy) => new Rect(x0 + 106, yy, 98, 20);
            // For H = 270 the first button sits at floor(67.5 + 8) = 75.
            float y = Mathf.Floor(H / 4f + 8);

            if (Button(full(y), "Back to Game")) { Close(true); return; }
            y += 24;
            if (Button(left(y), "Options...")) GoTo(Screen.Options);
            if (Button(right(y), "Accessibility...")) GoTo(Screen.Accessibility);
            y += 40;

            // An exception from IsSafe counts as a run that cannot be saved.
            bool saveable = false;
            try { saveable = CL_GameManager.IsSafe(); } catch { }
            // When the run can be saved it offers Save and Quit; otherwise, with a respawn anchor,
            // Leave Run; otherwise neither, and the Restart row moves up 24 units.
            if (saveable)
            {
                if (Button(full(y), "Save and Quit to Title")) SaveAndQuit();
                y += 24;
            }
            else if (RespawnAnchor.Current != null)
            {
                // Where the run cannot be saved, leaving it returns to the last anchor later.
                if (Button(full(y), "Leave Run")) Ask("Leave the run?",
                    new[] { "You will come back at your last anchor, and it will be spent.",
                            "What you carry stays behind." }, "Leave Run", LeaveRun);
                y += 24;
            }

            // Restart and End Run are always offered, each behind a confirmation.
            if (Button(left(y), "Restart")) Ask("Restart the run?",
                new[] { "This run will end, and a new one will begin." }, "Restart", Restart);
            if (Button(right(y), "End Run")) Ask("End the run?", new[] { "This run will end." },
                "End Run", EndRun);
        }

        // The session save of the current mode is deleted, so the run cannot be resumed.
        static void DeleteSave()
        {
            // Deletes the save for the current mode name and hard mode flag, then marks the
            // session as not saved; a failure is logged.
            try
            {
                DeleteSessionSave?.Invoke(null, new object[] { CL_GameManager.GetGamemodeName(false, true),
                                                               CL_GameManager.IsHardmode() });
                CL_SaveManager.isSavedRun = false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[pause] delete save: " + e.Message); }
        }

        /// <summary>
        /// Closes without unpausing, flags HNRMenu to open on the title, clears the game mode and
        /// loads the main menu scene.
        /// </summary>
        void ToTitle()
        {
            Close(false);
            HNRMenu.OpenOnTitle = true;
            CL_GameManager.gamemode = null;
            CL_GameManager.gMan.LoadScene("Main-Menu", false);
        }

        // Saves the run the game's own way, then goes to the title.
        void SaveAndQuit()
        {
            // Both ways out that keep the run call HNRStart.MarkRun before the game's save.
            HNRStart.MarkRun();
            CL_SaveManager.instance.SaveSession(true, true, false, "", false);
            Plugin.Log.LogInfo("[pause] saved and quit");
            ToTitle();
        }

        void LeaveRun()
        {
            HNRStart.MarkRun();
            // Keeps the run on file for the later return to the anchor described in DrawGame.
            CL_SaveManager.instance.SaveLastSessionToFile(true, false);
            // The run's totals are not carried into the next one.
            StatManager.sessionStats = new StatManager.GameStats();
            Plugin.Log.LogInfo("[pause] left the run (the anchor kept for it)");
            ToTitle();
        }

        /// <summary>
        /// The save is deleted first so the ended run cannot be resumed; the menu closes without
        /// unpausing and the game's "restart" state does the rest.
        /// </summary>
        void Restart()
        {
            DeleteSave();
            Close(false);
            CL_GameManager.ChangeState("restart");
        }

        /// <summary>
        /// Deletes the save, then leaves to the title.
        /// </summary>
        void EndRun() { DeleteSave(); ToTitle(); }

        /// <summary>
        /// GoTo pushes the current screen, so Cancel on the prompt returns to it.
        /// </summary>
        void Ask(string title, string[] lines, string yes, Action act)
        {
            askTitle = title; askLines = lines; askYes = yes; askDo = act;
            GoTo(Screen.Confirm);
        }

        void DrawConfirm()
        {
            float a = WidgetAlpha;
            if (Event.current.type == EventType.Repaint)
            {
                Centered(askTitle ?? "", 70, new Color(1, 1, 1, a));
                if (askLines != null)
                    for (int i = 0; i < askLines.Length; i++)
                        Centered(askLines[i], 90 + i * 12, new Color(0.63f, 0.63f, 0.63f, a));
            }
            // At least y 130; for H = 270, 270/6 + 96 = 141 is used.
            float by = Mathf.Max(130, H / 6f + 96);
            // Each action DrawGame passes here leaves the screen (Restart through Close, the
            // others through ToTitle), so the prompt does not linger.
            if (Button(new Rect(W / 2f - 155, by, 150, 20), askYes ?? "Yes")) { var f = askDo; askDo = null; f?.Invoke(); }
            if (Button(new Rect(W / 2f + 5, by, 150, 20), "Cancel")) Back();
        }

        // --- the screens, read from the game's menu ----------------------------
        //
        // The rows are the game's own settings, with the ranges its sliders have. The mod's
        // own rows (voices, swap hands, ability, main hand) are added to them.

        // Read once each time the screen opens, from the game's settings pane.
        void Harvest()
        {
            // Runs at most once per opening, since Show clears the flag.
            if (harvested) return;
            harvested = true;
            // Every list is emptied, so nothing survives from the last opening.
            pages.Clear(); kbm.Clear(); pad.Clear(); fov = null;

            // Setting names across all pages, so a setting on two tabs appears only on the first
            // page read: video, then audio, controls, gameplay, accessibility.
            var seen = new HashSet<string>();
            Transform pane = null;
            // A missing pane or path gives an empty page instead of an error.
            List<Opt> Page(string path)
            {
                var t = pane != null ? pane.Find(path) : null;
                return t != null ? Read(t, seen) : new List<Opt>();
            }
            // The game's pause menu is hidden, so the search includes inactive objects.
            var root = CL_GameManager.gMan != null ? CL_GameManager.gMan.pauseMenu : null;
            if (root != null)
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Settings Pane") { pane = t; break; }

            // These are object names in the game's menu hierarchy and must match them exactly.
            var video = Page("Video Settings/Main Panel/Tab - Video");
            var sound = Page("Video Settings/Main Panel/Tab - Audio");
            // Slide recognises this row by its setting name and reads and writes it through
            // HNRSettings, not SettingsManager.
            sound.Add(new Opt { kind = Kind.Slider, label = "Voices", setting = "hnr.voicevolume", min = 0, max = 1 });
            var ctrls = Page("Controls Page/Binding Tab Root/Options Tab");
            var game = Page("Gameplay Settings/Tab Holder/Options Tab");
            var acc = Page("Gameplay Settings/Tab Holder/Accesibility Tab");

            // The bind tabs are read apart from the settings pages, into their own lists.
            var kb = pane != null ? pane.Find("Controls Page/Binding Tab Root/KBM Bindings Tab") : null;
            var pd = pane != null ? pane.Find("Controls Page/Binding Tab Root/Controller Bindings Tab") : null;
            if (kb != null) ReadBinds(kb, false, kbm);
            if (pd != null) ReadBinds(pd, true, pad);
            fov = video.Find(o => o.setting == "playerFOV");   // shown on the Options screen itself
            if (fov != null) video.Remove(fov);

            // The links sit at the top of Controls and are greyed out when their page found no
            // binds.
            ctrls.InsertRange(0, new[] {
                new Opt { kind = Kind.Link, label = "Key Binds...", link = Screen.KeyBinds, linkEnabled = kbm.Count > 0 },
                new Opt { kind = Kind.Link, label = "Controller Binds...", link = Screen.PadBinds, linkEnabled = pad.Count > 0 },
            });
            // The mod's own key and hand rows head the Accessibility page.
            acc.InsertRange(0, new[] {
                new Opt { kind = Kind.SwapKey, label = "Swap Hands" },
                new Opt { kind = Kind.AbilityKey, label = "Ability" },
                new Opt { kind = Kind.MainHand, label = "Main Hand" },
            });

            // With the field-of-view slider, the Options screen reads FOV, Gameplay, Video, Sound,
            // Controls, Accessibility, three rows of two; without it, Gameplay comes first.
            var options = new List<Opt> { fov ?? new Opt { kind = Kind.Link, label = "Gameplay...", link = Screen.Gameplay } };
            if (fov != null) options.Add(new Opt { kind = Kind.Link, label = "Gameplay...", link = Screen.Gameplay });
            options.Add(new Opt { kind = Kind.Link, label = "Video Settings...", link = Screen.Video });
            options.Add(new Opt { kind = Kind.Link, label = "Music & Sounds...", link = Screen.Sound });
            options.Add(new Opt { kind = Kind.Link, label = "Controls...", link = Screen.Controls });
            options.Add(new Opt { kind = Kind.Link, label = "Accessibility Settings...", link = Screen.Accessibility });

            pages[Screen.Options] = options; pages[Screen.Video] = video; pages[Screen.Sound] = sound;
            pages[Screen.Controls] = ctrls; pages[Screen.Gameplay] = game; pages[Screen.Accessibility] = acc;
            // The counts and the rows are logged once per session, for checking what was found in
            // the game's menu.
            if (!loggedHarvest)
            {
                loggedHarvest = true;
                Plugin.Log.LogInfo($"[pause] settings read from the game's menu ({(pane != null ? "found" : "NOT found")}): " +
                                   $"video {video.Count}, sound {sound.Count}, controls {ctrls.Count - 2}, " +
                                   $"gameplay {game.Count}, accessibility {acc.Count - 2}, keys {kbm.Count}, pad {pad.Count}");
                // Each non-link row is listed with its page, kind, label and setting, and a slider
                // also with its range.
                foreach (var page in pages)
                    foreach (var o in page.Value)
                        if (o.kind != Kind.Link)
                            Plugin.Log.LogInfo($"[pause]   {page.Key}: {o.kind} '{o.label}' {o.setting} " +
                                (o.kind == Kind.Slider ? $"{o.min}..{o.max}" + (o.whole ? " whole" : "") : ""));
                // Each bind row is listed with its action, axis half and device.
                foreach (var b in kbm.Concat(pad))
                    Plugin.Log.LogInfo($"[pause]   bind: '{b.label}' {b.action} {b.range} {(b.pad ? "pad" : "kbm")}");
            }
        }

        // A row the game would not show: hidden, or named for removal in a build.
        static bool Shown(Transform t, Transform root)
        {
            // Walks from the object up to the page root, not including the root. activeSelf is
            // checked and not activeInHierarchy, because the whole pause menu is inactive while
            // this screen is up.
            for (var c = t; c != null && c != root; c = c.parent)
                if (!c.gameObject.activeSelf ||
                    c.name.IndexOf("REMOVE IN BUILD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    c.name.StartsWith("Dev ", StringComparison.OrdinalIgnoreCase))
                    return false;
            // Reaching the root with no hidden or excluded object on the way means the row is
            // shown.
            return true;
        }

        // Every setting binder a tab holds, in its order. A setting already read is skipped.
        static List<Opt> Read(Transform root, HashSet<string> seen)
        {
            // Components come in hierarchy order, so the rows keep the game's order.
            var list = new List<Opt>();
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Missing scripts give null entries, which are skipped along with hidden rows.
                if (mb == null || !Shown(mb.transform, root)) continue;
                Opt o = null;
                switch (mb)
                {
                    case SliderSettingBinder s:
                        // A slider without a setting name, or with a name already read, adds no
                        // row.
                        if (string.IsNullOrEmpty(s.settingName) || !seen.Add(s.settingName)) continue;
                        // The range stays 0 to 1 if neither kind of slider is found.
                        o = new Opt { kind = Kind.Slider, setting = s.settingName, digits = s.roundDigits,
                                      min = 0, max = 1 };
                        // Unity's own slider is read; otherwise the game's SubmitSlider.
                        var us = s.GetComponent<Slider>();
                        // Without Unity's slider, any component named SubmitSlider is read through
                        // Harmony's Traverse by its minValue, maxValue and wholeNumbers
                        // properties.
                        if (us != null) { o.min = us.minValue; o.max = us.maxValue; o.whole = us.wholeNumbers; }
                        else foreach (var c in s.GetComponents<Component>())
                                if (c != null && c.GetType().Name == "SubmitSlider")
                                {
                                    var tr = Traverse.Create(c);
                                    o.min = tr.Property("minValue").GetValue<float>();
                                    o.max = tr.Property("maxValue").GetValue<float>();
                                    o.whole = tr.Property("wholeNumbers").GetValue<bool>();
                                }
                        // The label comes from the slider's parent, the row, skipping the text
                        // under the slider itself so its value is not taken for the label.
                        o.label = LabelOf(s.transform.parent != null ? s.transform.parent : s.transform, s.transform);
                        break;
                    case ToggleSettingsBinder t:
                        if (string.IsNullOrEmpty(t.settingName) || !seen.Add(t.settingName)) continue;
                        o = new Opt { kind = Kind.Toggle, setting = t.settingName, binder = t,
                                      label = LabelOf(t.transform, null) };
                        // The tie is copied only when the game's toggle says it is tied and names
                        // the setting.
                        if (t.tiedToSetting && !string.IsNullOrEmpty(t.tiedSetting))
                        { o.tied = t.tiedSetting; o.invertTied = t.invertTiedActive; }
                        break;
                    // A dropdown becomes a row that cycles through its options; its own texts are
                    // skipped when looking for the label.
                    case DropdownBinder d:
                        if (string.IsNullOrEmpty(d.settingName) || !seen.Add(d.settingName)) continue;
                        o = new Opt { kind = Kind.Cycle, setting = d.settingName,
                                      label = LabelOf(d.transform, d.dropdown != null ? d.dropdown.transform : null) };
                        // Options are cleaned for the pixel font, and a dropdown with none gives
                        // no row.
                        o.options = d.dropdown != null
                            ? d.dropdown.options.Select(x => Clean(x.text)).ToArray() : new string[0];
                        if (o.options.Length == 0) o = null;
                        break;
                    case ColorSetSettingBinder c:
                        if (string.IsNullOrEmpty(c.settingName) || !seen.Add(c.settingName)) continue;
                        // The color row's label is the binder's own title text.
                        o = new Opt { kind = Kind.Colors, setting = c.settingName, label = Title(Clean(c.textTitle)) };
                        break;
                    case Settings_Resolution _:
                        // The resolution row takes the name "screenRes" in seen, so it appears
                        // only once across all pages.
                        if (seen.Add("screenRes")) o = new Opt { kind = Kind.Resolution, label = "Resolution" };
                        break;
                }
                if (o != null)
                {
                    // Without a label found, the setting name stands in, cleaned and title-cased.
                    if (string.IsNullOrEmpty(o.label)) o.label = Title(Clean(o.setting ?? ""));
                    list.Add(o);
                }
            }
            return list;
        }

        // A row's label: the first text in the row that is not its value and not a plain
        // on/off; failing that, the row's object name.
        static string LabelOf(Transform row, Transform skip)
        {
            // Inactive texts are searched too, since the whole menu is hidden.
            foreach (var t in row.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t == null || (skip != null && t.transform.IsChildOf(skip))) continue;
                // Texts driven by a TextSettingsBinder show the setting's live value, so they are
                // not labels.
                if (t.GetComponent<TextSettingsBinder>() != null) continue;
                var s = Clean(t.text);
                // Single characters, numbers such as a percentage, and a bare ON or OFF are passed
                // over.
                if (s.Length > 1 && s.Any(char.IsLetter) && !s.Equals("on", StringComparison.OrdinalIgnoreCase)
                    && !s.Equals("off", StringComparison.OrdinalIgnoreCase)) return Title(s);
            }
            // For example "Slider - AudioFade" becomes " AudioFade", is trimmed to "AudioFade",
            // then spaced to "Audio Fade".
            var name = row.name;
            foreach (var p in new[] { "SliderAsset - ", "Slider - ", "Toggle ", " Toggle", ".01", "(1)" })
                name = name.Replace(p, " ");
            return Title(Spaced(name.Trim()));
        }
        // Camel-case spaced (AudioFade -> Audio Fade).
        static string Spaced(string s)
        {
            // A space goes only between a lowercase letter and a capital, so capital runs stay
            // whole: "playerFOV" becomes "player FOV".
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            { if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) sb.Append(' '); sb.Append(s[i]); }
            return sb.ToString();
        }

        static string Clean(string s)
        {
            // A null or empty string gives an empty one.
            if (string.IsNullOrEmpty(s)) return "";
            // Rich-text tags are removed, and only the first line is kept.
            s = Regex.Replace(s, @"<[^>]*>", "");
            s = s.Split('\n')[0];
            // The pixel font has only ASCII: anything else becomes a space.
            var sb = new StringBuilder();
            foreach (char c in s) sb.Append(c < 128 ? c : ' ');
            // Runs of spaces collapse, and trailing colons go; for example "<b>MASTER VOLUME:</b>"
            // gives "MASTER VOLUME".
            return Regex.Replace(sb.ToString(), " +", " ").Trim().TrimEnd(':');
        }

        // The game's labels are all capitals; they are put in title case.
        static string Title(string s)
        {
            // A string with any lowercase letter is returned as it is.
            if (s.Length == 0 || s.Any(char.IsLower)) return s;
            var w = s.ToLowerInvariant().Split(' ');
            // The first word, words over two letters, and "fov" and "ui" are capitalised; "fov",
            // "ui", "crt" and "hud" go fully upper case; other short words after the first stay
            // lower. "FIELD OF VIEW" gives "Field of View", "SHOW HUD" gives "Show HUD".
            for (int i = 0; i < w.Length; i++)
                if (w[i].Length > 0) w[i] = (i == 0 || w[i].Length > 2 || w[i] == "fov" || w[i] == "ui")
                    ? (w[i] == "fov" || w[i] == "ui" || w[i] == "crt" || w[i] == "hud"
                       ? w[i].ToUpperInvariant() : char.ToUpperInvariant(w[i][0]) + w[i].Substring(1)) : w[i];
            return string.Join(" ", w);
        }

        // The game's binds page: one row per action and part of its axis.
        static void ReadBinds(Transform root, bool isPad, List<Opt> into)
        {
            // Keyed by action and range, so the positive and negative halves of one axis each get
            // a row while repeats of the same half are dropped.
            var seen = new HashSet<string>();
            foreach (var b in root.GetComponentsInChildren<ControlSettingBinder>(true))
            {
                // Only binders for this device, with an action name, on rows the game shows, are
                // read.
                if (b == null || b.isJoystick != isPad || string.IsNullOrEmpty(b.actionName)
                    || !Shown(b.transform, root) || !seen.Add(b.actionName + "|" + b.actionRange)) continue;
                // The row's name is the part after " : " in the nearest object named that way.
                string row = b.actionName;
                // For example an object named "Bind : Move Hor" gives "Move Hor"; with no such
                // name above, the action name is used.
                for (var c = b.transform; c != null && c != root; c = c.parent)
                {
                    int sep = c.name.IndexOf(" : ", StringComparison.Ordinal);
                    if (sep >= 0) { row = c.name.Substring(sep + 3).Trim(); break; }
                }
                into.Add(new Opt { kind = Kind.Bind, label = BindName(row, b.actionRange),
                                   action = b.actionName, range = b.actionRange, pad = isPad });
            }
        }

        /// <summary>
        /// The movement axes get a name per half, the hands get plain names, and any other row is
        /// spaced and title-cased.
        /// </summary>
        static string BindName(string row, AxisRange range)
        {
            switch (row)
            {
                case "Move Hor": return range == AxisRange.Positive ? "Strafe Right"
                                      : range == AxisRange.Negative ? "Strafe Left" : "Strafe";
                case "Move Ver": return range == AxisRange.Positive ? "Walk Forwards"
                                      : range == AxisRange.Negative ? "Walk Backwards" : "Walk";
                case "HandLeft": return "Left Hand";
                case "HandRight": return "Right Hand";
                default: return Title(Spaced(row));
            }
        }

        // --- the settings themselves ---

        // The game's settings, by name. A change refreshes that setting, or all of them.
        static string Get(string name)
        {
            // Any failure gives null, which GetBool reads as false and GetFloat as 0.
            try { return SettingsManager.GetSetting(name); } catch { return null; }
        }
        /// <summary>
        /// refreshAll refreshes every setting (the empty name), which the cycles use; otherwise
        /// only the named one is refreshed. A failure is logged and the change is otherwise
        /// dropped.
        /// </summary>
        static void Set(string name, string value, bool refreshAll = false)
        {
            try
            {
                SettingsManager.SetSetting(name, value);
                if (refreshAll) SettingsManager.RefreshSettings("");
                else SettingsManager.RefreshSettings(name);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[pause] {name} = {value}: {e.Message}"); }
        }
        /// <summary>
        /// A null or unparseable value counts as false.
        /// </summary>
        static bool GetBool(string name) { return bool.TryParse(Get(name), out var b) && b; }
        /// <summary>
        /// A null or unparseable value counts as 0.
        /// </summary>
        static float GetFloat(string name) { return float.TryParse(Get(name), out var f) ? f : 0; }

        // A row tied to another setting is greyed out by it, as the game's toggle is.
        static bool Usable(Opt o)
        {
            // For example, a row tied to a setting holding "True" is greyed out unless invertTied
            // is set.
            return o.tied == null || (o.invertTied ? GetBool(o.tied) : !GetBool(o.tied));
        }

        /// <summary>
        /// Whole sliders show an integer, 0-to-1 ranges a percentage (0.456 gives "46%"), and
        /// others the value rounded to 0 to 3 digits (3.14159 with 2 digits gives "3.14").
        /// </summary>
        static string ValueText(Opt o, float v)
        {
            if (o.whole) return Mathf.RoundToInt(v).ToString();
            // A value from 0 to 1 is shown as a percentage
            if (o.min >= 0f && o.max <= 1f && o.max > 0f) return Mathf.RoundToInt(v * 100).ToString() + "%";
            return Math.Round(v, Mathf.Clamp(o.digits, 0, 3)).ToString();
        }
        // Stored rounded to the slider's digits
        static string SliderString(Opt o, float v)
        {
            // Stored with up to 4 digits while ValueText shows at most 3, so the stored value can
            // carry a digit more than is shown.
            if (o.whole) return Mathf.RoundToInt(v).ToString();
            return ((float)Math.Round(v, Mathf.Clamp(o.digits, 0, 4))).ToString();
        }

        static Resolution[] Resolutions { get { return UnityEngine.Screen.resolutions; } }
        /// <summary>
        /// The first entry matching the current width, height and saved refresh rate; failing that,
        /// the first with the window's width and height; failing that, the last entry, or -1 for an
        /// empty list.
        /// </summary>
        static int CurrentRes()
        {
            var list = Resolutions;
            for (int i = 0; i < list.Length; i++)
                if (list[i].width == UnityEngine.Screen.currentResolution.width &&
                    list[i].height == UnityEngine.Screen.currentResolution.height &&
                    list[i].refreshRateRatio.value.ToString() == SettingsManager.settings?.refreshRate) return i;
            for (int i = 0; i < list.Length; i++)
                if (list[i].width == UnityEngine.Screen.width && list[i].height == UnityEngine.Screen.height) return i;
            return list.Length - 1;
        }
        static string ResName(Resolution r)
        {
            // For example 1920 by 1080 at a refresh ratio of 59.94 shows as "1920x1080 60Hz".
            return r.width + "x" + r.height + " " + Mathf.RoundToInt((float)r.refreshRateRatio.value) + "Hz";
        }
        void ApplyPending()
        {
            // Nothing is pending: no change.
            if (pendingRes < 0) return;
            // pendingRes is cleared before anything else, so a second call does nothing.
            var list = Resolutions; int i = pendingRes; pendingRes = -1;
            // An index past the list or equal to the current resolution is dropped.
            if (i >= list.Length || i == CurrentRes()) return;
            var r = list[i];
            // The three values are set without refreshing, then refreshed together once, so no
            // refresh sees a half-changed resolution.
            SettingsManager.SetSetting("screenResX", r.width.ToString());
            SettingsManager.SetSetting("screenResY", r.height.ToString());
            SettingsManager.SetSetting("refreshRate", r.refreshRateRatio.value.ToString());
            SettingsManager.RefreshSettings("");
        }

        /// <summary>
        /// Screens with no title here give an empty one.
        /// </summary>
        static string ScreenTitle(Screen s)
        {
            switch (s)
            {
                case Screen.Options: return "Options";
                case Screen.Video: return "Video Settings";
                case Screen.Sound: return "Music & Sound Options";
                case Screen.Controls: return "Controls";
                case Screen.Gameplay: return "Gameplay";
                case Screen.Accessibility: return "Accessibility";
                default: return "";
            }
        }

        /// <summary>
        /// Draws only in the repaint pass, fading in with the screen.
        /// </summary>
        void Frame(string title)
        {
            if (Event.current.type != EventType.Repaint) return;
            float a = WidgetAlpha;
            GUI.color = new Color(1, 1, 1, a);
            // The list background between the header and the footer, then their separators.
            if (listBack != null)
                GUI.DrawTextureWithTexCoords(new Rect(0, Header, W, H - Header - Footer), listBack,
                    new Rect(0, 0, W / 32f, (H - Header - Footer) / 32f));
            if (headerSep != null)
                GUI.DrawTextureWithTexCoords(new Rect(0, Header - 2, W, 2), headerSep,
                    new Rect(0, 0, W / headerSep.width, 1));
            if (footerSep != null)
                GUI.DrawTextureWithTexCoords(new Rect(0, H - Footer, W, 2), footerSep,
                    new Rect(0, 0, W / footerSep.width, 1));
            GUI.color = Color.white;
            // The title sits at y 12 inside the 33-unit header.
            Centered(title, 12, new Color(1, 1, 1, a));
        }

        // The rows in two columns, in a window between the header and the footer that
        // scrolls when they do not fit, with a scrollbar on its right.
        const float Scroller = 6;   // the scrollbar's width
        void DrawOptions(Event e)
        {
            Frame(ScreenTitle(screen));
            // A screen without a page draws an empty list.
            if (!pages.TryGetValue(screen, out var opts)) { opts = new List<Opt>(); }
            float top = Header + 2, bot = H - Footer - 2;   // the gap under the separator
            int per = (opts.Count + 1) / 2;
            float total = per * 25 + 8;
            float maxScroll = Mathf.Max(0, total - (bot - top));
            // Ten units per unit of wheel movement, only with the mouse over the window.
            if (e.type == EventType.ScrollWheel && my >= top && my <= bot)
                listScroll = Mathf.Clamp(listScroll + e.delta.y * 10, 0, maxScroll);
            // Clamped again every pass, because the range changes with the page and the screen
            // size.
            listScroll = Mathf.Clamp(listScroll, 0, maxScroll);

            // Outside the window no row gets the mouse, unless a slider drag is under way.
            bool inWindow = my >= top && my <= bot;
            // The real mouse and click are saved here and restored once the clip ends.
            float mxw = mx, myw = my; bool cw = clicked;
            if (!inWindow && dragging == null) { mx = -1000; clicked = false; }

            GUI.BeginClip(new Rect(0, top, W, bot - top));
            // The mouse is moved into the clip's coordinates; only y needs it, as the clip starts
            // at x 0.
            my -= top;
            // Two 150-wide columns 160 apart span 310 units, centred, with the scrollbar 6 units
            // past their right edge at x0 + 316.
            float x0 = Mathf.Floor(W / 2f - 155);
            for (int i = 0; i < opts.Count; i++)
            {
                float rx = x0 + (i % 2) * 160, ry = 4 + (i / 2) * 25 - listScroll;
                // Rows wholly outside the window are skipped, except the slider being dragged,
                // which still takes the drag.
                if (ry + 20 < 0 || ry > bot - top)
                { if (dragging == opts[i]) Widget(opts[i], new Rect(rx, ry, 150, 20), e); continue; }
                Widget(opts[i], new Rect(rx, ry, 150, 20), e);
            }
            GUI.EndClip();
            mx = mxw; my = myw; clicked = cw;
            Scrollbar(top, bot, total, maxScroll, x0 + 316, e);
            // Returns at once, since Back can change the screen.
            if (Button(new Rect(W / 2f - 100, H - Footer + 7, 200, 20), "Done")) { Back(); return; }
        }

        // A scrollbar for a list that does not fit its window.
        void Scrollbar(float top, float bottom, float total, float maxScroll, float x, Event e)
        {
            // Drawn only when the list scrolls, and only in the repaint pass.
            if (maxScroll <= 0 || e.type != EventType.Repaint) return;
            float a = WidgetAlpha, span = bottom - top;
            // The thumb is as tall as the visible share of the list, at least 32: a window of 200
            // on a list of 400 gives 100.
            float thumb = Mathf.Max(32, span * (span / total));
            // The thumb's top moves over span minus thumb as listScroll goes from 0 to maxScroll.
            float uy = top + (span - thumb) * (listScroll / maxScroll);
            // A black track, and a grey thumb with a lighter face
            MCAssets.Fill(x, top, Scroller, span, new Color(0, 0, 0, a));
            MCAssets.Fill(x, uy, Scroller, thumb, new Color(0.5f, 0.5f, 0.5f, a));
            MCAssets.Fill(x, uy, Scroller - 1, thumb - 1, new Color(0.75f, 0.75f, 0.75f, a));
        }

        // A row: a widget carrying the row's label and value.
        void Widget(Opt o, Rect r, Event e)
        {
            // Each kind draws its own button or slider and handles its own click; only links move
            // between screens.
            switch (o.kind)
            {
                case Kind.Link:
                    if (Button(r, o.label, o.linkEnabled)) GoTo(o.link);
                    break;
                case Kind.Toggle:
                    // Read afresh on every pass, so a change made elsewhere shows at once.
                    bool value = GetBool(o.setting);
                    if (Button(r, o.label + ": " + (value ? "ON" : "OFF"), Usable(o)))
                    {
                        // Writes the negated bool as text, then runs the game toggle's callback so
                        // its own side effects happen too.
                        Set(o.setting, (!value).ToString());
                        // The game's toggle's own update callback
                        try { o.binder?.onUpdateSetting?.Invoke(); }
                        catch (Exception ex) { Plugin.Log.LogWarning($"[pause] {o.setting}: {ex.Message}"); }
                    }
                    break;
                case Kind.Cycle:
                    // The setting holds the chosen index as text; an unparseable value counts as
                    // 0, and the index is clamped into the options.
                    int i;
                    int.TryParse(Get(o.setting), out i);
                    i = Mathf.Clamp(i, 0, o.options.Length - 1);
                    if (Button(r, o.label + ": " + o.options[i]))
                    {
                        // Shift steps back. The double modulo keeps the index in range: with 3
                        // options, stepping back from 0 gives (-1 % 3 + 3) % 3 = 2.
                        i = ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? i - 1 : i + 1)
                             % o.options.Length + o.options.Length) % o.options.Length;
                        Set(o.setting, i.ToString(), true);   // all settings are refreshed
                    }
                    break;
                case Kind.Resolution:
                    var resolutions = Resolutions;
                    // With no resolutions the row is a disabled button.
                    if (resolutions.Length == 0) { Button(r, o.label, false); break; }
                    // A pending choice is shown in place of the current one and stays highlighted
                    // until it is applied.
                    int cur = pendingRes >= 0 ? pendingRes : CurrentRes();
                    cur = Mathf.Clamp(cur, 0, resolutions.Length - 1);
                    if (Button(r, o.label + ": " + ResName(resolutions[cur]), true,
                               pendingRes >= 0 && pendingRes != CurrentRes()))
                    {
                        bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                        // A click only moves the pending choice, wrapping at both ends the same
                        // way as the cycles.
                        pendingRes = ((back ? cur - 1 : cur + 1) % resolutions.Length + resolutions.Length) % resolutions.Length;
                    }
                    break;
                case Kind.Colors:
                    {
                        ColorSettingsSet set = null;
                        try { set = SettingsManager.GetColorSettingsSet(); } catch { }
                        // Without the game's color sets the row is a disabled button.
                        if (set?.colorSettings == null || set.colorSettings.Count == 0) { Button(r, o.label, false); break; }
                        string cur2 = Get(o.setting);
                        // An unknown value shows the first one
                        int idx = Mathf.Max(0, set.colorSettings.FindIndex(c => c.name == cur2));
                        // The setting stores the set's name and the button shows its title; a
                        // click moves forward only, wrapping after the last set.
                        if (Button(r, o.label + ": " + Clean(set.colorSettings[idx].title)))
                        {
                            idx = (idx + 1) % set.colorSettings.Count;
                            Set(o.setting, set.colorSettings[idx].name, false);
                        }
                        break;
                    }
                case Kind.Slider:
                    Slide(o, r, e);
                    break;
                case Kind.SwapKey:
                case Kind.AbilityKey:
                    // Both key rows share one listening flag; swapFor tells which of them is
                    // waiting.
                    bool listening = swapListening && swapFor == o.kind;
                    string bound = HNRSettings.KeyName(o.kind == Kind.AbilityKey
                                                       ? HNRSettings.AbilityKey : HNRSettings.SwapKey);
                    if (Button(r, listening ? o.label + ": > " + bound + " <" : o.label + ": " + bound,
                               hot: listening))
                    {
                        // Picking the row starts listening on this frame; ListenSwap takes the
                        // next key or mouse button.
                        swapListening = true; swapArmed = false; swapFor = o.kind; swapListenFrame = Time.frameCount;
                    }
                    break;
                case Kind.MainHand:
                    // While Witheromeo.OneArmed is true the click sounds but the hand does not
                    // change.
                    if (Button(r, o.label + ": " + (HNRSettings.LeftHanded ? "Left" : "Right")) && !Witheromeo.OneArmed)
                    { HNRSettings.SetLeftHanded(!HNRSettings.LeftHanded); MinerInv.MainHandChanged(); }
                    break;
            }
        }

        // A slider: dragged along the row, a click setting it.
        void Slide(Opt o, Rect r, Event e)
        {
            // A greyed-out slider neither takes clicks nor drags, and draws at half alpha.
            bool on = Usable(o);
            bool over = on && r.Contains(new Vector2(mx, my));
            bool voice = o.setting == "hnr.voicevolume";
            // Voices is read from HNRSettings; any other slider is parsed from its setting, 0 when
            // unreadable.
            float value = voice ? HNRSettings.VoiceVolume : GetFloat(o.setting);
            float span = o.max - o.min;
            // A press on the row starts a drag; after that, drag events move it even off the row.
            if (on && (over && clicked || dragging == o && e.type == EventType.MouseDrag))
            {
                if (clicked) { dragging = o; Play(); }
                // The value follows the handle's centre, 4 texels in from each end.
                float t = Mathf.Clamp01((mx - (r.x + 4)) / (r.width - 8));
                float v = o.min + t * span;
                if (o.whole) v = Mathf.Round(v);
                // Tiny changes are skipped, so a held mouse does not write the setting on every
                // event.
                if (Mathf.Abs(v - value) > 0.00001f)
                {
                    if (voice) HNRSettings.SetVoiceVolume(v, clicked);
                    else Set(o.setting, SliderString(o, v));
                    value = v;
                }
            }
            if (e.type != EventType.Repaint) return;
            float alpha = WidgetAlpha;
            bool hot = over || dragging == o;
            GUI.color = new Color(1, 1, 1, alpha * (on ? 1 : 0.5f));
            var tex = hot ? sliderHover : slider;
            // The same two-half drawing as Button.
            float half = Mathf.Floor(r.width / 2), tail = 200 - (r.width - half);
            MCAssets.Blit(tex, r.x, r.y, 0, 0, half, 20);
            MCAssets.Blit(tex, r.x + half, r.y, tail, 0, r.width - half, 20);
            // The 8-wide handle travels over width minus 8: a value of 0.5 on a 150-wide row puts
            // it at floor(0.5 * 142) = 71.
            float t2 = span > 0 ? Mathf.Clamp01((value - o.min) / span) : 0;
            MCAssets.Blit(hot ? handleHover : handle,
                          r.x + Mathf.Floor(t2 * (r.width - 8)), r.y, 0, 0, 8, 20);
            GUI.color = Color.white;
            Label(o.label + ": " + ValueText(o, value), r, on ? new Color(1, 1, 1, alpha) : new Color(0.63f, 0.63f, 0.63f, alpha));
        }

        // --- assigning a key ---

        void ListenSwap(Event e)
        {
            // Otherwise the click that picked the row would be taken as the key.
            if (Time.frameCount <= swapListenFrame) return;   // the frame the row was picked in
            KeyCode got = KeyCode.None;
            // Any key is taken at once; mouse buttons 0 to 6 only once armed, mapped to
            // KeyCode.Mouse0 plus the button, so button 1 gives Mouse1.
            if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None) got = e.keyCode;
            else if (e.type == EventType.MouseDown && e.button >= 0 && e.button <= 6 && swapArmed)
                got = KeyCode.Mouse0 + e.button;
            if (got == KeyCode.None) return;
            // The event is used so nothing else reacts to it; Escape ends listening and keeps the
            // old key.
            e.Use(); swapListening = false; swapListenFrame = Time.frameCount;
            if (got == KeyCode.Escape) return;
            if (swapFor == Kind.AbilityKey) HNRSettings.SetAbilityKey(got); else HNRSettings.SetSwapKey(got);
            Play();
        }

        // Rewired's first player, whose maps the game's binds use
        static Player RP { get { return ReInput.players.GetPlayer(0); } }

        /// <summary>
        /// The first joystick of player 0; any failure gives null.
        /// </summary>
        static Joystick Pad()
        {
            try { var ids = RP.controllers.Joysticks; return ids != null && ids.Count > 0 ? ids[0] : null; }
            catch { return null; }
        }

        /// <summary>
        /// The keyboard and mouse maps are taken at controller id 0, the joystick's by its own id,
        /// all in the "Default" category and layout; with no joystick the result is null.
        /// </summary>
        static ControllerMap MapOf(ControllerType t)
        {
            if (t == ControllerType.Joystick)
            {
                var j = Pad();
                return j == null ? null
                    : RP.controllers.maps.GetMap(ControllerType.Joystick, j.id, "Default", "Default");
            }
            return RP.controllers.maps.GetMap(t, 0, "Default", "Default");
        }

        /// <summary>
        /// The first element map for the action that Rewired shows in the field for this axis half,
        /// or null.
        /// </summary>
        static ActionElementMap Find(ControllerMap m, int actionId, AxisRange range)
        {
            if (m == null) return null;
            foreach (var em in m.ElementMapsWithAction(actionId))
                if (em.ShowInField(range)) return em;
            return null;
        }

        /// <summary>
        /// A keyboard and mouse row looks in the keyboard map first, then the mouse map. The map
        /// found is returned through where; with Rewired not ready or the action unknown the result
        /// is null.
        /// </summary>
        static ActionElementMap Current(Opt o, out ControllerMap where)
        {
            where = null;
            if (!ReInput.isReady) return null;
            var action = ReInput.mapping.GetAction(o.action);
            if (action == null) return null;
            foreach (var type in o.pad ? new[] { ControllerType.Joystick }
                                       : new[] { ControllerType.Keyboard, ControllerType.Mouse })
            {
                var cm = MapOf(type);
                var em = Find(cm, action.id, o.range);
                if (em != null) { where = cm; return em; }
            }
            return null;
        }

        /// <summary>
        /// A bind matches the default when its element and controller type equal those in the
        /// game's default maps; both missing counts as default, only one missing does not. An
        /// unknown action counts as default, so its Reset stays greyed out.
        /// </summary>
        static bool IsDefault(Opt o, ActionElementMap cur)
        {
            var action = ReInput.mapping.GetAction(o.action);
            if (action == null) return true;
            ActionElementMap def = null;
            // The game's own default layouts, not Rewired's stock ones.
            foreach (var cm in o.pad ? new[] { InputManager.defaultControllerMap }
                                     : new[] { InputManager.defaultKeyboardMap, InputManager.defaultMouseMap })
                if ((def = Find(cm, action.id, o.range)) != null) break;
            if (def == null || cur == null) return def == null && cur == null;
            return def.elementIdentifierId == cur.elementIdentifierId
                && def.controllerMap.controllerType == cur.controllerMap.controllerType;
        }

        /// <summary>
        /// Only marks the row as listening; Update starts the mappers through Arm once no mouse
        /// button is held. Rewired's UI maps stay off until StopListening, OnMapped or OnStopped
        /// turns them back on.
        /// </summary>
        void Listen(Opt o)
        {
            StopListening();
            if (!ReInput.isReady) return;
            var action = ReInput.mapping.GetAction(o.action);
            if (action == null) return;
            listening = o; armed = false; listenFrame = Time.frameCount; listenUntil = Time.unscaledTime + 5f;
            try { RP.controllers.maps.SetMapsEnabled(false, "UI"); } catch { }
        }

        // The mappers start once the mouse button that picked the row is let go, so that
        // button is not taken as the new bind.
        void Arm()
        {
            // Listening is given a fresh 5 seconds from the moment the mappers start.
            armed = true;
            var o = listening;
            listenUntil = Time.unscaledTime + 5f;
            try
            {
                var action = ReInput.mapping.GetAction(o.action);
                if (action == null) { StopListening(); return; }
                // The bind in place is kept, so the new input replaces it instead of adding a
                // second one.
                var cur = Current(o, out var at);
                replaceMap = at; replaceId = cur != null ? cur.id : -1;

                // A controller row listens on the joystick map alone and stops when there is no
                // joystick.
                if (o.pad)
                {
                    var cm = MapOf(ControllerType.Joystick);
                    if (cm == null) { StopListening(); return; }
                    // The old bind is replaced only when it is in this same map; otherwise the new
                    // input is added.
                    mapPad.Start(new InputMapper.Context
                    { actionId = action.id, controllerMap = cm, actionRange = o.range,
                      actionElementMapToReplace = at == cm ? cur : null });
                }
                else
                {
                    // Keyboard and mouse listen at once; the current bind is replaced in its own map.
                    var kb = MapOf(ControllerType.Keyboard);
                    var ms = MapOf(ControllerType.Mouse);
                    if (kb != null)
                        mapKeys.Start(new InputMapper.Context
                        { actionId = action.id, controllerMap = kb, actionRange = o.range,
                          actionElementMapToReplace = at == kb ? cur : null });
                    if (ms != null)
                        mapMouse.Start(new InputMapper.Context
                        { actionId = action.id, controllerMap = ms, actionRange = o.range,
                          actionElementMapToReplace = at == ms ? cur : null });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[pause] bind: " + e.Message); StopListening(); }
        }

        /// <summary>
        /// Only the left, right and middle buttons are checked.
        /// </summary>
        static bool MouseHeld() { return Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2); }

        /// <summary>
        /// Setting listening to null first makes OnStopped ignore the stops below; the mappers are
        /// stopped only if they were started.
        /// </summary>
        void StopListening()
        {
            if (listening == null) return;
            listening = null;
            if (armed) { mapKeys.Stop(); mapMouse.Stop(); mapPad.Stop(); }
            armed = false;
            try { RP.controllers.maps.SetMapsEnabled(true, "UI"); } catch { }
        }

        /// <summary>
        /// Runs for whichever mapper took the input. For example, with the action on key E and a
        /// mouse button pressed instead, the mouse mapper binds it and the E binding is deleted
        /// from the keyboard map, so the action is not on both.
        /// </summary>
        void OnMapped(InputMapper.InputMappedEventData data)
        {
            // A key bind taken in the other map (keyboard for mouse or the reverse) removes
            // the old bind from the map it was in.
            bool keyed = listening != null && !listening.pad;
            // The other mappers still listening are stopped at once, so one input makes one bind.
            mapKeys.Stop(); mapMouse.Stop(); mapPad.Stop();
            if (keyed && replaceMap != null && replaceId >= 0 && data.actionElementMap != null
                && data.actionElementMap.controllerMap != replaceMap)
                replaceMap.DeleteElementMap(replaceId);
            // The new binds are saved through Rewired's user data store; a failure is logged.
            try { ReInput.userDataStore.Save(); } catch (Exception e) { Plugin.Log.LogWarning("[pause] binds: " + e.Message); }
            listening = null; armed = false;
            try { RP.controllers.maps.SetMapsEnabled(true, "UI"); } catch { }
            Play();
        }

        /// <summary>
        /// Runs for every stop, including those caused by OnMapped and StopListening; it acts only
        /// while a row is still listening and armed.
        /// </summary>
        void OnStopped(InputMapper.StoppedEventData data)
        {
            // A mapper that stopped on its own (timed out) ends the listening.
            if (listening == null || !armed) return;
            listening = null; armed = false;
            mapKeys.Stop(); mapMouse.Stop(); mapPad.Stop();
            try { RP.controllers.maps.SetMapsEnabled(true, "UI"); } catch { }
        }

        // The row's bind back to the game's default layout.
        static void ResetBind(Opt o)
        {
            // The game's own reset runs first, then each map loses every element for the action
            // and gets copies of the default map's. All element maps of the action are removed, so
            // both halves of an axis go back to the default together.
            var action = ReInput.mapping.GetAction(o.action);
            void Reset(ControllerMap cur, ControllerMap def)
            {
                if (cur == null || def == null) return;
                cur.DeleteElementMapsWithAction(action.id);
                foreach (var em in def.ElementMapsWithAction(action.id))
                    cur.CreateElementMap(action.id, em.axisContribution, em.elementIdentifierId,
                                         em.elementType, em.axisRange, em.invert);
            }
            // An unknown action is left as it is.
            if (action == null) return;
            try { InputManager.instance?.ResetBindingToDefault(action.name); } catch { }
            if (o.pad) Reset(MapOf(ControllerType.Joystick), InputManager.defaultControllerMap);
            else { Reset(MapOf(ControllerType.Mouse), InputManager.defaultMouseMap);
                   Reset(MapOf(ControllerType.Keyboard), InputManager.defaultKeyboardMap); }
            // The reset binds are saved; a failure is ignored.
            try { ReInput.userDataStore.Save(); } catch { }
        }

        /// <summary>
        /// One column: the label at the left, the bind button 75 wide and the Reset button 50 wide
        /// against the right edge at bx0 + 310, with rows 22 units apart.
        /// </summary>
        void DrawBinds(string title, List<Opt> binds)
        {
            var e = Event.current;
            Frame(title);
            float top = Header + 2, bot = H - Footer - 2;
            float total = binds.Count * 22 + 8;
            float maxScroll = Mathf.Max(0, total - (bot - top));
            if (e.type == EventType.ScrollWheel && my >= top && my <= bot)
                listScroll = Mathf.Clamp(listScroll + e.delta.y * 10, 0, maxScroll);
            listScroll = Mathf.Clamp(listScroll, 0, maxScroll);
            // Outside the window no row gets the mouse (see DrawOptions)
            bool inWindow = my >= top && my <= bot;
            float mxw = mx, myw = my; bool cw = clicked;
            // Unlike DrawOptions, no drag is kept here, as this page has no sliders.
            if (!inWindow) { mx = -1000; clicked = false; }
            GUI.BeginClip(new Rect(0, top, W, bot - top));
            my -= top;
            float bx0 = Mathf.Floor(W / 2f - 155), bx1 = bx0 + 310;
            float a = WidgetAlpha;
            bool overridden = false;
            // Checked over all rows, including those scrolled out of view, to decide whether Reset
            // Keys is enabled.
            foreach (var o in binds) { var cm = Current(o, out _); if (!IsDefault(o, cm)) overridden = true; }
            for (int i = 0; i < binds.Count; i++)
            {
                var o = binds[i];
                float ry = 4 + i * 22 - listScroll;
                if (ry + 20 < 0 || ry > bot - top) continue;
                var em = Current(o, out var whereType);
                // The bound element's name, or "Not Bound" when the action has nothing in these
                // maps.
                string bound = em != null ? em.elementIdentifierName : "Not Bound";
                // The listening row shows its bind between arrows and stays highlighted.
                bool listening = this.listening == o;
                if (e.type == EventType.Repaint)
                    MCFont.Draw(o.label, bx0, ry + 6, new Color(1, 1, 1, a), true);
                // The bind and its reset.
                if (Button(new Rect(bx1 - 50 - 5 - 75, ry, 75, 20), listening ? "> " + bound + " <" : bound, hot: listening))
                    Listen(o);
                // Reset is greyed out while the bind already matches the default.
                if (Button(new Rect(bx1 - 50, ry, 50, 20), "Reset", !IsDefault(o, em))) ResetBind(o);
            }
            GUI.EndClip();
            mx = mxw; my = myw; clicked = cw;
            // The scrollbar sits 6 units right of the Reset buttons.
            Scrollbar(top, bot, total, maxScroll, bx1 + 6, e);
            float fy = H - Footer + 7;
            // Reset Keys takes every bind on the page back to its default.
            if (Button(new Rect(W / 2f - 155, fy, 150, 20), "Reset Keys", overridden))
                foreach (var o in binds) ResetBind(o);
            if (Button(new Rect(W / 2f + 5, fy, 150, 20), "Done")) Back();
        }
    }
}
