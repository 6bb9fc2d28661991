/*
 * Draws a pixel-scaled OnGUI menu over the game's title scene, with screens for the title, a list
 * of game modes, characters, achievements, a scrolling legend, a save prompt, a relic pick and a
 * loading notice. A Harmony postfix creates one persistent instance. Update watches for the title
 * scene, runs the fades and starts a run a few frames after the loading notice shows. OnGUI works
 * out an integer scale and hands drawing to the Draw method of the current screen. Every move
 * between screens goes through GoTo, which fades to black; Arrive then swaps the screen and, on
 * entering or leaving the menu, Hold blocks or restores the title's own UI, cameras and music.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// A MonoBehaviour that both drives the menu's state each frame in Update and draws it in
    /// OnGUI; all drawing coordinates are in scaled units, not screen pixels.
    /// </summary>
    public class HNRMenu : MonoBehaviour
    {
        /// <summary>
        /// Closed means nothing of ours is drawn. Because this enum is named Screen, the class
        /// writes UnityEngine.Screen whenever it needs the display size.
        /// </summary>
        enum Screen { Closed, Title, NewWorld, Characters, Legend, Confirm, Loading, Achievements, Relics }

        /// <summary>
        /// The single menu object, created by Ensure and kept across scene loads.
        /// </summary>
        static HNRMenu instance;
        /// <summary>
        /// The screen being drawn. Arrive changes it after a fade; Load and Update also set Loading
        /// and Closed directly, without a fade.
        /// </summary>
        Screen screen = Screen.Closed;
        Texture2D dirt, button, buttonHover, buttonOff, headerSep, footerSep, title;
        Texture2D grass, join, joinHover, check, vignette, white, lockIcon;
        Texture2D goalOn, goalOff, challengeOn, challengeOff;
        Texture2D tab, tabSel, tabHover, tabSelHover;
        /// <summary>
        /// Static so the static drawing helpers, such as Panel, can reach them.
        /// </summary>
        static Texture2D panel, slot;
        AudioClip click;
        readonly List<AudioClip> music = new List<AudioClip>();
        AudioSource sfx, musicSource;
        /// <summary>
        /// scale is the integer GUI scale, and W and H are the screen's size divided by it; OnGUI
        /// sets all three on every pass.
        /// </summary>
        float scale = 2f, W, H;
        /// <summary>
        /// The mouse position in scaled units, set at the start of each OnGUI pass.
        /// </summary>
        float mx, my;
        /// <summary>
        /// clicked is true only during an OnGUI pass that handles a left mouse-down, and is forced
        /// false while a fade is running.
        /// </summary>
        bool clicked, released;
        /// <summary>
        /// openedAt is when the current screen arrived and drives WidgetAlpha. glitchAt starts far
        /// in the past, so Glitch draws nothing until a twist sets it.
        /// </summary>
        float openedAt, glitchAt = -10f;
        /// <summary>
        /// fade is the alpha of the black cover. fadeTarget is 1 while heading to a new screen and
        /// 0 otherwise; a positive fadeTarget means a transition is under way.
        /// </summary>
        float fade, fadeTarget;
        /// <summary>
        /// The screen that Arrive will switch to once the fade reaches full black.
        /// </summary>
        Screen pendingScreen;
        bool closing;
        string splash;
        /// <summary>
        /// The scroll offset of the mode list, in scaled units, reset on every arrival.
        /// </summary>
        float listScroll;
        /// <summary>
        /// The mode picked on the mode list. It is carried through the Confirm and Relics screens
        /// to Load, and cleared when the run starts or the pick is cancelled.
        /// </summary>
        M_Gamemode confirmMode;
        /// <summary>
        /// Counts frames spent on the Loading screen; Update starts the run on the third.
        /// </summary>
        int loadingFrames;
        /// <summary>
        /// Set anew on each DrawCharacters pass to the card under the mouse, so the overview shows
        /// that character instead of the selected one.
        /// </summary>
        HNRCharacters.Character hoveredChar;
        Texture2D bedrock, markIn, markBack, markOff, glitchSnap;
        AudioClip twistedTheme;
        /// <summary>
        /// Chosen at random for each twist and combined with the glitch frame number, so one
        /// frame's slices repeat on every repaint of that frame.
        /// </summary>
        int glitchSeed;
        /// <summary>
        /// True while the Twist coroutine runs. SceneChanged keeps the snapshot during it, and the
        /// Mark ignores clicks.
        /// </summary>
        bool twisting;
        /// <summary>
        /// Length of the glitch effect, in seconds.
        /// </summary>
        const float GlitchFor = 0.45f;
        /// <summary>
        /// Heights of the top and bottom bands, in scaled units. Footer is also reused as the mode
        /// row's height and text indent.
        /// </summary>
        const float Header = 33, Footer = 36;
        /// <summary>
        /// A request to open the menu on the title. Update honours it once the title has been shown
        /// for 0.4 s, then clears it.
        /// </summary>
        internal static bool OpenOnTitle;
        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "hnr");
        /// <summary>
        /// The tiled background texture: bedrock while twisted, if it loaded, and otherwise the
        /// texture loaded into dirt.
        /// </summary>
        Texture2D Ground => HNRCharacters.Twisted && bedrock != null ? bedrock : dirt;

        /// <summary>
        /// Open picks one of these at random each time the menu opens.
        /// </summary>
        static readonly string[] Splashes = new[]
        {
            "Not removed!", "Watching you!", "Since Alpha 1.0.16!", "Also try White Knuckle!",
            "Also try Minecraft!", "Removed? Never!", "Nobody is there.", "Square hands!", "Twenty lives!",
            "Golden apple included!", "Look behind you!", "Climb!", "No tree to punch!", "100% Herobrine!",
            "Seed: 478868574082066804!", "He sees you!", "Diamodn!", "Do not dig straight down!",
            "White eyes!", "Not a myth!"
        };

        /// <summary>
        /// Pixel rectangles within a character's face.png, measured from the top of the image. Face
        /// converts them to Unity's bottom-up rows; for a 32-pixel-tall image, the cuprum rect is
        /// read starting at row 32 - 28 = 4.
        /// </summary>
        static readonly Dictionary<string, RectInt> FaceCrop = new Dictionary<string, RectInt>
        {
            { "cuprum", new RectInt(9, 12, 16, 16) },
            { "unit", new RectInt(4, 5, 12, 12) }
        };
        /// <summary>
        /// Colours for the legend's lines: plain telling, lines marked "H " and lines marked "M ".
        /// </summary>
        static readonly Color Telling = Color.white;
        static readonly Color HerobrineSays = new Color(1f, .33f, .33f);
        static readonly Color MotherSays = new Color(.33f, 1f, 1f);
        /// <summary>
        /// Indexed by difficulty grade, which DrawOverview clamps to 1..3, so entry 0 is never
        /// shown.
        /// </summary>
        static readonly string[] DifficultyName = { "", "Easy", "Normal", "Hard" };
        static readonly Color[] DifficultyColour =
            { Color.white, new Color(.33f, 1f, .33f), new Color(1f, 1f, .33f), new Color(1f, .33f, .33f) };

        /// <summary>
        /// Each time the game's UI_Menu wakes, Ensure makes sure the menu exists.
        /// </summary>
        [HarmonyPatch(typeof(UI_Menu), "Awake")]
        static class MenuPatch
        {
            static void Postfix() => Ensure();
        }

        /// <summary>
        /// Idempotent: after the first call, later calls return at once. The object survives scene
        /// loads, so one instance follows the game everywhere.
        /// </summary>
        internal static void Ensure()
        {
            if (instance != null) return;
            var go = new GameObject("HNRMenu");
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<HNRMenu>();
        }

        void Awake()
        {
            // OnGUI below uses only GUI calls, never GUILayout, so Unity can skip the extra layout
            // pass.
            useGUILayout = false;
            // Sets the starting value; SceneChanged keeps onTitle current afterwards, so nothing
            // polls the scene name each frame.
            onTitle = SceneManager.GetActiveScene().name == "Main-Menu";
            // Unsubscribed in OnDestroy, so the static event does not keep calling a destroyed
            // component.
            SceneManager.activeSceneChanged += SceneChanged;
        }
        void OnDestroy() { SceneManager.activeSceneChanged -= SceneChanged; }

        void SceneChanged(Scene from, Scene to)
        {
            // The title scene is recognised only by the name "Main-Menu".
            onTitle = to.name == "Main-Menu";
            // If you left the title while a glitch's snapshot is left over, take it away.
            if (glitchSnap != null && !twisting)
            {
                UnityEngine.Object.Destroy(glitchSnap);
                glitchSnap = null;
            }
        }

        void Start()
        {
            // Loads a PNG under Dir. A missing file can give null, so later uses check the
            // textures before drawing them.
            Texture2D L(string f) => MinerPickaxe.Load(Path.Combine(Dir, f));
            dirt = L("netherrack.png");
            // Repeat wrapping is needed because Backdrop and DrawLegend tile the ground with
            // texture coordinates well beyond 1.
            if (dirt != null) dirt.wrapMode = TextureWrapMode.Repeat;
            bedrock = L("bedrock.png");
            if (bedrock != null) bedrock.wrapMode = TextureWrapMode.Repeat;
            markIn = L("twisted_symbol.png");
            markBack = L("twisted_symbol_back.png");
            markOff = L("twisted_symbol_off.png");
            button = L("button.png");
            buttonHover = L("button_highlighted.png");
            buttonOff = L("button_disabled.png");
            headerSep = L("header_separator.png");
            footerSep = L("footer_separator.png");
            title = L("title.png");
            // Bilinear filtering because the title art is drawn scaled to widths that are not
            // whole multiples of its size.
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

            // Two 2D sources, one for clicks and one for the menu theme. ignoreListenerPause keeps
            // both audible while Hold pauses the AudioListener to silence the game.
            sfx = gameObject.AddComponent<AudioSource>();
            sfx.playOnAwake = false;
            sfx.spatialBlend = 0f;
            sfx.ignoreListenerPause = true;
            musicSource = gameObject.AddComponent<AudioSource>();
            musicSource.playOnAwake = false;
            musicSource.spatialBlend = 0f;
            musicSource.ignoreListenerPause = true;

            // Sounds load asynchronously from files; until they arrive, Play and Theme simply find
            // null and do nothing.
            StartCoroutine(LoadSounds());
        }

        // Loaded off the disk like the textures are.
        IEnumerator LoadSounds()
        {
            // The three loads run one after another, each waiting for the previous request.
            yield return LoadClip("click.ogg", c => click = c);
            string t = Path.Combine(Dir, "theme.ogg");
            // theme.ogg goes into the music list, from which Theme picks one at random.
            if (File.Exists(t))
                using (UnityWebRequest r = UnityWebRequestMultimedia.GetAudioClip("file://" + t, AudioType.OGGVORBIS))
                {
                    yield return r.SendWebRequest();
                    if (r.result == UnityWebRequest.Result.Success) music.Add(HnrClip.Named(r));
                }
            yield return LoadClip("theme_twisted.ogg", c => twistedTheme = c);
        }

        internal static IEnumerator LoadClip(string f, Action<AudioClip> done)
        {
            string path = Path.Combine(Dir, f);
            if (!File.Exists(path)) yield break;
            using (UnityWebRequest r = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
            {
                yield return r.SendWebRequest();
                if (r.result == UnityWebRequest.Result.Success) done(HnrClip.Named(r));
            }
        }

        /// <summary>
        /// Returns the twisted theme while twisted, if it loaded; otherwise a random clip from
        /// music; otherwise null.
        /// </summary>
        AudioClip Theme()
        {
            if (HNRCharacters.Twisted && twistedTheme != null) return twistedTheme;
            return music.Count > 0 ? music[UnityEngine.Random.Range(0, music.Count)] : null;
        }

        // Darkens gently toward the edges, most at the corners.
        static Texture2D MakeVignette()
        {
            // Each pixel's distance from the centre is normalised by √2, so r is 0 at the centre
            // and 1 at the corners, and the alpha is r^1.8 × 1.15, clamped. At the middle of an
            // edge, r ≈ 0.707, giving alpha ≈ 0.536 × 1.15 ≈ 0.62; at a corner, 1.15 clamps to 1.
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dx = (x - 63.5f) / 63.5f, dy = (y - 63.5f) / 63.5f;
                    float r = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / 1.414f);
                    t.SetPixel(x, y, new Color(0f, 0f, 0f, Mathf.Clamp01(Mathf.Pow(r, 1.8f) * 1.15f)));
                }
            t.Apply();
            return t;
        }

        static bool OnTitleScreen => onTitle;
        /// <summary>
        /// Opens the menu only when nothing is shown and no fade is running, so repeated calls do
        /// not stack transitions.
        /// </summary>
        internal void OpenFromCube() { if (screen == Screen.Closed && fadeTarget <= 0f) Open(); }

        // Which scene the game is in, noted by event rather than checked every frame.
        static bool onTitle;

        /// <summary>
        /// Each opening plays a click, picks a new splash and fades to the title.
        /// </summary>
        void Open()
        {
            Play(click);
            splash = Splashes[UnityEngine.Random.Range(0, Splashes.Length)];
            GoTo(Screen.Title);
        }

        /// <summary>
        /// Nothing changes straight away. Update raises fade to 1 and only then calls Arrive with
        /// pendingScreen, so the swap happens behind full black.
        /// </summary>
        void GoTo(Screen s) { pendingScreen = s; fadeTarget = 1f; closing = s == Screen.Closed; }

        // The blocker and music are raised when the fade arrives on a screen from none, and
        // put away when it arrives on none.
        void Arrive(Screen s)
        {
            Screen was = screen;
            // Back on the title with no twisted character chosen: the menu is as it was.
            if (s == Screen.Title && HNRCharacters.Twisted && HNRCharacters.Selected.twistedOf == null)
            {
                // Clearing Twisted here means Theme now gives a normal track, which replaces the
                // twisted one if our music is playing.
                HNRCharacters.Twisted = false;
                if (musicSource != null && musicSource.isPlaying)
                {
                    AudioClip m = Theme();
                    if (m != null && m != musicSource.clip) { musicSource.clip = m; musicSource.volume = .35f; musicSource.Play(); }
                }
                Plugin.Log.LogInfo("[hnr] menu: as it was (no twisted one chosen)");
            }
            screen = s;
            // Each arrival restarts the fade-in timer and resets the scrolls, the cached legend
            // and the tab fade.
            openedAt = Time.unscaledTime;
            listScroll = 0f;
            legendScroll = legendTarget = 0f; legend = null; legendDone = false;
            // -1 makes the tab fade on the mode list count as long finished, so the list shows at
            // full alpha on arrival.
            tabAt = -1f;
            // What has been saved may have changed, so it is looked at again.
            if (s == Screen.Title || s == Screen.NewWorld) { saves.Clear(); newestRead = false; }
            // Hold runs only when moving between Closed and one of our screens. Moving between our
            // own screens leaves the hold alone; calling Hold(true) again would record the already
            // zeroed camera masks as the ones to restore.
            if (was == Screen.Closed && s != Screen.Closed) Hold(true);
            else if (s == Screen.Closed && was != Screen.Closed) Hold(false);
        }

        // While a screen of ours is shown, clicks are caught by a blocker, the title screen's
        // own buttons are switched off, its cameras draw nothing, and its music is held still
        // under one of our own.
        GameObject blocker;
        /// <summary>
        /// The listener's pause state before holding, put back on release rather than always
        /// unpausing.
        /// </summary>
        bool listenerWasPaused;
        readonly List<Camera> heldCameras = new List<Camera>();
        /// <summary>
        /// Each held camera's culling mask, keyed by camera, restored on release.
        /// </summary>
        readonly Dictionary<Camera, int> heldMasks = new Dictionary<Camera, int>();
        readonly List<CanvasGroup> heldGroups = new List<CanvasGroup>();
        readonly List<AudioSource> pausedMusic = new List<AudioSource>();
        /// <summary>
        /// Hold(true) covers the title with a click-catching canvas, switches off the interactable
        /// menu groups, stops the title's cameras drawing, pauses the game's music and starts ours.
        /// Hold(false) reverses each of these from what was recorded.
        /// </summary>
        void Hold(bool on)
        {
            if (on)
            {
                // The blocker is built the first time, then only shown and hidden.
                if (blocker == null)
                {
                    blocker = new GameObject("HNRBlocker");
                    var c = blocker.AddComponent<Canvas>();
                    c.renderMode = RenderMode.ScreenSpaceOverlay;
                    // A high sorting order puts the overlay canvas above the game's canvases. Its
                    // fully transparent, raycast-target Image catches pointer clicks on the whole
                    // screen.
                    c.sortingOrder = 30000;
                    blocker.AddComponent<GraphicRaycaster>();
                    var sheet = new GameObject("Sheet");
                    sheet.transform.SetParent(blocker.transform, false);
                    var rt = sheet.AddComponent<RectTransform>();
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                    rt.offsetMin = rt.offsetMax = Vector2.zero;
                    var img = sheet.AddComponent<Image>();
                    img.color = new Color(0, 0, 0, 0);
                    img.raycastTarget = true;
                }
                blocker.SetActive(true);
                heldGroups.Clear();
                // Only groups that were interactable are switched off and recorded, so release
                // does not enable groups that started disabled.
                foreach (var m in FindObjectsOfType<MenuManager>())
                {
                    var g = m?.menu != null ? m.menu.GetComponent<CanvasGroup>() : null;
                    if (g != null && g.interactable) { g.interactable = false; heldGroups.Add(g); }
                }
                // The cameras drawing the title screen are made to draw nothing while a menu of
                // ours is shown, and brought back as they were.
                heldCameras.Clear();
                // Cameras that GrassCube reports as its own are left alone.
                foreach (var cam in FindObjectsOfType<Camera>())
                    if (cam != null && cam.enabled && !GrassCube.Owns(cam))
                    {
                        // A culling mask of 0 renders no layers; the old mask is kept so release
                        // can restore it.
                        heldMasks[cam] = cam.cullingMask; cam.cullingMask = 0; heldCameras.Add(cam);
                    }

                listenerWasPaused = AudioListener.pause;
                // Pausing the listener silences every source that does not ignore the pause; our
                // two sources ignore it.
                AudioListener.pause = true;
                pausedMusic.Clear();
                // Looping, playing, nearly 2D sources (spatialBlend ≤ 0.1) are treated as the
                // title's music and paused one by one, then unpaused on release.
                foreach (var a in FindObjectsOfType<AudioSource>())
                    if (a != null && a != musicSource && a != sfx && a.isPlaying && a.loop
                        && a.spatialBlend <= .1f) { a.Pause(); pausedMusic.Add(a); }
                AudioClip t = Theme();
                if (t != null)
                {
                    // The theme starts silent; Update raises the volume toward 0.8 by 0.6 per
                    // second, so it takes about 1.3 s to reach full volume.
                    musicSource.clip = t; musicSource.loop = true; musicSource.volume = 0f;
                    // Routed through the game's soundtrack mixer, if it has none yet and an
                    // AudioManager exists.
                    if (musicSource.outputAudioMixerGroup == null && AudioManager.instance != null)
                        musicSource.outputAudioMixerGroup = AudioManager.instance.soundtrackMixer;
                    musicSource.Play();
                }
            }
            else
            {
                if (blocker != null) blocker.SetActive(false);
                foreach (var g in heldGroups) if (g != null) g.interactable = true;
                heldGroups.Clear();
                // Our theme stops whenever the hold is released.
                musicSource.Stop();
                foreach (var cam in heldCameras) if (cam != null && heldMasks.TryGetValue(cam, out int m)) cam.cullingMask = m;
                heldCameras.Clear(); heldMasks.Clear();
                AudioListener.pause = listenerWasPaused;
                foreach (var a in pausedMusic) if (a != null) a.UnPause();
                pausedMusic.Clear();
            }
        }

        // When the title screen was arrived at, or -1 while away from it.
        float titleSince = -1f;
        // The saved run of each mode.
        readonly Dictionary<M_Gamemode, HNRStart.Saved> saves = new Dictionary<M_Gamemode, HNRStart.Saved>();

        /// <summary>
        /// Update handles title bookkeeping, forces the menu closed away from the title, steps the
        /// fade and music volume, and starts a pending run from the Loading screen.
        /// </summary>
        void Update()
        {
            if (OnTitleScreen)
            {
                // Called on every frame spent on the title.
                HNRStart.EndSession();
                // The first frame of each visit to the title records the time and calls Sweep
                // once.
                if (titleSince < 0f) { titleSince = Time.unscaledTime; HNRStart.Sweep(); }
                // A queued opening waits until the title has been up for over 0.4 s, and only when
                // nothing of ours is shown or fading.
                if (OpenOnTitle && screen == Screen.Closed && fadeTarget <= 0f && Time.unscaledTime - titleSince > .4f)
                {
                    OpenOnTitle = false;
                    Open();
                }
            }
            else titleSince = -1f;
            // The grass block on the title screen, live while none of our screens is shown.
            GrassCube.Tick(this, OnTitleScreen && screen == Screen.Closed && fadeTarget <= 0f);

            // Away from the title, everything is reset each frame. Arrive(Closed) releases the
            // hold for a normal screen. Loading is just marked Closed, because the run-starting
            // code has already released the hold before leaving.
            if (!OnTitleScreen)
            {
                if (screen != Screen.Closed && screen != Screen.Loading) Arrive(Screen.Closed);
                if (screen == Screen.Loading) screen = Screen.Closed;
                if (musicSource != null) musicSource.Stop();
                fade = fadeTarget = 0f; pendingScreen = Screen.Closed;
                return;
            }
            // A fade to black takes 0.22 s and a fade back takes 0.3 s. At 60 fps the fade rises
            // about 0.076 per frame, so Arrive runs after roughly 13 frames; clearing fadeTarget
            // then lets the cover fade away over the new screen.
            if (fadeTarget > 0f)
            {
                fade = Mathf.MoveTowards(fade, 1f, Time.unscaledDeltaTime / .22f);
                if (fade >= 1f) { Arrive(pendingScreen); fadeTarget = 0f; }
            }
            else fade = Mathf.MoveTowards(fade, 0f, Time.unscaledDeltaTime / .3f);
            // Our music fades in.
            if (musicSource != null && musicSource.isPlaying)
                musicSource.volume = Mathf.MoveTowards(musicSource.volume, .8f, Time.unscaledDeltaTime * .6f);
            // The game is started a few frames after the loading screen is shown, so it is drawn first.
            if (screen == Screen.Loading && ++loadingFrames == 3 && (confirmMode != null || continuing != null))
            {
                var go = confirmMode; var old = continuing; confirmMode = null; continuing = null;
                Hold(false);
                if (old != null) HNRStart.Continue(old); else HNRStart.Start(go, HNRCharacters.Selected);
            }
        }

        /// <summary>
        /// Plays a UI click at a default volume of 0.25. The UI mixer is assigned on first use,
        /// once an AudioManager exists.
        /// </summary>
        void Play(AudioClip c, float vol = .25f)
        {
            if (c == null || sfx == null) return;
            if (sfx.outputAudioMixerGroup == null && AudioManager.instance != null)
                sfx.outputAudioMixerGroup = AudioManager.instance.UIMixer;
            SafeAudio.OneShot(sfx, c, vol);
        }

        // ---------- drawing ----------

        void OnGUI()
        {
            // Nothing is drawn or handled outside the title scene.
            if (!OnTitleScreen) return;
            Event e = Event.current;
            // Finds the largest scale at which the screen is still at least 320 × 240 scaled
            // units, and never less than 1. For 1920 × 1080, steps 2, 3 and 4 pass (480 × 270 at
            // 4) and 5 fails (216 < 240), so scale = 4, W = 480 and H = 270.
            int step = 1;
            while (UnityEngine.Screen.width / (step + 1) >= 320 && UnityEngine.Screen.height / (step + 1) >= 240) step++;
            scale = step;
            W = Mathf.Floor(UnityEngine.Screen.width / scale);
            H = Mathf.Floor(UnityEngine.Screen.height / scale);
            mx = e.mousePosition.x / scale; my = e.mousePosition.y / scale;
            clicked = e.type == EventType.MouseDown && e.button == 0;
            released = false;
            // While a fade runs, clicks are ignored, so a button cannot fire twice in one
            // transition.
            bool busy = fadeTarget > 0f;
            if (busy) clicked = false;

            // A lower GUI.depth draws over OnGUI scripts with a higher depth.
            GUI.depth = -2500;
            Matrix4x4 old = GUI.matrix;
            Color oldColour = GUI.color;
            // Every drawing call below is in scaled units. The finally block restores the matrix
            // and colour even if a Draw method throws.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            try
            {
                switch (screen)
                {
                    case Screen.Title:      DrawTitle(e); break;
                    case Screen.NewWorld:   DrawNewWorld(e); break;
                    case Screen.Characters: DrawCharacters(e); break;
                    case Screen.Legend:     DrawLegend(e); break;
                    case Screen.Achievements: DrawAchievements(e); break;
                    case Screen.Confirm:    DrawConfirm(e); break;
                    case Screen.Loading:    DrawLoading(); break;
                    case Screen.Relics:     DrawRelics(e); break;
                }
                // Escape does nothing on the Loading screen or during a fade.
                if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && screen != Screen.Closed && screen != Screen.Loading && !busy)
                {
                    Back();
                    e.Use();
                }
                // The black cover is drawn over the screen, one unit oversized to hide gaps from
                // the floored W and H. The glitch is drawn after it, so it shows above the cover.
                if (fade > 0f && e.type == EventType.Repaint)
                {
                    GUI.color = new Color(0, 0, 0, fade);
                    GUI.DrawTexture(new Rect(0, 0, W + 1, H + 1), white);
                }
                Glitch();
            }
            finally { GUI.matrix = old; GUI.color = oldColour; }
            // Consumes the click while a screen is shown, so GUI code drawn later does not also
            // act on it.
            if (clicked && (int)screen != (int)Screen.Closed) e.Use();
        }

        // Where escape leads: up a screen of our own, rather than out of the menu altogether.
        void Back()
        {
            Play(click);
            switch (screen)
            {
                case Screen.Title: GoTo(Screen.Closed); break;
                case Screen.Confirm: GoTo(Screen.NewWorld); break;
                case Screen.Relics: confirmMode = null; GoTo(Screen.NewWorld); break;
                default: GoTo(Screen.Title); break;
            }
        }

        /// <summary>
        /// Widgets fade in over 1 s on the title and 0.25 s elsewhere; 0.5 s after arriving on the
        /// title they are at alpha 0.5.
        /// </summary>
        float WidgetAlpha => Mathf.Clamp01((Time.unscaledTime - openedAt) / (screen == Screen.Title ? 1f : .25f));

        /// <summary>
        /// Flips the twisted state from the overview's Mark. It captures the current frame for the
        /// glitch, selects the counterpart of from if that is unlocked and not marked soon, resets
        /// the scrolls, starts the glitch timer and switches the music.
        /// </summary>
        IEnumerator Twist(HNRCharacters.Character from)
        {
            twisting = true;
            // Waits for the frame to be drawn, so it can be caught for the glitch.
            yield return new WaitForEndOfFrame();
            Texture2D snap = null;
            // If the capture fails, snap stays null and Glitch draws only its coloured bars.
            try { snap = ScreenCapture.CaptureScreenshotAsTexture(); }
            catch (Exception ex) { Plugin.Log.LogWarning("[hnr] twisted: the screen not caught: " + ex.Message); }
            // The old snapshot is destroyed before being replaced, so only one capture texture is
            // held at a time.
            if (glitchSnap != null) UnityEngine.Object.Destroy(glitchSnap);
            glitchSnap = snap;
            bool twisted = !HNRCharacters.Twisted;
            HNRCharacters.Twisted = twisted;
            // TwistOf when turning twisted and BaseOf when turning back; a null or locked result
            // leaves the selection unchanged.
            HNRCharacters.Character was = twisted ? HNRCharacters.TwistOf(from) : HNRCharacters.BaseOf(from);
            if (was != null && HNRCharacters.Unlocked(was) && !was.soon) HNRCharacters.Selected = was;
            hoveredChar = null;
            charScroll = charScrollTarget = achScroll = achScrollTarget = 0f;
            glitchAt = Time.unscaledTime;
            glitchSeed = UnityEngine.Random.Range(1, 100000);
            if (musicSource != null && musicSource.isPlaying)
            {
                AudioClip t = Theme();
                if (t != null && t != musicSource.clip) { musicSource.clip = t; musicSource.volume = .35f; musicSource.Play(); }
            }
            Plugin.Log.LogInfo("[hnr] menu: " + (twisted ? "twisted" : "as it was"));
            twisting = false;
        }

        // The old picture comes apart and goes, before the new one.
        void Glitch()
        {
            // Draws only on Repaint within GlitchFor seconds of glitchAt. Once the window has
            // passed, the snapshot is destroyed on the next call.
            float t = Time.unscaledTime - glitchAt;
            if (t < 0f || t >= GlitchFor || Event.current.type != EventType.Repaint)
            {
                if (t >= GlitchFor && glitchSnap != null) { UnityEngine.Object.Destroy(glitchSnap); glitchSnap = null; }
                return;
            }
            // f runs from 1 at the start of the glitch down to 0 at its end, scaling the number,
            // offset and opacity of the slices.
            float f = 1f - t / GlitchFor;
            // The random generator is reseeded 24 times a second from the frame number, so all
            // repaints within one step draw the same slices. At t = 0.2, frame = 4 and the seed is
            // glitchSeed + 31676.
            int frame = Mathf.FloorToInt(t * 24f);
            var rng = new System.Random(glitchSeed + frame * 7919);
            float R() => (float)rng.NextDouble();
            // The unfloored screen size in scaled units, so the snapshot covers the whole screen.
            float w = UnityEngine.Screen.width / scale, h = UnityEngine.Screen.height / scale;
            if (glitchSnap != null)
            {
                // For the first 0.1 s the whole snapshot is redrawn, shifted sideways by up to 4
                // units.
                if (t < .1f) { GUI.color = Color.white; GUI.DrawTexture(new Rect((R() * 2f - 1f) * 4f, 0, w, h), glitchSnap); }
                // 14 slice attempts at the start, falling to 4 at the end. Each attempt is skipped
                // unless R() ≤ f + 0.15, so fewer slices show as the glitch fades.
                int splits = 4 + (int)(f * 10);
                for (int i = 0; i < splits; i++)
                {
                    if (R() > f + .15f) continue;
                    float sy = Mathf.Floor(R() * h), sh = Mathf.Ceil(2f + R() * h * .14f * (.4f + f));
                    float sx = Mathf.Round((R() * 2f - 1f) * 48f * (.3f + f));
                    // Texture v runs bottom-up, so a strip that starts sy units down the screen
                    // samples from 1 - (sy + sh)/h.
                    var r = new Rect(0, 1f - (sy + sh) / h, 1f, sh / h);
                    GUI.color = Color.white; GUI.DrawTextureWithTexCoords(new Rect(sx, sy, w, sh), glitchSnap, r);
                    // Red and cyan copies, 3 units either side of each strip and fading with f,
                    // give the colour-split look.
                    GUI.color = new Color(1f, .1f, .2f, .4f * f); GUI.DrawTextureWithTexCoords(new Rect(sx + 3f, sy, w, sh), glitchSnap, r);
                    GUI.color = new Color(.1f, 1f, 1f, .4f * f); GUI.DrawTextureWithTexCoords(new Rect(sx - 3f, sy, w, sh), glitchSnap, r);
                }
            }
            // Between 5 and 1 thin bars, each dark or crimson at random, fading with f.
            int bars = 1 + (int)(f * 4);
            for (int i = 0; i < bars; i++)
            {
                float y = Mathf.Floor(R() * h), bh = 1f + Mathf.Floor(R() * 3f);
                GUI.color = R() < .5f ? new Color(0, 0, 0, .85f * f) : new Color(.48f, .08f, .2f, .7f * f);
                GUI.DrawTexture(new Rect(0, y, w, bh), white);
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Tiles the ground in 32-unit squares, drifting down at 6 units per second. The offset
        /// wraps every 32 units and drawing starts 32 units above the top, so no gap opens. The
        /// vignette is drawn 20% oversized, so its darkest corners fall off-screen.
        /// </summary>
        void Backdrop(float brightness)
        {
            Texture2D ground = Ground; if (Event.current.type != EventType.Repaint || ground == null) return;
            float off = Time.unscaledTime * 6f % 32f;
            GUI.color = new Color(brightness, brightness, brightness, 1f);
            GUI.DrawTextureWithTexCoords(new Rect(0, -32 + off, W, H + 32),
                ground, new Rect(0, 0, W / 32f, (H + 32) / 32f));
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(-W * .1f, -H * .1f, W * 1.2f, H * 1.2f), vignette);
        }

        // Drawn in two halves, the left and right ends of the texture, so the edges keep at any width.
        bool Button(Rect r, string label, bool enabled = true)
        {
            // Hover counts only when the button is enabled, so a disabled button never lights up
            // or fires.
            bool hover = enabled && r.Contains(new Vector2(mx, my));
            if (Event.current.type == EventType.Repaint)
            {
                float a = WidgetAlpha;
                GUI.color = new Color(1f, 1f, 1f, a);
                Texture2D src = !enabled ? buttonOff : hover ? buttonHover : button;
                float left = Mathf.Floor(r.width / 2f);
                MCAssets.Blit(src, r.x, r.y, 0, 0, left, 20);
                // The right half is taken from the right end of the 200-pixel-wide texture. For a
                // 150-wide button, the left 75 come from 0..75 and the right 75 from 125..200,
                // keeping both borders.
                MCAssets.Blit(src, r.x + left, r.y, 200 - (r.width - left), 0, r.width - left, 20);
                GUI.color = Color.white;
                Color col = !enabled ? new Color(.63f, .63f, .63f, a) : hover ? new Color(1f, 1f, .63f, a) : new Color(1f, 1f, 1f, a);
                MCFont.Draw(label, Mathf.Floor(r.center.x - MCFont.Width(label) / 2f), r.y + 6, col);
            }
            // Returns true once, on the pass that handles a hovered click, and plays the click
            // sound.
            if (hover && clicked) { Play(click); return true; }
            return false;
        }

        /// <summary>
        /// Centres text across the full scaled width.
        /// </summary>
        void Centered(string text, float y, Color c) =>
            MCFont.Draw(text, Mathf.Floor(W / 2f - MCFont.Width(text) / 2f), y, c);

        /// <summary>
        /// Lays out the title art, splash, continue button, main buttons and the selected
        /// character's card, all fading in together through WidgetAlpha.
        /// </summary>
        void DrawTitle(Event e)
        {
            Backdrop(.34f);
            float a = WidgetAlpha;
            // 0.31 stands in for the art's aspect when title.png did not load.
            float aspect = title != null ? (float)title.height / title.width : .31f;
            // The top margin is 6% of the height, kept between 8 and 24 units.
            float top = Mathf.Clamp(H * .06f, 8f, 24f);
            HNRStart.Saved seen = Newest();
            // The title shrinks to leave room for the buttons below it.
            float under = seen != null ? 24f : 0;
            // The art's width is the smallest of 256, the screen width less 40, and the width
            // whose height fits above the buttons. With H = 270, top = 16.2 and aspect 0.31, that
            // is 257 without a continue button and 180 with one; the 120 floor then applies
            // regardless of overlap.
            float tw = Mathf.Min(new[] { 256f, W - 40f, (H - top - 40f - 124f - under - 10f) / aspect });
            tw = Mathf.Max(tw, 120f);
            float th = tw * aspect, w = tw;
            float by = top + th + 40f;
            // The button column is 200 units wide, centred.
            float x = Mathf.Floor(W / 2f - 100f);
            if (e.type == EventType.Repaint && title != null)
            {
                GUI.color = new Color(1f, 1f, 1f, a);
                GUI.DrawTexture(new Rect(Mathf.Floor(W / 2f - w / 2f), top, w, th), title);
                // The splash, hanging in the lower right of the title.
                float pulse = 1.8f - Mathf.Abs(Mathf.Sin(Time.unscaledTime % 1f * Mathf.PI * 2f)) * .1f;
                pulse *= Mathf.Min(100f / (MCFont.Width(splash) + 32f), .75f) * Mathf.Clamp(w / 256f, .6f, 1f);
                var m0 = GUI.matrix;
                var tip = new Vector2(W / 2f + w * .44f, top + th - 2);
                // Rotates −20° around a point near the art's lower right, so the splash tilts
                // around its own centre.
                GUI.matrix = m0 * Matrix4x4.TRS(tip, Quaternion.Euler(0, 0, -20f), new Vector3(pulse, pulse, 1));
                MCFont.Draw(splash, -MCFont.Width(splash) / 2f, -4, new Color(1f, 1f, 0f, a));
                GUI.matrix = m0;
                GUI.color = Color.white;
            }
            // The newest saved run comes first, to continue it.
            if (seen != null)
            {
                string hold = "Continue as " + seen.who.name;
                // The mode's name is added only for modes outside the campaign, and only if the
                // longer label fits within 190 units.
                if (!HNRStart.IsCampaign(seen.mode) && MCFont.Width("Continue " + ModeName(seen.mode) + " as " + seen.who.name) <= 190)
                    hold = "Continue " + ModeName(seen.mode) + " as " + seen.who.name;
                if (Button(new Rect(x, by, 200, 20), hold)) TakeUp(seen);
                by += 24f;
            }
            if (Button(new Rect(x, by, 200, 20), "New World")) GoTo(Screen.NewWorld);
            if (Button(new Rect(x, by + 24f, 200, 20), "Characters")) GoTo(Screen.Characters);
            if (Button(new Rect(x, by + 48f, 200, 20), "Achievements")) GoTo(Screen.Achievements);
            if (Button(new Rect(x, by + 72f, 200, 20), "Legend")) GoTo(Screen.Legend);
            // This button sits 8 units further down than the spacing of the others, setting it
            // apart.
            if (Button(new Rect(x, by + 104f, 200, 20), "Back to White Knuckle")) GoTo(Screen.Closed);
            if (e.type == EventType.Repaint)
                MCFont.Draw("3.0.1", 2, H - 10, new Color(1, 1, 1, a));

            // The chosen character, on a card just left of the buttons.
            HNRCharacters.Character chosen = HNRCharacters.Selected;
            // A card 108 tall and about 76 wide (the 0.706 card ratio), placed 12 units left of
            // the buttons and centred on a 124-unit block from the current button row. It is
            // skipped when that would leave less than 4 units of margin on the left.
            float ch = 108; float cw = Mathf.Round(ch * .706f);
            Rect card = new Rect(x - cw - 12, Mathf.Floor(by + (124 - ch) / 2f), cw, ch);
            if (card.x >= 4 && e.type == EventType.Repaint) DrawCard(card, chosen, a, false, false);
        }

        /// <summary>
        /// Draws the dark band between the header and footer, tiles both separators across the
        /// width, and centres the heading at y = 13.
        /// </summary>
        void Frame(string heading)
        {
            if (Event.current.type != EventType.Repaint) return;
            float a = WidgetAlpha;
            MCAssets.Fill(0, Header, W, H - Header - Footer, new Color(0, 0, 0, .45f));
            GUI.color = new Color(1, 1, 1, a);
            if (headerSep != null) GUI.DrawTextureWithTexCoords(new Rect(0, Header - 2, W, 2),
                headerSep, new Rect(0, 0, W / headerSep.width, 1));
            if (footerSep != null) GUI.DrawTextureWithTexCoords(new Rect(0, H - Footer, W, 2),
                footerSep, new Rect(0, 0, W / footerSep.width, 1));
            GUI.color = Color.white;
            Centered(heading, 13, new Color(1, 1, 1, a));
        }

        /// <summary>
        /// The cached mode list; DrawNewWorld rebuilds it just after arriving, and Newest builds it
        /// if empty.
        /// </summary>
        List<ModeRow> rows;
        /// <summary>
        /// One row of the mode list: the game mode, its tab category, cleaned name and unlock hint,
        /// up to two wrapped description lines, and whether it can be played.
        /// </summary>
        sealed class ModeRow
        {
            public M_Gamemode mode;
            public string category, name, hint;
            public string[] lines;
            public bool unlocked;
        }

        // The game's own list of modes, gathered from the scene: the tab a mode stands under is
        // got from the tab widgets.
        List<ModeRow> CollectModes()
        {
            var rows = new List<ModeRow>();
            var tabOf = new Dictionary<GameObject, string>();
            // Maps each non-dev tab's content object to the tab's name. The first tab found for an
            // object wins.
            foreach (var tg in FindObjectsOfType<UI_TabGroup>(true))
                if (tg?.tabs != null)
                    foreach (var t in tg.tabs)
                        if (t?.tabObject != null && !t.onlyDev && !tabOf.ContainsKey(t.tabObject))
                            tabOf[t.tabObject] = t.name;

            // Inactive buttons are included, so pages not yet opened are read too.
            var seen = new HashSet<M_Gamemode>();
            var gathered = new List<(string, ModeRow)>();
            foreach (var button in FindObjectsOfType<UI_Gamemode_Button>(true))
            {
                M_Gamemode mode = button?.gamemode;
                // Dev-only modes and repeated references to the same mode are skipped.
                if (mode == null || seen.Contains(mode) || mode.devOnly) continue;
                // A mode with no unlock achievement is open. Otherwise the achievement is looked
                // up, and a failing lookup leaves the mode locked.
                bool unlocked = string.IsNullOrEmpty(mode.unlockAchievement);
                if (!unlocked) { try { unlocked = CL_AchievementManager.GetAchievementValue(mode.unlockAchievement); } catch { } }
                // Locked modes marked hiddenUntilUnlocked are left out entirely.
                if (mode.hiddenUntilUnlocked && !unlocked) continue;
                seen.Add(mode);
                string category = "Other";
                // Walks up from the button to the first ancestor that is a tab's content; modes
                // under no tab fall into "Other".
                for (Transform q = button.transform; q != null; q = q.parent)
                    if (tabOf.TryGetValue(q.gameObject, out string found)) { category = found; break; }
                // Sorted by the path of sibling indices from the root down to the button, so the
                // rows keep the order they stand in within the menu.
                var key = new List<string>();
                for (Transform q = button.transform; q != null; q = q.parent)
                    key.Insert(0, q.GetSiblingIndex().ToString("D4"));
                string label = mode.useCustomCapsuleName && !string.IsNullOrEmpty(mode.capsuleName)
                    ? mode.capsuleName : mode.gamemodeName;
                gathered.Add((string.Join("/", key), new ModeRow
                {
                    mode = mode, category = Clean(category), name = Clean(label), unlocked = unlocked,
                    hint = Clean(mode.unlockHint ?? ""), lines = Wrap(Clean(mode.modeDescription ?? ""), 250, 2)
                }));
            }
            foreach (var g in gathered.OrderBy(x => x.Item1, StringComparer.Ordinal)) rows.Add(g.Item2);

            // The maze, added as a row of its own once it is open.
            if (Maze.Mode != null && !seen.Contains(Maze.Mode) && FloppyMaze.MazeOpen)
                rows.Add(new ModeRow
                {
                    mode = Maze.Mode, category = "Campaign", name = "DUNGEON_STEVE",
                    unlocked = true, hint = "",
                    lines = Wrap(Clean(Maze.Mode.modeDescription ?? ""), 250, 2)
                });
            // The modes named "campaign" count as the campaign; failing those, any whose
            // name mentions it.
            HNRStart.CampaignModes.Clear();
            // Exact, case-insensitive matches on "campaign" win. The looser name search runs only
            // if none match, so a mode merely mentioning the word is not added alongside them.
            foreach (var r in rows)
                if (r.mode.gamemodeName.Trim().Equals("campaign", StringComparison.OrdinalIgnoreCase))
                    HNRStart.CampaignModes.Add(r.mode.gamemodeName);
            if (HNRStart.CampaignModes.Count == 0)
                foreach (var r in rows)
                    if (r.name.IndexOf("campaign", StringComparison.OrdinalIgnoreCase) >= 0)
                        HNRStart.CampaignModes.Add(r.mode.gamemodeName);
            // Categories keep the order in which they first appear, and OrderBy is stable, so rows
            // within a category keep their menu order.
            var order = new List<string>();
            foreach (var r in rows) if (!order.Contains(r.category)) order.Add(r.category);
            return rows.OrderBy(r => order.IndexOf(r.category)).ToList();
        }

        // Markup stripped, and characters the font lacks replaced.
        static string Clean(string s)
        {
            // Removes anything between angle brackets, turns line breaks into spaces, replaces
            // every non-ASCII character with '?', and collapses runs of spaces. "<b>Hi</b>\nthere"
            // becomes "Hi there".
            if (string.IsNullOrEmpty(s)) return "";
            s = Regex.Replace(s, "<[^>]*>", "");
            var sb = new StringBuilder();
            string t = s.Replace('\n', ' ').Replace('\r', ' ');
            for (int i = 0; i < t.Length; i++) sb.Append(t[i] < 128 ? t[i] : '?');
            return Regex.Replace(sb.ToString(), " +", " ").Trim();
        }

        /// <summary>
        /// Greedy word wrap measured with MCFont. A single word wider than the limit is kept whole
        /// on its own line. Once maxLines lines are full and text is left over, the last line is
        /// cut character by character until it fits with "..." appended.
        /// </summary>
        static string[] Wrap(string text, float width, int maxLines)
        {
            var lines = new List<string>();
            string current = "";
            foreach (string word in text.Split(' '))
            {
                string test = current.Length == 0 ? word : current + " " + word;
                if (MCFont.Width(test) > width && current.Length > 0)
                {
                    lines.Add(current);
                    current = word;
                    // Stopping here leaves the next word in current, which is what triggers the
                    // ellipsis below.
                    if (lines.Count == maxLines) break;
                }
                else current = test;
            }
            if (lines.Count < maxLines && current.Length > 0) lines.Add(current);
            else if (lines.Count == maxLines && current.Length > 0)
            {
                string l = lines[maxLines - 1];
                while (l.Length > 0 && MCFont.Width(l + "...") > width) l = l.Substring(0, l.Length - 1);
                lines[maxLines - 1] = l + "...";
            }
            return lines.ToArray();
        }

        // The saved run of a mode, read once and cached.
        HNRStart.Saved SavedOf(M_Gamemode m)
        {
            if (m == null || m.IsCompetitive()) return null;
            if (!saves.TryGetValue(m, out HNRStart.Saved s)) saves[m] = s = HNRStart.SavedRun(m);
            return s;
        }
        bool newestRead; HNRStart.Saved newest;
        /// <summary>
        /// The most recent saved run, by its when value, among unlocked modes. It is worked out
        /// once and reused until Arrive clears newestRead on the title or mode list.
        /// </summary>
        HNRStart.Saved Newest()
        {
            if (newestRead) return newest;
            newestRead = true; newest = null;
            if (rows == null) rows = CollectModes();
            foreach (var r in rows)
            {
                var s = r.unlocked ? SavedOf(r.mode) : null;
                if (s != null && (newest == null || s.when > newest.when)) newest = s;
            }
            return newest;
        }
        static string ModeName(M_Gamemode m) => Clean(m.useCustomCapsuleName && !string.IsNullOrEmpty(m.capsuleName) ? m.capsuleName : m.gamemodeName);
        // A saved run is taken back up as it was left.
        HNRStart.Saved continuing;
        bool goingIn;
        /// <summary>
        /// Continuing skips the relic pick, since Load only asks for a relic when continuing is
        /// null.
        /// </summary>
        void TakeUp(HNRStart.Saved s) { continuing = s; confirmMode = null; Load(); }
        /// <summary>
        /// Called from the mode list, Confirm and the relic screen's Start. A new campaign run with
        /// no save goes: mode list → Load → Relics (relicsChosen is false) → Start sets
        /// relicsChosen → Load again → Loading. The maze instead goes through IntoDungeon, and a
        /// continued run goes straight to Loading.
        /// </summary>
        void Load()
        {
            M_Gamemode mode = continuing != null ? continuing.mode : confirmMode;
            // A new run, other than the maze, has a relic chosen for it first.
            if (continuing == null && mode != null && !Maze.IsMode(mode) && !relicsChosen)
            {
                // Only starts a fade to Relics if not already there.
                if (screen != Screen.Relics) GoTo(Screen.Relics);
                return;
            }
            // The flag is used up here, so the next new run asks for a relic again.
            relicsChosen = false;
            // The chosen relic applies only to a new, non-maze run; continued and maze runs get
            // none.
            Relics.ForRun = continuing == null && !Maze.IsMode(mode) ? Relics.Chosen : null;
            if (Maze.IsMode(mode))
            {
                // goingIn keeps a second call from starting another entry before the first runs.
                if (!goingIn) StartCoroutine(IntoDungeon());
                return;
            }
            // Set directly, without a fade. Update starts the run on the third frame spent here.
            screen = Screen.Loading; loadingFrames = 0;
        }
        // The maze is entered once the frame is drawn, so that frame can be held over it.
        IEnumerator IntoDungeon()
        {
            // The pending fields are cleared and the hold released before the run starts, matching
            // Update's loading path. A failure in Maze.HoldFrame is logged and the run still
            // starts.
            goingIn = true;
            yield return new WaitForEndOfFrame();
            var go = confirmMode; var old = continuing;
            confirmMode = null; continuing = null;
            goingIn = false;
            Hold(false);
            try { Maze.HoldFrame(); }
            catch (Exception ex) { Plugin.Log.LogWarning("[maze] hold frame: " + ex.Message); }
            if (old != null) HNRStart.Continue(old);
            else if (go != null) HNRStart.Start(go, HNRCharacters.Selected);
        }

        /// <summary>
        /// Campaign modes and the maze go to tab 0, the category named "endless" to tab 1, and
        /// everything else to tab 2.
        /// </summary>
        static int TabOf(ModeRow r)
        {
            if (HNRStart.CampaignModes.Contains(r.mode.gamemodeName) || Maze.IsMode(r.mode)) return 0;
            return r.category.Equals("endless", StringComparison.OrdinalIgnoreCase) ? 1 : 2; // Endless / Fun
        }

        static readonly string[] TabNames = { "Campaign", "Endless", "Fun" };
        /// <summary>
        /// Static, so the chosen tab persists between openings of the menu.
        /// </summary>
        static int worldTab;
        /// <summary>
        /// When the tab last changed. The list fades in over 0.2 s from then, and Arrive sets it to
        /// -1 so a fresh arrival shows no tab fade.
        /// </summary>
        float tabAt;

        void DrawTabs(float a)
        {
            // Tabs are at most 130 units wide, shrinking to fit three across, and centred as a
            // group.
            float w = Mathf.Min(130, Mathf.Floor((W - 8) / TabNames.Length));
            float x0 = Mathf.Floor(W / 2 - w * TabNames.Length / 2);
            for (int i = 0; i < TabNames.Length; i++)
            {
                var r = new Rect(x0 + i * w, 6, w, 24);
                bool hover = r.Contains(new Vector2(mx, my));
                bool on = i == worldTab;
                if (Event.current.type == EventType.Repaint)
                {
                    var src = on ? (hover ? tabSelHover : tabSel) : (hover ? tabHover : tab);
                    GUI.color = new Color(1, 1, 1, a);
                    if (src != null)
                    {
                        // In two, each at the width it has there, as the button's own halves are.
                        float left = Mathf.Floor(w / 2);
                        MCAssets.Blit(src, r.x, r.y, 0, 0, left, 24);
                        // As in Button, the right half comes from the right end of the
                        // 130-pixel-wide texture.
                        MCAssets.Blit(src, r.x + left, r.y, 130 - (w - left), 0, w - left, 24);
                    }
                    GUI.color = Color.white;
                    Color col = on ? new Color(1, 1, 1, a) : new Color(.63f, .63f, .63f, a);
                    MCFont.Draw(TabNames[i], Mathf.Floor(r.center.x - MCFont.Width(TabNames[i]) / 2f), r.y + 9, col);
                }
                // Clicking the current tab does nothing. Changing tabs resets the scroll and
                // restarts the list's fade.
                if (hover && clicked && !on)
                {
                    Play(click);
                    worldTab = i;
                    listScroll = 0; tabAt = Time.unscaledTime;
                }
            }
        }

        /// <summary>
        /// Draws the tabs, a scrollable, clipped list of the current tab's modes and the footer
        /// buttons. Clicking an open mode leads to Confirm or Load.
        /// </summary>
        void DrawNewWorld(Event e)
        {
            Backdrop(.24f);
            // Rebuilt during the first 0.02 s after arriving, so newly unlocked modes appear; the
            // cached list is used otherwise.
            if (rows == null || Time.unscaledTime - openedAt < .02f) rows = CollectModes();
            Frame("");
            float a = WidgetAlpha;
            DrawTabs(a);
            // The list's alpha is the screen's fade-in multiplied by the tab's own 0.2 s fade-in.
            float ta = a * Mathf.Clamp01((Time.unscaledTime - tabAt) / .2f);
            var shown = rows.FindAll(r => TabOf(r) == worldTab);
            // Outside the campaign tab, rows are grouped under headings by category when there
            // is more than one.
            bool groups = worldTab != 0 && shown.Select(r => r.category).Distinct().Count() > 1;
            // Outside the campaign tab, a 16-unit note line comes first.
            bool first = worldTab != 0;
            float bx = Mathf.Floor(W / 2 - 135), top = Header + 4;
            float bottom = H - Footer - 2;
            // The content height is computed with the same steps the drawing loop uses: 16 for the
            // note, 22 per category heading, 38 per row. These must stay in step, or the scroll
            // range and thumb will be wrong.
            float total = first ? 16 : 0;
            { string g = null; foreach (var r in shown)
            { if (groups && r.category != g) { total += 22; g = r.category; } total += 38; } }
            // For example, five rows under two headings in Fun give 16 + 44 + 190 = 250. At H =
            // 270 the view is 270 − 36 − 2 − 37 = 195 tall, so max = 55.
            float max = Mathf.Max(0, total - (bottom - top));
            if (e.type == EventType.ScrollWheel)
                if (new Rect(0, top, W, bottom - top).Contains(new Vector2(mx, my)))
                { listScroll = Mathf.Clamp(listScroll + e.delta.y * 12f, 0, max); e.Use(); }
            // Clamped again every pass in case the content shrank, for instance after a tab
            // change.
            listScroll = Mathf.Clamp(listScroll, 0, max);

            // Inside the clip, y = 0 is the top of the list, so the mouse is shifted into lmx and
            // lmy. cup keeps rows scrolled out of view from reacting to the mouse.
            GUI.BeginClip(new Rect(0, top, W, bottom - top));
            float yy = -listScroll;
            float lmx = mx, lmy = my - top;
            bool cup = my >= top && my <= bottom;

            if (first)
            {
                if (e.type == EventType.Repaint)
                {
                    string note = "Achievements are not made in these worlds.";
                    MCFont.Draw(note, Mathf.Floor(W / 2 - MCFont.Width(note) / 2f), yy + 4,
                        new Color(.63f, .63f, .63f, ta));
                }
                yy += 16;
            }
            if (shown.Count == 0 && e.type == EventType.Repaint)
            { string none = "Nothing here yet."; MCFont.Draw(none, Mathf.Floor(W / 2 - MCFont.Width(none) / 2f), yy + 12,
                new Color(.63f, .63f, .63f, ta)); }

            {
            string lastCat = null;
            foreach (var r in shown)
            {
                if (groups && r.category != lastCat)
                {
                    lastCat = r.category;
                    if (e.type == EventType.Repaint)
                    {
                        string head = r.category.ToUpperInvariant();
                        float hw = MCFont.Width(head);
                        float ly = yy + 11;
                        MCAssets.Fill(bx, ly, 135 - hw / 2 - 8, 1, new Color(.6f, .6f, .6f, .6f * ta));
                        MCAssets.Fill(W / 2 + hw / 2 + 8, ly, 135 - hw / 2 - 8, 1, new Color(.6f, .6f, .6f, .6f * ta));
                        MCFont.Draw(head, Mathf.Floor(W / 2 - hw / 2), ly - 4, new Color(1, 1, .33f, ta));
                    }
                    yy += 22;
                }
                // Rows are Footer (36) tall and stepped 38 apart, leaving 2 units between them.
                var row = new Rect(bx, yy, 270, Footer);
                bool hover = cup && row.Contains(new Vector2(lmx, lmy));

                HNRStart.Saved s = r.unlocked ? SavedOf(r.mode) : null;
                // Only rows overlapping the visible area are drawn, but every row still gets its
                // hover and click checks.
                if (e.type == EventType.Repaint && yy + Footer > 0 && yy < bottom - top)
                {
                    if (hover)
                    {
                        MCAssets.Fill(row.x - 1, row.y - 1, row.width + 2, row.height + 2, new Color(.5f, .5f, .5f, ta));
                        MCAssets.Fill(row.x, row.y, row.width, row.height, new Color(0, 0, 0, ta));
                    }
                    var tileR = new Rect(row.x + 2, row.y + 2, 32, 32);
                    var sprite = r.mode.capsuleArt;
                    if (sprite != null && sprite.texture != null)
                    {
                        // The capsule art is cut square from its middle.
                        Rect sr = sprite.textureRect;
                        float side = Mathf.Min(sr.width, sr.height);
                        // Takes the largest centred square of the sprite's rect. A 64 × 32 rect
                        // gives side 32, starting 16 pixels in from the left.
                        var uv = new Rect((sr.x + (sr.width - side) / 2) / sprite.texture.width,
                                          (sr.y + (sr.height - side) / 2) / sprite.texture.height,
                                          side / sprite.texture.width, side / sprite.texture.height);
                        GUI.color = r.unlocked ? new Color(1, 1, 1, ta) : new Color(.35f, .35f, .35f, ta);
                        GUI.DrawTextureWithTexCoords(tileR, sprite.texture, uv);
                    }
                    else MCAssets.Fill(tileR.x, tileR.y, 32, 32, new Color(.2f, .2f, .2f, ta));
                    // An open row under the mouse shows the join arrow over its art, highlighted
                    // when the pointer is on the art itself.
                    if (hover && r.unlocked && join != null)
                    {
                        GUI.color = new Color(1, 1, 1, ta);
                        MCAssets.Fill(tileR.x, tileR.y, 32, 32, new Color(.63f, .63f, .63f, .5f * ta));
                        bool tileHover = tileR.Contains(new Vector2(lmx, lmy));
                        GUI.DrawTexture(tileR, tileHover ? joinHover : join);
                    }
                    GUI.color = Color.white;
                    MCFont.Draw(r.name, row.x + Footer, row.y + 1,
                        r.unlocked ? new Color(1, 1, 1, ta) : new Color(.55f, .55f, .55f, ta), shadow: false);
                    if (r.unlocked)
                    {
                        // A mode with a saved run shows one line of its description, then what
                        // the run was saved as.
                        int nd = s != null ? Mathf.Min(1, r.lines.Length) : r.lines.Length;
                        for (int i = 0; i < nd; i++)
                            MCFont.Draw(r.lines[i], row.x + Footer, row.y + 12 + i * 10,
                                new Color(.5f, .5f, .5f, ta), shadow: false);
                        if (s != null)
                        {
                            string note = "Saved as " + s.who.name + (s.area.Length > 0 ? ", " + Clean(s.area) : "");
                            // Cut to one line of 230 units, with "..." if it runs over.
                            string one = Wrap(note, 230, 1).FirstOrDefault() ?? note;
                            MCFont.Draw(one, row.x + Footer, row.y + 12 + nd * 10,
                                new Color(1, 1, .33f, ta), shadow: false);
                        }
                    }
                    else
                    {
                        MCFont.Draw("Locked", row.x + Footer, row.y + 12, new Color(1, .33f, .33f, ta), shadow: false);
                        if (r.hint.Length > 0)
                            MCFont.Draw(Wrap(r.hint, 230, 1).FirstOrDefault() ?? "",
                                row.x + Footer, row.y + 22, new Color(.5f, .5f, .5f, ta), shadow: false);
                    }
                }
                // A mode with a save goes to Confirm first; otherwise Load begins the new run (for
                // most modes, by way of the relic pick).
                if (hover && clicked && r.unlocked)
                {
                    Play(click);
                    confirmMode = r.mode;
                    if (HNRStart.HasSave(r.mode)) GoTo(Screen.Confirm);
                    else Load();
                }
                yy += 38;
            }
            }
            GUI.EndClip();

            // The thumb's length is proportional to the fraction visible, with a minimum of 32,
            // and its position is proportional to listScroll/max.
            if (max > 0 && e.type == EventType.Repaint)
            {
                float sbx = bx + 270 + 6, seg = bottom - top;
                float bar = Mathf.Max(32, seg * (seg / total));
                float by = top + (seg - bar) * (listScroll / max);
                MCAssets.Fill(sbx, top, 6, seg, new Color(0, 0, 0, a));
                MCAssets.Fill(sbx, by, 6, bar, new Color(.5f, .5f, .5f, a));
                MCAssets.Fill(sbx, by, 5, bar - 1, new Color(.75f, .75f, .75f, a));
            }

            HNRCharacters.Character c = HNRCharacters.Selected;
            float by0 = H - Footer + 8;
            // The character button leads to the Characters screen.
            if (Button(new Rect(W / 2 - 154, by0, 150, 20), "Playing as: " + c.name)) GoTo(Screen.Characters);
            if (Button(new Rect(W / 2 + 4, by0, 150, 20), "Cancel")) GoTo(Screen.Title);
        }

        /// <summary>
        /// Asks before a run overwrites a save. It falls back to the mode list if no mode is
        /// pending. The second prompt covers HasSave reporting a save while SavedOf returns null,
        /// which SavedOf always does for competitive modes.
        /// </summary>
        void DrawConfirm(Event e)
        {
            Backdrop(.24f);
            if (confirmMode == null) { GoTo(Screen.NewWorld); return; }
            var seen = SavedOf(confirmMode);
            // Buttons sit at least 130 units down, or lower on tall screens.
            float by = Mathf.Max(130, H / 6f + 96);
            if (seen != null)
            {
                if (e.type == EventType.Repaint)
                {
                    Centered("Continue your world?", 70, Color.white);
                    Centered("You have a run of " + ModeName(confirmMode) + " saved, as " + seen.who.name + ".", 90, new Color(.63f, .63f, .63f));
                    Centered("Starting over will erase it.", 102, new Color(.63f, .63f, .63f));
                }
                if (Button(new Rect(W / 2 - 155, by, 150, 20), "Continue")) TakeUp(seen);
                // Keeps confirmMode with continuing null, so Load starts a new run, going through
                // the relic pick.
                if (Button(new Rect(W / 2 + 5, by, 150, 20), "Start Over")) Load();
                if (Button(new Rect(W / 2 - 75, by + 24, 150, 20), "Cancel")) { confirmMode = null; GoTo(Screen.NewWorld); }
                return;
            }
            if (e.type == EventType.Repaint)
            {
                Centered("Start a new world?", 70, Color.white);
                Centered("You have a saved run of " + ModeName(confirmMode) + ".", 90, new Color(.63f, .63f, .63f));
                Centered("Starting over will erase it.", 102, new Color(.63f, .63f, .63f));
            }
            if (Button(new Rect(W / 2 - 155, by, 150, 20), "Yes")) Load();
            if (Button(new Rect(W / 2 + 5, by, 150, 20), "Cancel")) { confirmMode = null; GoTo(Screen.NewWorld); }
        }

        /// <summary>
        /// A static notice shown for the few frames before Update starts the run; the wording
        /// depends on whether a saved run is being continued.
        /// </summary>
        void DrawLoading()
        {
            Backdrop(.2f);
            if (Event.current.type != EventType.Repaint) return;
            Centered(continuing != null ? "Loading world..." : "Loading terrain...", H / 2 - 20, Color.white);
            string who = "as " + (continuing != null ? continuing.who.name : HNRCharacters.Selected.name);
            Centered(who, H / 2 - 6, new Color(.63f, .63f, .63f));
        }

        // The achievements shown, rebuilt whenever what could show has changed.
        int achShownUnlocked = -1, achShownAll = -1;
        float achShownOpened = -1;
        List<Achievement> achShown;
        bool achShownTwisted;
        List<string> achShownOf;
        List<Achievement> ShownAchievements()
        {
            // Rebuilt on the twisted choice changing, the unlocked list changing, the
            // achievements changing, or the screen being opened again.
            List<string> twisted = HNRCharacters.UnlockedIds;
            // ReferenceEquals notices a replaced unlocked list, and the count notices additions to
            // the same list.
            if (achShown == null || achShownTwisted != HNRCharacters.Twisted || !ReferenceEquals(achShownOf, twisted)
                || achShownUnlocked != twisted.Count || achShownAll != Achievements.All.Count
                || achShownOpened != openedAt)
            {
                achShown = Achievements.All.FindAll(Achievements.Visible);
                achShownTwisted = HNRCharacters.Twisted;
                achShownOf = twisted;
                achShownUnlocked = twisted.Count; achShownAll = Achievements.All.Count;
                achShownOpened = openedAt;
            }
            return achShown;
        }

        /// <summary>
        /// Each list keeps a current scroll and a target. The wheel moves the target, and the
        /// current value eases toward it on repaint.
        /// </summary>
        float charScroll, charScrollTarget, achScroll, achScrollTarget;
        float legendScroll, legendTarget; bool legendDone;
        List<(string, Color)> legend;
        float resetArmedUntil = -1f; // the reset button turns into a confirmation for a moment
        /// <summary>
        /// Lays out a two-column, scrollable grid of character cards, with the overview panel
        /// beside it where it fits and a short text block below otherwise. Clicking an open card
        /// selects that character.
        /// </summary>
        void DrawCharacters(Event e)
        {
            Backdrop(.24f);
            Frame("Characters");
            float a = WidgetAlpha;
            var all = HNRCharacters.Listed;
            // The vertical space between the header and footer, less 28 units of margin.
            float room = H - Header - Footer - 28;

            // The overview's size, with the effects in a column, or in a row where a column
            // would not fit.
            float overviewW = 0, overviewH = 0;
            // The overview is sized from the widest and tallest of all characters. Effects in a
            // column are tried first; if that is too tall for room, a row is tried. fxInRow is
            // left at the last arrangement tried, and DrawOverview draws with it.
            for (int row = 0; row < 2; row++)
            {
                fxInRow = row == 1;
                overviewW = overviewH = 0;
                foreach (var c in HNRCharacters.All)
                { overviewW = Mathf.Max(overviewW, OverviewWidth(c)); overviewH = Mathf.Max(overviewH, OverviewHeight(c)); }
                if (room >= overviewH) break;
            }
            // Two cards per row, rounded up: five characters make three rows.
            int rows = (all.Count + 2 - 1) / 2;
            float gap = rows > 2 ? 10 : 0;   // room for the scrollbar once the list scrolls
            // Card height is the smallest of half the room, 150, and the height whose 0.706-wide
            // card leaves space for the overview. With W = 480, room = 173, overviewW = 200 and a
            // gap of 10, that is min(79.5, 150, 155.8) → 79.
            float cardH = Mathf.Floor(Mathf.Min((room - 14) / 2, 150f, (W - 20 - 16 - gap - overviewW - 14) / 2 / .706f));
            // The overview goes beside the grid only if cards are at least 60 tall and the
            // overview fits vertically.
            bool side = cardH >= 60 && room >= overviewH;
            // Without the side panel, 70 units are kept below the grid for the text, and card
            // height is held between 50 and 136.
            float cardH2 = side ? cardH : Mathf.Floor(Mathf.Clamp(Mathf.Min((room - 70 - 14) / 2, (W - 40 - gap - 14) / 2 / .706f), 50f, 136));
            float cardW2 = Mathf.Round(cardH2 * .706f);

            // The two columns, with the overview beside them where it fits, are centred together.
            float listW = 2 * cardW2 + 14;
            // The grid and the side overview, when present, are centred as one block.
            float left = Mathf.Floor(W / 2 - (side ? listW + gap + 16 + overviewW : listW + gap) / 2);
            float top = Header + 14;   // below the heading, not underneath it
            // The view always shows two rows of cards; more rows scroll.
            const float VisibleRows = 2;
            // The layout is logged once per menu instance.
            if (!loggedLayout) { loggedLayout = true;
                Plugin.Log.LogInfo($"[hnr] characters: GUI {W}x{H}, overview {overviewW}x{overviewH}, room {room}, cards {cardH2} tall, {rows} row(s), beside: {side}{(fxInRow ? " (effects in a row)" : "")}"); }
            var viewR = new Rect(left - 1, top - 1, listW + 2, VisibleRows * cardH2 + 14 + 2);
            // rows × (height + 14), less the last gap, plus 2 for the border.
            float contentH = rows * (cardH2 + 14) - 14 + 2;
            float max = Mathf.Max(0, contentH - viewR.height);
            if (e.type == EventType.ScrollWheel && new Rect(viewR.x, viewR.y, viewR.width + gap, viewR.height).Contains(new Vector2(mx, my)))
            { charScrollTarget = Mathf.Clamp(charScrollTarget + e.delta.y * 14f, 0, max); e.Use(); }
            charScrollTarget = Mathf.Clamp(charScrollTarget, 0, max);
            if (e.type == EventType.Repaint)
            {
                // Eases toward the target independently of frame rate: at 60 fps each frame closes
                // about 21% of the gap. It snaps once within 0.05.
                charScroll = Mathf.Lerp(charScroll, charScrollTarget, 1 - Mathf.Exp(-Time.unscaledDeltaTime * 14f));
                if (Mathf.Abs(charScroll - charScrollTarget) < .05f) charScroll = charScrollTarget;
            }
            HNRCharacters.Character chosen = HNRCharacters.Selected;
            // Falls back to the first listed character when the selected one is not in the list.
            HNRCharacters.Character shown = all.Contains(chosen) || all.Count == 0 ? chosen : all[0];
            hoveredChar = null;
            bool cup = viewR.Contains(new Vector2(mx, my));
            float lx = mx - viewR.x, ly = my - viewR.y;
            GUI.BeginClip(viewR);
            for (int index = 0; index < all.Count; index++)
            {
                var c = all[index];
                bool avail = HNRCharacters.Unlocked(c);
                // Column from index % 2 and row from index / 2. The scroll is rounded so cards
                // stay on whole units, and the 1-unit offset leaves room for the view's border.
                var rr = new Rect(1 + (index % 2) * (cardW2 + 14), 1 + (index / 2) * (cardH2 + 14) - Mathf.Round(charScroll), cardW2, cardH2);
                // Cards fully outside the view are neither drawn nor checked for hover.
                if (rr.yMax < -2 || rr.y > viewR.height + 2) continue;
                bool hover = cup && rr.Contains(new Vector2(lx, ly));
                if (hover) hoveredChar = c;
                if (e.type == EventType.Repaint) DrawCard(rr, c, a, hover, c == chosen);
                // Only open characters that are not marked soon and not already chosen can be
                // selected.
                if (hover && clicked && avail && c != chosen && !c.soon)
                {
                    Play(click);
                    HNRCharacters.Selected = c;
                }
            }
            GUI.EndClip();
            if (max > 0 && e.type == EventType.Repaint)
            {
                float sx = viewR.xMax + 4, vy = viewR.y, vh = viewR.height;
                float bar = Mathf.Max(24f, vh * (vh / contentH)); float by = vy + (vh - bar) * (charScroll / max);
                MCAssets.Fill(sx, vy, 6, vh, new Color(0, 0, 0, a)); MCAssets.Fill(sx, by, 6, bar, new Color(.5f, .5f, .5f, a));
                MCAssets.Fill(sx, by, 5, bar - 1, new Color(.75f, .75f, .75f, a));
            }
            HNRCharacters.Character shownNow = hoveredChar ?? shown;
            if (side)
                DrawOverview(e, shownNow, left + listW + gap + 16, top, overviewW, overviewH);
            else if (e.type == EventType.Repaint)
            {
                // Below the grid, the shown character's name and about lines are drawn, stopping
                // before the footer.
                float fy = viewR.yMax + 3;
                bool got = HNRCharacters.Unlocked(shownNow);
                Centered(got ? shownNow.name : HNRCharacters.LockedName(shownNow), fy, new Color(1, 1, .33f, a));
                string[] ls = got ? shownNow.about : HNRCharacters.LockedAbout(shownNow);
                for (int i = 0; i < ls.Length; i++)
                {
                    float ty = fy + 14 + i * 10;
                    if (ty + 8 > H - Footer - 2) break;
                    Centered(ls[i], ty, new Color(.75f, .75f, .75f, a));
                }
            }

            if (Button(new Rect(W / 2 - 100, H - Footer + 8, 200, 20), "Done")) GoTo(Screen.Title);
        }

        // A character's face: its own face.png (cropped where FaceCrop says), or else the head
        // of its skin with the hat layer over it.
        readonly Dictionary<string, Texture2D> faces = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Builds a character's face and caches it by id, a null result included. face.png is used
        /// if present, cropped by FaceCrop only when the rect fits the image. Otherwise the face is
        /// taken from skin.png, and missing both files gives null.
        /// </summary>
        Texture2D Face(string who)
        {
            if (faces.TryGetValue(who, out Texture2D f)) return f;
            string custom = Path.Combine(Dir, "characters", who, "face.png");
            if (File.Exists(custom))
            {
                f = MinerPickaxe.Load(custom);
                if (f != null && FaceCrop.TryGetValue(who, out RectInt cut) && cut.xMax <= f.width && cut.yMax <= f.height)
                {
                    var t = new Texture2D(cut.width, cut.height, TextureFormat.RGBA32, false);
                    t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp;
                    t.SetPixels(f.GetPixels(cut.x, f.height - cut.yMax, cut.width, cut.height));
                    t.Apply(false);
                    f = t;
                }
                faces[who] = f; return f;
            }
            var skin = MinerPickaxe.Load(Path.Combine(Dir, "characters", who, "skin.png"));
            if (skin != null)
            {
                // s is the skin's scale against a 64-pixel-wide layout. The head's front sits at
                // (8, 8) and the hat's at (40, 8), measured from the top. For a 64 × 64 skin,
                // GetPixels starts at row 64 − 16 = 48, the bottom row of that 8 × 8 block.
                int s = skin.width / 64, size = 8 * s;
                var face = new Texture2D(size, size, TextureFormat.RGBA32, false);
                face.filterMode = FilterMode.Point; face.wrapMode = TextureWrapMode.Clamp;
                f = face;
                int ty = skin.height;
                Color[] head = skin.GetPixels(8 * s, ty - 16 * s, size, size);
                Color[] hat = skin.GetPixels(40 * s, ty - 16 * s, size, size);
                for (int k = 0; k < head.Length; k++)
                {
                    // The head is made fully opaque, then the hat layer is blended over it by the
                    // hat's own alpha.
                    head[k].a = 1f;
                    head[k] = Color.Lerp(head[k], new Color(hat[k].r, hat[k].g, hat[k].b, 1f), hat[k].a);
                }
                f.SetPixels(head);
                f.Apply(false);
            }
            faces[who] = f; return f;
        }

        // The icon of an achievement: a character's face, an item's own, or an art the pack carried.
        readonly Dictionary<string, Texture2D> achIcons = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Characters' achievements show that character's face, four ids show an item's icon, and
        /// the rest use ach_&lt;id&gt;.png. The file lookup is cached per id, null included, so a
        /// missing file is checked only once.
        /// </summary>
        Texture2D AchievementIcon(Achievement ach)
        {
            if (ach.character != null) return Face(ach.character);
            if (ach.id == "sea_gift") return MinerPickaxe.TierByMcId("trident_plain")?.icon?.texture;
            if (ach.id == "white_eyes_bane") return MinerPickaxe.TierByMcId("rho_sword")?.icon?.texture;
            if (ach.id == "rain_or_shine") return MinerPickaxe.TierByMcId("umbrella")?.icon?.texture;
            if (ach.id == "wbones_freed") return MinerPickaxe.TierByMcId("stone_sword")?.icon?.texture;
            return achIcons.TryGetValue(ach.id, out Texture2D t)
                ? t : achIcons[ach.id] = File.Exists(Path.Combine(Dir, "ach_" + ach.id + ".png"))
                ? MinerPickaxe.Load(Path.Combine(Dir, "ach_" + ach.id + ".png")) : null;
        }

        /// <summary>
        /// Draws the achievements as a clipped, scrollable list with section headings, a count of
        /// those made, and a reset button that needs two clicks.
        /// </summary>
        void DrawAchievements(Event e)
        {
            Backdrop(.24f);
            Frame("Achievements");
            float a = WidgetAlpha;
            // The list is up to 320 units wide, centred, starting 45 units from the top.
            float w = Mathf.Min(320, W - 40), left = Mathf.Floor(W / 2 - w / 2);
            const float ListTop = 45, RowH = 38;
            var view = new Rect(left - 2, ListTop - 2, w + 4, Mathf.Max(38, H - Footer - 16 - ListTop) + 2);

            var shown = ShownAchievements();
            // The content height mirrors the drawing loop: 38 per row, plus 20 each time the
            // section changes.
            float content = shown.Count * RowH;
            string lastSection = null;
            foreach (var _ in shown)
                if (Achievements.Section(_) != lastSection) { lastSection = Achievements.Section(_); content += 20; }
            // 4 units of padding are allowed below the last row.
            float max = Mathf.Max(0, content - view.height + 4);
            if (e.type == EventType.ScrollWheel && new Rect(view.x, view.y, view.width + 12f, view.height).Contains(new Vector2(mx, my)))
            { achScrollTarget = Mathf.Clamp(achScrollTarget + e.delta.y * 14f, 0, max); e.Use(); }
            achScrollTarget = Mathf.Clamp(achScrollTarget, 0, max);
            if (e.type == EventType.Repaint)
            {
                achScroll = Mathf.Lerp(achScroll, achScrollTarget, 1 - Mathf.Exp(-Time.unscaledDeltaTime * 14f));
                if (Mathf.Abs(achScroll - achScrollTarget) < .05f) achScroll = achScrollTarget;
            }

            // Counted during drawing. It feeds the "made" line and enables the reset button only
            // when at least one is made.
            int unlocked = 0;
            GUI.BeginClip(view);
            float x0 = 2, y0 = 2 - achScroll;
            lastSection = null;
            foreach (var ach in shown)
            {
                if (Achievements.Section(ach) != lastSection)
                {
                    lastSection = Achievements.Section(ach);
                    if (e.type == EventType.Repaint && y0 > -20 && y0 < view.height)
                    {
                        float hw = MCFont.Width(lastSection);
                        float ly = Mathf.Floor(y0 + 10) - 1;
                        MCAssets.Fill(x0, ly, w / 2 - hw / 2 - 8, 1, new Color(.6f, .6f, .6f, .6f * a));
                        MCAssets.Fill(x0 + w - (w / 2 - hw / 2 - 8), ly, w / 2 - hw / 2 - 8, 1, new Color(.6f, .6f, .6f, .6f * a));
                        MCFont.Draw(lastSection, Mathf.Floor(x0 + w / 2 - hw / 2), ly - 4, new Color(1, 1, .33f, a));
                    }
                    y0 += 20;
                }
                bool got = Achievements.Has(ach.id);
                // A secret achievement hides its name, description and reward until it is made,
                // and its icon shows as a black silhouette.
                bool secret = ach.secret && !got;
                // Achievements made their own way get the iridescent panel, tinted goal frame and
                // text.
                bool own = got && Achievements.OwnWay(ach.id);
                if (got) unlocked++;
                if (e.type == EventType.Repaint && y0 > -RowH && y0 < view.height)
                {
                    if (own)
                        IridescentPanel(x0 - 1, y0 - 1, w + 2, Footer, a);
                    else
                        Panel(x0 - 1, y0 - 1, w + 2, Footer, a);
                    var goal = ach.challenge ? (got ? challengeOn : challengeOff) : (got ? goalOn : goalOff);
                    float ix = x0 + 4;
                    float iy = y0 + Mathf.Floor(4);
                    GUI.color = own ? Iridescent.Hue(0, 0, a) : new Color(1, 1, 1, a);
                    if (goal != null) MCAssets.Blit(own ? Iridescent.Greyed(goal) : goal, ix, iy, 26, 26);
                    var icon = AchievementIcon(ach);
                    if (icon != null)
                    {
                        GUI.color = secret ? new Color(0, 0, 0, a) : new Color(1, 1, 1, a);
                        MCAssets.Blit(icon, ix + 5, iy + 5, 16, 16);
                    }
                    GUI.color = Color.white;
                    float tx = x0 + Footer;
                    Color titleColour = !got ? new Color(1, 1, 1, a) : ach.challenge ? new Color(1f, .33f, 1f, a) : new Color(.33f, 1, .33f, a);
                    // The reward line names the character the achievement was won as; otherwise an
                    // explicit rewardText; otherwise the character and relic it unlocks. It shows
                    // "???" when secret or when no character is unlocked by it.
                    HNRCharacters.Character asWins = HNRCharacters.All.Find(c => c.id == ach.reward);
                    HNRCharacters.Character withChar = HNRCharacters.All.Find(c => c.id == ach.character);
                    Relic asRelic = Relics.WonBy(ach.id);
                    string rewardLine = withChar != null
                        ? (secret ? "???" : own ? Achievements.OwnWayLabel(withChar) : "Won as " + withChar.name)
                        : ach.rewardText != null
                            ? "Reward: " + ach.rewardText
                            : "Reward: " + (secret || asWins == null ? "???" : "unlocks " + asWins.name + (asRelic != null ? ", " + asRelic.name : ""));
                    string what = got ? "Done" : "Not yet";
                    if (own)
                    {
                        Iridescent.Text(ach.name, tx, y0 + 4, a);
                        MCFont.Draw(ach.about, tx, y0 + 14, new Color(.63f, .63f, .63f, a));
                        Iridescent.Text(rewardLine, tx, y0 + 24, a);
                        MCFont.Draw(what, x0 + w - 6 - MCFont.Width(what), y0 + 4, new Color(.33f, 1, .33f, a));
                    }
                    else
                    {
                        MCFont.Draw(secret ? "???" : ach.name, tx, y0 + 4, secret ? new Color(.5f, .5f, .5f, a) : titleColour);
                        MCFont.Draw(secret ? "???" : ach.about, tx, y0 + 14, new Color(.63f, .63f, .63f, a));
                        MCFont.Draw(rewardLine, tx, y0 + 24, got ? new Color(1, .67f, 0, a) : new Color(.5f, .5f, .5f, a));
                        MCFont.Draw(what, x0 + w - 6 - MCFont.Width(what), y0 + 4, got ? new Color(.33f, 1, .33f, a) : new Color(.5f, .5f, .5f, a));
                    }
                }
                y0 += RowH;
            }
            GUI.EndClip();
            if (max > 0 && e.type == EventType.Repaint)
            {
                float bx = view.xMax + 4, seg = view.height;
                float bar = Mathf.Max(24f, seg * (seg / (content + 4)));
                float by = view.y + (seg - bar) * (achScroll / max);
                MCAssets.Fill(bx, view.y, 6, seg, new Color(0, 0, 0, a));
                MCAssets.Fill(bx, by, 6, bar, new Color(.5f, .5f, .5f, a));
                MCAssets.Fill(bx, by, 5, bar - 1, new Color(.75f, .75f, .75f, a));
            }

            if (e.type == EventType.Repaint)
                Centered($"{unlocked} of {shown.Count} made", view.yMax + 3, new Color(.63f, .63f, .63f, a));
            // A second click within three seconds confirms the reset.
            bool armed = Time.unscaledTime < resetArmedUntil;
            // The button is disabled while nothing is made. The first click only arms it for three
            // seconds.
            if (Button(new Rect(W / 2 - 154, H - Footer + 8, 150, 20),
                    armed ? "Click again to reset" : "Reset Achievements", unlocked > 0))
            {
                if (armed)
                {
                    // The second click resets and disarms, so a third click starts the arming
                    // again.
                    Achievements.ResetAll(); resetArmedUntil = -1;
                }
                else resetArmedUntil = Time.unscaledTime + 3f;
            }
            if (Button(new Rect(W / 2 + 4, H - Footer + 8, 150, 20), "Done")) GoTo(Screen.Title);
        }

        /// <summary>
        /// Builds the legend's coloured lines from legend.txt, or a single "..." when the file is
        /// missing, using the selected character's call name if it has one.
        /// </summary>
        List<(string, Color)> LegendLines()
        {
            var lines = new List<(string, Color)>();
            string path = Path.Combine(Dir, "legend.txt");
            string[] raw = File.Exists(path) ? File.ReadAllLines(path)
                : new[] { "..." };
            HNRCharacters.Character who = HNRCharacters.Selected;
            string you = who.callName ?? who.name;
            // Lines starting with '#' are skipped, '{NAME}' becomes the character's name, 'H ' and
            // 'M ' mark who speaks, and long lines are wrapped to the crawl's width.
            foreach (string raw0 in raw)
            {
                if (raw0.StartsWith("#")) continue;
                string line0 = raw0.TrimEnd().Replace("{NAME}", you);
                Color c = Telling;
                if (line0.StartsWith("H ")) { c = HerobrineSays; line0 = line0.Substring(2); }
                else if (line0.StartsWith("M ")) { c = MotherSays; line0 = line0.Substring(2); }
                // Blank lines are kept as empty entries. DrawLegend skips drawing them but still
                // gives them 12 units, so they space paragraphs.
                if (line0.Length == 0) { lines.Add(("", c)); continue; }
                string l = "";
                foreach (string word in line0.Split(' '))
                {
                    string test = l.Length == 0 ? word : l + " " + word;
                    // Wrapped to 256 units, the width the title art is drawn at. A single
                    // over-long word stays whole.
                    if (MCFont.Width(test) > 256 && l.Length > 0)
                    {
                        lines.Add((l, c));
                        l = word;
                    }
                    else l = test;
                }
                if (l.Length > 0) lines.Add((l, c));
            }
            return lines;
        }

        /// <summary>
        /// Rolls the title art and then the legend lines up the screen, with fading edges. It
        /// returns to the title once everything has passed.
        /// </summary>
        void DrawLegend(Event e)
        {
            // Read once per visit; Arrive clears it, so a newly chosen character's name shows next
            // time.
            if (legend == null) legend = LegendLines();
            // The title's art rolls up first, then the lines.
            float aspect = title != null ? (float)title.height / title.width : .31f;
            // The crawl runs from below the screen, through the title art and a 40 gap, and 12 per
            // line, and 20 more past the top.
            float total = H + 50 + 256 * aspect + 40 + legend.Count * 12 + 20;
            if (e.type == EventType.ScrollWheel)
            { legendTarget = Mathf.Clamp(legendTarget + e.delta.y * 12f, 0, total); e.Use(); }
            if (e.type == EventType.Repaint)
            {
                // Held space speeds it along, and shift with it more so.
                bool held = Input.GetKey(KeyCode.Space);
                bool fast = held && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                float dt = Time.unscaledDeltaTime;
                // The crawl moves 10 units per second, 50 with space held and 150 with space and
                // shift, so the 1659-unit example takes about 166 s at the normal speed.
                legendTarget = Mathf.Min(total, legendTarget + dt * 20f * .5f * (fast ? 15 : held ? 5 : 1));
                legendScroll = Mathf.Lerp(legendScroll, legendTarget, 1 - Mathf.Exp(-10f * dt));
                if (Mathf.Abs(legendScroll - legendTarget) < .05f) legendScroll = legendTarget;
            }

            // At a scroll of 0, the art starts 50 units below the bottom of the screen.
            float scrollY = H + 50 - (legendScroll);
            float endY = scrollY + 256 * aspect + 40;
            // legendDone keeps the GoTo from being repeated on the frames before the fade arrives.
            if (legendScroll >= total && !legendDone)
            {
                // Everything scrolled by: back to the title.
                legendDone = true;
                GoTo(Screen.Title);
            }
            if (e.type != EventType.Repaint) return;

            // The ground behind the crawl, moving with it.
            if (Ground != null)
            {
                // The ground moves at half the crawl's speed, wrapping every 32 units.
                float off = legendScroll * .5f % 32f;
                GUI.color = new Color(.2f, .2f, .2f, 1f);
                GUI.DrawTextureWithTexCoords(new Rect(0, -off, W, H + 32),
                    Ground, new Rect(0, 0, W / 32f, (H + 32) / 32f));
                GUI.color = Color.white;
            }
            GUI.DrawTexture(new Rect(-W * .1f, -H * .1f, W * 1.2f, H * 1.2f), vignette);

            float edge = Mathf.Max(30f, H * .2f);
            // A line's alpha is the product of two smooth ramps, one near the top and one near the
            // bottom, each edge units deep. With H = 270 the edge is 54; a line at y = 27 with r =
            // 8 gets smoothstep(35/54) ≈ 0.72 from the top ramp and 1 from the bottom.
            float Seen(float top, float r) => Mathf.SmoothStep(0, 1, Mathf.Clamp01((top + r) / edge)) * Mathf.SmoothStep(0, 1, Mathf.Clamp01((H - top) / edge));
            // Darkens strips at the top and bottom, one row per unit, with alpha 0.9·d² falling
            // off toward the middle.
            for (int i = 0; i < (int)edge; i++)
            {
                float d = 1f - i / edge;
                MCAssets.Fill(0, i, W + 1, 1, new Color(0, 0, 0, d * d * .9f));
                MCAssets.Fill(0, H - 1 - i, W + 1, 1, new Color(0, 0, 0, d * d * .9f));
            }

            // The title's art, 256 wide, rolled like the lines are.
            float lx = Mathf.Floor(W / 2 - 128);
            float ytitle = 256 * aspect;
            if (title != null && scrollY < H && scrollY + ytitle > 0)
            {
                GUI.color = new Color(1, 1, 1, Seen(scrollY + ytitle * .5f, ytitle * .5f));
                GUI.DrawTexture(new Rect(lx, Mathf.Floor(scrollY), 256, ytitle), title);
                GUI.color = Color.white;
            }
            for (int i = 0; i < legend.Count; i++)
            {
                float y = Mathf.Floor(endY + i * 12);
                // Lines off screen or empty are skipped, but still hold their place in the
                // spacing.
                if (y < -12 || y > H || legend[i].Item1.Length == 0) continue;
                Color c = legend[i].Item2;
                c.a = Seen(y, 8);
                if (c.a > .01f) MCFont.Draw(legend[i].Item1, lx, y, c);
            }
        }

        // ---------- characters ----------

        bool loggedLayout; const float MarkSize = 17; static bool fxInRow;
        // The width the overview wants: wide enough for the about lines, and for the items
        // column, the effects column and the Mark side by side.
        static float OverviewWidth(HNRCharacters.Character c)
        {
            float width = 150;   // the narrowest the overview gets
            if (c == null) return width + 16;
            // A locked character shows only its hint.
            if (!HNRCharacters.Unlocked(c))
            {
                foreach (var l in HNRCharacters.HintLines(c)) width = Mathf.Max(width, MCFont.Width(l));
                return Mathf.Ceil(width) + 16;
            }
            foreach (var line in c.about) width = Mathf.Max(width, MCFont.Width(line));
            width = Mathf.Max(width, ItemsColumn(c) + 10 + EffectsColumn(c) + 4 + MarkSize);
            return Mathf.Ceil(width) + 16;
        }
        /// <summary>
        /// Items take 20 units per slot, or the heading's width if that is wider.
        /// </summary>
        static float ItemsColumn(HNRCharacters.Character c) => Mathf.Max(MCFont.Width("Starts with"), c.startsWith.Length * 20);
        /// <summary>
        /// In a row, 20 units per effect icon. In a column, the widest of 22 units plus the
        /// effect's name, or the heading.
        /// </summary>
        static float EffectsColumn(HNRCharacters.Character c)
        {
            float w = MCFont.Width("Effects");
            if (fxInRow) return Mathf.Max(w, MCEffects.ShownOf(c.id).Count * 20);
            foreach (var f in MCEffects.ShownOf(c.id)) w = Mathf.Max(w, 22 + MCFont.Width(f.name));
            return w;
        }
        /// <summary>
        /// Locked characters take 50. Otherwise 38, plus 10 per about line, plus 8 and 12 for the
        /// headings, the effects block (at least 18) and 6. For three about lines and two effects
        /// in a column: 38 + 30 + 8 + 12 + 40 + 6 = 134. These figures follow the offsets
        /// DrawOverview draws at.
        /// </summary>
        static float OverviewHeight(HNRCharacters.Character c)
        {
            if (c == null || !HNRCharacters.Unlocked(c)) return 50;
            int fxRows = fxInRow ? 1 : Mathf.Max(1, MCEffects.ShownOf(c.id).Count);
            return 38 + c.about.Length * 10 + 8 + 12 + Mathf.Max(18, fxRows * 20) + 6;
        }

        // Text drawn twice over, a pixel apart, with a dark shadow under it.
        static void Bold(string text, float x, float y, Color c)
        {
            // The shadow is the colour at a quarter of its brightness, drawn twice one unit lower,
            // under two copies of the text one unit apart.
            var shade = new Color(c.r * .25f, c.g * .25f, c.b * .25f, c.a);
            MCFont.Draw(text, x + 1, y + 1, shade, shadow: false);
            MCFont.Draw(text, x + 2, y + 1, shade, shadow: false);
            MCFont.Draw(text, x, y, c, shadow: false);
            MCFont.Draw(text, x + 1, y, c, shadow: false);
        }

        /// <summary>
        /// Nine-slices the dark panel texture with 4-unit borders, so it stretches to any size.
        /// </summary>
        static void Panel(float x, float y, float w, float h, float a)
        {
            GUI.color = new Color(1, 1, 1, a);
            MCEffects.NineSlice(panel, x, y, w, h, 4);
            GUI.color = Color.white;
        }

        /// <summary>
        /// True only when the character's win achievement exists, has been made, and was made its
        /// own way.
        /// </summary>
        static bool OwnWayOf(HNRCharacters.Character c)
        {
            Achievement a = Achievements.WinOf(c.id);
            return a != null && Achievements.Has(a.id) && Achievements.OwnWay(a.id);
        }

        static void IridescentPanel(float x, float y, float w, float h, float a)
        {
            Panel(x, y, w, h, a);
            Iridescent.Glint(new Rect(x + 2, y + 2, w - 4, h - 4), 0.42f * a);
        }

        // A dark window sunk into the screen: a dark edge top and left, a light one bottom and right.
        static void Sunk(Rect r, float a)
        {
            MCAssets.Fill(r.x - 1, r.y - 1, r.width + 1, 1, new Color(.043f, .043f, .043f, a));
            MCAssets.Fill(r.x - 1, r.y - 1, 1, r.height + 1, new Color(.043f, .043f, .043f, a));
            MCAssets.Fill(r.x, r.yMax, r.width + 1, 1, new Color(.36f, .36f, .36f, a));
            MCAssets.Fill(r.xMax, r.y, 1, r.height + 1, new Color(.36f, .36f, .36f, a));
            MCAssets.Fill(r.x, r.y, r.width, r.height, new Color(.047f, .047f, .047f, a));
        }

        /// <summary>
        /// The card is a panel with an image window inset 5 units, leaving 31 units at the bottom
        /// for the name and a status line. Locked characters show a black silhouette with a lock;
        /// the selected one gets a check mark and a green name.
        /// </summary>
        void DrawCard(Rect r, HNRCharacters.Character c, float a, bool hover, bool isSel)
        {
            bool avail = HNRCharacters.Unlocked(c);
            bool own = avail && OwnWayOf(c);
            if (own) IridescentPanel(r.x, r.y, r.width, r.height, a);
            else Panel(r.x, r.y, r.width, r.height, a);
            var image = new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 31);
            Sunk(image, a);
            // The card's back, for characters already unlocked, at its own pixel size.
            var back = c.cardBack;
            if (avail && back != null)
            {
                GUI.color = new Color(1, 1, 1, a);
                // The card back is drawn at its own pixel size from its top-left, and cropped
                // rather than scaled. A 60-unit-tall window on a 100-pixel-tall back samples v
                // from 0.4 to 1, its top 60 rows.
                GUI.DrawTextureWithTexCoords(image, back, new Rect(0, 1 - image.height / back.height, image.width / back.width, image.height / back.height));
                GUI.color = Color.white;
            }
            if (c.portrait != null)
            {
                // Fitted inside the window, a pixel in from its edges.
                float h = image.height - 2;
                float w = h * c.portrait.width / c.portrait.height;
                if (w > image.width - 2) { w = image.width - 2; h = w * c.portrait.height / c.portrait.width; }
                var pr = new Rect(image.center.x - w / 2, image.y + 1 + (image.height - 2 - h) / 2, w, h);
                // A wide portrait fills the whole window instead.
                if (FullBleed(c.portrait)) pr = image;
                // Locked characters' portraits are tinted black to silhouettes.
                GUI.color = avail ? new Color(1, 1, 1, a) : new Color(0, 0, 0, a);
                DrawPortrait(c, pr);
                GUI.color = Color.white;
                if (!avail && lockIcon != null)
                {
                    GUI.color = new Color(1, 1, 1, a);
                    MCAssets.Blit(lockIcon, Mathf.Floor(pr.center.x - 10), Mathf.Floor(pr.center.y - 14), 20, 28);
                    GUI.color = Color.white;
                }
            }
            if (hover && avail) MCAssets.Fill(image.x, image.y, image.width, image.height, new Color(1, 1, 1, .2f * a));
            string name = avail ? c.name : HNRCharacters.LockedName(c);
            if (own && !isSel) Iridescent.Text(name, Mathf.Floor(r.center.x - MCFont.Width(name) / 2f), r.yMax - 19, a);
            else MCFont.Draw(name, Mathf.Floor(r.center.x - MCFont.Width(name) / 2f),
                avail && !c.soon ? r.yMax - 19 : r.yMax - 23,
                isSel ? new Color(.33f, 1, .33f, a) : avail ? new Color(.88f, .88f, .88f, a) : new Color(.5f, .5f, .5f, a));
            if (isSel && check != null)
            {
                GUI.color = new Color(1, 1, 1, a);
                GUI.DrawTexture(new Rect(image.xMax - 11, image.y + 2, 9, 8), check);
                GUI.color = Color.white;
            }
            if (!avail)
                MCFont.Draw("Locked", Mathf.Floor(r.center.x - MCFont.Width("Locked") / 2f), r.yMax - 13, new Color(1, .33f, .33f, a), shadow: false);
            else if (c.soon)
                MCFont.Draw("Soon", Mathf.Floor(r.center.x - MCFont.Width("Soon") / 2f), r.yMax - 13, new Color(1, 1, .33f, a), shadow: false);
        }

        // Bob's portrait is drawn by its own code; a wide portrait is cropped from its middle
        // to the shape of the rect; any other is drawn whole.
        static void DrawPortrait(HNRCharacters.Character c, Rect r)
        {
            if (c.id == "popbob") { BobPortrait.Draw(r, c.portrait); return; }
            if (FullBleed(c.portrait))
            {
                float screenRatio = r.width / r.height;
                float bleedRatio = (float)c.portrait.width / c.portrait.height;
                // Crops the middle of the portrait to the rect's shape. A rect ratio of 0.85 on a
                // 2:1 portrait keeps a width of 0.425, centred from u = 0.2875. A rect wider than
                // the portrait instead keeps the top part of the image.
                var uv = screenRatio < bleedRatio
                    ? new Rect((1 - screenRatio / bleedRatio) / 2, 0, screenRatio / bleedRatio, 1)
                    : new Rect(0, 1 - bleedRatio / screenRatio, 1, bleedRatio / screenRatio);
                GUI.DrawTextureWithTexCoords(r, c.portrait, uv);
            }
            else GUI.DrawTexture(r, c.portrait);
        }

        // A portrait at least as wide as it is tall fills the whole window.
        static bool FullBleed(Texture2D t) => t != null && t.width >= t.height;

        /// <summary>
        /// Loaded lazily the first time they are needed, then kept.
        /// </summary>
        Texture2D cmdIcon, heartFull, heartEmpty, trollFull, trollEmpty;

        /// <summary>
        /// The icon of a starting item id. Special ids are handled first, and "book:" ids give the
        /// enchanted book with a red glint when cursed. An id of the form
        /// "&lt;item&gt;+&lt;enchantment&gt;" recurses on the part before '+' and adds the glint.
        /// The rest use the tier icon, or MCData's icon.
        /// </summary>
        Texture2D StartIcon(string id)
        {
            // The mod's own items, before the enchantment split: their ids are not tiers.
            if (id == "command_block") return cmdIcon != null ? cmdIcon : cmdIcon = MinerPickaxe.Load(Path.Combine(CommandBlock.Dir, "icon.png"));
            if (id == "enchanted_flint_and_steel") return FlintSteel.IconNow();
            if (id == "guide_book") return GuideBook.Icon;
            if (id == "leh_bag") return LehBag.Icon;
            if (id == "trident") return Trident.IconNow();
            // An enchanted book, glinting red where the enchantment is cursed.
            if (id.StartsWith("book:"))
                return Glint.On(Enchants.BookIcon, 1f, Enchants.Cursed(Enchants.Parse(id.Substring(5))) ? 1f : 0f);
            // An enchanted item: the item's picture, with the glint over it.
            int ench = id.IndexOf('+');
            // A '+' at index 0 is not treated as an enchantment.
            if (ench > 0)
            {
                var basis = StartIcon(id.Substring(0, ench));
                return basis != null ? Glint.On(basis) : null;
            }
            var tier = MinerPickaxe.TierByMcId(id);
            return tier?.icon != null ? tier.icon.texture : MCData.Icon(id);
        }
        // What an item reads as to the player: its own name, with an enchantment's title after it.
        static string StartName(string id)
        {
            if (id == "command_block") return "Command Block";
            if (id == "enchanted_flint_and_steel") return "Enchanted Flint and Steel";
            if (id == "guide_book") return "Survival Guide";
            if (id == "leh_bag") return "Leh Bag";
            if (id.StartsWith("book:"))
                return (Enchants.Cursed(Enchants.Parse(id.Substring(5))) ? "Cursed Book" : "Enchanted Book") + " (" + Enchants.Spells(id.Substring(5)) + ")";
            int ench = id.IndexOf('+');
            if (ench > 0) return StartName(id.Substring(0, ench)) + " (" + Enchants.Title(id.Substring(ench + 1)) + ")";
            string name = MinerPickaxe.TierByMcId(id)?.title ?? MCData.Def(id)?.name;
            return name ?? id;
        }

        /// <summary>
        /// Draws the character panel: the Mark in its lower right for switching to or from the
        /// twisted counterpart, then either the hint for locked characters or the name, difficulty,
        /// about lines, starting items, effects and a tooltip. Most offsets match OverviewHeight
        /// and OverviewWidth.
        /// </summary>
        void DrawOverview(Event e, HNRCharacters.Character c, float x, float y, float w, float h)
        {
            if (c == null) return;
            float a = WidgetAlpha;
            bool repaint = e.type == EventType.Repaint;
            bool got = HNRCharacters.Unlocked(c);
            if (repaint)
            {
                if (got && OwnWayOf(c)) IridescentPanel(x - 1, y - 1, w + 2, h + 2, a);
                else Panel(x - 1, y - 1, w + 2, h + 2, a);
            }
            float ix = x + 8, iy = y + 8;
            Color dim = new Color(.63f, .63f, .63f, a);
            // The Mark in the corner: in to the twisted character, back to come back out.
            HNRCharacters.Character other = c.twistedOf != null ? HNRCharacters.BaseOf(c) : HNRCharacters.TwistOf(c);
            var markR = new Rect(x + w - 4 - MarkSize, y + h - 4 - MarkSize, MarkSize, MarkSize);
            bool onMark = markR.Contains(new Vector2(mx, my));
            // Blocks a new twist while one is running or its glitch is still playing.
            bool mid = twisting || Time.unscaledTime - glitchAt < GlitchFor;
            // What the Mark says where there is no other character to change into.
            string[] tip = onMark && other == null && got ? new[] { "COMING SOON" } : null;
            // The Mark is shown for open characters and for any twisted one, so there is always a
            // way back out.
            if (repaint && (got || c.twistedOf != null))
            {
                Texture2D mark = other == null ? markOff : c.twistedOf != null ? markBack : markIn;
                float shake = 0f, lift = 0f;
                // While hovered, the Mark jitters by one unit ten times a second: tick 1 gives
                // shake 0 and lift 1, and tick 2 gives shake 1 and lift 0.
                if (onMark && other != null) { int tick = Mathf.FloorToInt(Time.unscaledTime * 10f); shake = tick * 7 % 3 - 1; lift = tick * 5 % 3 - 1; }
                if (mark != null) { GUI.color = new Color(1, 1, 1, a); MCAssets.Blit(mark, markR.x + shake, markR.y + lift, MarkSize, MarkSize); GUI.color = Color.white; }
            }
            // Checked on every event pass, not only on repaint, so the click is seen on the
            // mouse-down pass.
            if (onMark && clicked && other != null && !mid && (got || c.twistedOf != null)) { Play(click); StartCoroutine(Twist(c)); }

            // A locked character shows only its locked name, "Not yet." and its hint lines.
            if (!got)
            {
                if (repaint)
                {
                    MCFont.Draw(HNRCharacters.LockedName(c), ix, iy, new Color(1, 1, .33f, a));
                    MCFont.Draw("Not yet.", ix, iy + 14, dim);
                    string[] lines = HNRCharacters.HintLines(c);
                    for (int i = 0; i < lines.Length; i++)
                        MCFont.Draw(lines[i], ix, iy + 28 + i * 10, new Color(.75f, .6f, 1, a));
                }
                return;
            }
            // Three hearts, filled as many as the character's difficulty.
            if (heartFull == null)
            {
                heartFull = MinerPickaxe.Load(Path.Combine(MCEffects.Dir, "difficulty_full.png"));
                heartEmpty = MinerPickaxe.Load(Path.Combine(MCEffects.Dir, "difficulty_empty.png"));
            }
            // Clamped to 1..3, so DifficultyName and DifficultyColour are always indexed within
            // range.
            int grade = Mathf.Clamp(c.difficulty, 1, 3);

            if (repaint)
            {
                if (OwnWayOf(c)) Iridescent.Text(c.name, ix, iy, a);
                else MCFont.Draw(c.name, ix, iy, new Color(1, 1, .33f, a));
                MCFont.Draw("Difficulty: ", ix, iy + 12, dim);
                // The character with id popbob gets its own heart textures and a bold label
                // instead of a difficulty name.
                bool troll = c.id == "popbob";
                if (troll)
                {
                    // Bob's own hearts, and his name in bold for the difficulty.
                    if (trollFull == null)
                    {
                        trollFull = MinerPickaxe.Load(Path.Combine(Dir, "characters", c.id, "difficulty_troll_full.png"));
                        trollEmpty = MinerPickaxe.Load(Path.Combine(Dir, "characters", c.id, "difficulty_troll_empty.png"));
                    }
                    Bold("Bob", ix + MCFont.Width("Difficulty: "), iy + 12, new Color(1, 1, 1, a));
                }
                else
                {
                    Color g = DifficultyColour[grade];
                    MCFont.Draw(DifficultyName[grade], ix + MCFont.Width("Difficulty: "), iy + 12, new Color(g.r, g.g, g.b, a));
                }
                GUI.color = new Color(1, 1, 1, a);
                for (int i = 0; i < 3; i++)
                {
                    // Three 9-unit hearts right-aligned in the panel; the first sits 35 units in
                    // from the right edge at x + w − 35.
                    float hxp = x + w - 8 - (3 - i) * 9;
                    if (troll) { MCAssets.Blit(i < grade ? trollFull : trollEmpty, hxp, iy + 11, 9, 9); continue; }
                    MCAssets.Blit(heartEmpty, hxp, iy + 11, 9, 9);
                    if (i < grade) MCAssets.Blit(heartFull, hxp, iy + 11, 9, 9);
                }
                GUI.color = Color.white;
                // A divider below the name and difficulty.
                MCAssets.Fill(ix, iy + 24, w - 16, 1, new Color(.086f, .086f, .086f, a));
                MCAssets.Fill(ix, iy + 25, w - 16, 1, new Color(.36f, .36f, .36f, a));
                for (int i = 0; i < c.about.Length; i++)
                    MCFont.Draw(c.about[i], ix, iy + 30 + i * 10, new Color(.85f, .85f, .85f, a));
            }
            // Advances past the name, divider and about lines by the same 30 + 10·lines + 8 that
            // OverviewHeight counts.
            iy += 30 + c.about.Length * 10 + 8;

            // The effects column starts 10 units after the items column.
            float iconX = ix + ItemsColumn(c) + 10;
            var shown = MCEffects.ShownOf(c.id);
            string[] tipText = null;
            Color tipColour = Color.white;
            if (repaint)
            {
                MCFont.Draw("Starts with", ix, iy, dim);
                MCFont.Draw("Effects", iconX, iy, dim);
            }
            iy += 12;
            for (int i = 0; i < c.startsWith.Length; i++)
            {
                float sx = ix + i * 20;
                if (repaint)
                {
                    GUI.color = new Color(1, 1, 1, a); MCAssets.Blit(slot, sx, iy, 18, 18); GUI.color = Color.white;
                    Texture2D icon = StartIcon(c.startsWith[i]);
                    if (icon != null) { GUI.color = new Color(1, 1, 1, a); MCAssets.Blit(icon, sx + 1, iy + 1, 16, 16); GUI.color = Color.white; }
                }
                // The hover check runs on every pass. A hovered effect, checked later, replaces an
                // item's tooltip.
                if (new Rect(sx, iy, 18, 18).Contains(new Vector2(mx, my)))
                    tipText = new[] { StartName(c.startsWith[i]) };
            }
            // Everything after this point only draws, so the other event passes stop here.
            if (!repaint) return;
            if (c.startsWith.Length == 0) MCFont.Draw("None", ix, iy + 5, new Color(.5f, .5f, .5f, a));
            if (shown.Count == 0) MCFont.Draw("None", iconX, iy + 5, new Color(.5f, .5f, .5f, a));
            for (int i = 0; i < shown.Count; i++)
            {
                MCEffect f = shown[i];
                float fx = fxInRow ? iconX + i * 20 : iconX;
                float fy = fxInRow ? iy : iy + i * 20;
                GUI.color = new Color(1, 1, 1, a);
                MCAssets.Blit(MCEffects.Icon(f), fx, fy, 18, 18);
                GUI.color = Color.white;
                // In a column, each effect's name stands beside its icon.
                if (!fxInRow) MCFont.Draw(f.name, iconX + 22, fy + 5, new Color(1, 1, 1, a));
                if (new Rect(fx, fy, fxInRow ? 18 : 22 + MCFont.Width(f.name), 18).Contains(new Vector2(mx, my)))
                {
                    var lines = new List<string> { f.name };
                    lines.AddRange(f.about);
                    tipText = lines.ToArray();
                    tipColour = f.harmful ? new Color(1, .33f, .33f) : new Color(.33f, .33f, 1);
                }
            }
            // The Mark's tip is used only when no item or effect is hovered.
            if (tipText == null) tipText = tip;   // the Mark's own tip, where no item or effect is hovered
            if (tipText != null)
            {
                float tw = 0;
                foreach (var s in tipText) tw = Mathf.Max(tw, MCFont.Width(s));
                // Drawn as Minecraft draws its own tooltips, kept on the screen.
                float rows = 8 + (tipText.Length - 1) * 10 + (tipText.Length > 1 ? 2 : 0);
                // Placed to the lower right of the pointer, pulled back so it stays 4 units inside
                // the right and bottom edges.
                float tx = Mathf.Min(mx + 12, W - tw - 4), ty = Mathf.Min(my - 12, H - rows - 4);
                MinerInvUI.TooltipBackground(tx, ty, tw, rows);
                for (int i = 0; i < tipText.Length; i++)
                    MCFont.Draw(tipText[i], tx, ty + (i == 0 ? 0 : 2 + i * 10), i == 0 ? Color.white : tipColour);
            }
        }

        // ---------- relics ----------

        // Each relic floats on a Perlin-noise wind, sprung back to its place, and is knocked
        // about when hovered or picked.
        float[] rTilt, rTiltVel, rScale, rScaleVel, rAlpha;
        /// <summary>
        /// Parallel arrays indexed like Relics.All: offsets from each relic's slot, velocities,
        /// tilt, scale and alpha springs.
        /// </summary>
        Vector2[] rPos, rVel;
        float rTime;
        int rHover = -1;
        /// <summary>
        /// Set by the relic screen's Start and used up by Load, which then proceeds to start the
        /// run.
        /// </summary>
        bool relicsChosen;

        static Texture2D relicShadow;
        /// <summary>
        /// Builds a soft 32 × 8 elliptical shadow once, shared by all relics. Alpha is 0.5 at the
        /// centre, falling to 0 at the ellipse's edge.
        /// </summary>
        static Texture2D RelicShadow()
        {
            if (relicShadow != null) return relicShadow;
            relicShadow = new Texture2D(32, 8, TextureFormat.RGBA32, false);
            relicShadow.filterMode = FilterMode.Bilinear; relicShadow.wrapMode = TextureWrapMode.Clamp;
            var t = relicShadow;
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x - 15.5f) / 16f, dy = (y - 3.5f) / 4f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    t.SetPixel(x, y, new Color(0, 0, 0, Mathf.Clamp01(1 - d) * .5f));
                }
            t.Apply();
            return relicShadow;
        }

        /// <summary>
        /// Draws the relic pick: each relic floats on its own springs, reacts to hover and clicks,
        /// shows its name and text when hovered or chosen, and Start passes the choice on to Load.
        /// </summary>
        void DrawRelics(Event e)
        {
            Backdrop(.24f);
            var all = Relics.All;
            int n = all.Count;
            // The arrays are rebuilt whenever the relic count changes, with scale 1 and alpha 0,
            // so the relics fade in.
            if (rTilt == null || rTilt.Length != n)
            {
                rTilt = new float[n]; rTiltVel = new float[n];
                rPos = new Vector2[n]; rVel = new Vector2[n];
                rScale = new float[n]; rScaleVel = new float[n]; rAlpha = new float[n];
                for (int i = 0; i < n; i++) { rScale[i] = 1; rAlpha[i] = 0; }
            }
            // A chosen relic that is no longer unlocked is let go.
            if (Relics.Chosen != null && !Relics.Unlocked(Relics.Of(Relics.Chosen))) Relics.Chosen = null;
            float a = WidgetAlpha;
            bool repaint = e.type == EventType.Repaint;
            // Physics steps only on repaint, once per frame, and dt is capped at 0.05 s so a long
            // frame cannot throw the springs off.
            float dt = repaint ? Mathf.Min(Time.unscaledDeltaTime, .05f) : 0f;
            rTime += dt;

            if (repaint)
            {
                Centered("Take a Relic", Mathf.Floor(H * .16f), new Color(1, 1, 1, a));
                Centered("Only one may go with you.", Mathf.Floor(H * .16f) + 12, new Color(.63f, .63f, .63f, a));
            }

            // Slots are 72 units apart and centred: three relics at W = 480 sit at 168, 240 and
            // 312.
            float cy = Mathf.Floor(H * .4f), startX = W / 2 - (n - 1) * 72 / 2f;
            int hover = -1;
            // Each slot's hit box is 48 × 52. Where boxes overlap, the later relic wins.
            for (int i = 0; i < n; i++)
                if (new Rect(startX + i * 72 - 16 - 8, cy - 16 - 10, 48, 52).Contains(new Vector2(mx, my))) hover = i;
            // A relic gets a small downward, sideways kick as the pointer moves onto it.
            if (hover != rHover)
            {
                if (hover >= 0) rVel[hover] += new Vector2(UnityEngine.Random.Range(-6f, 6f), 16);
                rHover = hover;
            }
            if (clicked && hover >= 0)
            {
                var r = all[hover];
                if (Relics.Unlocked(r))
                {
                    Play(click);

                    // Clicking the chosen relic again clears the choice. Choosing gives a stronger
                    // kick and a scale boost; unchoosing gives a smaller kick and a shrink.
                    Relics.Chosen = Relics.Chosen == r.id ? null : r.id;
                    rVel[hover] += new Vector2(UnityEngine.Random.Range(-10f, 10f), Relics.Chosen == r.id ? 46 : 24);
                    rScaleVel[hover] += Relics.Chosen == r.id ? 3.5f : -2.5f;
                }
                else { rVel[hover] += new Vector2(UnityEngine.Random.value < .5f ? -55 : 55, 6); rScaleVel[hover] -= 1.5f; }
            }

            var m0 = GUI.matrix;
            for (int i = 0; i < n; i++)
            {
                var r = all[i];
                bool avail = Relics.Unlocked(r), isSel = Relics.Chosen == r.id, isHover = hover == i;
                float ph = i * 2.1f;
                if (dt > 0)
                {
                    // Each relic springs toward a target that drifts on Perlin noise, with its
                    // time offset by 0.35 s per index so the relics do not move in step. Stiffness
                    // wanders between 7 and 16. A relic lying below its target (positive y) is
                    // pulled back up harder (×1.25) than one above it is pulled down (×0.8).
                    // Damping is exp(−1.9·dt).
                    float t = rTime - i * .35f;
                    var wind = new Vector2((Mathf.PerlinNoise(t * .27f, 11.3f) - .5f) * 2 * 4, (Mathf.PerlinNoise(t * .4f + ph, 4.7f) - .5f) * 2 * 2.5f + 1.2f);
                    float grav = Mathf.Lerp(7f, 16f, Mathf.PerlinNoise(rTime * .5f + ph, 8.1f));
                    var toward = rPos[i] - wind; var force = new Vector2(-toward.x * grav * .75f, -toward.y * grav * (toward.y > 0 ? 1.25f : .8f));
                    rVel[i] += force * dt; rVel[i] *= Mathf.Exp(-1.9f * dt);
                    rPos[i] += rVel[i] * dt;
                    // Tilt follows horizontal velocity, clamped to ±14°, plus a little noise,
                    // through its own damped spring.
                    float tilt = Mathf.Clamp(rVel[i].x * .9f, -14, 14) + (Mathf.PerlinNoise(rTime * .6f, 20 + i) - .5f) * 3f;
                    rTiltVel[i] += (tilt - rTilt[i]) * 22f * dt; rTiltVel[i] *= Mathf.Exp(-4f * dt);
                    rTilt[i] += rTiltVel[i] * dt;

                    // Scale springs toward 1.18 when chosen, 1.06 when hovered and 1 otherwise,
                    // with high damping so it settles quickly.
                    float wantScale = isSel ? 1.18f : isHover ? 1.06f : 1f;
                    rScaleVel[i] += (wantScale - rScale[i]) * 260f * dt;
                    rScaleVel[i] *= Mathf.Exp(-14f * dt);
                    rScale[i] += rScaleVel[i] * dt;
                    // Opacity moves at 4 per second toward 1 when chosen, 0.7 when hovered and
                    // 0.38 otherwise.
                    float wantAlpha = isSel ? 1f : isHover ? .7f : .38f;
                    rAlpha[i] = Mathf.MoveTowards(rAlpha[i], wantAlpha, dt * 4f);
                }

                if (repaint)
                {
                    // Adds a jitter of at most ±0.3 units.
                    float shx = (Mathf.PerlinNoise(rTime * 3.1f, 30 + i) - .5f) * .6f, shy = (Mathf.PerlinNoise(31 + i, rTime * 2.7f) - .5f) * .6f;
                    float x = startX + i * 72f + rPos[i].x + shx, y = cy + rPos[i].y + shy;
                    // The shadow narrows as the relic rises: rPos.y = −5 gives a factor of 0.8, so
                    // a 24-unit shadow at scale 1. The factor is clamped between 0.6 and 1.3.
                    float sz = 32 * rScale[i], szY = 30 * Mathf.Clamp(1 + rPos[i].y * .04f, .6f, 1.3f) * rScale[i];
                    GUI.color = new Color(1, 1, 1, a * Mathf.Lerp(.35f, .8f, rAlpha[i]));
                    // The shadow stays on a fixed ground line, 27 units below the slot's centre.
                    GUI.DrawTexture(new Rect(x - szY / 2, cy + 16 + 11, szY, 6), RelicShadow());
                    GUI.matrix = m0;
                    // RotateAroundPivot takes its pivot in screen pixels, so the scaled-unit point
                    // is multiplied by scale. The matrix is reset to m0 before and after, so
                    // rotations do not build up from one relic to the next.
                    var pivot = new Vector2(x, y - 32f * .8f) * scale;
                    GUIUtility.RotateAroundPivot(rTilt[i], pivot);
                    var icon = r.icon?.Invoke();
                    // Locked relics are drawn as dark silhouettes.
                    GUI.color = avail ? new Color(1, 1, 1, a * rAlpha[i]) : new Color(0, 0, 0, a * Mathf.Lerp(.55f, .9f, rAlpha[i]));
                    if (icon != null) GUI.DrawTexture(new Rect(x - sz / 2, y - sz / 2, sz, sz), icon);
                    GUI.matrix = m0;
                }
            }

            GUI.color = Color.white;
            // The text below shows the hovered relic, or else the chosen one; with neither,
            // nothing is shown.
            int show = hover >= 0 ? hover : all.FindIndex(r => r.id == Relics.Chosen);
            float after = cy + 16 + 26;
            if (repaint && show >= 0)
            {
                var r = all[show];
                if (Relics.Unlocked(r))
                {
                    Centered(r.name, after, new Color(1, 1, .33f, a));
                    for (int i2 = 0; i2 < r.about.Length; i2++) Centered(r.about[i2], after + 14 + i2 * 10, new Color(.63f, .63f, .63f, a));
                }
                else
                {
                    Centered("???", after, new Color(.5f, .5f, .5f, a));
                    if (!string.IsNullOrEmpty(r.lockedHint)) Centered(r.lockedHint, after + 14, new Color(.42f, .42f, .42f, a));
                }
            }
            // The buttons sit 52 units above the bottom, but never less than 48 units below the
            // relic text.
            float bt = Mathf.Max(after + 48, H - 52);
            var sel = Relics.Of(Relics.Chosen);
            if (repaint)
                Centered(sel != null ? "Taking: " + sel.name : "Taking nothing", bt - 14, new Color(.63f, .63f, .63f, a));
            // Marks the relic as chosen, so Load goes on to start the run instead of coming back
            // here.
            if (Button(new Rect(W / 2 - 155, bt, 150, 20), "Start")) { relicsChosen = true; Load(); }
            // Drops the picked mode and returns to the mode list; the relic choice itself is kept.
            if (Button(new Rect(W / 2 + 5, bt, 150, 20), "Back")) { confirmMode = null; GoTo(Screen.NewWorld); }
        }
    }
}
