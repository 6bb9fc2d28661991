using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    // A full-screen overlay with one line of text: it fades in, holds for the given time, runs the
    // next step, and fades out after the following scene change.
    public class HNRInterlude : MonoBehaviour
    {
        static HNRInterlude instance;
        static Texture2D tile, vignette, white;

        float started, hold;
        string line = "";
        float leftAt = -1f;
        System.Action then;
        bool gone;

        internal static bool Showing => instance != null;

        internal static void Show(string words, float seconds, Action next)
        {
            if (instance == null)
            {
                var host = new GameObject("HNRInterlude");
                UnityEngine.Object.DontDestroyOnLoad(host);
                instance = host.AddComponent<HNRInterlude>();
            }
            instance.line = words ?? "";
            // Times come from SceneClock. Calling Show again restarts the same overlay with new
            // text, time and step.
            instance.started = SceneClock.Now; instance.hold = seconds; instance.then = next;
            // Resetting gone and leftAt lets a reused overlay run its next step again.
            instance.leftAt = -1f; instance.gone = false;
            Plugin.Log.LogInfo($"[hnr] interlude: {words}");
        }

        void Start()
        {
            // the netherrack tile, repeated over the whole screen and slowly scrolling
            if (tile == null)
            {
                tile = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "netherrack.png"));
                if (tile != null) { tile.filterMode = FilterMode.Point; tile.wrapMode = TextureWrapMode.Repeat; }
            }
            // a radial vignette - transparent middle, dark corners - so the wash darkens toward the
            // screen's edges
            if (vignette == null)
            {
                const int n = 128;
                vignette = new Texture2D(n, n, TextureFormat.RGBA32, false);
                vignette.wrapMode = TextureWrapMode.Clamp;
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // u and v run from -1 to 1 across pixel centres, and alpha is 0.55·r². The
                    // middle of an edge is 0.55; a corner (r² near 2) clamps to 1.
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    px[y * n + x] = new Color(0f, 0f, 0f, Mathf.Clamp01((u * u + v * v) * 0.55f));
                }
                vignette.SetPixels(px);
                vignette.Apply(false);
            }
            // a plain white texture, tinted for the background plate
            if (white == null) { white = new Texture2D(1, 1); white.SetPixel(0, 0, Color.white); white.Apply(); }
            SceneManager.activeSceneChanged += Arrived;
        }

        void OnDestroy()
        {
            // Clearing instance lets the next Show build a fresh overlay.
            SceneManager.activeSceneChanged -= Arrived;
            if (instance == this) instance = null;
        }

        // once the next step has run, the scene change it brings starts the fade out
        void Arrived(Scene a, Scene b)
        {
            // A scene change counts only after the step has run; the fade out begins 0.25 s later.
            if (gone) leftAt = SceneClock.Now + 0.25f;
        }

        void Update()
        {
            // then is cleared before the call, so the step runs once even if it throws.
            if (!gone && SceneClock.Now - started >= hold) { gone = true; var next = then; then = null;
                try { next?.Invoke(); } catch (Exception e) { Plugin.Log.LogWarning($"[hnr] interlude: {e.Message}"); } }
            // The overlay is destroyed once the 0.4 s fade out ends, 0.65 s after the scene
            // change.
            if (leftAt > 0 && SceneClock.Now >= leftAt + 0.4f) Destroy(gameObject);
        }

        void OnGUI()
        {
            // above the death screen (-2000)
            GUI.depth = -3500;
            // While SceneClock is paused, nothing is drawn.
            if (SceneClock.Paused) return;
            if (Event.current.type != EventType.Repaint) return;
            // The fade in takes 0.35 s.
            float a = Mathf.Clamp01((SceneClock.Now - started) / 0.35f);
            if (leftAt > 0) a *= 1f - Mathf.Clamp01((SceneClock.Now - leftAt) / 0.4f);

            int scale = 1;
            while (Screen.width / (scale + 1) >= 320 && Screen.height / (scale + 1) >= 240) scale++;
            float W = (float)Screen.width / scale, H = (float)Screen.height / scale;
            Color keep = GUI.color; Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            // a black plate over the whole screen, then the darkened, scrolling tile, then the vignette;
            // everything carries the fade's alpha
            GUI.color = new Color(0f, 0f, 0f, a);
            GUI.DrawTexture(new Rect(0, 0, W, H), white);
            if (tile != null)
            {
                // At 6 px/s the shift cycles through 0–32, one tile height. The tile starts 32 px
                // above the top, so no gap shows.
                float shift = SceneClock.Now * 6f % 32f;
                GUI.color = new Color(0.24f, 0.24f, 0.24f, a);
                GUI.DrawTextureWithTexCoords(new Rect(0, -32 + shift, W, H + 32), tile, new Rect(0, 0, W / 32f, (H + 32) / 32f));
            }
            GUI.color = new Color(1, 1, 1, a);
            // The vignette extends 10% past each edge, so the darkest corners fall just off
            // screen.
            GUI.DrawTexture(new Rect(-W * 0.1f, -H * 0.1f, W * 1.2f, H * 1.2f), vignette);

            // the line in yellow, tilted and gently pulsing in size, centred on the screen
            float popScale = 1.8f * (1f + 0.06f * Mathf.Abs(Mathf.Sin(SceneClock.Now * Mathf.PI * 2f * 0.9f)));
            Vector2 pivot = new Vector2(W / 2f, H / 2f);
            // The text is rotated −12° and scaled around the screen centre.
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(new Vector3(pivot.x, pivot.y, 0f), Quaternion.Euler(0, 0, -12f), new Vector3(popScale, popScale, 1f));
            MCFont.Draw(line, -MCFont.Width(line) / 2f, -4, new Color(1f, 1f, 0.33f, a), true);

            GUI.matrix = old;
            GUI.color = keep;
        }
    }
}
