using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace HerobrineNotRemoved
{
    // John's theme and boss bar. The music fades in while the player is alive
    // in his dimension or held by him, and the bar follows his life.
    public class JohnShow : MonoBehaviour
    {
        static JohnShow instance;
        const float FadeIn = 2f;
        const float FadeOut = 3f;
        const float Volume = 1f;

        AudioSource music;
        AudioClip clip;
        float level;
        Texture2D back, bar;

        // The bar is a hand: τ rises in steps, but they are never seen. The
        // displayed fraction meets it at the speed the eye can follow.
        float shown = -1f, from, to, setAt;
        const string Name = "John";

        internal static bool Playing => instance != null && instance.level > 0.001f;

        internal static void Ensure()
        {
            if (instance != null) return;
            GameObject go = new GameObject("JohnShow");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<JohnShow>();
        }

        /// <summary>
        /// Turns off the layout pass. OnGUI uses no GUILayout and draws only on Repaint.
        /// </summary>
        void Awake() { this.useGUILayout = false; }

        void Start()
        {
            music = gameObject.AddComponent<AudioSource>();
            music.loop = true;
            music.playOnAwake = false;
            music.spatialBlend = 0f; // a state, not an event: the same from any distance
            music.volume = 0f;
            music.ignoreListenerPause = false; // the recap holds everything still

            back = MinerPickaxe.Load(Path.Combine(John.Dir, "boss_white_background.png"));
            bar = MinerPickaxe.Load(Path.Combine(John.Dir, "boss_white_progress.png"));
            StartCoroutine(LoadMusic());
        }

        IEnumerator LoadMusic()
        {
            string path = Path.Combine(John.Dir, "theme.ogg");
            if (!File.Exists(path)) { Plugin.Log.LogWarning("[john] theme missing"); yield break; }
            using (var req = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(
                "file://" + path, AudioType.OGGVORBIS))
            {
                // Streaming: the theme is long, and fading from a loaded clip of
                // this size is a hitch with a name.
                ((UnityEngine.Networking.DownloadHandlerAudioClip)req.downloadHandler).streamAudio = true;
                yield return req.SendWebRequest();
                if (req.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                    clip = HnrClip.Named(req);
                else
                    Plugin.Log.LogWarning("[john] theme: " + req.error);
            }
        }

        // Out of the world: his dimension has loaded and the player is in it.
        static bool Wanted()
        {
            John j = John.Instance;
            return j != null && j.Out
                && ENT_Player.playerObject != null && !ENT_Player.playerObject.dead;
        }

        void Update()
        {
            // Ticks before the early return, whether or not the music source exists yet.
            JohnLife.Tick();

            if (music == null) return;
            // Checked every frame, because AudioManager may not exist yet at Start.
            if (music.outputAudioMixerGroup == null && AudioManager.instance != null)
                music.outputAudioMixerGroup = AudioManager.instance.soundtrackMixer;

            bool want = Wanted() || (John.Instance != null && John.Instance.grab != null);
            // A fresh start only happens when the source has stopped. If the player returns during
            // a fade-out, the volume climbs back from where it is and the track does not restart.
            if (want && !music.isPlaying && clip != null)
            {
                music.clip = clip;
                music.time = 0f;
                level = 0f;
                music.Play();
            }
            // Unscaled time keeps the fades running while the timescale is zero. A full rise takes
            // 2 s and a full fall takes 3 s.
            level = Mathf.MoveTowards(level, want ? 1f : 0f,
                            Time.unscaledDeltaTime / (want ? FadeIn : FadeOut));
            music.volume = level * Volume;
            // The source stops only once the volume has fully faded out.
            if (!want && level <= 0f && music.isPlaying) music.Stop();
        }

        // The boss bar, drawn as the dragon's. While Herobrine's bar is up it
        // moves down a row, so the two do not stack.
        void OnGUI()
        {
            John j = John.Instance;
            if (j == null || ((!j.Out && j.grab == null) || ENT_Player.playerObject == null || Event.current.type != EventType.Repaint || back == null)) { shown = -1f; return; }
            float f = JohnLife.Fraction;

            // The first reading is where it already belongs, so the bar never
            // crawls up from zero on its first appearance.
            if (shown < 0f) { shown = from = to = f; setAt = Time.unscaledTime; }
            if (!Mathf.Approximately(f, to))
            { from = shown; to = f; setAt = Time.unscaledTime; }
            // Eases over 0.1 s from where the bar stood when the target last changed, so a change
            // that comes mid-ease does not jump.
            shown = Mathf.Lerp(from, to, Mathf.Clamp01((Time.unscaledTime - setAt) / 0.1f));

            // Finds the largest whole factor that still leaves at least 320x240 and uses one step
            // less, times 0.8. At 1920x1080, 1920/5 = 384 but 1080/5 = 216, so factor is 4 and
            // scale is 3 * 0.8 = 2.4.
            int factor = 1;
            while (Screen.width / (factor + 1) >= 320 && Screen.height / (factor + 1) >= 240) factor++;
            float scale = Mathf.Max(1, factor - 1) * 0.8f;
            GUI.depth = -1001;
            var old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                // Width in scaled units, so the 182-wide bar centres on it. At 1920 and scale 2.4,
                // w is 800 and x is 400 - 91 = 309.
                float w = Mathf.Floor(Screen.width / scale);
                float y = 17f + (HerobrineTheme.Current()!=null&&!Herobrine.BarHidden ? 19f : 0f);
                float x = Mathf.Floor(w / 2f) - 91f;
                MCAssets.Blit(back, x, y, 0, 0, 182, 5);
                int fl = Mathf.RoundToInt(Mathf.Clamp01(shown) * 182);
                if (fl > 0) MCAssets.Blit(bar, x, y, 0, 0, fl, 5);
                MCFont.Draw(Name, Mathf.Floor(w / 2f - MCFont.Width(Name) / 2f),
                            y - 9f, Color.white, true);
            }
            finally { GUI.matrix = old; }
        }
    }

    // The King's audience: burning the ladder nightmare as Jesse freezes the
    // world and carries the player into the King's court. Being seen by the
    // King ends the run.
    internal static class KingAudience
    {
        internal const float BurnReach = 2.5f; // past the ladder's own burn query, so a touch that caught counts
        internal const float WallAway = 90f;
        internal const float GateW = 10f, GateH = 15f;
        internal const float LookFor = 1f; // one second, so a glance past does not close it

        internal static bool Running;
        internal static Transform Court;
        internal static YellowKing Figure;

        static Coroutine routine;
        static bool hooked;

        // A burn close enough to the ladder nightmare, with Jesse alive,
        // begins the audience.
        internal static void Burned(Vector3 at, float radius)
        {
            if (Running || Plugin.Instance == null) return;
            ENT_Player p = ENT_Player.playerObject;
            // Only the character with id "jesse" can begin the audience.
            if (p == null || p.dead || HNRCharacters.IdOf(p) != "jesse") return;
            DEN_LadderNightmare n = UnityEngine.Object.FindObjectOfType<DEN_LadderNightmare>();
            // The burn counts within its own radius plus BurnReach. A radius of 3 reaches 5.5.
            if (n == null || Vector3.Distance(n.transform.position, at) > radius + BurnReach) return;
            Plugin.Log.LogInfo("[king] the nightmare is burned: an audience");
            Begin(n);
        }

        internal static void Begin(DEN_LadderNightmare n)
        {
            if (Running || Plugin.Instance == null) return;
            // The scene hook is taken only once and never removed. Any change of active scene
            // stops the routine and destroys the court with everything parented to it.
            if (!hooked)
            {
                hooked = true;
                UnityEngine.SceneManagement.SceneManager.activeSceneChanged += (a, b) => Reset();
            }
            // Set before the coroutine starts, so a second burn in the same frame is turned away.
            Running = true;
            routine = Plugin.Instance.StartCoroutine(Run(n));
        }

        internal static void Reset()
        {
            if (routine != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(routine);
            routine = null;
            Running = false;
            YellowKing.Court = false;
            if (Court != null) UnityEngine.Object.Destroy(Court.gameObject);
            Court = null;
            Figure = null;
        }

        static AudioClip scream;

        static IEnumerator LoadScream()
        {
            if (scream != null) yield break;
            string path = Path.Combine(Plugin.AssetDir, "miner", "king", "scream.ogg");
            if (!File.Exists(path)) yield break;
            using (var req = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityEngine.Networking.UnityWebRequest.Result.Success) scream = HnrClip.Named(req);
            }
        }

        static IEnumerator Run(DEN_LadderNightmare n)
        {
            // The scream loads before the freeze, so it is ready to play while
            // the game holds still.
            yield return LoadScream();
            // ReadPixels in Grab reads the current render target, so it has to wait for the end of
            // the frame to get the finished image.
            yield return new WaitForEndOfFrame();
            Texture2D tex = Grab();
            var go = new GameObject("KingAudienceFreeze");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var ff = go.AddComponent<FrozenFrame>();
            ff.Set(tex, 4);
            // Set has already copied the pixels, so the full-size grab can go.
            UnityEngine.Object.Destroy(tex);
            CL_GameManager.SetTimescale(0f);
            // Together with the zero timescale, this holds the world still. Only sources that
            // ignore the listener pause can be heard.
            AudioListener.pause = true;

            // The King's scream is the one sound played while the game holds
            // still. It does not wait for the dissolve: it is what happens
            // underneath it, and the two end together.
            AudioSource src = go.AddComponent<AudioSource>();
            src.ignoreListenerPause = true;
            src.spatialBlend = 0f;
            // Without a scream clip, the freeze lasts this long in silence.
            float heldFor = 4.5f;
            if (scream != null) { src.clip = scream; src.volume = 1f; src.Play(); heldFor = scream.length; }

            // Jesse steps out of the frozen world into the court. The ladder
            // was the door, so it goes with the burning.
            ENT_Player pl = ENT_Player.playerObject;
            if (n != null) UnityEngine.Object.Destroy(n.gameObject);
            if (pl != null && !pl.dead) Enter(pl);

            ff.Dissolve(heldFor);
            // Waits on SceneClock, because scaled time is stopped here.
            yield return SceneClock.Wait(heldFor);

            CL_GameManager.SetTimescale(1f);
            AudioListener.pause = false;
            // The timescale is back to 1 by now, so the delayed destroy can elapse.
            UnityEngine.Object.Destroy(go, 0.1f);
            // Running stays true: the audience goes on in the court until Seen or Reset clears it.
            routine = null;
        }

        static void Enter(ENT_Player pl)
        {
            // A failure hiding the world is logged and the court is still built.
            try
            {
                HerobrineManager.DespawnAll(true);
                if (WorldLoader.instance != null) WorldLoader.instance.gameObject.SetActive(false);
                if (DEN_DeathFloor.instance != null) DEN_DeathFloor.instance.SetActive(false);
                if (EndDimension.Root != null) EndDimension.Root.gameObject.SetActive(false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[king] the court: " + e.Message); }

            var go = new GameObject("The King's Court");
            Court = go.transform;
            // 12000 units ahead of the player, away from the level.
            Vector3 origin = pl.transform.position + new Vector3(0f, 0f, 12000f);
            go.transform.position = origin;

            // The floor, and a collider as well as the mesh: everything already
            // in the scene leans on the physics one.
            var bc = go.AddComponent<BoxCollider>();
            // Its centre is one unit down and its half height is one, so the top face lies at y =
            // 0, in the mesh's plane.
            bc.size = new Vector3(800f, 2f, 800f);
            bc.center = Vector3.down;
            var floor = new GameObject("Court Floor");
            floor.transform.SetParent(Court, false);
            var mesh = new Mesh { name = "court_floor" };
            // An 800 by 800 quad matching the collider. It is wound clockwise seen from above, so
            // in Unity the face points up.
            mesh.SetVertices(new System.Collections.Generic.List<Vector3> {
                new Vector3(-400,0,-400), new Vector3(-400,0,400),
                new Vector3(400,0,400), new Vector3(400,0,-400) });
            mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            floor.AddComponent<MeshFilter>().sharedMesh = mesh;
            floor.AddComponent<MeshRenderer>().sharedMaterial = KingGates.Black();

            WorldLoader.SetCurrentNonLevelParent(Court);
            go.AddComponent<CourtLight>();
            go.AddComponent<CourtLook>();
            KingGates.Build(Court, new Vector3(0f, 0f, WallAway));

            // Feet on the floor: the controller knows its own height, and the
            // capsule's centre is not where the soles are.
            var cc = pl.cCon;
            // Half the height minus the centre offset, scaled, plus the skin. For height 2, centre
            // 0, scale 1 and skin 0.08, the feet land 1.08 above the floor. Without a controller
            // it falls back to 1.
            float lift = cc != null ? (cc.height * 0.5f - cc.center.y) * pl.transform.lossyScale.y + cc.skinWidth : 1f;
            pl.Teleport(origin + Vector3.up * lift, Quaternion.LookRotation(Vector3.forward), false);
            pl.ResetCameraInterpolation();

            // The King stands at 117.5, beyond the gates at WallAway (90). D3rLord3 lies at 78.75,
            // in front of the gates.
            Figure = YellowKing.Figure(origin + new Vector3(0f, 0f, 117.5f));
            // Keeps its world position. Parenting it to the court means Reset removes it with the
            // court.
            if (Figure != null) Figure.transform.SetParent(Court, true);

            go.AddComponent<CourtWatch>();

            var d = new GameObject("D3rLord3, fallen");
            d.transform.SetParent(Court, false);
            d.transform.localPosition = new Vector3(1.5f, 0f, 78.75f);
            d.AddComponent<CourtDerek>();

            Plugin.Log.LogInfo("[king] Jesse is in the court");
        }

        internal static Texture2D Grab()
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0);
            tex.Apply(false);
            return tex;
        }

        // -- the ending: the King has seen the player, and the run closes ---
        internal static IEnumerator Seen()
        {
            yield return new WaitForEndOfFrame();
            Texture2D tex = Grab();
            var go = new GameObject("KingAudienceEnd");
            // Survives the load into the menu and is destroyed 0.3 s after the scene changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var ff = go.AddComponent<FrozenFrame>();
            ff.Set(tex, 4);
            // Set has already run by this point, so it took no scene hook; Start takes it instead,
            // and the frame stays up until the main menu becomes the active scene.
            ff.holdUntilScene = true;
            UnityEngine.Object.Destroy(tex);
            CL_GameManager.SetTimescale(0f);
            AudioListener.pause = true;
            Achievements.Grant("audience", true, 0f, false);
            Plugin.Log.LogInfo("[king] the audience is over");
            yield return SceneClock.Wait(1.2f);

            // The run is over: back to the title.
            AudioListener.pause = false;
            CL_GameManager.SetTimescale(1f);
            HNRStart.ForgetRun();
            Running = false;
            HNRMenu.OpenOnTitle = true;
            CL_GameManager.gamemode = null;
            CL_GameManager.gMan.LoadScene("Main-Menu", false);
        }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        static class Command
        {
            static void Postfix()
            {
                try
                {
                    CommandConsole.AddCommand("hnr-audience", (string[] args) =>
                    {
                        // See it before it is claimed: run from the world.
                        KingAudience.Reset();
                        // The nightmare may be absent; Run then skips destroying it.
                        KingAudience.Begin(UnityEngine.Object.FindObjectOfType<DEN_LadderNightmare>());
                        CommandConsole.Log("The King will see you now.");
                    }, true);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[king] console: " + e.Message); }
            }
        }
    }

    // One held frame. The game's time is stopped while it is up, so it
    // animates on SceneClock rather than on Time.
    public class FrozenFrame : MonoBehaviour
    {
        const int Down = 4;
        Texture2D tex;
        Color32[] px;
        int[] order;
        int cleared;
        float dissolveFrom = -1f, dissolveFor;
        internal bool holdUntilScene;
        float nextApply;

        internal void Set(Texture2D shot, int down = Down)
        {
            down = Mathf.Max(1, down);
            int w = Mathf.Max(1, shot.width / down), h = Mathf.Max(1, shot.height / down);
            var all = shot.GetPixels32();
            px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Takes the top-left pixel of each down-by-down block, with no averaging.
                    // Integer division keeps x * down inside the source row.
                    Color32 c = all[(y * down) * shot.width + x * down];
                    // Forced opaque, so only the dissolve makes the game show through.
                    c.a = 255;
                    px[y * w + x] = c;
                }
            tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Point filtering keeps the blocks hard-edged when the frame is stretched to the
            // screen.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px);
            tex.Apply(false);
            if (holdUntilScene) UnityEngine.SceneManagement.SceneManager.activeSceneChanged += Gone;
        }

        void Start()
        {
            if (holdUntilScene) UnityEngine.SceneManagement.SceneManager.activeSceneChanged += Gone;
        }

        void Gone(UnityEngine.SceneManagement.Scene a, UnityEngine.SceneManagement.Scene b)
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= Gone;
            Destroy(gameObject, 0.3f);
        }

        internal void Dissolve(float seconds)
        {
            dissolveFrom = SceneClock.Now;
            // The floor keeps the division in Update away from zero.
            dissolveFor = Mathf.Max(0.1f, seconds);
            order = new int[px.Length];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // Once, over indices, before anything animates: dissolving in scan
            // order is a row wiping down the screen, which reads as a glitch,
            // not as a picture disassembling.
            var rng = new System.Random();
            for (int i = order.Length - 1; i > 0; i--)
            {
                int k = rng.Next(i + 1);
                int t = order[i]; order[i] = order[k]; order[k] = t;
            }
        }

        void Update()
        {
            // Does nothing until Dissolve is called. The end frame in Seen is never dissolved and
            // stays whole until it is destroyed.
            if (dissolveFrom < 0f || order == null || SceneClock.Now < nextApply) return;
            // The whole texture is uploaded on each pass, so this happens at most every 0.04 s.
            nextApply = SceneClock.Now + 0.04f;
            float t = Mathf.Clamp01((SceneClock.Now - dissolveFrom) / dissolveFor);
            // Squared, so the dissolve starts slowly. At half the time, a quarter of the pixels
            // are cleared, for example 32400 of 480x270.
            int target = Mathf.Min(order.Length, (int)(order.Length * t * t));
            // Cleared only grows, so a pixel, once gone, never comes back.
            while (cleared < target) { px[order[cleared]].a = 0; cleared++; }
            tex.SetPixels32(px);
            tex.Apply(false);
        }

        void OnGUI()
        {
            // A lower depth draws on top, so this sits above John's bar at -1001.
            GUI.depth = -3200;
            if (SceneClock.Paused) return; // a frozen frame does not cover a paused one
            if (tex == null || Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height),
                            tex, ScaleMode.StretchToFill, true);
        }

        void OnDestroy()
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= Gone;
            if (tex != null) Destroy(tex);
        }
    }

    // A dim warm light that follows the camera just above it.
    public class CourtLight : MonoBehaviour
    {
        CL_Lamp lamp;
        void Start()
        {
            var o = new GameObject("Court Light");
            o.transform.SetParent(transform, false);
            lamp = o.AddComponent<CL_Lamp>();
            lamp.lampActive = true;
            lamp.startColor = lamp.color = new Color(1f, 0.93f, 0.75f);
            lamp.bypassLightmap = 1f;
            lamp.emissiveMult = 1f;
            lamp.intensity = 0.9f;
            lamp.range = lamp.curRange = 22f;
        }
        void LateUpdate()
        {
            var cam = Camera.main;
            if (lamp != null && cam != null) lamp.transform.position = cam.transform.position + Vector3.up * 1.5f;
            // The hall is long: the far plane must reach its end.
            if (cam != null && cam.farClipPlane < 800f) cam.farClipPlane = 800f;
        }
    }

    // One owned FX zone that takes the default look and clears its fog.
    public class CourtLook : MonoBehaviour
    {
        FXManager.FXZoneStore zone;
        void Start()
        {
            FXManager.FXData src = FXManager.fxMan != null ? FXManager.fxMan.defaultLook : null;
            FXManager.FXData d = src != null
                ? JsonUtility.FromJson<FXManager.FXData>(JsonUtility.ToJson(src))
                : new FXManager.FXData();
            d.affectLighting = d.affectColor = d.affectHSV = d.affectNoise = d.affectScreenWarp = d.affectDust = false;
            d.affectGeneral = true;
            d.affectFog = true;
            d.fog = d.fogTop = new Color(0f, 0f, 0f, 0f);
            d.fogMultiplier = 0f;
            d.fogTwoToneBlend = 0f;
            zone = new FXManager.FXZoneStore { blend = 1f, priority = 45, data = d };
        }
        void LateUpdate()
        {
            // Queued again every frame while the court exists.
            if (zone != null && FXManager.fxZones != null) FXManager.fxZones.Enqueue(zone, zone.priority);
        }
    }

    // Seeing the King, at any of his heights and with nothing in between,
    // for a second, closes the audience.
    public class CourtWatch : MonoBehaviour
    {
        static readonly float[] Heights = { 0.95f, 0.6f, 0.25f };
        float looked;
        bool over;

        void Update()
        {
            if (over) return;
            YellowKing k = KingAudience.Figure;
            Camera cam = Camera.main;
            ENT_Player p = ENT_Player.playerObject;
            if (k == null || cam == null || p == null) return;
            // The player's own layer is left out, so the player's colliders never block the view.
            int mask = Physics.DefaultRaycastLayers & ~(1 << p.gameObject.layer);
            bool seen = false;
            foreach (float f in Heights)
            {
                Vector3 head = k.transform.position + Vector3.up * (YellowKing.Height * f + 0.75f);
                Vector3 v = cam.WorldToViewportPoint(head);
                if (v.z <= 0f || v.x <= 0f || v.x >= 1f || v.y <= 0f || v.y >= 1f) continue;
                Vector3 to = head - cam.transform.position;
                // The ray stops 0.5 short, so a collider at the sampled point itself does not
                // count as cover.
                if (Physics.Raycast(cam.transform.position, to.normalized,
                                    to.magnitude - 0.5f, mask, QueryTriggerInteraction.Ignore)) continue;
                seen = true;
                break;
            }
            // Seen time drains at the same rate it builds. After 0.8 s of looking and 0.6 s away,
            // 0.2 s remains.
            looked = seen ? looked + SceneClock.Delta : Mathf.Max(0f, looked - SceneClock.Delta);
            if (looked >= KingAudience.LookFor)
            {
                // Set first, so Seen is started only once.
                over = true;
                if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(KingAudience.Seen());
            }
        }
    }
}
