/*
 * Finds the first recipe in MCData.Crafting that a crafting grid satisfies. Match takes the
 * bounding box of the filled cells and the list of their items. A shaped recipe must have the
 * box's size and fit it as written or mirrored, while a shapeless one must take each item exactly
 * once. Each cell's comma-separated alternatives are split once and cached until MCData.Crafting
 * is replaced.
 */
using System;
using System.Collections.Generic;

namespace HerobrineNotRemoved;

// Crafting against Minecraft's recipes. A shaped one is found by its own width and
// height, and may also match mirrored; a shapeless one by taking every ingredient.
internal static class MCRecipes
{
    private static readonly Dictionary<MCRecipe, string[][]> split = new();
    private static readonly List<string> used = new();
    private static bool[] taken = new bool[9];
    private static MCRecipe[] splitFor;
    private static readonly string[] Empty = new[] { "" };

    // The options in each cell, split once: Match runs on every build and stack
    // change, and the split would allocate a string array for each of them.
    private static string[][] Options(MCRecipe r)
    {
        // A new Crafting collection holds different recipe objects, so the old splits are dropped.
        if (!ReferenceEquals(splitFor, MCData.Crafting)) { splitFor = MCData.Crafting; split.Clear(); }
        if (!split.TryGetValue(r, out string[][] o))
        {
            o = new string[r.cells.Length][];
            for (int i = 0; i < o.Length; i++)
                o[i] = string.IsNullOrEmpty(r.cells[i]) ? null : r.cells[i].Split(',');
            split[r] = o;
        }
        return o;
    }

    internal static MCRecipe Match(string[] grid, int w, int h)
    {
        // Bounds start inverted so the first item sets them; with items only at (1,0) and (1,1),
        // the box is 1 wide and 2 tall.
        int left = w, right = -1, top = h, bottom = -1;
        used.Clear();
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            if (grid[y * w + x] == null) continue;
            left = Math.Min(left, x); right = Math.Max(right, x);
            top = Math.Min(top, y); bottom = Math.Max(bottom, y);
            used.Add(grid[y * w + x]);
        }
        // Right stays -1 only on an empty grid.
        if (right < 0) return null;
        int cw = right - left + 1, ch = bottom - top + 1;
        foreach (MCRecipe r in MCData.Crafting)
        {
            if (r.shaped)
            {
                if (r.w != cw || r.h != ch) continue;
                if (Fits(r, grid, w, left, top, false) || Fits(r, grid, w, left, top, true)) return r;
            }
            else if (Shapeless(r, used)) return r;
        }
        return null;
    }

    private static bool Fits(MCRecipe r, string[] grid, int w, int ox, int oy, bool mirror)
    {
        string[][] option = Options(r);
        for (int y = 0; y < r.h; y++) for (int x = 0; x < r.w; x++)
        {
            // Mirroring reads the recipe's columns right to left.
            string[] need = option[y * r.w + (mirror ? r.w - 1 - x : x)];
            string has = grid[(oy + y) * w + ox + x];
            // An empty recipe cell must also be empty in the grid.
            if (need == null) { if (has != null) return false; continue; }
            if (has == null || Array.IndexOf(need, has) < 0) return false;
        }
        return true;
    }

    private static bool Shapeless(MCRecipe r, List<string> used)
    {
        // Counts must match, one item per ingredient.
        if (r.cells.Length != used.Count) return false;
        string[][] option = Options(r);
        if (taken.Length < used.Count) taken = new bool[used.Count];
        Array.Clear(taken, 0, used.Count);
        for (int i = 0; i < option.Length; i++)
        {
            string[] need = option[i] ?? Empty;
            int at = -1;
            for (int j = 0; j < used.Count; j++)
                if (!taken[j] && Array.IndexOf(need, used[j]) >= 0) { at = j; break; }
            if (at < 0) return false;
            taken[at] = true;
        }
        return true;
    }
}
