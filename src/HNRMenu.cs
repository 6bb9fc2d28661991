/*
 * The menu's core: a single persistent component, created by a Harmony postfix on the game's
 * UI_Menu.Awake, that acts only while the Main-Menu scene is active. Page changes go through GoTo,
 * which fades to black over 0.22 s; Update then calls Arrive to switch page and reset per-page
 * state, and the black fades out over 0.3 s. Opening and closing call Hold, which shields the
 * game's own menu, blanks its cameras and pauses its music. OnGUI picks a whole-number scale,
 * draws the current page, handles Escape, and draws the fade and the twist's glitch burst over the
 * page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved {
    public partial class HNRMenu : MonoBehaviour {
        /// <summary>
        /// Set by Ensure; TitleUp reads the page state through it.
        /// </summary>
        private static HNRMenu instance;

        /// <summary>
        /// All menu art, sounds and text are read from below this folder.
        /// </summary>
        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "hnr");

        /// <summary>
        /// Relics and Curses are both drawn by DrawCurses.
        /// </summary>
        private enum Screen { Closed, Title, NewWorld, Characters, Legend, Confirm, Loading, Achievements, Relics, Curses, Mode }

        private static readonly string[] Splashes = new string[] {
            "Not removed!", "Watching you!", "Since Alpha 1.0.16!", "Also try White Knuckle!",
            "Also try Minecraft!", "Removed? Never!", "Nobody is there.", "Square hands!",
            "Twenty lives!", "Golden apple included!", "Look behind you!", "Climb!",
            "No tree to punch!", "100% Herobrine!", "Seed: 478868574082066804!",
            "He sees you!", "Diamodn!", "Do not dig straight down!", "White eyes!",
            "Not a myth!"
        };
        /// <summary>
        /// Tab names line up with the indices TabOf returns.
        /// </summary>
        private static readonly string[] TabNames = new[] { "Campaign", "Endless", "Fun" };

        // Some faces are not the head the menu shows: the square to cut out of face.png.
        private static readonly Dictionary<string, RectInt> FaceCrop = new Dictionary<string, RectInt> {
            { "cuprum", new RectInt(9, 12, 16, 16) },
            { "unit", new RectInt(4, 5, 12, 12) },
        };
        private static readonly Color Telling = Color.white;
        private static readonly Color HerobrineSays = new Color(1f, 0.33f, 0.33f);
        private static readonly Color MotherSays = new Color(0.33f, 1f, 1f);
        /// <summary>
        /// Index 0 is never used, because difficulty is clamped to 1–3 before lookup.
        /// </summary>
        private static readonly string[] DifficultyName = { "", "Easy", "Normal", "Hard" };
        private static readonly Color[] DifficultyColour = { Color.white, new Color(0.33f, 1f, 0.33f), new Color(1f, 1f, 0.33f), new Color(1f, 0.33f, 0.33f) };

        private Screen screen;
        private readonly List<AudioClip> music = new List<AudioClip>();
        private readonly List<AudioSource> pausedMusic = new List<AudioSource>();
        private Texture2D dirt, button, buttonHover, buttonOff, headerSep, footerSep;
        private Texture2D title, grass, join, joinHover, check, vignette, white, lockIcon, goalOn, goalOff, challengeOn, challengeOff;
        private Texture2D tab, tabSel, tabHover, tabSelHover;
        private static Texture2D panel, slot;
        private AudioClip click;
        private AudioSource sfx, musicSource;
        /// <summary>
        /// W and H are the GUI size in scaled units, set on each OnGUI call; scale starts at 2 and
        /// is then recomputed.
        /// </summary>
        private float W, H, scale = 2f;
        /// <summary>
        /// The pointer in the same scaled units.
        /// </summary>
        private float mx, my;
        private bool clicked, released;
        /// <summary>
        /// The time until which a reset click counts as the second click; -1 means disarmed.
        /// </summary>
        private float resetArmedUntil = -1f;
        /// <summary>
        /// openedAt is when the current page arrived and drives its fade-ins. glitchAt starts in
        /// the past, so no burst shows at startup.
        /// </summary>
        private float openedAt, glitchAt = -10f;
        /// <summary>
        /// fade is the black cover's current alpha; fadeTarget is 1 while a page change is under
        /// way and 0 otherwise.
        /// </summary>
        private float fade, fadeTarget;
        private Screen pendingScreen;
        private bool closing;
        private string splash;
        private float listScroll;
        private M_Gamemode confirmMode;
        private int loadingFrames;
        private HNRCharacters.Character hoveredChar;
        // Twisted Bob's world is built on the bedrock tile.
        private Texture2D bedrock, markIn, markBack, markOff;
        private Texture2D glitchSnap;
        private AudioClip twistedTheme;
        private int glitchSeed;
        private bool twisting;
        /// <summary>
        /// Length of a twist's glitch burst, and of the picker windows' rise.
        /// </summary>
        private const float GlitchFor = 0.45f;

        private static bool onTitle;
        private GameObject blocker;
        private bool listenerWasPaused;
        /// <summary>
        /// When set, Update opens the menu shortly after the title scene appears, then clears the
        /// flag.
        /// </summary>
        internal static bool OpenOnTitle;
        /// <summary>
        /// When the title scene was first seen on this visit, or -1 while away from it.
        /// </summary>
        private float titleSince = -1f;
        /// <summary>
        /// The twisted menu tiles bedrock when it is loaded; otherwise the usual backdrop texture
        /// is used.
        /// </summary>
        private Texture2D Ground => HNRCharacters.Twisted && bedrock != null ? bedrock : dirt;

        // The game's UI_Menu.Awake is postfixed so there is always exactly one.
        internal static void Ensure() {
            // The instance guard and DontDestroyOnLoad keep a single menu across scene loads.
            if (instance != null) return;
            var go = new GameObject("HNRMenu");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<HNRMenu>();
        }

        private void Awake() {
            // With GUI layout off, OnGUI receives no Layout events, so GUILayout cannot be used
            // here.
            useGUILayout = false;
            onTitle = SceneManager.GetActiveScene().name == "Main-Menu";
            // Unsubscribed in OnDestroy, so a destroyed menu is never called back.
            SceneManager.activeSceneChanged += SceneChanged;
        }

        private void OnDestroy() {
            SceneManager.activeSceneChanged -= SceneChanged;
        }

        private void SceneChanged(Scene from, Scene to) {
            onTitle = to.name == "Main-Menu";
            // The world screen caught for the twisting effect belongs to the run the
            // player is leaving; it must not reappear in the menu they come back to.
            if (glitchSnap != null && !twisting) { Destroy(glitchSnap); glitchSnap = null; }
        }

        private void Start() {
            Texture2D L(string f) => MinerPickaxe.Load(Path.Combine(Dir, f));
            dirt = L("netherrack.png");
            // Repeat wrap lets the backdrop tile these textures across the screen.
            if (dirt != null) dirt.wrapMode = TextureWrapMode.Repeat;
            bedrock = L("bedrock.png");
            if (bedrock != null) bedrock.wrapMode = TextureWrapMode.Repeat;
            markIn = L("twisted_symbol.png"); markBack = L("twisted_symbol_back.png");
            markOff = L("twisted_symbol_off.png");
            button = L("button.png");
            buttonHover = L("button_highlighted.png");
            buttonOff = L("button_disabled.png");
            headerSep = L("header_separator.png");
            footerSep = L("footer_separator.png");
            title = L("title.png");
            // The title is drawn at varying sizes, so it uses smooth filtering.
            if (title != null) title.filterMode = FilterMode.Bilinear;
            grass = L("grass_block.png");
            join = L("join.png");
            joinHover = L("join_highlighted.png");
            check = L("checkmark.png");
            lockIcon = L("lock.png");
            panel = L("panel_dark.png");
            slot = L("slot_dark.png");
            goalOn = L("adv_goal_obtained.png");
            goalOff = L("adv_goal_unobtained.png");
            challengeOn = L("adv_challenge_obtained.png");
            challengeOff = L("adv_challenge_unobtained.png");
            tab = L("widgets/tab.png");
            tabSel = L("widgets/tab_selected.png");
            tabHover = L("widgets/tab_highlighted.png");
            tabSelHover = L("widgets/tab_selected_highlighted.png");
            Achievements.Preload();
            white = MCAssets.White;
            vignette = MakeVignette();
            HNRCharacters.LoadPortraits();

            sfx = gameObject.AddComponent<AudioSource>();
            // Both sources ignore the listener pause, so the menu's sounds and music keep playing
            // while Hold pauses everything else.
            sfx.playOnAwake = false; sfx.spatialBlend = 0f; sfx.ignoreListenerPause = true;
            musicSource = gameObject.AddComponent<AudioSource>();
            musicSource.playOnAwake = false; musicSource.spatialBlend = 0f; musicSource.ignoreListenerPause = true;
            // Sounds load in a coroutine. Until they finish, click and the themes are null, Play
            // skips the click, and Theme may give no music.
            StartCoroutine(LoadSounds());
        }

        internal static IEnumerator LoadClip(string f, Action<AudioClip> done) {
            string p = Path.Combine(Dir, f);
            // A missing file ends the coroutine without calling done.
            if (!File.Exists(p)) yield break;
            using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS)) {
                yield return req.SendWebRequest();
                // done is called only for a successful load.
                if (req.result == UnityWebRequest.Result.Success) done(HnrClip.Named(req));
            }
        }

        private IEnumerator LoadSounds() {
            // The loads run one after another; the plain theme goes into the music list.
            yield return LoadClip("click.ogg", c => click = c);
            string theme = Path.Combine(Dir, "theme.ogg");
            if (File.Exists(theme)) {
                using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + theme, AudioType.OGGVORBIS)) {
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success) music.Add(HnrClip.Named(req));
                }
            }
            yield return LoadClip("theme_twisted.ogg", c => twistedTheme = c);
        }

        // The title page's music: the twisted theme while the twisted menu is up,
        // one of the loaded tracks otherwise.
        private AudioClip Theme() {
            if (HNRCharacters.Twisted && twistedTheme != null) return twistedTheme;
            // Returns null when no track has loaded, and Hold then starts no music.
            return music.Count > 0 ? music[UnityEngine.Random.Range(0, music.Count)] : null;
        }

        // A radial falloff in black, so the page edges darken.
        private static Texture2D MakeVignette() {
            const int S = 128;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++) {
                    // d is the distance from the centre, with the corners at 1, and alpha = 1.15 *
                    // d^1.8, clamped. An edge midpoint (d ≈ 0.707) gets about 0.62; the corners
                    // are fully black.
                    float ex = (x - (S - 1) / 2f) / ((S - 1) / 2f), ey = (y - (S - 1) / 2f) / ((S - 1) / 2f);
                    float d = Mathf.Clamp01(Mathf.Sqrt(ex * ex + ey * ey) / 1.414f);
                    t.SetPixel(x, y, new Color(0, 0, 0, Mathf.Clamp01(Mathf.Pow(d, 1.8f) * 1.15f)));
                }
            t.Apply();
            return t;
        }

        // The menu only exists on the game's main menu scene.
        private static bool OnTitleScreen { get { return onTitle; } }

        internal void OpenFromCube() {
            // Ignored while a page is open or a fade is in progress.
            if (screen == Screen.Closed && fadeTarget <= 0f) Open();
        }

        private void Open() {
            Play(click);
            // A new splash is picked each time the menu opens.
            splash = Splashes[UnityEngine.Random.Range(0, Splashes.Length)];
            GoTo(Screen.Title);
        }

        /// <summary>
        /// Nothing switches yet: Update fades to black and then calls Arrive with pendingScreen.
        /// </summary>
        private void GoTo(Screen s) { pendingScreen = s; fadeTarget = 1f; closing = s == Screen.Closed; }

        private void Arrive(Screen s) {
            var was = screen;
            // Back on the title with no twisted character chosen, the menu is as it was.
            if (s == Screen.Title && HNRCharacters.Twisted && HNRCharacters.Selected.twistedOf == null) {
                HNRCharacters.Twisted = false;
                if (musicSource != null && musicSource.isPlaying) {
                    var t = Theme();
                    if (t != null && t != musicSource.clip) { musicSource.clip = t; musicSource.volume = 0.35f; musicSource.Play(); }
                }
                Plugin.Log.LogInfo("[hnr] menu: as it was (no twisted one chosen)");
            }
            screen = s;
            // openedAt restarts the new page's fade-in and timed effects.
            openedAt = Time.unscaledTime;
            listScroll = 0f;
            // The legend restarts from the beginning whenever any page arrives.
            legendScroll = legendTarget = 0f; legend = null; legendDone = false;
            tabAt = -1f;

            // Saved runs may have changed since the last page; re-read them.
            if (s == Screen.Title || s == Screen.NewWorld) { saves.Clear(); newestRead = false; }

            // Hold changes only at the edges: when opening from Closed, or when closing to it.
            if (was == Screen.Closed && s != Screen.Closed) Hold(true);
            else if (s == Screen.Closed && was != Screen.Closed) Hold(false);
        }

        // Behind our menu the game's own menu must not react, draw or play.
        private readonly List<Camera> heldCameras = new List<Camera>();
        private readonly Dictionary<Camera, int> heldMasks = new Dictionary<Camera, int>();
        private readonly List<CanvasGroup> heldGroups = new List<CanvasGroup>();

        private void Hold(bool on) {
            if (on) {
                // A Canvas on top that only catches the pointer, so the game's
                // hover and click sounds do not play through our GUI.
                if (blocker == null) {
                    blocker = new GameObject("HNRBlocker");
                    var c = blocker.AddComponent<Canvas>();
                    c.renderMode = RenderMode.ScreenSpaceOverlay;
                    // Sorting order 30000 keeps the blocker above the game's canvases.
                    c.sortingOrder = 30000;
                    blocker.AddComponent<UnityEngine.UI.GraphicRaycaster>();
                    var sheet = new GameObject("Sheet");
                    sheet.transform.SetParent(blocker.transform, false);
                    var rt = sheet.AddComponent<RectTransform>();
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                    rt.offsetMin = rt.offsetMax = Vector2.zero;
                    var img = sheet.AddComponent<UnityEngine.UI.Image>();
                    img.color = new Color(0, 0, 0, 0);   // nothing drawn; only present to be hit
                    img.raycastTarget = true;
                }
                blocker.SetActive(true);
                heldGroups.Clear();
                foreach (var m in UnityEngine.Object.FindObjectsOfType<MenuManager>()) {
                    var cg = m != null && m.menu != null ? m.menu.GetComponent<CanvasGroup>() : null;
                    // Only groups that were interactable are changed and remembered, so restoring
                    // never enables one that was already off.
                    if (cg != null && cg.interactable) { cg.interactable = false; heldGroups.Add(cg); }
                }

                // Every camera but the grass cube's draws nothing while the menu is up.
                heldCameras.Clear();
                foreach (var c in UnityEngine.Object.FindObjectsOfType<Camera>())
                    if (c != null && c.enabled && !GrassCube.Owns(c)) {
                        // Each camera's culling mask is saved and set to 0, so it renders no
                        // layers.
                        heldMasks[c] = c.cullingMask;
                        c.cullingMask = 0;
                        heldCameras.Add(c);
                    }
                // The listener's pause state is saved so closing restores it as it was.
                listenerWasPaused = AudioListener.pause;
                AudioListener.pause = true;
                pausedMusic.Clear();
                foreach (var a in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                    if (a != null && a != musicSource && a != sfx && a.isPlaying && a.loop && a.spatialBlend <= 0.1f) { a.Pause(); pausedMusic.Add(a); }

                var theme = Theme();
                if (theme != null) {
                    // Music starts silent. Update raises its volume toward 0.8 at 0.6 per second,
                    // so it reaches full in about 1.3 s.
                    musicSource.clip = theme; musicSource.loop = true; musicSource.volume = 0f;
                    if (musicSource.outputAudioMixerGroup == null && AudioManager.instance != null)
                        musicSource.outputAudioMixerGroup = AudioManager.instance.soundtrackMixer;
                    musicSource.Play();
                }
            } else {
                // Undoes each step, skipping objects destroyed in the meantime.
                if (blocker != null) blocker.SetActive(false);
                foreach (var cg in heldGroups) if (cg != null) cg.interactable = true;
                heldGroups.Clear();
                musicSource.Stop();
                foreach (var c in heldCameras)
                    if (c != null && heldMasks.TryGetValue(c, out int m)) c.cullingMask = m;
                heldCameras.Clear(); heldMasks.Clear();
                AudioListener.pause = listenerWasPaused;
                foreach (var a in pausedMusic) if (a != null) a.UnPause();
                pausedMusic.Clear();
            }
        }

        private void Update() {
            // HNRStart.EndSession is called on every title-scene frame, and HNRStart.Sweep once
            // each time the title scene is reached.
            if (OnTitleScreen) HNRStart.EndSession();
            if (OnTitleScreen) {
                if (titleSince < 0f) { titleSince = Time.unscaledTime; HNRStart.Sweep(); }
                // OpenOnTitle waits 0.4 s after the title scene appears, and only while no page or
                // fade is up.
                if (OpenOnTitle && screen == Screen.Closed && fadeTarget <= 0f && Time.unscaledTime - titleSince > 0.4f) {
                    OpenOnTitle = false;
                    Open();
                }
            }
            else titleSince = -1f;

            // The grass cube is interactive only while the menu is fully closed.
            GrassCube.Tick(this, OnTitleScreen && screen == Screen.Closed && fadeTarget <= 0f);

            // Away from the main menu our menu is taken down.
            if (!OnTitleScreen) {
                // Update releases Hold itself before starting a run from the loading screen, so
                // that screen closes directly without Arrive. Other pages close through Arrive,
                // which releases Hold.
                if (screen != Screen.Closed && screen != Screen.Loading) Arrive(Screen.Closed);
                if (screen == Screen.Loading) screen = Screen.Closed;
                musicSource?.Stop();
                fade = fadeTarget = 0f;
                pendingScreen = Screen.Closed;
                return;
            }

            if (fadeTarget > 0f) {
                // Fading to black takes 0.22 s. At full black the pending page arrives, and the
                // cover then fades out over 0.3 s.
                fade = Mathf.MoveTowards(fade, 1f, Time.unscaledDeltaTime / 0.22f);
                if (fade >= 1f) { Arrive(pendingScreen); fadeTarget = 0f; }
            } else {
                fade = Mathf.MoveTowards(fade, 0f, Time.unscaledDeltaTime / 0.3f);
            }
            if (musicSource != null && musicSource.isPlaying)
                musicSource.volume = Mathf.MoveTowards(musicSource.volume, 0.8f, Time.unscaledDeltaTime * 0.6f);

            // The run starts on the third frame of the loading screen, after its text has been
            // drawn.
            if (screen == Screen.Loading && ++loadingFrames == 3 && (confirmMode != null || continuing != null)) {
                var m = confirmMode; var s = continuing; confirmMode = null; continuing = null;
                Hold(false);                 // give the hidden scene back before the world starts
                if (s != null) HNRStart.Continue(s); else HNRStart.Start(m, HNRCharacters.Selected);
            }
        }

        private void Play(AudioClip c, float vol = 0.25f) {
            if (c == null || sfx == null) return;
            // The UI mixer is attached on the first play after the game's AudioManager exists.
            if (sfx.outputAudioMixerGroup == null && AudioManager.instance != null)
                sfx.outputAudioMixerGroup = AudioManager.instance.UIMixer;
            SafeAudio.OneShot(sfx, c, vol);
        }

        private void OnGUI() {
            if (!OnTitleScreen) return;
            var e = Event.current;

            // The largest whole scale that still leaves at least 320x240 GUI pixels.
            int s = 1;
            while (UnityEngine.Screen.width / (s + 1) >= 320 && UnityEngine.Screen.height / (s + 1) >= 240) s++;
            // Example: at 1920x1080, scale 4 gives 480x270, while 5 would give 384x216, which is
            // under 240 high, so the scale is 4.
            scale = s;
            W = Mathf.Floor(UnityEngine.Screen.width / scale);
            H = Mathf.Floor(UnityEngine.Screen.height / scale);
            mx = e.mousePosition.x / scale; my = e.mousePosition.y / scale;
            // Only a left-button press counts as a click.
            clicked = e.type == EventType.MouseDown && e.button == 0;
            released = false;
            bool fading = fadeTarget > 0f;         // a click that is still going somewhere waits for it
            if (fading) clicked = false;

            // A negative depth draws this GUI in front of other OnGUI callers.
            GUI.depth = -2500;
            var m = GUI.matrix; var c = GUI.color;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // The matrix and colour are restored in finally, so a page that throws cannot leave
            // the game's GUI scaled or tinted.
            try {
                switch (screen) {
                    case Screen.Title: DrawTitle(e); break;
                    case Screen.NewWorld: DrawNewWorld(e); break;
                    case Screen.Characters: DrawCharacters(e); break;
                    case Screen.Legend: DrawLegend(e); break;
                    case Screen.Achievements: DrawAchievements(e); break;
                    case Screen.Confirm: DrawConfirm(e); break;
                    case Screen.Loading: DrawLoading(); break;
                    case Screen.Relics: DrawCurses(e); break;
                    case Screen.Curses: DrawCurses(e); break;
                    case Screen.Mode: DrawMode(e); break;
                }
                // Escape works like Back on every page except the loading screen, and not during a
                // fade.
                if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && screen != Screen.Closed && screen != Screen.Loading && !fading) {
                    Back();
                    e.Use();
                }
                if (fade > 0f && e.type == EventType.Repaint) {
                    GUI.color = new Color(0, 0, 0, fade);
                    // The cover runs one unit past W and H so rounding cannot leave an uncovered
                    // edge.
                    GUI.DrawTexture(new Rect(0, 0, W + 1, H + 1), white);
                }
                Glitch();
            } finally {
                GUI.matrix = m; GUI.color = c;
            }
            // The main menu's own widgets must not see our clicks.
            if (clicked && screen != Screen.Closed) e.Use();
        }

        private void Back() {
            Play(click);
            // Title closes the menu. Confirm and Mode go to the world page, the curse and relic
            // pages return to the mode page, and every other page goes to the title.
            switch (screen) {
                case Screen.Title: GoTo(Screen.Closed); break;
                case Screen.Confirm: GoTo(Screen.NewWorld); break;
                case Screen.Relics:
                    cursesChosen = false;
                    modeChosen = false; GoTo(Screen.Mode); break;
                case Screen.Curses:
                    cursesChosen = false;
                    modeChosen = false; GoTo(Screen.Mode); break;
                // Back from the mode page abandons the run being started.
                case Screen.Mode: confirmMode = null; modeChosen = false; GoTo(Screen.NewWorld); break;
                default: GoTo(Screen.Title); break;
            }
        }

        /// <summary>
        /// Widgets fade in over 1 s on the title page and over 0.25 s on the other pages.
        /// </summary>
        private float WidgetAlpha => Mathf.Clamp01((Time.unscaledTime - openedAt) / (screen == Screen.Title ? 1.0f : 0.25f));

        private IEnumerator Twist(HNRCharacters.Character from) {
            twisting = true;
            // Waiting for the end of the frame lets the capture hold the fully drawn menu.
            yield return new WaitForEndOfFrame();
            Texture2D snap = null;
            try { snap = ScreenCapture.CaptureScreenshotAsTexture(); }
            catch (Exception ex) { Plugin.Log.LogWarning("[hnr] twisted: the screen not caught: " + ex.Message); }
            // The previous snapshot is destroyed before being replaced, so captured textures do
            // not pile up.
            if (glitchSnap != null) Destroy(glitchSnap);
            glitchSnap = snap;

            bool on = !HNRCharacters.Twisted;
            HNRCharacters.Twisted = on;
            var c = on ? HNRCharacters.TwistOf(from) : HNRCharacters.BaseOf(from);
            // The counterpart becomes selected only if it is unlocked and not soon; otherwise the
            // selection stays as it was.
            if (c != null && HNRCharacters.Unlocked(c) && !c.soon) HNRCharacters.Selected = c;
            hoveredChar = null;
            // Scroll positions reset because the lists change with the twist.
            charScroll = charScrollTarget = achScroll = achScrollTarget = 0f;

            glitchAt = Time.unscaledTime;
            // A fresh seed gives each burst its own bars.
            glitchSeed = UnityEngine.Random.Range(1, 100000);

            if (musicSource != null && musicSource.isPlaying) {
                var t = Theme();
                if (t != null && t != musicSource.clip) { musicSource.clip = t; musicSource.volume = 0.35f; musicSource.Play(); }
            }
            Plugin.Log.LogInfo("[hnr] menu: " + (on ? "twisted" : "as it was"));
            twisting = false;
        }

        // A burst of glitch bars over the twist between the two menus.
        private void Glitch() {
            float dt = Time.unscaledTime - glitchAt;
            if (dt < 0f || dt >= GlitchFor || Event.current.type != EventType.Repaint) {
                if (dt >= GlitchFor && glitchSnap != null) { Destroy(glitchSnap); glitchSnap = null; }
                return;
            }
            // k falls from 1 to 0 over the burst and scales the bar count, offset and tint.
            float k = 1f - dt / GlitchFor;
            // New bars a few times a second while the burst lasts, not every frame.
            int frame = Mathf.FloorToInt(dt * 24f);
            // The seed changes 24 times a second and is the same for every call within one step,
            // so the bars hold still between steps.
            var rng = new System.Random(glitchSeed + frame * 7919);
            float R() => (float)rng.NextDouble();
            float sw = UnityEngine.Screen.width / scale, sh = UnityEngine.Screen.height / scale;

            if (glitchSnap != null) {
                // For the first 0.1 s the whole snapshot covers the page, jittered up to 4 units
                // sideways.
                if (dt < 0.1f) {
                    GUI.color = Color.white;
                    GUI.DrawTexture(new Rect((R() * 2f - 1f) * 4f, 0f, sw, sh), glitchSnap);
                }
                // Up to 14 bars at the start. Each bar is skipped when a random draw exceeds k +
                // 0.15, so fewer show as the burst fades.
                int bars = 4 + (int)(k * 10);
                for (int i = 0; i < bars; i++) {
                    if (R() > k + 0.15f) continue;
                    float y = Mathf.Floor(R() * sh);
                    float h = Mathf.Ceil(2f + R() * sh * 0.14f * (0.4f + k));
                    float off = Mathf.Round((R() * 2f - 1f) * 48f * (0.3f + k));
                    // The band's texture rect is flipped because texture v runs bottom-up.
                    var band = new Rect(0f, 1f - (y + h) / sh, 1f, h / sh);
                    GUI.color = Color.white;
                    GUI.DrawTextureWithTexCoords(new Rect(off, y, sw, h), glitchSnap, band);
                    // Red and cyan splits on the offset bars.
                    GUI.color = new Color(1f, 0.1f, 0.2f, 0.4f * k);
                    GUI.DrawTextureWithTexCoords(new Rect(off + 3f, y, sw, h), glitchSnap, band);
                    GUI.color = new Color(0.1f, 1f, 1f, 0.4f * k);
                    GUI.DrawTextureWithTexCoords(new Rect(off - 3f, y, sw, h), glitchSnap, band);
                }
            }

            // Plain bands on top: the static itself.
            int blanks = 1 + (int)(k * 4);
            for (int i = 0; i < blanks; i++) {
                float y = Mathf.Floor(R() * sh);
                float h = 1f + Mathf.Floor(R() * 3f);
                GUI.color = R() < 0.5f ? new Color(0f, 0f, 0f, 0.85f * k) : new Color(0.48f, 0.08f, 0.2f, 0.7f * k);
                GUI.DrawTexture(new Rect(0f, y, sw, h), white);
            }
            GUI.color = Color.white;
        }

        // The menu's tiled backdrop, darkened, then the edge vignette.
        private void Backdrop(float brightness) {
            var ground = Ground;
            if (Event.current.type != EventType.Repaint || ground == null) return;
            // It drifts down slowly.
            float d = (Time.unscaledTime * 6f) % 32f;
            GUI.color = new Color(brightness, brightness, brightness, 1f);
            // The tile repeats every 32 units. The rect starts one tile above the top, so the
            // drift never uncovers the top edge.
            GUI.DrawTextureWithTexCoords(new Rect(0, -32f + d, W, H + 32f), ground, new Rect(0, 0, W / 32f, (H + 32f) / 32f));
            GUI.color = Color.white;
            // The vignette is drawn 10% past each side so its falloff reaches beyond the screen.
            GUI.DrawTexture(new Rect(-W * 0.1f, -H * 0.1f, W * 1.2f, H * 1.2f), vignette);
        }

        // A button drawn from the 200-wide sprite in two halves. Returns true on the click.
        private bool Button(Rect r, string label, bool enabled = true) {
            // A disabled button never shows hover and never reports a click.
            bool over = enabled && r.Contains(new Vector2(mx, my));
            if (Event.current.type == EventType.Repaint) {
                float ba = WidgetAlpha;
                GUI.color = new Color(1, 1, 1, ba);
                var tex = !enabled ? buttonOff : over ? buttonHover : button;
                // Two parts, the right one against the sprite's own edge.
                float half = Mathf.Floor(r.width / 2);
                var part = tex;
                // Example: a 150-wide button takes 75 columns from the sprite's left, then 75 from
                // x = 125, ending at its right edge.
                MCAssets.Blit(part, r.x, r.y, 0, 0, half, 20); MCAssets.Blit(part, r.x + half, r.y, 200 - (r.width - half), 0, r.width - half, 20);
                GUI.color = Color.white;
                var col = !enabled ? new Color(0.63f, 0.63f, 0.63f, ba) : over ? new Color(1f, 1f, 0.63f, ba) : new Color(1f, 1f, 1f, ba);
                MCFont.Draw(label, Mathf.Floor(r.center.x - MCFont.Width(label)/2f), r.y + 6f, col, true);
            }
            // clicked is false during fades, so no button can fire again while a page change is
            // pending.
            if (over && clicked) { Play(click); return true; }
            return false;
        }

        private void Centered(string text, float y, Color c) {
            // Whole pixel, so centred lines do not shift against each other.
            MCFont.Draw(text, Mathf.Floor(W / 2 - MCFont.Width(text) / 2f), y, c, true);
        }

        // The frame every non-title screen is drawn in.
        private void Frame(string heading) {
            if (Event.current.type != EventType.Repaint) return;
            float a = WidgetAlpha;
            // A dark band covers the content area between Header and Footer.
            MCAssets.Fill(0, Header, W, H - Header - Footer, new Color(0, 0, 0, 0.45f));
            GUI.color = new Color(1, 1, 1, a);
            if (headerSep != null) GUI.DrawTextureWithTexCoords(new Rect(0, 31, W, 2), headerSep, new Rect(0, 0, W / headerSep.width, 1));
            if (footerSep != null) GUI.DrawTextureWithTexCoords(new Rect(0, H - Footer, W, 2), footerSep, new Rect(0, 0, W / footerSep.width, 1));
            GUI.color = Color.white;
            Centered(heading, 13, new Color(1f, 1f, 1f, a));
        }

        // The mode screen's normal and hardcore icons.
        private static Texture2D modeNormal, modeHard, modeVignette;
        private bool modeChosen;
        private float mTime, mScaleVel, mRed, mArrowL, mArrowR;

        /// <summary>
        /// The smoothstep curve 3x^2 - 2x^3: 0 and 1 at the ends, 0.5 in the middle.
        /// </summary>
        private static float Smooth(float x) { return x * x * (3f - 2f * x); }

        private static Texture2D Vignette() {
            // Built once and kept in a static field.
            if (modeVignette != null) return modeVignette;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            modeVignette = t;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    // An ellipse, so the flash hugs the screen's edge.
                    float ex = (x + 0.5f) / 64 * 2 - 1, ey = (y + 0.5f) / 64 * 2 - 1;
                    // x is weighted by 0.8, so the clear area is wider than it is tall. Nothing
                    // shows inside radius 0.45, and alpha rises as d^2 to full at radius 1.2,
                    // which only the corners reach.
                    float d = Mathf.Clamp01((Mathf.Sqrt(ex * ex * 0.8f + ey * ey) - 0.45f) / 0.75f);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(255f * d * d));
                }
            modeVignette.SetPixels32(px);
            // The second argument drops the CPU copy of the pixels once they are uploaded.
            modeVignette.Apply(false, true);
            return modeVignette;
        }

        private static float Pulse(float t, float at) {
            float d = t - at;
            if (d < 0 || d > 0.2f) return 0;
            // A pulse rises linearly over 0.06 after at, then falls over 0.14, so it lasts 0.2 of
            // a beat.
            return d < 0.06f ? d / 0.06f : 1 - (d - 0.06f) / 0.14f;
        }

        private static Texture2D relicShadow;
        private static Texture2D RelicShadow() {
            if (relicShadow != null) return relicShadow;
            // These local constants shadow the W and H fields.
            const int W = 32, H = 8;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++) {
                    // dx and dy are normalised to the half-width and half-height, so the soft
                    // shadow is an ellipse with alpha 0.5 at the centre fading to 0 at its edge.
                    float dx = (x - (W - 1) / 2f) / (W / 2f), dy = (y - (H - 1) / 2f) / (H / 2f);
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    t.SetPixel(x, y, new Color(0, 0, 0, Mathf.Clamp01(1f - d) * 0.5f));
                }
            t.Apply();
            relicShadow = t;
            return relicShadow;
        }

        /// <summary>
        /// Both caches also keep null for missing art, so a missing file is not looked up again.
        /// </summary>
        private readonly Dictionary<string, Texture2D> faces = new Dictionary<string, Texture2D>();
        private readonly Dictionary<string, Texture2D> achIcons = new Dictionary<string, Texture2D>();

        [HarmonyPatch(typeof(UI_Menu), "Awake")]
        private static class MenuPatch {
            /// <summary>
            /// Runs after every UI_Menu.Awake; Ensure lets only the first call create the menu.
            /// </summary>
            private static void Postfix() { HNRMenu.Ensure(); }
        }
    }
}
