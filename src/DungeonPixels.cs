using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>Renders the dungeon camera into a tiny texture and scales it back without filtering. No thresholding,
    /// effects library, or photographic shadow: only crisp low-resolution pixels.</summary>
    public class DungeonPixels : MonoBehaviour
    {
        private RenderTexture low;

        private void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            // One low pixel stands for scale screen pixels, and scale is never less than 2.
            // 1920x1080 gives scale 2 and a 960x540 texture; 2160 high gives scale 4.
            int scale = Mathf.Max(2, Mathf.RoundToInt(src.height / 540f));
            int width = Mathf.Max(1, src.width / scale);
            int height = Mathf.Max(1, src.height / scale);
            // Rebuilt only when the size changes, and the old texture is released and destroyed
            // first.
            if (low == null || low.width != width || low.height != height)
            {
                if (low != null) { low.Release(); Destroy(low); }
                low = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32) { filterMode = FilterMode.Point, name = "hnr_dungeon_pixels" };
            }
            // Point sampling on the shrink keeps pixels from being averaged, and the source's own
            // mode is put back after.
            FilterMode old = src.filterMode;
            src.filterMode = FilterMode.Point;
            Graphics.Blit(src, low);
            src.filterMode = old;
            Graphics.Blit(low, dst);
        }

        private void OnDestroy()
        {
            if (low != null) { low.Release(); Destroy(low); }
        }
    }
}
