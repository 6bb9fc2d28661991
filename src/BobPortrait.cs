using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // popbob's face, broken up: the picture is cut into a grid of cells that are swapped, nudged, torn and holed on their
    // own clock, with a trollface flashing over part or all of it now and then.
    internal static class BobPortrait
    {
        private const int Cols = 16, Rows = 20;
        private const int Cells = Cols * Rows;

        private static Texture2D troll;
        /// <summary>
        /// -1 holds only until Break runs its put-back pass; any hole remains until that cell is
        /// picked again.
        /// </summary>
        private static int[] src;         // what this cell holds, or -1 for where the picture is not there
        private static Vector2[] slip;
        private static bool[] trollBlock;
        private static float nextTick, nextTroll, trollUntil;
        private static bool trollWhole;

        internal static void Draw(Rect r, Texture2D picture)
        {
            if (picture == null) return;
            // Built lazily on the first draw; the cells start as the picture unbroken.
            if (src == null)
            {
                src = new int[Cells]; slip = new Vector2[Cells]; trollBlock = new bool[Cells];
                for (int i = 0; i < Cells; i++) src[i] = i;
                troll = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", "popbob", "trollface.png"));
                nextTroll = Time.unscaledTime + Random.Range(2f, 5f);
            }
            float t = Time.unscaledTime;
            // The picture is broken a little every 40 to 120 ms of unscaled time, so it keeps
            // moving while the game is paused.
            if (t >= nextTick) { nextTick = t + Random.Range(0.04f, 0.12f); Break(); }
            if (t >= nextTroll)
            {
                // a brief trollface, either over the whole picture or over a patch of it with a few stray cells
                nextTroll = t + Random.Range(2.5f, 7f);
                trollUntil = t + Random.Range(0.10f, 0.45f); trollWhole = Random.value < 0.45f;
                int cx = Random.Range(0, Cols), cy = Random.Range(0, Rows), rad = Random.Range(2, 6);
                for (int i = 0; i < Cells; i++)
                    trollBlock[i] = Mathf.Abs(i % Cols - cx) + Mathf.Abs(i / Cols - cy) <= rad || Random.value < 0.04f;
            }
            bool raged = troll != null && t < trollUntil;
            if (raged && trollWhole) { GUI.DrawTexture(r, troll, ScaleMode.ScaleToFit); return; }
            float cw = r.width / Cols, ch = r.height / Rows;
            for (int i = 0; i < Cells; i++)
            {
                if (src[i] < 0) continue;
                int x = i % Cols, y = i / Cols;
                // The 0.6 overlap hides seams between neighbouring cells.
                Rect dst = new Rect(r.x + x * cw, r.y + y * ch, cw + 0.6f, ch + 0.6f);
                // Texture v runs bottom-up while rows run top-down, hence the 1 - (y + 1) / Rows
                // flip.
                if (raged && trollBlock[i]) GUI.DrawTextureWithTexCoords(dst, troll, new Rect(x / (float)Cols, 1f - (y + 1) / (float)Rows, 1f / Cols, 1f / Rows));
                else
                {
                    float u = (src[i] % Cols + slip[i].x) / Cols, v = (src[i] / Cols + slip[i].y) / Rows;
                    GUI.DrawTextureWithTexCoords(dst, picture, new Rect(u, 1f - (v + 1f / Rows), 1f / Cols, 1f / Rows));
                }
            }
        }

        // a few cells put back, a few swapped (mostly with a neighbour), a few holed, a few nudged, and now and then a
        // run of rows pulled sideways out of line.
        private static void Break()
        {
            for (int i = 0; i < 10; i++) { int c = Random.Range(0, Cells); src[c] = c; slip[c] = Vector2.zero; }          // and putting a few back

            for (int i = Random.Range(0, 4); i > 0; i--)
            { int a = Random.Range(0, Cells), b = Random.value < 0.6f ? Mathf.Clamp(a + Random.Range(-2, 3) + Cols * Random.Range(-2, 3), 0, Cells - 1) : Random.Range(0, Cells); (src[a], src[b]) = (src[b], src[a]); }

            for (int i = Random.Range(0, 4); i > 0; i--) src[Random.Range(0, Cells)] = -1;                                 // holes
            for (int i = Random.Range(0, 5); i > 0; i--) slip[Random.Range(0, Cells)] = new Vector2(Random.Range(-0.5f, 0.5f), Random.Range(-0.3f, 0.3f));   // fractional

            if (Random.value < 0.12f)                                                                                     // a row torn along its own line
            {
                int y = Random.Range(0, Rows), h = Random.Range(1, 4), off = Random.Range(-3, 4);
                for (int r = y; r < Mathf.Min(Rows, y + h); r++)
                    for (int x = 0; x < Cols; x++) { int a = r * Cols + x, b = r * Cols + ((x + off) % Cols + Cols) % Cols; src[a] = b; }
            }
        }
    }
}
