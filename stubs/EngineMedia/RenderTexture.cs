// Stand-in for UnityEngine's RenderTexture (+ RenderTextureFormat, RenderTextureReadWrite, ColorSpace), Graphics
// and ScreenCapture: render targets keep real pixels, Blit/CopyTexture copy them, ReadPixels reads the active one.
// Nothing is rendered: the screen reads back black.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Render textures hold a CPU pixel array. Blit resamples the source once per destination
    /// pixel, picking one texel under point filtering and calling Sample otherwise. The created
    /// flag only follows Create, Release and the temporary calls.
    /// </summary>
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        ARGBFloat = 11,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1,
    }

    public class RenderTexture : Texture
    {
        bool created;

        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; private set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            Allocate(width, height);
            this.format = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format;
            sRGB = readWrite == RenderTextureReadWrite.sRGB
                || (readWrite == RenderTextureReadWrite.Default && QualitySettings.activeColorSpace == ColorSpace.Linear);
            wrapMode = TextureWrapMode.Clamp;
        }

        public bool IsCreated() { return created; }

        public bool Create() { created = true; return true; }

        public void Release() { created = false; }

        internal void Touch() { created = true; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // Always a new texture in this stub, while Unity may hand back a pooled one that was
            // released earlier.
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite);
            rt.created = true;
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            temp.created = false;
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            Blit(source, dest, new Vector2(1, 1), new Vector2(0, 0));
        }

        /// <summary>Copies source onto dest (or the screen when dest is null), sampling source at uv * scale + offset.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // A null dest does nothing here, unlike Unity, which draws to the screen.
            if (dest == null || source == null) return;
            dest.Touch();
            int w = dest.w, h = dest.h;
            var tmp = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * scale.x + offset.x, v = (y + 0.5f) / h * scale.y + offset.y;
                    tmp[y * w + x] = source.filterMode == FilterMode.Point
                        ? source.Texel((int)Math.Floor(u * source.w), (int)Math.Floor(v * source.h))
                        : source.Sample(u, v);
                }
            dest.pixels = tmp;
            // Blit leaves dest as the active render target.
            RenderTexture.active = dest;
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src == null || dst == null) return;
            if (src.w != dst.w || src.h != dst.h) throw new ArgumentException("CopyTexture: source and destination sizes differ");
            Array.Copy(src.pixels, dst.pixels, src.pixels.Length);
        }
    }

    public static class ScreenCapture
    {
        /// <summary>The screen as a texture: nothing is drawn here, so it is black.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            var black = new Color[t.width * t.height];
            for (int i = 0; i < black.Length; i++) black[i] = new Color(0, 0, 0, 1);
            t.SetPixels(black);
            return t;
        }
    }
}
