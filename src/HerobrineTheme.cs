/*
 * Plays a looping fight theme and draws a boss bar for the first eligible Herobrine. One
 * persistent object, created by Ensure, loads the bar textures and up to three optional clips.
 * Each Update picks the clip for the fight's state, swaps or restarts it, and fades its volume,
 * pausing rather than stopping while the storm is quiet. OnGUI glides the bar toward the health
 * fraction, scales it to the screen, and in the fight's fading stages walks the displayed name
 * letter by letter between two names.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// <summary>The fight's own music and boss bar: while a fight with the spirit is on, his theme plays and fades in and out, and a health bar with his name is drawn at the top of the screen.</summary>
    public class HerobrineTheme : MonoBehaviour
    {
        /// <summary>
        /// Single persistent instance; Ensure creates it and Cut works through it.
        /// </summary>
        private static HerobrineTheme instance;

        /// <summary>
        /// Seconds for a full 0→1 or 1→0 volume swing.
        /// </summary>
        private const float FadeIn = 2.5f;
        private const float FadeOut = 3.0f;
        private const float Volume = 1.0f;

        private AudioSource music;
        /// <summary>
        /// True while the track is paused for a storm quiet, so it resumes from the same point
        /// instead of restarting.
        /// </summary>
        private bool held;
        private AudioClip clip, rageClip, yourWayClip;
        private bool loading;
        /// <summary>
        /// Fade level from 0 to 1; the music volume is level × Volume.
        /// </summary>
        private float level;
        private Texture2D purpleBack, purpleBar, yellowBack, yellowBar;
        // The bar's depletion glides between health samples instead of stepping.
        private float shown = -1, from, to, setAt;
        private const float Glide = 0.1f;

        private const string Him = "Herobrine", Under = "Steve";
        /// <summary>
        /// Pool of replacement characters used when a name edit garbles a position.
        /// </summary>
        private const string Garble = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        /// <summary>
        /// The name as shown, edited one character at a time; wrong is scratch space for mismatched
        /// indices.
        /// </summary>
        private readonly StringBuilder named = new StringBuilder("Herobrine");
        private readonly List<int> wrong = new List<int>();
        /// <summary>
        /// goal is the name being walked toward; a holdUntil of −1 means no hold time has been
        /// chosen; nextEdit is the earliest time of the next letter change.
        /// </summary>
        private string goal = Him;
        private float holdUntil = -1, nextEdit;
        /// <summary>
        /// Cached string of named; each edit sets it to null and the next draw rebuilds it, so
        /// unchanged frames allocate nothing.
        /// </summary>
        private string namedText = Him;
        /// <summary>
        /// Compares the builder with a string character by character, without converting it.
        /// </summary>
        private bool NamedIs(string s)
        {
            if(named.Length != s.Length) return false;
            for(int i = 0; i < s.Length; i++) if(named[i] != s[i]) return false;
            return true;
        }


        /// <summary>
        /// Creates the object once and keeps it across scene loads; later calls do nothing while it
        /// exists.
        /// </summary>
        internal static void Ensure()
        {
            if(instance != null) return;
            var go = new GameObject("HerobrineTheme");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<HerobrineTheme>();
        }

        private static string Dir => Path.Combine(Plugin.AssetDir, "miner", "herobrine");

        private void Start()
        {
            // A 2D, looping, silent source that plays nothing until Update starts it and fades it
            // in.
            music = gameObject.AddComponent<AudioSource>();
            music.loop = true;
            music.playOnAwake = false;
            music.spatialBlend = 0;
            music.volume = 0;
            purpleBack = MinerPickaxe.Load(Path.Combine(Dir, "boss_purple_background.png"));
            purpleBar = MinerPickaxe.Load(Path.Combine(Dir, "boss_purple_progress.png"));
            yellowBack = MinerPickaxe.Load(Path.Combine(Dir, "boss_gold_background.png"));
            yellowBar = MinerPickaxe.Load(Path.Combine(Dir, "boss_gold_progress.png"));
            StartCoroutine(LoadMusic());
        }

        /// <summary>
        /// Loads the three clips one after another as streamed Ogg Vorbis from local files. Each is
        /// optional: a missing rage or your-way clip falls back to the main theme, and with no main
        /// theme nothing plays outside a rage.
        /// </summary>
        private IEnumerator LoadMusic()
        {
            loading = true;
            var path = Path.Combine(Dir, "fight_theme.ogg");
            if(File.Exists(path))
            {
                using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
                ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = true;
                yield return req.SendWebRequest();
                if(req.result == UnityWebRequest.Result.Success) clip = HnrClip.Named(req);
                else Plugin.Log.LogWarning("[herobrine] fight theme: " + req.error);
            }
            else Plugin.Log.LogWarning("[herobrine] fight theme missing");

            var yourWayPath = Path.Combine(Dir, "yourway_theme.ogg");
            if(File.Exists(yourWayPath))
            {
                using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + yourWayPath, AudioType.OGGVORBIS);
                ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = true;
                yield return req.SendWebRequest();
                if(req.result == UnityWebRequest.Result.Success) yourWayClip = HnrClip.Named(req);
                else Plugin.Log.LogWarning("[herobrine] your way theme: " + req.error);
            }

            var ragePath = Path.Combine(Dir, "rage_theme.ogg");
            if(File.Exists(ragePath))
            {
                using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + ragePath, AudioType.OGGVORBIS);
                ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = true;
                yield return req.SendWebRequest();
                if(req.result == UnityWebRequest.Result.Success) rageClip = HnrClip.Named(req);
                else Plugin.Log.LogWarning("[herobrine] rage theme: " + req.error);
            }
            loading = false;
        }

        /// <summary>Stops the fight's music outright and resets its fade.</summary>
        internal static void Cut()
        {
            if(instance == null || instance.music == null) return;
            instance.music.Stop();
            instance.held = false;
            instance.level = 0;
            instance.music.volume = 0;
        }

        /// <summary>The spirit the fight's music belongs to, if there is one: not a scripted one, and not one in a rage unless it is vulnerable.</summary>
        internal static Herobrine Current()
        {
            // Returns the first match in HerobrineManager.All, so with several spirits the bar and
            // music follow the earliest eligible one.
            foreach(var h in HerobrineManager.All)
                if(h != null && !h.scripted && (!h.rage || h.vulnerable)) return h;
            return null;
        }

        private void Update()
        {
            if(music == null) return;
            var fight = Current();
            // A storm quiet counts as out of the fight, so the music fades out even though a fight
            // exists.
            bool inFight = fight != null && !Herobrine.StormQuiet;
            // When a paused track resumes, level is still 0, so it fades back in from where it
            // stopped.
            if(inFight && held && music.clip != null) { held = false; music.UnPause(); }
            if(music.outputAudioMixerGroup == null && AudioManager.instance != null)
                music.outputAudioMixerGroup = AudioManager.instance.soundtrackMixer;
            // Clip priority: the your-way theme in a rage during that mode, then the rage theme in
            // any rage, else the main theme; a missing clip falls through to the next.
            var want = fight != null && fight.rage && EndDimension.YourWay && yourWayClip != null ? yourWayClip
                   : fight != null && fight.rage && rageClip != null ? rageClip
                   : clip;
            // Stopping on a clip change lets the block below start the new clip from the beginning
            // in the same frame, with the fade reset to 0.
            if(inFight && music.isPlaying && want != null && music.clip != want) music.Stop();
            if(inFight && !music.isPlaying && !held && want != null)
            {
                music.clip = want;
                music.time = 0;
                level = 0;
                music.Play();
            }

            // Linear fade in scene time: in a fight the level climbs by Delta/2.5 each frame and
            // is full after 2.5 s; fading out takes 3 s.
            level = Mathf.MoveTowards(level, inFight ? 1 : 0, SceneClock.Delta / (inFight ? FadeIn : FadeOut));
            music.volume = level * Volume;
            // Once silent, the track is paused and held if the fight only went quiet for the
            // storm; otherwise it is stopped.
            if(!inFight && level <= 0 && music.isPlaying)
            {
                if(fight != null && Herobrine.StormQuiet) { music.Pause(); held = true; }
                else music.Stop();
            }
            // A held track with no fight left is dropped, so the next fight starts fresh.
            if(fight == null && held) { held = false; music.Stop(); }
        }

        private void OnGUI()
        {
            var fight = Current();
            // Draws only on Repaint events, and only with a fight, a player and loaded textures;
            // any other case resets shown so the bar snaps to the true health when it next
            // appears.
            if(fight == null || Herobrine.BarHidden || ENT_Player.playerObject == null || Event.current.type != EventType.Repaint || purpleBack == null) { shown = -1; return; }

            float target = fight.HealthFraction;
            if(shown < 0) { shown = from = to = target; setAt = SceneClock.Now; }
            // A health change restarts the glide from the value on screen, so a change during a
            // glide never jumps.
            if(!Mathf.Approximately(target, to)) { from = shown; to = target; setAt = SceneClock.Now; }
            shown = Mathf.Lerp(from, to, Mathf.Clamp01((SceneClock.Now - setAt) / Glide));

            // Picks the largest integer scale at which the screen still holds 320×240; 1920×1080
            // gives 4, because 1080/5 is under 240.
            int scale = 1;
            while(Screen.width / (scale + 1) >= 320 && Screen.height / (scale + 1) >= 240) scale++;

            // The bar is drawn at (scale − 1) × 0.8, at least 0.8; at scale 4 that is 2.4, so sw
            // is 800 virtual pixels and the 182-wide bar starts at x = 309.
            float gs = Mathf.Max(1, scale - 1) * 0.8f;
            GUI.depth = -1001;
            var prevM = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(gs, gs, 1));
            // The previous GUI matrix is restored in finally even if drawing throws.
            try
            {
                float sw = Mathf.Floor(Screen.width / gs);
                float x = Mathf.Floor(sw / 2f) - 91, y = 17;
                // While he is resisting, the gold textures replace the purple ones.
                bool yourWay = fight.Resisting;
                MCAssets.Blit(yourWay ? yellowBack : purpleBack, x, y, 0, 0, 182, 5);
                // Filled width in texture pixels; half health shows 91 of 182.
                int w = Mathf.RoundToInt(Mathf.Clamp01(shown) * 182f);
                if(w > 0) MCAssets.Blit(yourWay ? yellowBar : purpleBar, x, y, 0, 0, w, 5);
                var name = FadingName(fight);
                // The name is centred 9 virtual pixels above the bar.
                MCFont.Draw(name, Mathf.Floor(sw / 2f - MCFont.Width(name) / 2f), y - 9, Color.white, true);
            }
            finally { GUI.matrix = prevM; }
        }

        /// <summary>
        /// Returns the text to draw this frame. Outside stage 0, it holds the current word for a
        /// while, then walks letter by letter to the other one, and back again.
        /// </summary>
        private string FadingName(Herobrine fight)
        {
            int stage = fight.FadingStage;
            if(stage == 0)
            {   // mid-fight: just the real name, and no stale edit state waiting to garble it on the way in.
                if(!NamedIs(Him))
                {   named.Clear().Append(Him); namedText = Him;
                    goal = Him; holdUntil = -1; }
                return Him;
            }
            float now = SceneClock.Now;
            // Stage 2 multiplies every hold and edit interval by 0.6, so the name changes faster.
            float pace = stage == 2 ? 0.6f : 1f;
            if(NamedIs(goal))
            {   // a held word: hold a little longer, then turn it
                // The real name is held longer (0.8–2.2 s) than the other (0.3–0.9 s), before
                // pace.
                if(holdUntil < 0) holdUntil = now + (goal == Him ? UnityEngine.Random.Range(0.8f, 2.2f) : UnityEngine.Random.Range(0.3f, 0.9f)) * pace;
                if(now >= holdUntil) { goal = goal == Him ? Under : Him; holdUntil = -1; }
            }
            else if(now >= nextEdit)
            {   NameEdit(); nextEdit = now + UnityEngine.Random.Range(0.04f, 0.11f) * pace; }

            if(namedText == null) namedText = named.ToString();
            // Each draw has a 10 % chance (20 % in stage 2) to blank one random character for that
            // frame only; the cached text is left untouched.
            if(named.Length == 0 || UnityEngine.Random.value >= (stage == 2 ? 0.2f : 0.1f)) return namedText;
            var s = namedText.ToCharArray();
            s[UnityEngine.Random.Range(0, s.Length)] = ' '; // the odd glyph drop, held for one frame
            return new string(s);
        }

        /// <summary>One step of the name's walk toward its goal: a wrong letter is erased, a missing one appended, or a mismatched one replaced (sometimes by a random character). namedText is cleared so it is rebuilt on the next draw.</summary>
        private void NameEdit()
        {
            wrong.Clear();
            {
                // Marks every index past either string's end or where the characters differ;
                // "Herobrine" toward "Steve" marks 0–4 for mismatches and 5–8 for extra letters.
                int n = Mathf.Max(named.Length, goal.Length);
                for(int i = 0; i < n; i++) if(i >= named.Length || i >= goal.Length || named[i] != goal[i]) wrong.Add(i);
            }
            if(wrong.Count == 0) return;
            int at = wrong[UnityEngine.Random.Range(0, wrong.Count)];
            namedText = null;
            // An index beyond goal is removed. A missing letter is filled by appending goal's next
            // character at the end. A replacement is correct 75 % of the time and otherwise a
            // random letter or digit from Garble, which leaves that position for a later edit.
            if(at >= goal.Length) named.Remove(at, 1);                                      // erase only a wrong letter
            else if(at >= named.Length) named.Append(goal[named.Length]);
            else named[at] = UnityEngine.Random.value < 0.25f ? Garble[UnityEngine.Random.Range(0, Garble.Length)] : goal[at]; // sometimes for a different char
        }
    }
}
