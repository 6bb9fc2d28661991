// Stand-in for UnityEngine's Texture, Texture2D, ImageConversion, TextureFormat, FilterMode and TextureWrapMode:
// textures keep real pixels (bottom row first, as the engine does), LoadImage decodes PNG/JPG through StbImageSharp
// and ReadPixels reads the active render target. Nothing is uploaded or drawn.
using System;
using StbImageSharp;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        R8 = 63,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    /// <summary>Base of every texture: its size, sampling settings and pixels (row 0 at the bottom).</summary>
    public class Texture : Object
    {
        internal int w, h;
        internal Color[] pixels = new Color[0];

        public int width { get { return w; } }
        public int height { get { return h; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        /// <summary>
        /// Always true in this stub, whereas in Unity it is false for textures imported without
        /// read access or made non-readable by Apply, and reading such a texture's pixels then
        /// throws.
        /// </summary>
        public bool isReadable { get { return true; } }

        /// <summary>Instantiate's copy: its own pixels.</summary>
        protected override Object CloneObject()
        {
            var t = (Texture)base.CloneObject();
            t.pixels = (Color[])pixels.Clone();
            return t;
        }

        internal void Allocate(int width, int height)
        {
            w = Math.Max(0, width);
            h = Math.Max(0, height);
            pixels = new Color[w * h];
        }

        /// <summary>The pixel at (x, y) with the texture's wrap mode applied.</summary>
        internal Color Texel(int x, int y)
        {
            if (w == 0 || h == 0) return new Color(0, 0, 0, 0);
            x = Wrap(x, w);
            y = Wrap(y, h);
            return pixels[y * w + x];
        }

        int Wrap(int i, int n)
        {
            if (wrapMode == TextureWrapMode.Clamp) return i < 0 ? 0 : i >= n ? n - 1 : i;
            if (wrapMode == TextureWrapMode.Mirror)
            {
                int p = ((i % (2 * n)) + 2 * n) % (2 * n);
                return p < n ? p : 2 * n - 1 - p;
            }
            return ((i % n) + n) % n;
        }

        /// <summary>Bilinear sample at normalized coordinates (u, v), v = 0 at the bottom.</summary>
        internal Color Sample(float u, float v)
        {
            if (w == 0 || h == 0) return new Color(0, 0, 0, 0);
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Texel(x0, y0), b = Texel(x0 + 1, y0), c = Texel(x0, y0 + 1), d = Texel(x0 + 1, y0 + 1);
            return Mix(Mix(a, b, tx), Mix(c, d, tx), ty);
        }

        internal static Color Mix(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>Copies another texture's pixels onto this one, resampled to this size.</summary>
        internal void CopyFrom(Texture src)
        {
            if (src == null) return;
            if (src.w == w && src.h == h) { Array.Copy(src.pixels, pixels, pixels.Length); return; }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = src.Sample((x + 0.5f) / w, (y + 0.5f) / h);
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D white, black;

        TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // mipChain and linear are ignored here: the texture has a single level and no
            // colour-space handling, whereas Unity allocates a mip chain when mipChain is true.
            format = textureFormat;
            // Its pixels are transparent black until written.
            Allocate(width, height);
        }

        public static Texture2D whiteTexture { get { if (white == null) white = Solid("UnityWhite", new Color(1, 1, 1, 1)); return white; } }
        public static Texture2D blackTexture { get { if (black == null) black = Solid("UnityBlack", new Color(0, 0, 0, 0)); return black; } }

        static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c;
            return t;
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped in this stub, unlike Unity, which clamps
            // or repeats them by the texture's wrap mode.
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            pixels[y * w + x] = Store(color);
        }

        public Color GetPixel(int x, int y) { return Texel(x, y); }

        public void SetPixels(Color[] colors) { SetPixels(0, 0, w, h, colors); }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                {
                    int px = x + i, py = y + j;
                    if (px < 0 || py < 0 || px >= w || py >= h) continue;
                    pixels[py * w + px] = Store(colors[j * blockWidth + i]);
                }
        }

        public Color[] GetPixels() { return GetPixels(0, 0, w, h); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    r[j * blockWidth + i] = Texel(x + i, y + j);
            return r;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < w * h) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = ToColor(colors[i]);
        }

        public Color32[] GetPixels32()
        {
            var r = new Color32[pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = ToColor32(pixels[i]);
            return r;
        }

        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            // Gives a copy of the pixel bytes, so changes to it do not reach the texture, unlike
            // Unity, whose array is a view onto the texture's own memory.
            return new NativeArray<T>(PixelBytes());
        }

        /// <summary>
        /// Apply does nothing here because writes already sit in the pixels, and
        /// makeNoLongerReadable is ignored; Unity uploads the pixels to the GPU and, when asked,
        /// frees the readable copy.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Reads a block of the active render target (the screen when none: nothing is drawn there).</summary>
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            Color black = Store(new Color(0, 0, 0, 1));
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    int x = sx + i, y = sy + j;
                    pixels[dy * w + dx] = rt != null && x >= 0 && y >= 0 && x < rt.w && y < rt.h ? Store(rt.pixels[y * rt.w + x]) : black;
                }
        }

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored in this stub, whereas in Unity true leaves the loaded
            // texture non-readable.
            if (data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            if (img == null) return false;
            bool png = data.Length > 8 && data[0] == 0x89 && data[1] == (byte)'P';
            format = png || img.SourceComp == ColorComponents.RedGreenBlueAlpha || img.SourceComp == ColorComponents.GreyAlpha
                ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            Allocate(img.Width, img.Height);
            // The image's first row is its top; the texture's is its bottom.
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int o = row + x * 4;
                    pixels[y * w + x] = new Color(img.Data[o] / 255f, img.Data[o + 1] / 255f, img.Data[o + 2] / 255f, img.Data[o + 3] / 255f);
                }
            }
            return true;
        }

        /// <summary>The pixels as the texture's format holds them (one byte per channel for 8-bit formats).</summary>
        byte[] PixelBytes()
        {
            bool rgb = format == TextureFormat.RGB24;
            var b = new byte[pixels.Length * (rgb ? 3 : 4)];
            for (int i = 0, o = 0; i < pixels.Length; i++)
            {
                Color32 c = ToColor32(pixels[i]);
                if (format == TextureFormat.ARGB32) { b[o++] = c.a; b[o++] = c.r; b[o++] = c.g; b[o++] = c.b; continue; }
                if (format == TextureFormat.BGRA32) { b[o++] = c.b; b[o++] = c.g; b[o++] = c.r; b[o++] = c.a; continue; }
                b[o++] = c.r; b[o++] = c.g; b[o++] = c.b;
                if (!rgb) b[o++] = c.a;
            }
            return b;
        }

        /// <summary>A colour as this texture's format keeps it: 8-bit formats round to 1/255 and RGB24 drops alpha.</summary>
        Color Store(Color c)
        {
            if (format == TextureFormat.RGBAHalf || format == TextureFormat.RGBAFloat || format == TextureFormat.RFloat
                || format == TextureFormat.RHalf || format == TextureFormat.RGHalf || format == TextureFormat.RGFloat)
                return c;
            Color r = ToColor(ToColor32(c));
            if (format == TextureFormat.RGB24 || format == TextureFormat.RGB565) r.a = 1f;
            return r;
        }

        internal static Color32 ToColor32(Color c)
        {
            return new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        }

        static byte B(float v)
        {
            return (byte)Math.Round((v < 0 ? 0 : v > 1 ? 1 : v) * 255f);
        }

        internal static Color ToColor(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return tex.LoadImage(data, false); }
    }
}

namespace Unity.Collections
{
    /// <summary>Stand-in for the engine's NativeArray: a managed copy of raw data viewed as T.</summary>
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;

        internal NativeArray(byte[] raw)
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
            items = new T[raw.Length / size];
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(new Span<byte>(raw, 0, items.Length * size)).CopyTo(items);
        }

        public void CopyTo(T[] array) { Array.Copy(items, array, items.Length); }
    }
}
