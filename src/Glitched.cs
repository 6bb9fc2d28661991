using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>Items whose icons are drawn torn. Each icon's torn versions are made once
    /// and cached. Nothing here changes the item itself, only how its icon is drawn.</summary>
    internal static class Glitched
    {
        internal const string Tag = "hnr_glitched";

        /// <summary>How many torn versions of an icon are kept.</summary>
        const int Takes = 6;

        internal static bool Is(Item it) => it != null && it.HasTag(Tag);

        /// <summary>Tags an item as glitched, and binds it the way an ender chest is bound.</summary>
        internal static Item Mark(Item it)
        {
            if (it == null || Is(it)) return it;
            // Adds to a fresh copy of the tag list, so the list the item held before is left as it
            // was; a null list becomes an empty one.
            it.itemTags = new List<string>(it.itemTags ?? new List<string>());
            EnderChest.Bind(it);
            it.itemTags.Add(Tag);
            return it;
        }

        /// <summary>The colour that goes with glitched items.</summary>
        internal static readonly Color Colour = MCAssets.Argb(0xFFAA00AAu);

        static readonly Dictionary<Texture2D, Texture2D[]> torn = new Dictionary<Texture2D, Texture2D[]>();

        /// <summary>Draws one hotbar or inventory icon. Glitched items mostly show one of their
        /// torn versions, picked anew each beat.</summary>
        internal static void Icon(Texture2D icon, Item it, float x, float y)
        {
            if (icon == null) return;
            // Torn gives null for an icon whose torn versions could not be made, so such an icon
            // falls back to the clean path below.
            var set = Is(it) ? Torn(icon) : null;
            if (set == null)
            {
                // Clean items take the faithful FilterMode.Point icon path.
                MCAssets.Blit(icon, x, y, 16f, 16f);
                return;
            }
            // Twenty beats a second; the beat and the slot pick the version.
            uint h = Hash((int)(Time.unscaledTime * 20f), (int)x * 73 + (int)y * 19);
            // One beat in five shows the clean icon, the rest a torn one.
            MCAssets.Blit(h % 5 == 0 ? icon : set[(int)((h >> 3) % (uint)set.Length)], x, y, 16f, 16f);
        }

        static Texture2D[] Torn(Texture2D icon)
        {
            // A null entry counts as found, so an icon that failed once is never tried again.
            if (torn.TryGetValue(icon, out var done)) return done;
            torn[icon] = null;        // claim it: if this fails, the icon is clean from here on
            Texture2D[] set = null;
            try
            {
                var src = Pixels(icon);
                if (src != null)
                {
                    set = new Texture2D[Takes];
                    // Seeded from the icon itself, so its six takes depend only on the icon and
                    // not on when it was first drawn.
                    var rnd = new System.Random(icon.GetInstanceID());
                    for (int n = 0; n < Takes; n++)
                    {
                        var t = new Texture2D(icon.width, icon.height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "hnr_glitched_" + icon.name + "_" + n };
                        t.SetPixels32(Corrupt(src, icon.width, icon.height, rnd));
                        t.Apply(false, true);     // read/write off, mipmaps off: it only ever draws 16x16
                        set[n] = t;
                    }
                    torn[icon] = set;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[glitched] " + icon.name + ": " + e.Message); }
            return set;
        }

        /// <summary>The icon's pixels. GetPixels32 needs a readable texture, so a non-readable
        /// icon is blitted into a readable copy first.</summary>
        static Color32[] Pixels(Texture2D icon)
        {
            if (icon.isReadable) return icon.GetPixels32();
            var rt = RenderTexture.GetTemporary(icon.width, icon.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var was = RenderTexture.active;
            try
            {
                Graphics.Blit(icon, rt);
                RenderTexture.active = rt;
                var copy = new Texture2D(icon.width, icon.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, icon.width, icon.height), 0, 0);
                copy.Apply();
                var px = copy.GetPixels32();
                UnityEngine.Object.Destroy(copy);
                return px;
            }
            finally { RenderTexture.active = was; RenderTexture.ReleaseTemporary(rt); }
        }

        /// <summary>One torn version: a few blocks copied over other blocks, some rows shifted
        /// sideways, and a few pixels dragged downward. Only rearrangement, so no colour of
        /// the item is made up.</summary>
        static Color32[] Corrupt(Color32[] src, int w, int h, System.Random rnd)
        {
            var p = (Color32[])src.Clone();
            // Blocks are a quarter of each side, so a 16x16 icon splits into a 4x4 grid of 4x4
            // blocks.
            int bw = Mathf.Max(1, w / 4), bh = Mathf.Max(1, h / 4);
            // At 32 pixels wide this is 2, so shifts and drags move whole visible pixels.
            int seg = Mathf.Max(1, w / 16);     // the size of one pixel at 16x16
            var blk = new Color32[bw * bh];
            for (int b = 0; b < 5; b++)
            {
                int ox = rnd.Next(4) * bw, oy = rnd.Next(4) * bh;
                int dx = rnd.Next(4) * bw, dy = rnd.Next(4) * bh;
                double how = rnd.NextDouble();
                // The whole block is read before any of it is written, because source and target
                // may overlap.
                for (int j = 0; j < bh; j++)
                    for (int i = 0; i < bw; i++)
                        blk[j * bw + i] = p[(oy + j) * w + ox + i];
                for (int j = 0; j < bh; j++)
                    for (int i = 0; i < bw; i++)
                    {
                        // A non-square block cannot be turned, so between 0.25 and 0.5 it is
                        // copied as it is.
                        int i0 = i, j0 = j;
                        // the same block, copied on as it is, mirrored or turned
                        if (how < 0.25) i0 = bw - 1 - i;                            // mirrored
                        else if (how < 0.5 && bw == bh) { i0 = j; j0 = i; }         // turned a quarter
                        p[(dy + j) * w + dx + i] = blk[j0 * bw + i0];
                    }
            }
            var line = new Color32[w];
            for (int b = 0; b < 4; b++)
            {
                int y = rnd.Next(h), rows = rnd.Next(1, 4) * seg;
                int[] oo = { -5, -4, -3, 3, 4, 5 };
                int off = oo[rnd.Next(oo.Length)] * seg;
                for (int j = y; j < Mathf.Min(h, y + rows); j++)
                {
                    // The row is held aside first, so the shift never reads a pixel it has already
                    // moved.
                    for (int i = 0; i < w; i++) line[i] = p[j * w + i];
                    // The double modulo wraps negative offsets: at w 16, i 1 and off -3 give index
                    // 14.
                    for (int i = 0; i < w; i++) p[j * w + ((i + off) % w + w) % w] = line[i];
                }
            }
            for (int b = 0; b < 3; b++)
            {
                // The start row stays at least three pixels above the bottom, and the drag below
                // stops at the last row.
                int x = rnd.Next(w), y = rnd.Next(Mathf.Max(1, h - 3 * seg));
                int len = rnd.Next(3, 8) * seg;
                var c = p[y * w + x];
                for (int k = 1; k < len && y + k < h; k++)
                {
                    p[(y + k) * w + x] = c;
                }
            }
            return p;
        }

        /// <summary>Mixes the two integers, so "this beat, this slot" maps to one take.</summary>
        static uint Hash(int a, int b)
        {
            int t = (a * 374761393) ^ (b * 668265263);
            t = (t ^ (int)((uint)t >> 13)) * 1274126177;
            return unchecked((uint)(t ^ (int)((uint)t >> 16)));
        }
    }
}
