/*
 * Turns a game computer's screen into a replacement picture that can be swapped in and out. A
 * screenshot handed to AssembleFrom before Start is scaled, and its pixels in the text colour
 * become single-pixel motes. Each frame, Update calls Assemble to fade the rest of the screenshot
 * to a flat background while the motes fly to their places. Once AssembleFor has passed and the
 * TrollyDisk.Frames coroutine has delivered the frames, Update loops them and starts the song. The
 * pictures go to both a copied screen material and a UI overlay, and OnDestroy puts the original
 * materials back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    // Takes over a computer's screen: the pixels of its text colour travel into place to form the new
    // picture, then the animation loops with a song until the component is removed.
    public class TrolledPC : MonoBehaviour
    {
        OS_Computer_Interface ci;
        OS_Manager os;
        Renderer screen;
        /// <summary>
        /// Stays -1 when no screen material is found; it then appears only in the Start log.
        /// </summary>
        int slot = -1;
        string prop;
        /// <summary>
        /// The renderer's original material array, put back on the renderer in OnDestroy.
        /// </summary>
        Material[] before;
        Material mat;
        RawImage over;
        AudioSource song;
        Texture2D[] frames;
        float animFrom;
        /// <summary>
        /// Starts at -1 so the first frame index always differs and gets shown.
        /// </summary>
        int shown = -1;

        /// <summary>
        /// Lower bound only: the gathering goes on past this until frames exist. The longest mote
        /// delay (1.7 s) plus Travel (1.25 s) gives 2.95 s, so every mote lands before it ends.
        /// </summary>
        internal const float AssembleFor = 3f;
        internal const float Travel = 1.25f;
        internal const float FadeFor = 2.2f;
        /// <summary>
        /// Caps the per-frame mote loop and the size of the six mote arrays.
        /// </summary>
        const int MaxMotes = 30000;

        Color32[] shotIn;
        int shotW, shotH;
        bool assembling;
        float asmFrom;
        Texture2D asmTex;
        Color32[] asmShot, asmBuf;
        Color32 asmInk, asmFlat;
        int asmW, asmH;
        int motes;
        float[] mx0, my0, mx1, my1, mDelay, mBend;

        /// <summary>
        /// Only takes effect if called before Start, since Start checks assembling only once. The
        /// shot is read row-major, with each row shotW pixels wide.
        /// </summary>
        internal void AssembleFrom(Color32[] shot, int w, int h)
        {
            shotIn = shot;
            shotW = w;
            shotH = h;
            assembling = true;
        }

        void BeginAssembling(Color ink, float aspect)
        {
            // Either failure clears assembling, so Update goes straight to the animation and no
            // assembly texture is ever made.
            if (shotIn == null || !TrollyDisk.Layout(aspect, out int w, out int h, out int textFrom, out int textTo))
            {
                assembling = false;
                return;
            }
            asmW = w;
            asmH = h;
            asmInk = ink;
            asmFlat = TrollyDisk.Flat(os.desktopBackground, w, h);
            asmShot = new Color32[w * h];

            // the screenshot scaled to the picture's size
            var scaled = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // Nearest-neighbour scaling: with shotH 1080 and h 240, row 100 reads source row
                // 450. Min keeps the index inside the shot.
                int sy = Mathf.Min(shotH - 1, y * shotH / h);
                for (int x = 0; x < w; x++)
                    scaled[y * w + x] = shotIn[sy * shotW + Mathf.Min(shotW - 1, x * shotW / w)];
            }
            shotIn = null;

            // the text colour as drawn, or as its linear value, whichever the screenshot holds more of
            Color32 plain = ink;
            Color32 linear = ink.linear;
            int nearPlain = 0, nearLinear = 0;
            for (int i = 0; i < scaled.Length; i++)
            {
                if (Near(scaled[i], plain)) nearPlain++;
                if (Near(scaled[i], linear)) nearLinear++;
            }
            // A tie keeps the colour as drawn.
            Color32 match = nearLinear > nearPlain ? linear : plain;

            var inked = new List<int>();
            for (int i = 0; i < scaled.Length; i++)
            {
                // Ink pixels are blanked to the flat background, so the ink seems to leave its
                // spot as the motes depart.
                if (Near(scaled[i], match)) { inked.Add(i); asmShot[i] = asmFlat; }
                else asmShot[i] = scaled[i];
            }

            int[] places = TrollyDisk.Lines(w, textFrom, textTo);
            if (places.Length == 0)
            {
                assembling = false;
                return;
            }
            var rng = new System.Random();
            // Shuffling decides which source pixel flies to which place, so the text fills in
            // scattered order.
            Shuffle(places, rng);
            int n = inked.Count;
            // With 500 ink pixels and 2000 places there are 2000 motes, and each ink pixel (m % n)
            // sends four. With 40000 ink pixels the count is capped at 30000 and sources are drawn
            // at random. With no ink, sources are random pixels anywhere.
            motes = Mathf.Clamp(Mathf.Max(n, places.Length), 1, MaxMotes);
            mx0 = new float[motes];
            my0 = new float[motes];
            mx1 = new float[motes];
            my1 = new float[motes];
            mDelay = new float[motes];
            mBend = new float[motes];
            for (int m = 0; m < motes; m++)
            {
                int from = n > 0 ? inked[n > motes ? rng.Next(n) : m % n] : rng.Next(w * h);
                int to = places[m % places.Length];
                mx0[m] = from % w;
                my0[m] = from / w;
                mx1[m] = to % w;
                my1[m] = to / w;
                mDelay[m] = (float)rng.NextDouble() * 1.7f;
                // Sideways swing of up to 18 pixels either way at mid-journey.
                mBend[m] = ((float)rng.NextDouble() * 2f - 1f) * 18f;
            }
            asmBuf = new Color32[w * h];
            asmTex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = "HNR_Trolled_Assembling",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            asmFrom = Time.time;
            Plugin.Log.LogInfo(string.Format("[trolly] its screen's pixels drawn together: {0} of its colour, {1} places, {2} on their way", n, places.Length, motes));
        }

        /// <summary>
        /// Sum of the RGB differences, alpha ignored: (200,200,200) against white gives 165, so it
        /// is not near.
        /// </summary>
        static bool Near(Color32 p, Color32 k) =>
            Mathf.Abs(p.r - k.r) + Mathf.Abs(p.g - k.g) + Mathf.Abs(p.b - k.b) < 90;

        /// <summary>
        /// Fisher–Yates shuffle in place.
        /// </summary>
        static void Shuffle(int[] a, System.Random rng)
        {
            for (int i = a.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int t = a[i];
                a[i] = a[j];
                a[j] = t;
            }
        }

        // one step of the gathering; false once it is over and the frames are ready
        bool Assemble()
        {
            // Null when assembly never began or has already been torn down.
            if (asmTex == null) return false;
            float t = Time.time - asmFrom;
            // After AssembleFor, if frames are still missing, this keeps redrawing the finished
            // state: the fade is complete and every mote is at its place.
            if (t >= AssembleFor && frames != null)
            {
                Destroy(asmTex);
                asmTex = null;
                asmBuf = asmShot = null;
                mBend = null;
                mx0 = my0 = mx1 = my1 = mDelay = null;
                return false;
            }

            // the old screen fades into the plain background
            float fade = Mathf.Clamp01(t / FadeFor);
            // Smoothstep. At t = 1.1 s the fade is 0.5, so gone is 128 and keep is 127.
            fade = fade * fade * (3f - 2f * fade);
            int gone = Mathf.RoundToInt(fade * 255f);
            int keep = 255 - gone;
            Color32 flat = asmFlat;
            for (int k = 0; k < asmBuf.Length; k++)
            {
                Color32 s = asmShot[k];
                // Integer blend out of 255, always opaque.
                asmBuf[k] = new Color32((byte)((s.r * keep + flat.r * gone) / 255), (byte)((s.g * keep + flat.g * gone) / 255),
                    (byte)((s.b * keep + flat.b * gone) / 255), 255);
            }

            // while the motes travel along a bent path to their places
            Color32 ink = asmInk;
            int w = asmW, h = asmH;
            for (int m = 0; m < motes; m++)
            {
                // Before its delay a mote has p = 0 and sits on its source pixel.
                float p = Mathf.Clamp01((t - mDelay[m]) / Travel);
                // Cubic ease-in-out: at p = 0.25 it has covered 0.0625 of the way.
                float eased = p < 0.5f ? 4f * p * p * p : 1f - Mathf.Pow(-2f * p + 2f, 3f) / 2f;
                float dx = mx1[m] - mx0[m];
                float dy = my1[m] - my0[m];
                // The 0.001 prevents division by zero when source and place coincide.
                float len = Mathf.Sqrt(dx * dx + dy * dy) + 0.001f;
                // Sin is zero at both ends, so the bend never moves the start or end point. The
                // offset runs along the perpendicular (-dy, dx)/len.
                float bend = Mathf.Sin(p * Mathf.PI) * mBend[m];
                int x = (int)(mx0[m] + dx * eased - dy / len * bend);
                int y = (int)(my0[m] + dy * eased + dx / len * bend);
                // Each mote is one pixel; where motes overlap, the later index wins.
                if (x >= 0 && x < w && y >= 0 && y < h) asmBuf[y * w + x] = ink;
            }
            asmTex.SetPixels32(asmBuf);
            asmTex.Apply(false);
            Show(asmTex);
            return true;
        }

        void Show(Texture2D t)
        {
            // Both targets are optional; the overlay is tinted white so the texture shows
            // uncoloured.
            if (mat != null) mat.SetTexture(prop, t);
            if (over != null)
            {
                over.texture = t;
                over.color = Color.white;
            }
        }

        void Start()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            ci = GetComponent<OS_Computer_Interface>();
            os = ci != null ? ci.GetComputer() : null;
            if (ci == null || os == null)
            {
                // Removing the component runs OnDestroy, which has nothing to restore yet.
                Destroy(this);
                return;
            }
            Canvas canvas = os.canvas;
            Color ink = TrollyDisk.Ink(canvas != null ? canvas.rootCanvas.transform : os.transform);
            RenderTexture rt = os.renderTexture;
            // Falls back to 4:3 when there is no render texture or its height is zero.
            float aspect = rt != null && rt.height > 0 ? (float)rt.width / rt.height : 4f / 3f;
            if (assembling)
            {
                BeginAssembling(ink, aspect);
                // One step now gives asmTex content before it is first shown.
                if (assembling) Assemble();
            }
            long assembledIn = watch.ElapsedMilliseconds;
            FindScreen();
            MakeOverlay();
            // Needed here because mat and over were still null during the first Assemble call.
            if (asmTex != null) Show(asmTex);

            var go = new GameObject("HNR_TrolledSong");
            go.transform.SetParent(transform, false);
            song = go.AddComponent<AudioSource>();
            // No clip is set yet; Update assigns TrollyDisk.Song after assembly finishes.
            song.loop = true;
            song.playOnAwake = false;
            song.spatialBlend = 1f;
            song.rolloffMode = AudioRolloffMode.Logarithmic;
            song.minDistance = 3f;
            song.maxDistance = 40f;
            song.dopplerLevel = 0f;
            song.volume = 0.4f;
            if (AudioManager.instance != null) song.outputAudioMixerGroup = AudioManager.instance.gameMixer;

            StartCoroutine(FramesLater(ink, aspect));
            Plugin.Log.LogInfo(string.Format("[trolly] computer {0} trolled in {1} ms (assembling {2} ms): screen {3}, desktop {4}",
                TrollyDisk.KeyOf(ci), watch.ElapsedMilliseconds, assembledIn,
                screen != null ? screen.name + "[" + slot + "]" : "none found",
                os.desktopBackground != null ? os.desktopBackground.type + " " + os.desktopBackground.sprite?.name : "none"));
        }

        IEnumerator FramesLater(Color ink, float aspect)
        {
            yield return null;
            // The callback fills frames, which Assemble waits for before ending.
            yield return TrollyDisk.Frames(os.desktopBackground, ink, aspect, f => frames = f);
        }

        // the renderer and material slot showing the computer's render texture, given a material of its own
        void FindScreen()
        {
            RenderTexture rt = os.renderTexture;
            // Searching from the parent also reaches screen renderers that are siblings of the
            // interface.
            Transform root = ci.transform.parent != null ? ci.transform.parent : ci.transform;
            if (rt == null) return;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    foreach (string name in m.GetTexturePropertyNames())
                    {
                        // Matches by reference to the computer's own render texture.
                        if (m.GetTexture(name) != rt) continue;
                        screen = r;
                        slot = i;
                        prop = name;
                        before = mats;
                        // A copy, so other renderers sharing the original material are unaffected.
                        // Only slot i is swapped, and the search stops at the first match.
                        mat = new Material(m) { name = "MAT_HNR_Trolled" };
                        Material[] swapped = (Material[])mats.Clone();
                        swapped[i] = mat;
                        r.sharedMaterials = swapped;
                        return;
                    }
                }
            }
            // Reached only when nothing matched; every material is listed for the warning.
            var seen = new List<string>();
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null)
                        seen.Add(r.name + ":" + m.name + "(" + (m.mainTexture != null ? m.mainTexture.name : "-") + ")");
            Plugin.Log.LogWarning("[trolly] no screen showing " + rt.name + " under " + root.name + ": " + string.Join(", ", seen));
        }

        // a full-screen image over the computer's own UI, black until the first picture is shown
        void MakeOverlay()
        {
            Canvas canvas = os.canvas;
            if (canvas == null) return;
            var go = new GameObject("HNR_Trolled", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(canvas.rootCanvas.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            // Being the last sibling draws it above the computer's UI.
            rect.SetAsLastSibling();
            over = go.AddComponent<RawImage>();
            over.color = Color.black;
            // As a raycast target it catches clicks meant for the UI beneath.
            over.raycastTarget = true;
        }

        void OnEnable()
        {
            // On the first enable, song is still null because Start has not run; later enables
            // resume the loop.
            if (!assembling && song != null && song.clip != null && !song.isPlaying) song.Play();
        }

        void Update()
        {
            // When Assemble returns false, animFrom resets so the loop starts at frame 0.
            if (assembling && !Assemble())
            {
                assembling = false;
                animFrom = Time.time;
                shown = -1;
            }
            if (!assembling)
            {
                // The song starts once, as soon as assembly is over and the clip is loaded.
                if (song != null && song.clip == null && TrollyDisk.Song != null)
                {
                    song.clip = TrollyDisk.Song;
                    song.Play();
                }
                if (frames != null)
                {
                    // With 0.5 s frames and 4 frames, 2.5 s after the switch gives 5 % 4, which is
                    // frame 1.
                    int frame = (int)((Time.time - animFrom) / TrollyDisk.FrameSeconds) % frames.Length;
                    // A null frame is skipped, so the previous picture stays up.
                    if (frame != shown && frames[frame] != null)
                    {
                        shown = frame;
                        Show(frames[frame]);
                    }
                }
            }
            if (OS_Manager.inUse && OS_Manager.activeComputer == os)
            {
                // Raised again whenever other UI has been added above it since.
                if (over != null && over.transform.GetSiblingIndex() != over.transform.parent.childCount - 1)
                    over.transform.SetAsLastSibling();

                // the overlay hides the exit button: leave on Escape or Back unless the game already does
                Selectable exit = os.exitButton;
                UI_CloseButtonOnBack closer = exit != null ? exit.GetComponent<UI_CloseButtonOnBack>() : null;
                // The game's own back-closing counts only when the exit button is interactable and
                // its closer is enabled.
                bool gameCloses = exit != null && exit.IsInteractable() && closer != null && closer.enabled;
                if (!gameCloses)
                {
                    if (Input.GetKeyDown(KeyCode.Escape) || InputManager.GetButton("UIBackButton").Down)
                        ci.DeactivateComputer();
                }
            }
        }

        void OnDestroy()
        {
            // Restores the original array, so the copied material is detached before it is
            // destroyed.
            if (screen != null && before != null) screen.sharedMaterials = before;
            if (mat != null) Destroy(mat);
            if (asmTex != null) Destroy(asmTex);
            if (over != null) Destroy(over.gameObject);
            if (song != null) Destroy(song.gameObject);
        }
    }
}
