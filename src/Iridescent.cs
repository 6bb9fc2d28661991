using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The enchantment shimmer: a repeating cycle through rainbow colours, each blending into the next,
    /// and the glint texture scrolling over it.
    /// </summary>
    internal static class Iridescent
    {
        static readonly Color[] Palette =                       // red, gold, yellow, green, aqua, blue, light purple
        {
            MCAssets.Argb(0xFFFF5555), MCAssets.Argb(0xFFFFAA00), MCAssets.Argb(0xFFFFFF55),
            MCAssets.Argb(0xFF55FF55), MCAssets.Argb(0xFF55FFFF), MCAssets.Argb(0xFF5555FF), MCAssets.Argb(0xFFFF55FF),
        };
        /// <summary>
        /// Seven colours at 1.25 s each give one full cycle in 8.75 s.
        /// </summary>
        const float Each = 1.25f;                               // seconds per colour, so the whole cycle is 8.75s
        const float GlintSpan = 96f;                            // pixels covered by one repeat of the glint texture
        static Texture2D glint;
        static bool tried;

        /// <summary>
        /// A modulus that is never negative, so a negative offset still lands on a colour in the
        /// palette.
        /// </summary>
        static int Mod(int a, int m) { return ((a % m) + m) % m; }

        /// <summary>A frame’s colour in the cycle, <paramref name="offset"/> along it. <paramref name="pale"/>
        /// leans it toward white; <paramref name="alpha"/> is the colour's transparency.</summary>
        internal static Color Hue(float offset, float pale = 0f, float alpha = 1f)
        {
            // An offset of 1 is exactly one full cycle, so text placed at 0 and at 1 shows the
            // same colour.
            float f = Time.unscaledTime / Each + offset * Palette.Length;
            int i = Mathf.FloorToInt(f);
            Color c = Color.Lerp(Palette[Mod(i, Palette.Length)], Palette[Mod(i + 1, Palette.Length)], f - i);
            c = Color.Lerp(c, Color.white, Mathf.Clamp01(pale));
            c.a = alpha;
            return c;
        }

        /// <summary>glint.png ready to blend: white, with its brightness as the alpha, so the colour
        /// cycle shows through it.</summary>
        static Texture2D GlintTex
        {
            get
            {
                // Loading is tried only once; if glint.png is missing, every later call gets null
                // without reading the disk again.
                if (glint != null || tried) return glint;
                tried = true;
                var src = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "enchant", "glint.png"));
                if (src == null) return null;
                var px = src.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    // The brightest channel becomes the alpha, so black parts of the glint are
                    // fully clear.
                    byte a = (byte)Mathf.Max(px[i].r, Mathf.Max(px[i].g, px[i].b));
                    px[i] = new Color32(255, 255, 255, a);
                }
                glint = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Repeat,          // it scrolls forever
                    filterMode = FilterMode.Bilinear,
                    name = "hnr_iridescent_glint",
                };
                glint.SetPixels32(px);
                glint.Apply(false);
                return glint;
            }
        }

        /// <summary>The glint scrolled across <paramref name="r"/>, tinted with the cycle, at
        /// <paramref name="alpha"/>.</summary>
        internal static void Glint(Rect r, float alpha)
        {
            Texture2D tex = GlintTex;
            if (tex == null || r.width <= 0 || r.height <= 0) return;
            // Eight times real time in milliseconds; u wraps every 13.75 s and v every 3.75 s.
            double t = Time.unscaledTimeAsDouble * 1000.0 * 8.0;
            float u = (float)(t % 110000.0 / 110000.0);
            float v = (float)(t % 30000.0 / 30000.0);
            GUI.color = Hue(0f, 0.15f, alpha);
            // The texture offset comes from the rect's own position, so rects side by side show
            // one unbroken glint.
            GUI.DrawTextureWithTexCoords(r, tex, new Rect(u * 2f + r.x / GlintSpan, v * 2f + r.y / GlintSpan, r.width / GlintSpan, r.height / GlintSpan));
            GUI.color = Color.white;
        }

        /// <summary>src turned to greyscale, brightnesses rescaled to the image's own peak, alpha kept.
        /// Cached per original.</summary>
        internal static Texture2D Greyed(Texture2D src)
        {
            if (src == null) return null;
            Texture2D grey;
            if (greyed.TryGetValue(src, out grey)) return grey;
            var px = src.GetPixels32();
            // Starting at 1 keeps the divisor from being zero when every pixel is transparent or
            // black.
            float peak = 1f;
            foreach (var p in px)
                if (p.a > 0) peak = Mathf.Max(peak, (0.3f * p.r + 0.59f * p.g + 0.11f * p.b));
            for (int i = 0; i < px.Length; i++)
            {
                byte g = (byte)Mathf.Clamp(Mathf.RoundToInt((0.3f * px[i].r + 0.59f * px[i].g + 0.11f * px[i].b) * 255f / peak), 0, 255);
                px[i] = new Color32(g, g, g, px[i].a);
            }
            grey = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = src.name + "_greyed" };
            grey.SetPixels32(px);
            grey.Apply(false);
            // Keyed on the texture object, so each source is greyed once, and the copy is kept as
            // long as the cache lives.
            return greyed[src] = grey;
        }
        static readonly Dictionary<Texture2D, Texture2D> greyed = new Dictionary<Texture2D, Texture2D>();

        /// <summary>Text in the same shimmer at <paramref name="alpha"/>; <paramref name="offset"/> places
        /// this string on the cycle.</summary>
        internal static void Text(string s, float x, float y, float alpha, float offset)
            => MCFont.Draw(s, x, y, Hue(offset, 0f, alpha), true);
    }
}
