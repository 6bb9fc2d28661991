/*
 * Draws a brief full-screen portal flash with immediate-mode GUI. Show() creates one persistent
 * PortalExit on first use, loads the default strip once and records the start time, while
 * Show(file) does the same and then swaps in a cached strip. OnGUI draws only during the half
 * second after that time, cycling frames and shrinking as it fades.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // a short portal animation laid over the whole screen, fading out as it shrinks back
    public class PortalExit : MonoBehaviour
    {
        private const float Seconds = 0.5f;
        private const float Strength = 0.75f;

        private static PortalExit instance;
        private static Texture2D strip;
        private static readonly Dictionary<string, Texture2D> strips = new Dictionary<string, Texture2D>();

        private Texture2D shown;
        /// <summary>
        /// Starting far in the past makes t at least 20, so nothing draws until Show runs.
        /// </summary>
        private float at = -10f;

        private void Awake()
        {
            useGUILayout = false;
        }

        // the flash with another vertical strip of frames in place of the portal's
        internal static void Show(string file)
        {
            Show();
            if (string.IsNullOrEmpty(file)) return;
            Texture2D tex;
            if (!strips.TryGetValue(file, out tex))
            {
                tex = MinerPickaxe.Load(file);
                if (tex != null)
                {
                    tex.filterMode = FilterMode.Point;
                    tex.wrapMode = TextureWrapMode.Repeat;
                }
                // A file that failed to load is cached as null, so it is not read again and the
                // default strip stays.
                strips[file] = tex;
            }
            if (tex != null) instance.shown = tex;
        }

        internal static void Show()
        {
            if (instance == null)
            {
                GameObject go = new GameObject("PearlPortalExit");
                // Surviving scene loads keeps the static instance valid.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<PortalExit>();
            }
            if (strip == null)
            {
                strip = MinerPickaxe.Load(Path.Combine(EnderPearl.Dir, "portal.png"));
                if (strip != null)
                {
                    strip.filterMode = FilterMode.Point;
                    strip.wrapMode = TextureWrapMode.Repeat;
                }
            }
            // Unscaled time keeps the flash running while the game is paused or slowed.
            instance.at = Time.unscaledTime;
            instance.shown = strip;
        }

        private void OnGUI()
        {
            float t = (Time.unscaledTime - at) / Seconds;
            Texture2D tex = shown;
            if (tex == null || t < 0f || t >= 1f || Event.current.type != EventType.Repaint) return;

            GUI.depth = -900;
            float fade = 1f - t;
            // Smoothstep of the linear fade: at t = 0.25, fade 0.75 becomes 0.75 × 0.75 × 1.5 ≈
            // 0.84.
            fade *= fade * (3f - 2f * fade);

            // the strip holds square frames stacked top to bottom
            int frames = Mathf.Max(1, tex.height / Mathf.Max(1, tex.width));
            int frame = (int)(Time.unscaledTime * 20f) % frames;
            float grow = 1f + 0.12f * fade;
            float w = Screen.width * grow;
            float h = Screen.height * grow;
            // UV y runs upward, so frame 0 is the top slice: with 8 frames it spans 0.875 to 1.
            Rect uv = new Rect(0f, 1f - (frame + 1f) / frames, 1f, 1f / frames);

            Color old = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, Strength * fade);
            GUI.DrawTextureWithTexCoords(new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h), tex, uv, true);
            GUI.color = old;
        }
    }
}
