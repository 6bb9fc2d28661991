/*
 * Loads PNG textures from a fixed subfolder of the plugin's asset directory and draws them with
 * Unity's immediate-mode GUI. Sub-rectangles are given in top-down file pixel coordinates and
 * converted to the bottom-up UV rectangles that GUI.DrawTextureWithTexCoords expects. MCFont
 * builds on these helpers. Load reads the glyph sheet once and measures each glyph's width, and
 * Width, Draw and DrawOutlined then use those widths. Paint writes the same glyphs straight into a
 * caller's pixel array. Load must run before any text call, because every drawing path returns
 * early while the sheet texture is null.
 */
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Inventory/font textures loaded from the plugin's asset folder.
    // Drawn with upright coords (y down from the top).
    internal static class MCAssets
    {
        /// <summary>
        /// Created on first use and shared by every Fill call; each colour comes from tinting it
        /// through GUI.color, not from a new texture.
        /// </summary>
        static Texture2D white;

        internal static string Dir
        {
            get { return Path.Combine(Plugin.AssetDir, "miner", "mcinv"); }
        }

        internal static Texture2D Load(string name)
        {
            string path = Path.Combine(Dir, name);
            // A missing file logs a warning and returns null; every Blit overload and MCFont treat
            // a null texture as nothing to draw.
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("[mcinv] missing " + name);
                return null;
            }
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
            // Point filtering keeps pixel art sharp when scaled up, and clamping stops texels from
            // the opposite edge bleeding into border cells.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = Path.GetFileNameWithoutExtension(name);
            return tex;
        }

        internal static Texture2D White
        {
            get
            {
                // Unity's == also reports a destroyed texture as null, so in that case it would be
                // rebuilt here.
                if (white == null)
                {
                    white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    white.SetPixel(0, 0, Color.white);
                    white.Apply();
                }
                return white;
            }
        }

        // raw file coords: (0,0) is the file's top-left
        internal static void Blit(Texture2D tex, float x, float y, float u, float v, float w, float h)
        {
            if (tex == null) return;
            // File v counts rows from the top but UVs count from the bottom, so the UV rect starts
            // at 1 - (v+h)/height; for a 256px sheet with v=16 and h=8 that is 1 - 24/256 =
            // 0.90625, with UV height 8/256 = 0.03125.
            GUI.DrawTextureWithTexCoords(new Rect(x, y, w, h), tex,
                new Rect(u / tex.width, 1f - (v + h) / tex.height, w / tex.width, h / tex.height));
        }

        // a file-coords sub-rect stretched into an upright rect
        internal static void BlitScaled(Texture2D tex, float x, float y, float w, float h,
            float u, float v, float uw, float vh)
        {
            if (tex == null || w <= 0 || h <= 0) return;
            // Same flip as Blit, but the source size uw×vh and the destination size w×h differ, so
            // the sub-rect is stretched; a zero or negative destination size draws nothing.
            GUI.DrawTextureWithTexCoords(new Rect(x, y, w, h), tex,
                new Rect(u / tex.width, 1f - (v + vh) / tex.height, uw / tex.width, vh / tex.height));
        }

        internal static void Blit(Texture2D tex, float x, float y, float w, float h)
        {
            // Draws the whole texture stretched to the rect, with no sub-rect.
            if (tex != null) GUI.DrawTexture(new Rect(x, y, w, h), tex);
        }

        internal static void Fill(float x, float y, float w, float h, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(x, y, w, h), White);
            // Restoring the previous tint keeps later GUI calls from inheriting c.
            GUI.color = prev;
        }

        internal static Color Argb(uint c)
        {
            // Unpacks 0xAARRGGBB; for example 0x80FF0000 gives r=1, g=0, b=0, a=128/255≈0.502.
            return new Color(((c >> 16) & 0xFF) / 255f, ((c >> 8) & 0xFF) / 255f,
                (c & 0xFF) / 255f, ((c >> 24) & 0xFF) / 255f);
        }
    }

    // Bitmap font from ascii.png, a 16x16 grid of glyphs. Glyph widths are
    // measured from the texture itself.
    // Text draws in upright coords (y down).
    internal static class MCFont
    {
        /// <summary>
        /// Caches the strings for 0..999 so repeated count labels don't allocate each frame;
        /// numbers outside that range are converted on every call.
        /// </summary>
        static readonly string[] nums = new string[1000];
        internal static string Num(int n)
        {
            if (n < 0 || n >= nums.Length) return n.ToString();
            return nums[n] ?? (nums[n] = n.ToString());
        }
        static Texture2D tex;
        static Color32[] glyphs;
        static readonly int[] widths = new int[256];

        internal static void Load()
        {
            tex = MCAssets.Load("ascii.png");
            if (tex == null) return;
            // GetPixels32 runs bottom-up, so probe glyph row r at file
            // rows 16r..16r+15 counted from the top.
            Color32[] px = tex.GetPixels32();
            int W = tex.width, H = tex.height;
            // Cell size is a sixteenth of the sheet width, so a 128px sheet has 8px cells.
            int s = W / 16;
            for (int code = 0; code < 256; code++)
            {
                int gx = (code % 16) * s, gy = (code / 16) * s;
                // For each column the inner loop stops at the first opaque pixel, so max ends as
                // the rightmost column holding any ink; ink in columns 0..4 gives width 5, and an
                // empty cell gives 0.
                int max = -1;
                for (int x = 0; x < s; x++)
                    for (int y = 0; y < s; y++)
                        if (px[(H - 1 - (gy + y)) * W + gx + x].a > 0)
                        { if (x > max) max = x; break; }
                widths[code] = max + 1;
            }
        }

        static int Code(char ch)
        {
            // Characters below space, DEL and anything past 255 all use the '?' cell, so widths
            // and drawing stay consistent.
            return (ch >= 256 || ch < ' ' || ch == 127) ? '?' : ch;
        }

        // space is 4px, else width+1.
        internal static int Advance(char ch)
        {
            if (ch == ' ') return 4;
            return widths[Code(ch)] + 1;
        }

        internal static int Width(string s)
        {
            int w = 0;
            // A null string measures 0; the sum uses the same advances as DrawRaw and Paint, so it
            // matches what is drawn.
            if (s != null)
                foreach (char c in s) w += Advance(c);
            return w;
        }

        internal static void Draw(string s, float x, float y, Color color, bool shadow)
        {
            if (string.IsNullOrEmpty(s) || tex == null) return;
            // The shadow is drawn first, one pixel right and down at a quarter of the colour, so
            // the main pass covers it.
            if (shadow)
                DrawRaw(s, x + 1, y + 1,
                    new Color(color.r * 0.25f, color.g * 0.25f, color.b * 0.25f, color.a));
            DrawRaw(s, x, y, color);
        }

        // black silhouette 1px all around, colour on top
        internal static void DrawOutlined(string s, float x, float y, Color color)
        {
            if (string.IsNullOrEmpty(s) || tex == null) return;
            Color black = new Color(0f, 0f, 0f, color.a);
            // Eight offset passes, plus the final one, draw the string nine times in all.
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if (dx != 0 || dy != 0) DrawRaw(s, x + dx, y + dy, black);
            DrawRaw(s, x, y, color);
        }

        // software text into a pixel buffer (y down)
        internal static void Paint(Color32[] dst, int dw, int dh, string s, int x, int y, Color32 color)
        {
            if (string.IsNullOrEmpty(s) || tex == null) return;
            // The sheet's pixels are read once and cached for later Paint calls.
            if (glyphs == null) glyphs = tex.GetPixels32();
            int W = tex.width, H = tex.height, size = W / 16;
            // Samples an 8×8 logical glyph at every scale-th source pixel; a 256px sheet has 16px
            // cells, so every second pixel is read and output stays 8×8.
            int scale = Mathf.Max(1, size / 8);             // 8px glyph cell
            foreach (char ch in s)
            {
                if (ch != ' ')
                {
                    int code = Code(ch);
                    int gx = (code % 16) * size, gy = (code / 16) * size;
                    for (int r = 0; r < 8; r++)
                        for (int col = 0; col < 8; col++)
                        {
                            // Flips rows as in Load: file row gy + r·scale from the top is row
                            // H-1-(gy + r·scale) in the bottom-up array.
                            if (glyphs[(H - 1 - (gy + r * scale)) * W + gx + col * scale].a == 0) continue;
                            int px = x + col, py = y + r;
                            // Each pixel is clipped to the dw×dh buffer on its own, so glyphs that
                            // are partly off the edge still draw their visible part.
                            if (px < 0 || py < 0 || px >= dw || py >= dh) continue;
                            dst[py * dw + px] = color;
                        }
                }
                x += Advance(ch);
            }
        }

        static void DrawRaw(string s, float x, float y, Color color)
        {
            Color prev = GUI.color;
            GUI.color = color;
            int size = tex.width / 16;                          // 16 columns
            foreach (char ch in s)
            {
                if (ch != ' ')
                {
                    int code = Code(ch);
                    // The source is the 8×8 block at the top-left of the glyph's cell, drawn at
                    // 8×8 screen pixels.
                    MCAssets.Blit(tex, x, y, (code % 16) * size, (code / 16) * size, 8, 8);
                }
                x += Advance(ch);
            }
            GUI.color = prev;
        }
    }
}
