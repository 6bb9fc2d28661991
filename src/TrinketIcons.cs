/*
 * Builds 32x32 pixel icons for items tagged "trinket" and caches them by prefab name. Build first
 * gathers every Trinket that has an icon from all database holders. For each trinket item it then
 * picks a sprite, either from the best name or title match among those Trinkets or from the item's
 * hand asset. Make trims, scales and outlines that sprite into a new texture. Get only reads the
 * cache, so it returns null until Build has run and for items that got no icon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Icons for the trinket slots. The icon comes from the Trinket entries,
    // matched by name, falling back to the largest sprite of the hand item
    // that is not a hand image.
    internal static class TrinketIcons
    {
        /// <summary>
        /// Returns null for a null item, a null prefab name, or a name Build did not store.
        /// </summary>
        internal static Texture2D Get(Item it)
        {
            return it != null && it.prefabName != null && icons.TryGetValue(it.prefabName, out Texture2D t) ? t : null;
        }

        /// <summary>
        /// Runs two passes over the holders, because every item may need to be scored against the
        /// full trinket list from all holders. Null holders, databases and lists are skipped rather
        /// than failing.
        /// </summary>
        internal static void Build(List<CL_AssetManager.WKDatabaseHolder> holders)
        {
            var trinkets = new List<Trinket>();
            foreach (var h in holders)
                if (h?.database?.trinketAssets != null)
                    trinkets.AddRange(h.database.trinketAssets.FindAll(t => t != null && t.icon != null));

            int built = 0;
            foreach (var h in holders)
            {
                if (h?.database?.itemPrefabs == null) continue;
                foreach (var prefab in h.database.itemPrefabs)
                {
                    Item d = prefab != null ? prefab.GetComponent<Item_Object>()?.itemData : null;
                    // An item whose prefab name is already cached is skipped, so the first holder
                    // to supply an icon keeps it, and calling Build again adds only new names.
                    if (d == null || d.prefabName == null || !d.HasTag("trinket") || icons.ContainsKey(d.prefabName)) continue;
                    // An exception from one item is logged as a warning, and the loop moves on to
                    // the remaining items.
                    try
                    {
                        Sprite s = Picture(d, trinkets);
                        Texture2D t = s != null ? Make(s) : null;
                        if (t == null) continue;
                        icons[d.prefabName] = t;
                        built++;
                        Plugin.Log.LogInfo("[trinkets] " + d.prefabName + ": icon from " + s.name);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[trinkets] " + d.prefabName + ": " + e.Message); }
                }
            }
            Plugin.Log.LogInfo(string.Format("[trinkets] {0} trinket icon(s)", built));
        }

        private static Sprite Picture(Item d, List<Trinket> trinkets)
        {
            // Both prefixes are stripped, so "Item_Trinket_" and "Item_" names reduce to the same
            // lowercase letters-and-digits key.
            string key = Norm(d.prefabName.Replace("Item_Trinket_", "").Replace("Item_", ""));
            Trinket best = null;
            int bestScore = 0;
            foreach (var t in trinkets)
            {
                // The name match counts double, so an exact name match scores 200 against 100 for
                // an exact title match. Because the comparison is strictly greater, a tie keeps
                // the earlier trinket, and a score of zero never selects one.
                int score = Match(key, Norm(t.name.Replace("Trinket_", ""))) * 2 + Match(key, Norm(t.title ?? ""));
                if (score > bestScore) { bestScore = score; best = t; }
            }
            if (best != null) return best.icon;

            Sprite pick = null;
            float area = 0f;
            // As a fallback, scans the hand asset's sprite renderers, including inactive ones. It
            // skips sprites named with "HND", and sprites naming "Hand" unless they also name
            // "Item". The remaining sprite with the largest rect area wins, and null means there
            // is no icon.
            if (d.handItemAsset != null)
                foreach (var r in d.handItemAsset.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    Sprite s = r.sprite;
                    if (s == null || s.name.StartsWith("HND")) continue;
                    if (s.name.IndexOf("Hand", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        s.name.IndexOf("Item", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    float a = s.rect.width * s.rect.height;
                    if (a > area) { area = a; pick = s; }
                }
            return pick;
        }

        private static string Norm(string s)
        {
            return new string(Array.FindAll(s.ToLowerInvariant().ToCharArray(), char.IsLetterOrDigit));
        }

        /// <summary>
        /// Returns 100 for equal strings, and 50 plus the shorter length when one contains the
        /// other: "lantern" in "lanternold" gives 57. Otherwise it scores a shared prefix of at
        /// least four characters by its length: "compass" and "compact" give 5. Empty input scores
        /// 0.
        /// </summary>
        private static int Match(string a, string b)
        {
            if (a.Length == 0 || b.Length == 0) return 0;
            if (a == b) return 100;
            if (a.Contains(b) || b.Contains(a)) return 50 + Math.Min(a.Length, b.Length);
            int n = 0;
            while (n < a.Length && n < b.Length && a[n] == b[n]) n++;
            return n >= 4 ? n : 0;
        }

        // Shrinks to Fit within a 32x32 transparent frame and draws a dark
        // outline around the image.
        private static Texture2D Make(Sprite s)
        {
            Texture tex = s.texture;
            // The whole texture is blitted into a temporary render texture so that ReadPixels can
            // copy only the sprite's textureRect from it. The previously active render texture is
            // restored afterwards.
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            Rect r = s.textureRect;
            var read = new Texture2D(Mathf.Max(1, (int)r.width), Mathf.Max(1, (int)r.height), TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(r.x, r.y, read.width, read.height), 0, 0);
            read.Apply(false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            Color32[] px = read.GetPixels32();
            int w = read.width, h = read.height;
            // Finds the bounding box of pixels with alpha above 20. When no pixel passes, maxX
            // stays -1 and Make returns null.
            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (px[y * w + x].a > 20)
                    {
                        minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                        minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
                    }
            UnityEngine.Object.Destroy(read);
            if (maxX < 0) return null;

            int srcW = maxX - minX + 1, srcH = maxY - minY + 1;
            // Only shrinks, never enlarges. For a 56x40 box, scale is 28/56 = 0.5, giving 28x20
            // centred at offset (2,6) in the 32x32 frame. Fit leaves at least a 2-pixel border for
            // the outline.
            float scale = Mathf.Min(1f, Fit / (float)Mathf.Max(srcW, srcH));
            int dw = Mathf.Max(1, Mathf.RoundToInt(srcW * scale));
            int dh = Mathf.Max(1, Mathf.RoundToInt(srcH * scale));
            var px32 = new Color32[Size * Size];
            int ox = (Size - dw) / 2, oy = (Size - dh) / 2;
            var mask = new bool[Size * Size];

            // Area average of the covered source pixels, weighted by alpha;
            // mostly transparent results are left empty.
            for (int dy = 0; dy < dh; dy++)
                for (int dx = 0; dx < dw; dx++)
                {
                    // Each destination pixel covers source columns from floor(dx/scale) to
                    // floor((dx+1)/scale), and always at least one column. At scale 0.5 that is a
                    // 2x2 block.
                    int sx1 = minX + Mathf.FloorToInt(dx / scale), sx2 = minX + Mathf.Max(Mathf.FloorToInt(dx / scale) + 1, Mathf.FloorToInt((dx + 1) / scale));
                    int sy1 = minY + Mathf.FloorToInt(dy / scale), sy2 = minY + Mathf.Max(Mathf.FloorToInt(dy / scale) + 1, Mathf.FloorToInt((dy + 1) / scale));
                    float rr = 0, gg = 0, bb = 0, aa = 0; int cnt = 0;
                    for (int sy = sy1; sy < Mathf.Min(sy2, maxY + 1); sy++)
                        for (int sx = sx1; sx < Mathf.Min(sx2, maxX + 1); sx++)
                        {
                            Color32 c = px[sy * w + sx];
                            float a = c.a / 255f;
                            rr += c.r * a; gg += c.g * a; bb += c.b * a; aa += a; cnt++;
                        }
                    if (cnt == 0) continue;
                    float alpha = aa / cnt;
                    // Colour is divided by the summed alpha, so transparent pixels do not darken
                    // the result. Kept pixels are written fully opaque and marked in the mask.
                    if (alpha < 0.43f) continue;
                    int idx = (oy + dy) * Size + ox + dx;
                    px32[idx] = new Color32((byte)(rr / aa), (byte)(gg / aa), (byte)(bb / aa), 255);
                    mask[idx] = true;
                }

            // Any unmasked pixel that is next to a masked pixel horizontally or vertically becomes
            // the dark outline colour. This yields a one-pixel border.
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    int i = y * Size + x;
                    if (mask[i]) continue;
                    bool edge = (x > 0 && mask[i - 1]) || (x < Size - 1 && mask[i + 1]) || (y > 0 && mask[i - Size]) || (y < Size - 1 && mask[i + Size]);
                    if (edge) px32[i] = new Color32(16, 12, 10, 255);
                }

            var outTex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            outTex.filterMode = FilterMode.Point;
            outTex.wrapMode = TextureWrapMode.Clamp;
            outTex.name = "trinket_" + s.name;
            outTex.SetPixels32(px32);
            outTex.Apply(false);
            return outTex;
        }

        /// <summary>
        /// Maps a prefab name to its built icon, and is filled only by Build.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
        private const int Size = 32;
        private const int Fit = 28;
    }
}
