/*
 * Turns the copper character's textures from copper to green as the player loses health. A level
 * from 0 to 1, based on lost hearts, is set as a target by Sync after damage, heal and revive. A
 * single persistent runner component eases the shown level towards that target each frame, while
 * Settle jumps straight to it. Init loads every layer once per process: the figure's skin, each
 * hand sprite, the hearts and their shards, each with its turning texels sorted by threshold. Show
 * hands the level to every layer, and each layer rewrites only the texels whose threshold the
 * level crossed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Only one instance exists, created by Sync on a GameObject kept across scene loads; its
    /// Update runs while enabled and switches itself off once the level reaches the target.
    /// </summary>
    internal sealed class CuprumOxide : MonoBehaviour
    {
        internal const string Id = "cuprum";
        private static CuprumOxide runner;
        /// <summary>
        /// Set before loading starts, so a failed or partial load is never retried and later calls
        /// to Init return at once.
        /// </summary>
        private static bool tried;

        // per texel of the figure, the level (0 fresh copper to 1 fully green)
        // at which it turns; 2 marks a texel that never turns
        private static float[] turn;
        private static Layer skin;
        private static readonly List<Layer> hands = new List<Layer>();
        /// <summary>
        /// Indexed by heart 0 to 7; an entry stays null when its copper heart failed to load or had
        /// no turning texels, which Show and the accessors check for.
        /// </summary>
        private static readonly Layer[] hearts = new Layer[8];
        /// <summary>
        /// Filled per heart and shard 0 to 2, and only when heart_shards.png matches the oxidized
        /// heart's size.
        /// </summary>
        private static readonly Layer[,] shards = new Layer[8, 3];

        /// <summary>
        /// Holds a texture and its turning texels; idx, thr, bare and green are parallel arrays in
        /// threshold order, and the first shown of them are green in live.
        /// </summary>
        private sealed class Layer
        {
            internal Texture2D tex;
            /// <summary>
            /// The texture's whole pixel array, edited in place and written back with SetPixels32
            /// after each change.
            /// </summary>
            internal Color32[] live;
            internal int[] idx;         // its turning texels, sorted by when they turn
            internal float[] thr;
            internal Color32[] bare, green;
            /// <summary>
            /// How many of the sorted texels are green; Turn keeps it equal to the count of
            /// thresholds below the level.
            /// </summary>
            internal int shown;

            // the eye texels, with the colours to restore when the eyes are switched off
            internal int[] eyePx;
            /// <summary>
            /// Position of each eye texel in idx, or -1 when that eye texel does not turn, in which
            /// case only its live colour is swapped.
            /// </summary>
            internal int[] eyeAt;
            internal Color32[] eyeBare, eyeGreen;
            internal Color32[] eyeLive;
        }

        /// <summary>
        /// Loads on first use; returns null for an index outside 0 to 7 or a heart that did not
        /// load.
        /// </summary>
        internal static Texture2D Heart(int i)
        {
            Init();
            return i >= 0 && i < hearts.Length ? hearts[i]?.tex : null;
        }

        /// <summary>
        /// Returns null outside the 8 by 3 grid or for a shard layer that was not built.
        /// </summary>
        internal static Texture2D Shard(int i, int j)
        {
            Init();
            return i >= 0 && i < 8 && j >= 0 && j < 3 ? shards[i, j]?.tex : null;
        }

        private const float EyeDark = 0.3764706f;
        private static Color32 eyeCopper, eyeGreen;
        private static bool eyesOn;

        /// <summary>
        /// Scales each colour channel by EyeDark, rounding to nearest, and keeps alpha.
        /// </summary>
        private static Color32 Darker(Color32 c)
        {
            return new Color32((byte)(c.r * EyeDark + 0.5f), (byte)(c.g * EyeDark + 0.5f),
                (byte)(c.b * EyeDark + 0.5f), c.a);
        }

        // the eye texels of a heart, as x and row from the top
        private static readonly (int dx, int row)[] Eyes =
        {
            (2, 2), (2, 3), (3, 3), (3, 4),
            (6, 2), (6, 3), (5, 3), (5, 4),
        };

        /// <summary>
        /// Must run after Make has filled idx, bare and green. Rows in Eyes count from the top
        /// while GetPixels32 starts at the bottom row, so row r becomes h-1-r; in a 9-high heart,
        /// (2, 2) becomes index 6*w+2. Transparent positions are dropped.
        /// </summary>
        private static void FindEyes(Layer l, int w, int h)
        {
            if (l == null) return;
            var px = new List<int>();
            foreach (var (dx, row) in Eyes)
            {
                int i = (h - 1 - row) * w + dx;
                if (i >= 0 && i < l.live.Length && l.live[i].a != 0) px.Add(i);
            }
            l.eyePx = px.ToArray();
            l.eyeAt = new int[l.eyePx.Length];
            l.eyeBare = new Color32[l.eyePx.Length];
            l.eyeGreen = new Color32[l.eyePx.Length];
            l.eyeLive = new Color32[l.eyePx.Length];
            for (int n = 0; n < l.eyePx.Length; n++)
            {
                l.eyeAt[n] = Array.IndexOf(l.idx, l.eyePx[n]);
                l.eyeLive[n] = l.live[l.eyePx[n]];
                if (l.eyeAt[n] >= 0)
                {
                    l.eyeBare[n] = l.bare[l.eyeAt[n]];
                    l.eyeGreen[n] = l.green[l.eyeAt[n]];
                }
            }
        }

        /// <summary>
        /// Does nothing when the state is unchanged; Init runs first so the layers exist.
        /// </summary>
        internal static void Hardcore(bool on)
        {
            if (on == eyesOn) return;
            Init();
            eyesOn = on;
            foreach (var l in hearts) SetEyes(l, on);
            foreach (var l in shards) SetEyes(l, on);
        }

        /// <summary>
        /// For a turning eye texel, the bare and green entries themselves are replaced, so Turn
        /// keeps the eye colour at every level; live takes whichever of the two the shown count
        /// selects. Switching off restores the colours FindEyes saved.
        /// </summary>
        private static void SetEyes(Layer l, bool on)
        {
            if (l?.eyePx == null || l.eyePx.Length == 0) return;
            for (int n = 0; n < l.eyePx.Length; n++)
            {
                int k = l.eyeAt[n];
                if (k >= 0)
                {
                    l.bare[k] = on ? eyeCopper : l.eyeBare[n];
                    l.green[k] = on ? eyeGreen : l.eyeGreen[n];
                    l.live[l.eyePx[n]] = k < l.shown ? l.green[k] : l.bare[k];
                }
                else
                {
                    l.live[l.eyePx[n]] = on ? eyeCopper : l.eyeLive[n];
                }
            }
            l.tex.SetPixels32(l.live);
            l.tex.Apply(false);
        }

        private static string Dir => Path.Combine(HNRMenu.Dir, "characters", Id);

        /// <summary>
        /// Null when the figure's textures failed to load or differ in width from the oxidation
        /// map.
        /// </summary>
        internal static Texture2D Skin { get { Init(); return skin?.tex; } }

        /// <summary>
        /// level is what is on screen and target is what Update moves it towards; both lie between
        /// 0 and 1.
        /// </summary>
        private static float target, level;

        internal static bool Is(ENT_Player pl)
        {
            return pl != null && pl.HasPerk("Perk_Character_Cuprum");
        }

        // called after every damage, heal and revive; sets the level to walk towards
        internal static void Sync(ENT_Player pl)
        {
            if (!Is(pl) || pl.maxHealth <= 0f) return;
            // While dead, the target is kept, so the figure does not change on death.
            float want = pl.dead ? target : Stage(pl);
            // A negligible change returns only when the runner is idle; a running one still gets
            // the new target.
            if (Mathf.Abs(want - target) < 0.0005f)
                if (runner == null || !runner.enabled) return;
            Init();
            target = want;
            if (runner == null)
            {
                var go = new GameObject("HNR_CuprumOxide");
                DontDestroyOnLoad(go);
                runner = go.AddComponent<CuprumOxide>();
            }
            runner.enabled = true;
        }

        // jumps straight to the current stage, without the slow turn
        internal static void Settle(ENT_Player pl)
        {
            if (!Is(pl) || pl.maxHealth <= 0f) return;
            CuprumBody.Settle(pl);
            Init();
            target = level = Stage(pl);
            Show(level);
            // Disabled so that Update does not keep moving the level after the jump.
            if (runner != null) runner.enabled = false;
        }

        /// <summary>
        /// With 20 max points, steps is 10 and the divisor 7. At 14 points, 3 hearts are lost,
        /// giving 3/7 ≈ 0.43, and 0.43^1.8 ≈ 0.22; at 6 points, 7 are lost and the result is 1. The
        /// 0.001 keeps a float just under a whole heart from flooring one step short.
        /// </summary>
        private static float Stage(ENT_Player pl)
        {
            // one step per lost heart, fully green three hearts before the end
            float mx = MCSurvival.MaxPoints(pl);
            int steps = Mathf.Max(1, Mathf.RoundToInt(mx / 2f));
            float full = Mathf.Clamp01(
                Mathf.FloorToInt((mx - MCSurvival.HealthPoints(pl)) / 2f + 0.001f)
                / (float)Mathf.Max(1, steps - 3));
            return Mathf.Pow(full, 1.8f);
        }

        private void Update()
        {
            // Unscaled time keeps the turn going while the game is paused or slowed, and the cap
            // stops a long frame from jumping far.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            float f = target - level;
            // Closes about 1-e^(-4dt) of the gap, but moves at least 0.1 per second so the turn
            // ends; with a gap of 0.5 and dt 0.016, the step is about 0.031.
            float step = Mathf.Max(Mathf.Abs(f) * (1f - Mathf.Exp(-dt * 4f)), dt * 0.1f);
            // Snaps exactly to the target when a step would reach or pass it, so the equality test
            // below can disable the runner.
            level = Mathf.Abs(f) <= step ? target : level + Mathf.Sign(f) * step;
            Show(level);
            if (level == target) enabled = false;
        }

        private static void Show(float lv)
        {
            CuprumVoice.Stage(lv);
            // Only the figure's skin triggers a repaint, and only when its texels changed.
            if (skin != null && Turn(skin, lv)) SteveRenderer.Repaint(skin.tex);
            foreach (var l in hands) Turn(l, lv);
            foreach (var l in hearts) if (l != null) Turn(l, lv);
            foreach (var l in shards) if (l != null) Turn(l, lv);
        }

        // only the texels that cross the level move, so the two directions
        // end up with the same colours wherever the level lies
        private static bool Turn(Layer l, float lv)
        {
            // Gives the count of thresholds below lv; for 0.1, 0.4, 0.7 and lv 0.5, the search
            // returns ~2, so n is 2. An exact match yields the index of an equal threshold
            // instead.
            int n = Array.BinarySearch(l.thr, lv);
            if (n < 0) n = ~n;
            if (n == l.shown) return false;
            // Only the span between the old and new counts is rewritten: positions below n go
            // green, the rest go back to bare.
            for (int k = Mathf.Min(n, l.shown); k < Mathf.Max(n, l.shown); k++)
                l.live[l.idx[k]] = k < n ? l.green[k] : l.bare[k];
            l.shown = n;
            l.tex.SetPixels32(l.live);
            l.tex.Apply(false);
            return true;
        }

        /// <summary>
        /// Logs instead of throwing; an exception stops loading at that point and keeps the layers
        /// built so far.
        /// </summary>
        private static void Init()
        {
            if (tried) return;
            tried = true;
            try
            {
                var turnT = MinerPickaxe.Load(Path.Combine(Dir, "oxidation.png"));
                if (turnT == null)
                {
                    Plugin.Log.LogWarning("[cuprum] no oxidation.png");
                    return;
                }
                int W = turnT.width;
                var tp = turnT.GetPixels32();
                turn = new float[tp.Length];
                for (int n = 0; n < tp.Length; n++)
                    turn[n] = tp[n].a == 0 ? 2f : ((tp[n].r << 8 | tp[n].g) / 65536f);
                UnityEngine.Object.Destroy(turnT);

                var bare = MinerPickaxe.Load(Path.Combine(Dir, "skin.png"));
                var gp = MinerPickaxe.Load(Path.Combine(Dir, "skin_oxidized.png"));
                // Both skins must share the oxidation map's width, because texel n of each is
                // looked up at the same index in turn; the copper skin texture itself becomes the
                // layer's texture.
                if (bare != null && gp != null && bare.width == W && gp.width == W)
                {
                    var plain = bare.GetPixels32();
                    var green = gp.GetPixels32();
                    var mine = new List<int>();
                    for (int n = 0; n < plain.Length; n++)
                        if (turn[n] < 2f) mine.Add(n);
                    skin = Make(bare, plain, mine,
                        i => turn[i], i => plain[i], i => green[i]);
                    UnityEngine.Object.Destroy(gp);
                }

                var turnH = MinerPickaxe.Load(Path.Combine(Dir, "heart_turn.png"));
                var sh = MinerPickaxe.Load(Path.Combine(Dir, "heart_oxidized.png"));
                var shd = MinerPickaxe.Load(Path.Combine(Dir, "heart_shards.png"));
                if (turnH != null && sh != null)
                {
                    var th = turnH.GetPixels32();
                    var gp0 = sh.GetPixels32(); // the whole heart's green
                    // Without a shard map of the oxidized heart's size, no shard layers are built.
                    var cracks = shd != null && shd.width == sh.width && shd.height == sh.height
                        ? shd.GetPixels32() : null;
                    int hw = sh.width, hh = sh.height;
                    eyeGreen = Darker(gp0[(hh - 1 - 3) * hw + 4]); // row 3, x 4
                    // heart_turn.png holds the hearts' turn maps side by side, with heart k
                    // starting at column k*hw; each heart loads its own copy of heart_copper.png,
                    // so their textures change apart.
                    for (int k = 0; k < 8; k++)
                    {
                        var copper = MinerPickaxe.Load(Path.Combine(Dir, "heart_copper.png"));
                        if (copper == null || copper.width != hw) continue;
                        var plain = copper.GetPixels32();
                        var mine = new List<int>();
                        for (int n = 0; n < plain.Length; n++)
                        {
                            int x = n % hw, y = n / hw;
                            // A texel turns in heart k when its position in that heart's part of
                            // the strip is opaque.
                            if (th[y * turnH.width + k * hw + x].a != 0) mine.Add(n);
                        }
                        // A per-iteration copy, since the for variable k is shared by every
                        // closure created in the loop.
                        int kk = k;
                        var live = (Color32[])plain.Clone();
                        eyeCopper = Darker(live[(hh - 1 - 3) * hw + 4]);
                        Func<int, float> when = i =>
                            (th[(i / hw) * turnH.width + kk * hw + i % hw].r + 0.5f) / 256f;
                        hearts[k] = Make(copper, live, mine, when, i => live[i], i => gp0[i]);
                        FindEyes(hearts[k], hw, hh);

                        if (cracks == null) continue;
                        // one layer per shard, its texels darkened where they
                        // border another shard
                        for (int j = 0; j < 3; j++)
                        {
                            // Texels outside this shard stay transparent, since a new Color32
                            // array starts all zero.
                            var sc = new Color32[live.Length];
                            var sg = new Color32[live.Length];
                            var smine = new List<int>();
                            // Red divided by 100 picks the shard: 0 to 99 is shard 0, 100 to 199
                            // is shard 1, and 200 to 255 is shard 2.
                            for (int n = 0; n < live.Length; n++)
                                if (cracks[n].a != 0 && cracks[n].r / 100 == j)
                                {
                                    int x = n % hw, y = n / hw;
                                    // Set when a 4-neighbour lies in a different shard; picture
                                    // edges and transparent neighbours do not count.
                                    bool corner = false;
                                    foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                                    {
                                        int nx = x + dx, ny = y + dy;
                                        if (nx >= 0 && nx < hw && ny >= 0 && ny < hh
                                            && cracks[ny * hw + nx].a != 0 && cracks[ny * hw + nx].r / 100 != j)
                                            corner = true;
                                    }
                                    sc[n] = corner ? Dim(live[n]) : live[n];
                                    sg[n] = corner ? Dim(gp0[n]) : gp0[n];
                                    // A shard texel turns only if it turns in heart k, with the
                                    // same threshold through when.
                                    if (mine.Contains(n)) smine.Add(n);
                                }
                            var tex = new Texture2D(hw, hh, TextureFormat.RGBA32, false)
                                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                            tex.SetPixels32(sc);
                            tex.Apply(false);
                            shards[k, j] = Make(tex, sc, smine, when, i => sc[i], i => sg[i]);
                            FindEyes(shards[k, j], hw, hh);
                        }
                    }
                    UnityEngine.Object.Destroy(sh);
                    if (shd != null) UnityEngine.Object.Destroy(shd);
                }

                // Each hand sprite's own texture is read and edited in place, so it must be
                // readable and match both of its maps in size.
                foreach (var (set, sub) in new[] { ("cuprum_hands", "right"), ("cuprum_hands_left", "left") })
                {
                    Cosmetic_HandItem hand = null;
                    HandDict()?.TryGetValue(set, out hand);
                    if (hand?.cosmeticData?.swapSprites == null)
                    {
                        Plugin.Log.LogWarning("[cuprum] no hands " + set);
                        continue;
                    }
                    foreach (var sw in hand.cosmeticData.swapSprites)
                    {
                        if (sw.replacementSprites == null || sw.replacementSprites.Count == 0
                            || sw.replacementSprites[0] == null) continue;
                        var tex = sw.replacementSprites[0].texture;
                        var ox = Path.Combine(Dir, "hands", sub, "ox", sw.spriteName + ".png");
                        var cd = Path.Combine(Dir, "hands", sub, "code", sw.spriteName + ".png");
                        if (tex == null || !tex.isReadable || !File.Exists(ox) || !File.Exists(cd)) continue;
                        var grass = MinerPickaxe.Load(ox);
                        var code = MinerPickaxe.Load(cd);
                        if (grass == null || code == null || grass.width != tex.width || code.width != tex.width
                            || grass.height != tex.height || code.height != tex.height) continue;
                        var live = tex.GetPixels32();
                        var green = grass.GetPixels32();
                        var cm = code.GetPixels32();
                        var mine = new List<int>();
                        for (int n = 0; n < cm.Length; n++)
                            if (cm[n].a != 0 && cm[n].b == 255 && live[n].a != 0) mine.Add(n);
                        Layer lay = Make(tex, live, mine,
                            i => turn[(W - 1 - cm[i].g) * W + cm[i].r], i => live[i], i => green[i]);
                        if (lay != null) hands.Add(lay);
                        UnityEngine.Object.Destroy(grass);
                        UnityEngine.Object.Destroy(code);
                    }
                }
                Plugin.Log.LogInfo($"[cuprum] oxidation ready: figure {(skin != null ? skin.idx.Length : 0)} texels, {hands.Count} hand sprites");
            }
            catch (Exception e) { Plugin.Log.LogError("[cuprum] oxidation: " + e); }
        }

        // darkens a shard's texel where it borders another shard
        private static Color32 Dim(Color32 c)
        {
            // Truncates rather than rounds, unlike Darker.
            return new Color32((byte)(c.r * 0.45f), (byte)(c.g * 0.45f), (byte)(c.b * 0.45f), c.a);
        }

        // ordered by how far along it is, so a level moves only the texels it crosses
        private static Layer Make(
            Texture2D tex, Color32[] live, List<int> mine, Func<int, float> when, Func<int, Color32> bare, Func<int, Color32> green)
        {
            // Null when nothing turns; callers skip or null-check such layers.
            if (mine.Count == 0) return null;
            int[] ix = mine.ToArray();
            float[] w = Array.ConvertAll(ix, i => when(i));
            // Sorts the thresholds and moves each texel index with its key, so idx and thr stay
            // parallel in ascending order; bare and green are then taken in that order.
            Array.Sort(w, ix);
            return new Layer
            {
                tex = tex, live = live, idx = ix, thr = w,
                bare = Array.ConvertAll(ix, i => bare(i)),
                green = Array.ConvertAll(ix, i => green(i)),
            };
        }

        /// <summary>
        /// Reads CL_CosmeticManager's static cosmeticHandDict by reflection on each call; Init
        /// null-checks the result.
        /// </summary>
        private static readonly AccessTools.FieldRef<Dictionary<string, Cosmetic_HandItem>> HandDict =
            AccessTools.StaticFieldRefAccess<Dictionary<string, Cosmetic_HandItem>>(
                AccessTools.Field(typeof(CL_CosmeticManager), "cosmeticHandDict"));

        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        private static class DamagePatch
        {
            // runs last, after the other patches of the damage
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ENT_Player __instance) { Sync(__instance); }
        }
        /// <summary>
        /// Heal and revive resync too, so a healed or revived player turns back towards copper.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), "Heal")]
        private static class HealPatch
        {
            private static void Postfix(ENT_Player __instance) { Sync(__instance); }
        }
        [HarmonyPatch(typeof(ENT_Player), "Revive")]
        private static class RevivePatch
        {
            private static void Postfix(ENT_Player __instance) { Sync(__instance); }
        }
    }
}
