using System;
using UnityEngine;

namespace HerobrineNotRemoved {
    /// <summary> A screengrab of the room, held on screen over the scene behind it until told
    /// to go, either by dissolving or by the active scene changing. </summary>
    public class FrozenFrame : MonoBehaviour {
        /// <summary> Downscale factor of the held copy relative to the grab. </summary>
        private const int Down = 4;

        private Texture2D tex;
        private Color32[] px;
        private int[] order;
        private int cleared;
        private float dissolveFor;
        private float dissolveFrom = -1f;
        internal bool holdUntilScene;
        private float nextApply;

        /// <summary> Keeps a downscaled, fully opaque private copy of the grab. The caller owns the
        /// source texture and frees it. </summary>
        internal void Set(Texture2D shot, int down = Down) {
            down = Mathf.Max(1, down);
            int w = Mathf.Max(1, shot.width / down), h = Mathf.Max(1, shot.height / down);
            var src = shot.GetPixels32();
            px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    // Samples one source pixel per down×down block, nearest-neighbour; with down 4
                    // a 1920×1080 grab becomes 480×270 and reads src at (4x, 4y).
                    Color32 c = src[(y * down) * shot.width + x * down];
                    // Forced opaque so the frame fully hides the scene until Dissolve clears alpha
                    // pixel by pixel.
                    c.a = 255;
                    px[y * w + x] = c;
                }
            tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px);
            tex.Apply(false);
            // come off when the scene changes
            if (holdUntilScene) UnityEngine.SceneManagement.SceneManager.activeSceneChanged += Gone;
        }

        private void Start() {
            // Subscribes here too, because holdUntilScene may be set only after Set has run.
            if (holdUntilScene) UnityEngine.SceneManagement.SceneManager.activeSceneChanged += Gone;
        }

        private void Gone(UnityEngine.SceneManagement.Scene a, UnityEngine.SceneManagement.Scene b) {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= Gone;
            // The short delay keeps the frame up briefly over the newly active scene.
            Destroy(gameObject, 0.3f);
        }

        /// <summary> Reveals the scene it is hiding, in random pixel order over `seconds`. </summary>
        internal void Dissolve(float seconds) {
            dissolveFrom = SceneClock.Now;
            dissolveFor = Mathf.Max(0.1f, seconds);
            order = new int[px.Length];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            var rng = new System.Random();
            // Fisher–Yates shuffle: every pixel appears exactly once, so each clear step hides
            // nothing twice.
            for (int i = order.Length - 1; i > 0; i--) { int j = rng.Next(i + 1); (order[i], order[j]) = (order[j], order[i]); }
        }

        private void Update() {
            if (dissolveFrom < 0f || order == null) return;
            if (SceneClock.Now < nextApply) return;
            // Uploads to the texture at most every 0.04 s, about 25 times a second, instead of
            // every frame.
            nextApply = SceneClock.Now + 0.04f;
            float t = Mathf.Clamp01((SceneClock.Now - dissolveFrom) / dissolveFor);
            // Squaring t starts the dissolve slowly: halfway through, only a quarter of the pixels
            // are cleared.
            int goal = Mathf.Min(order.Length, (int)(order.Length * t * t));
            // cleared only grows, so pixels already made transparent are never revisited.
            while (cleared < goal) { px[order[cleared]].a = 0; cleared++; }
            tex.SetPixels32(px);
            tex.Apply(false);
        }

        private void OnGUI() {
            GUI.depth = -3200;
            // While paused the frame is not drawn at all.
            if (SceneClock.Paused) return;
            if (tex == null || Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), tex, ScaleMode.StretchToFill, true);
        }

        private void OnDestroy() {
            // Unsubscribes in case the object is destroyed before the scene changes.
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= Gone;
            if (tex != null) Destroy(tex);
        }
    }
}
