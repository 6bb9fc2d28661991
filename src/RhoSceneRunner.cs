using System.Collections;
using UnityEngine;
using TMPro;

namespace HerobrineNotRemoved
{
    // The trade scene: the world stops and greys out, Rho's lines are shown one by one,
    // then the climber picks one of two choices and the scene plays out the answer.
    public class RhoSceneRunner : MonoBehaviour
    {
        private AudioSource voice;
        private AudioSource tone;
        private float grey;
        private FXManager.FXZoneStore greyZone;
        private Camera overlay;
        private int overlayLayer = -1;
        private Item_Object blade;
        private TextMeshProUGUI text;
        private TextMeshProUGUI echo;
        private UnityEngine.UI.RawImage title;
        private UnityEngine.UI.RawImage titleEcho;
        private UnityEngine.UI.RawImage titleGlow;
        private Texture2D yourWayTitle;
        private RhoPin pin;

        void Awake()
        {
            voice = gameObject.AddComponent<AudioSource>();
            voice.spatialBlend = 0f;                // heard straight on
            voice.ignoreListenerPause = true;       // Rho's voice, while the rest of the world sleeps
            tone = gameObject.AddComponent<AudioSource>();
            tone.spatialBlend = 0f;
            tone.loop = true;
            tone.ignoreListenerPause = true;        // the tone survives the stop
            // The world stopping: an HSV zone drained to grey, enqueued only while it is on.
            greyZone = new FXManager.FXZoneStore
            {
                blend = 0f,
                priority = 40,
                data = new FXManager.FXData
                {
                    affectGeneral = false, affectLighting = false, affectFog = false,
                    affectColor = false, affectNoise = false, affectScreenWarp = false,
                    affectDust = false,
                    affectHSV = true, hsv = new Vector3(0f, 0f, 1f)   // drained to grey
                }
            };
            MakeText();
            MakeOverlay();
            MakeChoices();
            // The callback places the effect 1.125 m above the fallen figure's position.
            Herobrine.OnRageFallen = h =>
                RhoScene.Devour(h.transform.position + Vector3.up * 1.125f);
            // Run is handed to SceneGuard with LetGo as the way out.
            SceneGuard.Run("Rho's", Run(), LetGo, 3600f);
        }

        // Hand the player back exactly as taken, whatever ended the scene.
        void LetGo()
        {
            RhoScene.Frozen = false;
            // The game cursor flag is reset only if the choice was still open when the scene
            // ended.
            if (RhoScene.Choosing) CL_GameManager.showCursor = false;   // the cursor back to the game
            RhoScene.Choosing = false;
            AudioListener.pause = false;
            Herobrine.PinnedUntil = -1f;
            var pl = ENT_Player.playerObject;
            if (pl != null && !pl.dead) pl.UnLock();
            EndDimension.RhoTraded = true;
            // An unfinished scene leaves him solid and open to attack.
            var h = EndDimension.Rage;
            if (h != null) { h.SetSolid(true); h.MakeVulnerable(); }
            // If the component is already destroyed, LetGo still restores the state above but
            // skips Destroy.
            if (this != null) Destroy(gameObject);
        }

        void MakeText()
        {
            var go = new GameObject("RhoCanvas");
            go.transform.SetParent(transform, false);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30000;
            SceneClock.HideOnPause(canvas);
            var scaler = go.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scaling is matched to height, so layouts keep their vertical place on any aspect.
            scaler.matchWidthOrHeight = 1f;

            text = new GameObject("RhoText").AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(go.transform, false);
            var rt = text.rectTransform;
            rt.anchorMin = new Vector2(0.06f, 0.35f);
            rt.anchorMax = new Vector2(0.94f, 0.65f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = true;
            text.fontSize = 64;
            text.characterSpacing = 6f;
            // The game's own SDF font from Resources: no outline, a soft underlay for lift.
            TMP_FontAsset sdf = null;
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f != null && f.name == "Ticketing SDF") sdf = f;
            if (sdf != null)
            {
                text.font = sdf;
                var mat = new Material(sdf.material);
                mat.DisableKeyword("OUTLINE_ON");
                mat.EnableKeyword("UNDERLAY_ON");
                if (mat.HasProperty("_OutlineWidth")) mat.SetFloat("_OutlineWidth", 0f);
                if (mat.HasProperty("_UnderlayColor")) mat.SetColor("_UnderlayColor", new Color(0, 0, 0, 0.45f));
                if (mat.HasProperty("_UnderlayOffsetX")) mat.SetFloat("_UnderlayOffsetX", 0f);
                if (mat.HasProperty("_UnderlayOffsetY")) mat.SetFloat("_UnderlayOffsetY", 0f);
                if (mat.HasProperty("_UnderlayDilate")) mat.SetFloat("_UnderlayDilate", 0.3f);
                if (mat.HasProperty("_UnderlaySoftness")) mat.SetFloat("_UnderlaySoftness", 0.8f);
                if (mat.HasProperty("_FaceDilate")) mat.SetFloat("_FaceDilate", 0.25f);
                text.fontSharedMaterial = mat;
            }
            text.color = new Color(1f, 0.16f, 0.1f, 1f);
            text.text = "";
            // The title is the mod's own picture, bilinear-filtered.
            var tt = MinerPickaxe.Load(System.IO.Path.Combine(EndDimension.Dir, "rho_title.png"));
            if (tt != null)
            {
                tt.filterMode = FilterMode.Bilinear;
                // A soft red glow behind, an echo of the title, and the title itself.
                titleGlow = TitlePart(go.transform, "RhoTitleGlow", Glow(), new Vector2(1900, 760));
                // The width is fixed at 1500 and the height follows the picture's aspect. For
                // example, a 1000×500 texture becomes 1500×750.
                titleEcho = TitlePart(go.transform, "RhoTitleEcho", tt, new Vector2(1500, 1500f * tt.height / tt.width));
                title = TitlePart(go.transform, "RhoTitle", tt, new Vector2(1500, 1500f * tt.height / tt.width));
            }
            yourWayTitle = MinerPickaxe.Load(System.IO.Path.Combine(EndDimension.Dir, "rho_title_yourway.png"));
            if (yourWayTitle != null) yourWayTitle.filterMode = FilterMode.Bilinear;
            // The echo: the same lines drawn again behind, red bleeding off.
            echo = Instantiate(text.gameObject, go.transform).GetComponent<TextMeshProUGUI>();
            echo.name = "RhoTextEcho";
            // As the first sibling, the echo draws before, and so behind, the main text.
            echo.transform.SetSiblingIndex(0);
            if (text.fontSharedMaterial != null)
            {
                var em = new Material(text.fontSharedMaterial);
                em.DisableKeyword("OUTLINE_ON");
                em.DisableKeyword("UNDERLAY_ON");
                if (em.HasProperty("_FaceDilate")) em.SetFloat("_FaceDilate", 0.45f);
                if (em.HasProperty("_OutlineSoftness")) em.SetFloat("_OutlineSoftness", 0.6f);
                echo.fontSharedMaterial = em;
            }
            echo.color = new Color(1f, 0.1f, 0.06f, 1f);
        }

        // The warping, on every drawn character: trembling drift and a guttering alpha.
        private void Ghost(TextMeshProUGUI t, float strength, float wander, float seed, Vector2 drift)
        {
            t.text = said;
            t.maxVisibleCharacters = visible;
            t.ForceMeshUpdate();
            var info = t.textInfo;
            float now = SceneClock.Now;
            // Only the characters revealed so far are touched. Hidden ones keep the mesh's own
            // state.
            for (int i = 0; i < info.characterCount && i < visible; i++)
            {
                var ch = info.characterInfo[i];
                if (!ch.isVisible) continue;
                var off = new Vector3(
                    (Mathf.PerlinNoise(now * 0.55f + i * 0.37f, seed) - 0.5f) * wander + drift.x,
                    (Mathf.PerlinNoise(seed + 3.7f, now * 0.5f + i * 0.53f) - 0.5f) * wander + drift.y,
                    0f);
                // Alpha is sayAlpha × strength × (0.65..1). For the main text at full strength
                // that gives about 166..255. For the echo at 0.4 it gives about 66..102, which is
                // why it reads as a faint ghost.
                byte a = (byte)(255 * Mathf.Clamp01(sayAlpha * strength
                                                    * (0.65f + 0.35f * Mathf.PerlinNoise(now * 0.7f + i * 0.21f, seed + 9.1f))));
                var verts = info.meshInfo[ch.materialReferenceIndex].vertices;
                var cols = info.meshInfo[ch.materialReferenceIndex].colors32;
                for (int v = 0; v < 4; v++)
                {
                    // Each visible character is one quad, so four vertices from vertexIndex all
                    // get the same offset and alpha.
                    verts[ch.vertexIndex + v] += off;
                    cols[ch.vertexIndex + v].a = a;
                }
            }
            // ForceMeshUpdate in this method rebuilds the glyphs each frame. So the offsets and
            // alphas added here are applied to fresh vertices and do not build up from frame to
            // frame.
            t.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Colors32);
        }
        void Update()
        {
            ChoicesTick();
            if (text == null) return;
            if (string.IsNullOrEmpty(said) || sayAlpha <= 0f)
            {
                // Clearing the text empties both TMP objects. The echo mirrors `said` only through
                // Ghost.
                if (text.text != "") text.text = echo.text = "";
                return;
            }
            float now = SceneClock.Now;
            Ghost(text, 1f, 9f, 1.3f, Vector2.zero);
            Ghost(echo, 0.4f, 16f, 6.1f, new Vector2(
                (Mathf.PerlinNoise(now * 0.3f, 2f) - 0.5f) * 24f,
                (Mathf.PerlinNoise(5f, now * 0.25f) - 0.5f) * 16f));
        }

        private string said = "";
        private int visible;
        private float sayAlpha;
        // One line: a breath, the text in, held, out.
        // `under` is a smaller second line.
        private IEnumerator Show(string main, string under, float fadeIn, float hold, float fadeOut, bool breath)
        {
            if (breath)
            {
                var hum = Random.value < 0.5f ? RhoScene.BreathA : RhoScene.BreathB;
                if (hum == null) hum = RhoScene.BreathA ?? RhoScene.BreathB;
                if (hum != null) { voice.pitch = Random.Range(0.8f, 0.95f); SafeAudio.OneShot(voice, hum, 0.9f); }
            }
            said = under != null ? main + "\n<size=60%>" + under + "</size>" : main;
            visible = 0;
            text.maxVisibleCharacters = 0;
            echo.maxVisibleCharacters = 0;
            // The mesh is built here so that characterCount below counts the laid-out characters,
            // rich-text tags excluded.
            text.text = said;                     // maxVisibleCharacters needs the text first —
            text.ForceMeshUpdate();               // the reveal itself is always through it
            sayAlpha = 1f;
            int total = text.textInfo.characterCount;
            float t0 = 0f;
            // The reveal runs for fadeIn plus one thirtieth of a second per character. For
            // example, 15 characters with fadeIn 0.5 take 1.0 s.
            while (t0 < fadeIn + total / 30f)   // the reveal, a letter at a time
            {
                // The +1 shows the first letter at once. At 30 letters a second, letter n is
                // visible from (n−1)/30 s.
                visible = Mathf.Min(total, (int)(t0 * 30f) + 1);
                yield return null;
                t0 += SceneClock.Delta;
            }
            visible = total;
            if (hold >= 0f) yield return SceneClock.Wait(hold);
            else while (choosing) yield return null;   // negative: held while the choice is open
            t0 = 0f;
            while (t0 < fadeOut)
            {
                // fadeOut is the divisor, so a zero fadeOut skips this loop and lands straight on
                // alpha 0.
                sayAlpha = 1f - t0 / fadeOut;
                yield return null;
                t0 += SceneClock.Delta;
            }
            sayAlpha = 0f;
            said = "";
        }

        // Two prompts, side by side below the text.
        private TextMeshProUGUI[] choices;
        private readonly float[] choiceGrow = new float[2];
        private readonly float[] choiceGrowV = new float[2];
        private float choicesAlpha;
        private float choicesShownAt;
        private int hovered = -1;
        private int chosen = -1;
        private bool choosing;

        private void MakeChoices()
        {
            var host = text != null ? text.transform.parent : transform;
            choices = new TextMeshProUGUI[2];
            for (int i = 0; i < 2; i++)
            {
                var t = Instantiate(text.gameObject, host).GetComponent<TextMeshProUGUI>();
                t.name = "RhoChoice" + i;
                t.text = RhoScene.Choices[i];
                t.fontSize = 54;
                t.enableWordWrapping = false;
                t.maxVisibleCharacters = 99999; // the clone carries the text's reveal; show it whole
                var rt = t.rectTransform;
                var c = new Vector2(i == 0 ? 0.36f : 0.64f, 0.3f);
                rt.anchorMin = rt.anchorMax = c;
                rt.sizeDelta = new Vector2(420, 90);
                rt.anchoredPosition = Vector2.zero;          // the anchors sit at the prompts' centres
                t.color = new Color(1f, 0.16f, 0.1f, 0f);    // red, faded out
                t.gameObject.SetActive(false);
                choices[i] = t;
            }
        }

        private IEnumerator Choose(ENT_Player pl)
        {
            choosing = true;
            hovered = chosen = -1;
            // The question holds until the climber clicks a choice: no timeout.
            StartCoroutine(Show("WILL YOU TRADE?", null, 0.5f, -1f, 0.6f, true));
            // The question is 15 characters long, so this waits 0.5 + 0.5 + 0.3 = 1.3 s. That is
            // the reveal time Show uses, plus a short pause, before the prompts appear.
            yield return SceneClock.Wait(0.5f + "WILL YOU TRADE?".Length / 30f + 0.3f); // the question revealed first

            if (pl != null) pl.Lock();
            RhoScene.Choosing = true;
            choicesShownAt = SceneClock.Now;
            foreach (var t in choices) if (t != null) t.gameObject.SetActive(true);
            Plugin.Log.LogInfo("[rho] the climber chooses");
            while (chosen < 0) yield return null;   // set by ChoicesTick on a click
            RhoScene.Choosing = false;
            CL_GameManager.showCursor = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // UnLock and then LockMovementInput leave only movement locked while the answer plays
            // out.
            if (pl != null) { pl.UnLock(); pl.LockMovementInput(); }   // frozen in place, looking on
            // Acceptance plays Accept. Refusal plays a breath at a lower pitch.
            var ack = chosen == 0 ? RhoScene.Accept : RhoScene.BreathB ?? RhoScene.BreathA;
            if (ack != null) { voice.pitch = chosen == 0 ? 1f : 0.7f; SafeAudio.OneShot(voice, ack, chosen == 0 ? 0.8f : 1f); }
            Plugin.Log.LogInfo("[rho] the climber chose: " + RhoScene.Choices[chosen]);
            choosing = false;
            yield return SceneClock.Wait(0.9f);     // a step longer, and out
            foreach (var t in choices) if (t != null) t.gameObject.SetActive(false);
        }

        // Hover-testing and rendering, every frame the prompts are up: the hovered prompt
        // swells on a damped spring, both shudder, the colours follow the hover, and a
        // click on a hovered prompt is the choice.
        private void ChoicesTick()
        {
            // The inactive first prompt is the signal that nothing is on screen. Choose activates
            // and deactivates both prompts together.
            if (choices == null || choices[0] == null || !choices[0].gameObject.activeSelf) return;
            float dt = SceneClock.Delta, now = SceneClock.Now;
            if (RhoScene.Choosing)
            {
                CL_GameManager.showCursor = true;   // the cursor stays free while the choice is open
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                hovered = -1;
                // The test uses a null camera because the canvas is screen-space overlay.
                var m = (Vector2)Input.mousePosition;
                for (int i = 0; i < 2; i++)
                    if (RectTransformUtility.RectangleContainsScreenPoint(choices[i].rectTransform, m, null))
                        hovered = i;
                // A click in the first 0.35 s after the prompts show is ignored. A press already
                // in progress cannot pick a choice.
                if (hovered >= 0 && now > choicesShownAt + 0.35f && Input.GetMouseButtonDown(0))
                    chosen = hovered;
            }
            // The prompts fade in over 0.5 s. Once a choice is made they fade out over 0.8 s.
            choicesAlpha = chosen >= 0 ? Mathf.MoveTowards(choicesAlpha, 0f, dt / 0.8f)
                                       : Mathf.MoveTowards(choicesAlpha, 1f, dt / 0.5f);
            for (int i = 0; i < 2; i++)
            {
                var t = choices[i];
                bool hot = chosen >= 0 ? chosen == i : hovered == i;
                // The chosen prompt grows to 1.35, a hovered one to 1.15, and the rest stay at 1.
                float target = chosen == i ? 1.35f : (hot ? 1.15f : 1f);
                const float stiffness = 260f;
                const float k = 0.5f;                    // damping ratio
                // This is a damped spring toward the target scale. The stiffness of 260 gives a
                // natural frequency of about 16 rad/s. A damping ratio of 0.5 is under 1, so the
                // swell overshoots and settles with a little bounce.
                choiceGrowV[i] += (stiffness * (target - (1f + choiceGrow[i])) -
                                   2f * Mathf.Sqrt(stiffness) * k * choiceGrowV[i]) * dt;
                choiceGrow[i] += choiceGrowV[i] * dt;
                t.rectTransform.localScale = Vector3.one * (1f + choiceGrow[i]);
                // the shudder: low-frequency, a few pixels off the prompt's place
                t.rectTransform.anchoredPosition = new Vector2(
                    (Mathf.PerlinNoise(now * 0.5f, i * 7.3f) - 0.5f) * 10f,
                    (Mathf.PerlinNoise(i * 3.1f, now * 0.45f) - 0.5f) * 8f);
                // After a choice, the prompt not taken drops to 30 % of the shared alpha.
                float a = choicesAlpha * (chosen >= 0 && chosen != i ? 0.3f : 1f);
                t.color = hot
                    ? new Color(1f, 0.42f, 0.3f, a)      // hover: lighter and warmer
                    : new Color(0.72f, 0.09f, 0.06f, a * 0.85f);
            }
        }

        // The overlay: a free layer that the world's cameras no longer draw, and a camera
        // of its own that draws only that layer, last of all.
        void MakeOverlay()
        {
            // The search runs downward from 30 and stops at 8, so Unity's built-in layers 0–7 are
            // never taken. The first layer with no name is used.
            for (int l = 30; l >= 8; l--)
            {
                if (!string.IsNullOrEmpty(LayerMask.LayerToName(l)) || l == 31) continue;
                overlayLayer = l;
                break;
            }
            // With no free layer there is no overlay camera. SetLayer then does nothing, and the
            // blade and pinned figure draw in the world as usual.
            if (overlayLayer < 0) return;

            float top = 0f;
            foreach (var c in Camera.allCameras)
            {
                // The layer is cleared only from the cameras that exist now. It is also the only
                // layer the overlay draws.
                c.cullingMask &= ~(1 << overlayLayer);
                top = Mathf.Max(top, c.depth);
            }
            var go = new GameObject("RhoOverlayCamera");
            go.transform.SetParent(transform, false);
            overlay = go.AddComponent<Camera>();
            overlay.clearFlags = CameraClearFlags.Depth;       // keep the world, clear depth only
            overlay.cullingMask = 1 << overlayLayer;
            // A depth of 5 above the highest existing camera makes this camera render after all of
            // them.
            overlay.depth = top + 5f;                          // the last thing drawn
        }

        private void SetLayer(GameObject g)
        {
            if (overlayLayer < 0 || g == null) return;
            foreach (var t in g.GetComponentsInChildren<Transform>(true))
                if (t.GetComponent<Collider>() == null)   // physics stays on its own layer
                    t.gameObject.layer = overlayLayer;
        }

        // The overlay follows the main camera each frame, and the grey zone is fed while it is on.
        void LateUpdate()
        {
            // This is done in LateUpdate as well as in ChoicesTick. Anything that locks the cursor
            // during the frame is undone before it is drawn.
            if (RhoScene.Choosing) { CL_GameManager.showCursor = true; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }  // nothing may re-lock the cursor while choosing
            var main = Camera.main;
            if (overlay != null && main != null)
            {
                // The overlay copies the main camera's pose and lens every frame. Overlay objects
                // then line up with the world drawn beneath them.
                overlay.transform.SetPositionAndRotation(main.transform.position, main.transform.rotation);
                overlay.fieldOfView = main.fieldOfView;
                overlay.nearClipPlane = main.nearClipPlane;
                overlay.farClipPlane = main.farClipPlane;
            }
            // blend is updated every frame. The zone is enqueued only while grey is above 0.001,
            // so at 0 nothing is added.
            greyZone.blend = grey;
            if (grey > 0.001f && FXManager.fxZones != null)  // only while the grey is on
                FXManager.fxZones.Enqueue(greyZone, greyZone.priority);
        }
        private IEnumerator Fade(float to, float time)
        {
            float from = grey;
            // For a zero time the loop never runs and grey jumps straight to the target.
            for (float t = 0; t < time; t += SceneClock.Delta)
            {
                grey = Mathf.Lerp(from, to, t / time);
                yield return null;
            }
            grey = to;
        }

        IEnumerator Run()
        {
            var pl = ENT_Player.playerObject;
            RhoScene.Frozen = true;
            if (pl != null) pl.LockMovementInput();
            EndDimension.Rage?.SetSolid(false);
            AudioListener.pause = true;              // everything stops
            if (RhoScene.TimeStop != null) SafeAudio.OneShot(voice, RhoScene.TimeStop, 1f);
            StartCoroutine(Fade(1f, 0.45f));
            if (RhoScene.ToneLoop != null)            // a tone under the silence
            {
                tone.clip = RhoScene.ToneLoop;
                tone.volume = 0f;
                tone.Play();
                StartCoroutine(Volume(tone, 0.45f, 2f));
            }
            Plugin.Log.LogInfo("[rho] time stops");
            VoiceLines.Fire("rho_time_stop", pl);
            if (EndDimension.Rage != null) { pin = new GameObject("Rho Pin").AddComponent<RhoPin>(); pin.Hold(EndDimension.Rage, overlayLayer); }
            yield return SceneClock.Wait(1.4f);
            foreach (string line in RhoScene.Lines)
            {
                yield return Show(line, null, 0.5f, 1.5f + line.Length * 0.045f, 0.5f, true);
                yield return SceneClock.Wait(0.35f);
            }
            yield return Choose(pl);
            // Index 0 is acceptance, and any other value is treated as refusal.
            if (chosen != 0)                           // refused
            {
                EndDimension.YourWay = true;
                yield return Refuse(pl);
                yield break;
            }
            StartCoroutine(Show("TAKE IT.", null, 0.4f, 2.4f, 0.8f, true));
            yield return Bring(pl);
            // The blade waits until the climber takes it by hand.
            while (blade != null && blade.gameObject.activeInHierarchy && blade.transform.parent == hoverParent)
            {
                TakeByHand(pl);
                yield return null;
            }
            Struck(pl);
        }

        // One title part, centred and invisible until shown.
        private static UnityEngine.UI.RawImage TitlePart(Transform parent, string name, Texture tex, Vector2 size)
        {
            var r = new GameObject(name).AddComponent<UnityEngine.UI.RawImage>();
            r.transform.SetParent(parent, false);
            r.texture = tex;
            var rt = r.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            r.color = new Color(1f, 1f, 1f, 0f);
            r.raycastTarget = false;
            return r;
        }

        // The glow: a soft red oval fading to nothing at its edge (generated, no art drawn).
        private static Texture2D Glow()
        {
            var g = new Texture2D(256, 128, TextureFormat.RGBA32, false);
            g.wrapMode = TextureWrapMode.Clamp;
            g.filterMode = FilterMode.Bilinear;
            var px = new Color32[256 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 256; x++)
                {
                    // The pixel centres are mapped to −1..1 on both axes. The oval fills the
                    // 256×128 texture, and its corners lie outside the unit circle.
                    float nx = (x + 0.5f) / 256f * 2f - 1f, ny = (y + 0.5f) / 128f * 2f - 1f;
                    float dist = Mathf.Clamp01(1f - Mathf.Sqrt(nx * nx + ny * ny));  // 0: the edge; 1: in the middle
                    // Alpha is dist³, which keeps the edge soft. For example, halfway out dist is
                    // 0.5 and alpha is 255 × 0.125 ≈ 31.
                    px[y * 256 + x] = new Color32(200, 12, 8, (byte)(255f * dist * dist * dist));
                }
            g.SetPixels32(px);
            g.Apply(false);
            return g;
        }

        // One picture of the title: its alpha, its size, and how high it rides.
        private static void Look(UnityEngine.UI.RawImage r, float alpha, float scale, float y = 0f)
        {
            if (r == null) return;
            r.color = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
            r.transform.localScale = Vector3.one * scale;
            r.rectTransform.anchoredPosition = new Vector2(0f, y);
        }

        // The title's way through a scene: it shrinks in with the glow, the camera shakes,
        // an echo swells out and fades while the glow settles, then the title rises out.
        private System.Collections.IEnumerator ShowTitle(float fadeIn, float hold, float fadeOut)
        {
            if (title == null) yield break;
            float t0 = 0f;
            while (t0 < fadeIn)
            {
                float a = t0 / fadeIn;
                // The title arrives from 1.7× scale down to 1× on a squared curve, so it slows as
                // it lands.
                Look(title, a * a, Mathf.Lerp(1.7f, 1f, a * a));
                Look(titleGlow, a * 0.3f, 1f);
                yield return null;
                t0 += SceneClock.Delta;
            }
            CL_CameraControl.Shake?.Invoke(0.35f);                   // the arrival: the camera shakes
            t0 = 0f;
            while (t0 < hold)
            {
                float e = Mathf.Clamp01(t0 / 0.75f);
                Look(title, 1f, 1f + 0.05f * Ease(t0 / hold));
                // Over the first 0.75 s of the hold, the echo fades from 0.75 to 0. At the same
                // time it eases out from scale 1 to 1.5.
                Look(titleEcho, 0.75f * (1f - e), 1f + 0.5f * (1f - (1f - e) * (1f - e)));
                // The glow drops from 0.95 to 0.35 over 0.9 s, then breathes by ±0.06.
                float g = Mathf.Lerp(0.95f, 0.35f, Mathf.Clamp01(t0 / 0.9f));
                Look(titleGlow, g + 0.06f * Mathf.Sin(t0 * 2.2f), 1f + 0.04f * Mathf.Sin(t0 * 1.6f));
                yield return null;
                t0 += SceneClock.Delta;
            }
            Look(titleEcho, 0f, 1f);
            t0 = 0f;
            while (t0 < fadeOut)
            {
                float s = t0 / fadeOut;
                // The title lifts by 40 × s² pixels as it fades. It rises slowly at first, then
                // faster, up to 40 at the end.
                Look(title, 1f - s, 1.05f + 0.04f * s, 40f * s * s);
                Look(titleGlow, 0.35f * (1f - s), 1f);
                yield return null;
                t0 += SceneClock.Delta;
            }
            Look(title, 0f, 1f);
            Look(titleGlow, 0f, 1f);
        }

        private static float Ease(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        private IEnumerator Volume(AudioSource a, float to, float time)
        {
            float from = a.volume;
            for (float t = 0; t < time; t += SceneClock.Delta)
            {
                a.volume = Mathf.Lerp(from, to, t / time);
                yield return null;
            }
            a.volume = to;
        }

        private UnityEngine.Transform hoverParent;

        IEnumerator Bring(ENT_Player pl)
        {
            var cam = Camera.main;
            if (cam == null || pl == null) yield break;
            var fwd = cam.transform.forward;
            // Where the climber looks is where the blade hangs.
            var to = cam.transform.position + fwd * 1.8f - Vector3.up * 0.15f;
            // The blade starts 26 m ahead and 7 m up, so it is seen flying in.
            var from = cam.transform.position + fwd * 26f + Vector3.up * 7f;   // far, in the open
            // Spawned straight into its own holder.
            hoverParent = new GameObject("Rho Blade Hover").transform;
            hoverParent.SetParent(transform, false);
            hoverParent.position = from;
            blade = MCItems.Spawn("rho_sword", 1, from, hoverParent);
            if (blade == null) { Plugin.Log.LogWarning("[rho] no blade to give"); yield break; }
            blade.transform.SetParent(hoverParent, true);
            blade.transform.localPosition = Vector3.zero;
            // Rigidbodies are made kinematic so physics does not pull the blade out of the holder
            // it is parented to.
            foreach (var rb in blade.GetComponentsInChildren<Rigidbody>(true)) { rb.isKinematic = true; rb.useGravity = false; }
            SetLayer(blade.gameObject);
            // The arrival: the blade comes to the player, spinning down as it settles in front of him
            for (float t = 0; t < 1.4f; t += SceneClock.Delta)
            {
                float s = Mathf.SmoothStep(0f, 1f, t / 1.4f);
                hoverParent.position = Vector3.Lerp(from, to, s);
                // The spin rate starts at 400°/s and falls to zero as s reaches 1. The final yaw
                // settles on 90°, the same pose Hover starts from.
                hoverParent.rotation = Quaternion.Euler(0f, t * 400f * (1f - s) + 90f, 25f);
                yield return null;
            }
            hoverParent.position = to;
            if (RhoScene.SuccessFx != null)
            {
                var mark = Object.Instantiate(RhoScene.SuccessFx, to, Quaternion.identity);
                mark.SetActive(true);
                SetLayer(mark);                                                  // on the overlay with the blade
                foreach (var ps in mark.GetComponentsInChildren<ParticleSystem>(true)) ps.Play();
                Object.Destroy(mark, 10f);
            }
            if (RhoScene.Accept != null) SafeAudio.OneShot(voice, RhoScene.Accept, 1f);
            Plugin.Log.LogInfo("[rho] the blade is before the climber");
            StartCoroutine(Hover(to));
        }
        // It waits for the climber, a few centimetres of breath on it.
        IEnumerator Hover(Vector3 at)
        {
            while (hoverParent != null && blade != null && blade.transform.parent == hoverParent)
            {
                float now = SceneClock.Now;
                hoverParent.position = at + Vector3.up * (Mathf.Sin(now * 2f) * 0.05f);
                // and it sways a little
                hoverParent.rotation = Quaternion.Euler(0f, 90f + Mathf.Sin(now * 0.7f) * 12f, 25f);
                yield return null;
            }
        }

        // Taken when the climber looks at the blade within reach and presses a hand's fire button.
        private void TakeByHand(ENT_Player pl)
        {
            var cam = Camera.main;
            if (pl == null || cam == null || blade == null || Inventory.instance == null || pl.hands == null) return;
            var to = blade.transform.position - cam.transform.position;
            // The take needs the blade within 4 m and within 14° of the view direction.
            if (to.magnitude > 4f || Vector3.Angle(cam.transform.forward, to) > 14f) return;
            foreach (var hand in pl.hands)
            {
                // Hands with no fire button are skipped. The first hand whose button went down
                // this frame gets the blade.
                if (hand == null || string.IsNullOrEmpty(hand.fireButton)) continue;
                if (!InputManager.GetButton(hand.fireButton).Down) continue;
                Plugin.Log.LogInfo("[rho] the blade taken by hand");
                // The take goes through the game's own path: the item goes to the hand
                // and the world object is hidden.
                blade.transform.SetParent(null, true);
                Inventory.instance.AddItemToHand(blade.itemData, hand);
                blade.gameObject.SetActive(false);
                return;
            }
        }

        void Struck(ENT_Player pl)
        {
            Plugin.Log.LogInfo("[rho] the trade is struck");
            EndDimension.RhoAccepted = true;
            VoiceLines.Fire("rho_taken", pl);
            RhoScene.Frozen = false;
            AudioListener.pause = false;             // the world resumes
            EndDimension.RhoTraded = true;
            EndDimension.Rage?.SetSolid(true);       // and the fight has physics again
            MCEffects.Grant(MCEffects.RhosChampion);
            LorladorOp.Decide(pl);
            if (pl != null && !pl.dead)
            {
                pl.UnLock();
                if (CuprumBody.Is(pl)) CuprumBody.Restore(pl);
                else pl.health = pl.maxHealth;
            }
            if (RhoScene.TimeResume != null) SafeAudio.OneShot(voice, RhoScene.TimeResume, 0.8f);
            StartCoroutine(Fade(0f, 0.3f));
            StartCoroutine(Volume(tone, 0f, 1.5f));
            // Without a player, the blast is centred at the world origin.
            var origin = pl != null ? pl.transform.position : Vector3.zero;  // the blast takes the climber's place
            if (RhoScene.WitherSpawn != null) SafeAudio.OneShot(voice, RhoScene.WitherSpawn, 1f); // the Wither's spawn sound
            if (FlintSteel.Explode.Length > 0) HerobrineFX.PlayNear(FlintSteel.Explode, origin, 1f, 8f, 0.7f); // the flint-steel explosion sound
            if (FlintSteel.Explosion != null)        // the flint-steel burst, as sprites
                for (int i = 0; i < 48; i++)
                {
                    float b = Random.value * 0.4f + 0.6f;
                    MCParticles.Sprite(FlintSteel.Explosion, origin + Random.insideUnitSphere * 1.25f * 5f,
                        Vector3.zero, 0f, 1f, 6 + Random.Range(0, 6), 3f * (1f - Random.value * 0.5f) * 0.5f,
                        new Color(b, b, b));
                }
            var h = EndDimension.Rage;
            if (pin != null) pin.Release();                 // the pin's job is done
            if (h != null)
            {
                h.MakeVulnerable();                         // shootable as of this blow
                h.Blast(origin, 3.5f);
                StartCoroutine(SendAway(h));
            }
            // The blast's ring: loose things go
            foreach (var rb in FindObjectsOfType<Rigidbody>())
            {
                if (rb == null || rb.isKinematic) continue;
                // The player's own rigidbodies are left out of the push.
                if (pl != null && rb.transform.IsChildOf(pl.transform)) continue;
                // 2500 is 50², matching the 50 m radius passed to AddExplosionForce.
                if ((rb.position - origin).sqrMagnitude < 2500f)
                    rb.AddExplosionForce(60f, origin, 50f, 1f, ForceMode.VelocityChange);
            }
            StartCoroutine(ShowTitle(0.5f, 3.6f, 1.4f));
            StartCoroutine(Done());
        }

        // The refusal: the world resumes, he stays pinned a little longer, then is let go
        // and left to be fought.
        System.Collections.IEnumerator Refuse(ENT_Player pl)
        {
            yield return Show("VERY WELL.", null, 0.5f, 1.6f, 0.7f, true);
            Plugin.Log.LogInfo("[rho] the trade refused: the climber's own way");
            EndDimension.YourWay = true;
            EndDimension.RhoTraded = true;           // the prompt's job is done, like the trade itself
            LorladorOp.Decide(pl);
            // The 5 s pin matches the 5 s wait before pin.Release below.
            Herobrine.PinnedUntil = SceneClock.Now + 5f;
            RhoScene.Frozen = false;
            AudioListener.pause = false;
            if (pl != null && !pl.dead) pl.UnLock();
            if (RhoScene.TimeResume != null) SafeAudio.OneShot(voice, RhoScene.TimeResume, 0.8f);
            StartCoroutine(Fade(0f, 0.3f));
            StartCoroutine(Volume(tone, 0f, 1.5f));
            var h = EndDimension.Rage;
            if (h != null) { h.SetSolid(true); h.MakeVulnerable(); }  // he will be there to be shot at
            if (yourWayTitle != null && title != null)
            {
                var wsz = new Vector2(1500, 1500f * yourWayTitle.height / yourWayTitle.width);
                // The refusal title replaces the texture and size on both title and echo. The glow
                // keeps its own.
                title.texture = titleEcho.texture = yourWayTitle;     // the refusal's own title
                title.rectTransform.sizeDelta = titleEcho.rectTransform.sizeDelta = wsz;
            }
            StartCoroutine(ShowTitle(0.5f, 3.6f, 1.4f));
            yield return SceneClock.Wait(5f);
            if (pin != null) pin.Release();                          // let go
            Plugin.Log.LogInfo("[rho] Herobrine let go");
            yield return SceneClock.Wait(1f);
            if (overlay != null) Destroy(overlay.gameObject);
            RhoScene.End();
        }
        IEnumerator SendAway(Herobrine h)
        {
            yield return SceneClock.Wait(0.5f);
            if (h != null) h.Away(3f);
        }

        IEnumerator Done()
        {
            yield return SceneClock.Wait(6f);
            if (overlay != null) Destroy(overlay.gameObject);
            RhoScene.End();
        }

        void OnDestroy()
        {
            // Audio is unpaused only while the scene still holds the world frozen. Struck and
            // Refuse unpause it themselves.
            if (RhoScene.Frozen) { AudioListener.pause = false; }  // never leave the world stopped
            if (pin != null) pin.Release();
            RhoScene.End();
            var h = EndDimension.Rage;
            if (h != null) h.SetSolid(true);
        }
    }
}
