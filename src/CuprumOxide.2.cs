using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Oxidation of the copper character. Every texel of the skin, the heart icons and the
    // cosmetic hand sprites has its own turning point; as the stage rises past it, the texel
    // goes from bare copper to green, and back again when the stage falls. The stage follows
    // the damage and the healing.
    internal sealed class CuprumOxide : MonoBehaviour
    {
        internal const string Id = "cuprum";
        private static CuprumOxide runner;
        private sealed class Layer
        {
            internal Texture2D tex;
            internal Color32[] live; // the texture's pixels, kept for Apply
            internal int[] idx; // the changing ones, by the turning they go at
            internal float[] thr; // their turnings
            internal Color32[] bare, green; // the pixels as copper and as patina
            internal int shown; // how many have turned
        }
        private static readonly List<Layer> hands = new List<Layer>();
        private static readonly Layer[] hearts = new Layer[8];
        private static readonly Layer[,] shards = new Layer[8, 3];

        internal static Texture2D Heart(int i)
        {
            Init();
            if (i < 0 || i >= hearts.Length) return null;
            return hearts[i]?.tex;
        }

        internal static Texture2D Shard(int i, int j)
        {
            Init();
            if (i < 0 || i >= 8 || j < 0 || j >= 3) return null;
            return shards[i, j]?.tex;
        }

        private static bool tried;
        private static readonly AccessTools.FieldRef<Dictionary<string, Cosmetic_HandItem>> HandDict =
            AccessTools.StaticFieldRefAccess<Dictionary<string, Cosmetic_HandItem>>(
                AccessTools.Field(typeof(CL_CosmeticManager), "cosmeticHandDict"));
        private static string Dir => Path.Combine(HNRMenu.Dir, "characters", Id);

        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        private static class DamagePatch
        {
            /// <summary>
            /// Runs last, so the health is read after the other Damage postfixes have changed it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ENT_Player __instance) => Sync(__instance);
        }
        [HarmonyPatch(typeof(ENT_Player), "Heal")]
        private static class HealPatch
        {
            private static void Postfix(ENT_Player __instance) => Sync(__instance);
        }
        [HarmonyPatch(typeof(ENT_Player), "Revive")]
        private static class RevivePatch
        {
            private static void Postfix(ENT_Player __instance) => Sync(__instance);
        }

        private static float[] turn; // W·H turnings, 0..1; 2 outside the figure
        private static Layer skin;
        private static float target;

        internal static Texture2D Skin { get { Init(); return skin?.tex; } }
        internal static bool Is(ENT_Player pl) =>
            pl != null && pl.HasPerk("Perk_Character_Cuprum");

        // Sets the stage to reach from the player's health; a dead player keeps the last one
        internal static void Sync(ENT_Player pl)
        {
            if (!Is(pl) || pl.maxHealth <= 0f) return;
            // A dead player keeps the current target, so the body does not clear on death.
            float to = pl.dead ? target : Stage(pl);
            // When the stage has not moved and nothing is easing, this returns before Init and
            // before the runner is created.
            if (Mathf.Abs(to - target) < 0.0005f && (runner == null || !runner.enabled)) return;
            Init();
            target = to;
            if (runner == null)
            {
                var go = new GameObject("HNR_CuprumOxide");
                // The runner outlives scene loads, so easing carries on across them. It is made
                // only once.
                DontDestroyOnLoad(go);
                runner = go.AddComponent<CuprumOxide>();
            }
            runner.enabled = true;
        }

        // Jumps straight to the player's stage, without easing
        internal static void Settle(ENT_Player pl)
        {
            if (!Is(pl) || pl.maxHealth <= 0f) return;
            CuprumBody.Settle(pl);
            Init();
            target = level = Stage(pl);
            Show(level);
            // The shown stage already equals the target, so there is nothing left to ease.
            if (runner != null) runner.enabled = false;
        }

        // 0 when healed, 1 with three hearts or fewer left, counted in whole hearts lost
        private static float Stage(ENT_Player pl)
        {
            float max = MCSurvival.MaxPoints(pl);
            // Max(1, …) here and below keeps a small maximum from dividing by zero or a negative
            // number.
            int cap = Mathf.Max(1, Mathf.RoundToInt(max / 2.0f));
            // Only whole hearts lost count, and the +0.001 keeps a float such as 5.9999 from
            // flooring one heart short. For example, 20 points gives a cap of 10 hearts and a
            // divisor of 7. Losing 6 points is 3 hearts: 3/7 ≈ 0.43, raised to 1.8 ≈ 0.22. Losing
            // 7 hearts or more gives 1. The power makes the first losses show little.
            return Mathf.Pow(Mathf.Clamp01(Mathf.FloorToInt((max - MCSurvival.HealthPoints(pl)) / 2.0f + 0.001f) / (float)Mathf.Max(1, cap - 3)), 1.8f);
        }

        // the shown stage, eased toward the target
        private static float level;
        private void Update()
        {
            // Unscaled time keeps easing while the game is paused. The 0.1 cap keeps a long frame
            // from jumping the stage.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            float gap = target - level;
            // spring toward it, with a minimum speed so it arrives
            float step = Mathf.Max(Mathf.Abs(gap) * (1f - Mathf.Exp(-dt * 4.0f)), dt * 0.1f);
            // The step snaps to the target when it would overshoot, so the equality test below can
            // end the easing.
            level = Mathf.Abs(gap) <= step ? target : level + Mathf.Sign(gap) * step;
            Show(level);
            if (level == target) enabled = false; // settled; Sync turns it back on
        }
        private static void Show(float lv)
        {
            // The voice follows the same stage as the picture, so the two do not drift apart.
            CuprumVoice.Stage(lv);
            // The skin is repainted only when some texel actually changed.
            if (skin != null && Turn(skin, lv)) SteveRenderer.Repaint(skin.tex);
            foreach (var l in hands) Turn(l, lv);
            foreach (var l in hearts) if (l != null) Turn(l, lv);
            foreach (var l in shards) if (l != null) Turn(l, lv);
        }

        private static bool Turn(Layer l, float lv)
        {
            // The thresholds are sorted, so the binary search gives n, the count of texels whose
            // turning lies below the stage. With an exact match it lands on that element, so a
            // texel that sits exactly at the stage stays bare.
            int n = Array.BinarySearch(l.thr, lv);
            if (n < 0) n = ~n;
            // When no texel crosses a turning, the pixels are not uploaded, and the caller is told
            // nothing changed.
            if (n == l.shown) return false;
            // Only the band between the old and the new count changes. With shown 3 and n 5,
            // texels 3 and 4 go green. Going back from 5 to 3, the same two go bare again.
            for (int k = Mathf.Min(n, l.shown); k < Mathf.Max(n, l.shown); k++)
                l.live[l.idx[k]] = k < n ? l.green[k] : l.bare[k];
            l.shown = n;
            l.tex.SetPixels32(l.live);
            l.tex.Apply(false);
            return true;
        }

        // the reads, once
        private static void Init()
        {
            if (tried) return;
            // This is set before the work, so a missing file or an exception is not retried on
            // every call. The layers then stay as far as they got.
            tried = true;
            try {
            // turn: texel t turns at turn[t]; 2 where the skin is not a copper texel
            var tMap = MinerPickaxe.Load(Path.Combine(Dir, "oxidation.png"));
            // Without the turn map nothing else can be built, and every layer stays null.
            if (tMap == null) { Plugin.Log.LogWarning("[cuprum] no oxidation.png"); return; }
            int W = tMap.width;
            var tPix = tMap.GetPixels32();
            turn = new float[tPix.Length];
            for (int t = 0; t < tPix.Length; t++)
                turn[t] = tPix[t].a == 0 ? 2f : ((tPix[t].r << 8 | tPix[t].g) / 65536f);
            UnityEngine.Object.Destroy(tMap);

            // the skin, bare and oxidized
            var skinP = MinerPickaxe.Load(Path.Combine(Dir, "skin.png"));
            var greenM = MinerPickaxe.Load(Path.Combine(Dir, "skin_oxidized.png"));
            // The figure uses the turn map's indices directly, so both pictures must have its
            // width.
            if (skinP != null && greenM != null && skinP.width == W && greenM.width == W) {
                var skinPx = skinP.GetPixels32();
                var gPx = greenM.GetPixels32();
                var idx = new List<int>();
                for (int i = 0; i < skinPx.Length; i++) if (turn[i] < 2f) idx.Add(i);
                skin = Make(skinP, skinPx, idx,
                    i => turn[i],
                    i => skinPx[i],
                    i => gPx[i]);
                UnityEngine.Object.Destroy(greenM);
            }

            // hearts and shards
            var heartT = MinerPickaxe.Load(Path.Combine(Dir, "heart_turn.png"));
            var gHeart = MinerPickaxe.Load(Path.Combine(Dir, "heart_oxidized.png"));
            var gShard = MinerPickaxe.Load(Path.Combine(Dir, "heart_shards.png"));
            if (heartT != null && gHeart != null) {
                var tp = heartT.GetPixels32();
                var gp0 = gHeart.GetPixels32();
                var gsp = gShard != null && gShard.width == gHeart.width && gShard.height == gHeart.height ? gShard.GetPixels32() : null;
                int hw = gHeart.width, hh = gHeart.height;

                // full hearts, each with its own column of the turn map
                for (int v = 0; v < hearts.Length; v++) {
                    // The picture is loaded afresh for each heart, so every heart has its own
                    // texture and pixels to change.
                    var dye = MinerPickaxe.Load(Path.Combine(Dir, "heart_copper.png"));
                    if (dye == null || dye.width != hw) continue;
                    var live = dye.GetPixels32();
                    var mine = new List<int>();
                    for (int i = 0; i < live.Length; i++) {
                        int gx = i % hw, gy = i / hw;
                        // The turn map holds one column of width hw per heart, side by side, so
                        // heart v reads at x offset v·hw.
                        if (tp[gy * heartT.width + v * hw + gx].a != 0) mine.Add(i);
                    }
                    int kk = v;
                    // This is a copy taken before the array becomes the heart layer's live pixels,
                    // which Turn overwrites.
                    var copper = (Color32[])live.Clone();
                    // Hearts use one byte each, centred in its step: red 0 gives about 0.002 and
                    // red 255 about 0.998. kk copies v so the closure keeps this heart's column.
                    Func<int, float> f = i => (tp[(i / hw) * heartT.width + kk * hw + i % hw].r + 0.5f) / 256f;
                    hearts[v] = Make(dye, live, mine, f, i => live[i], i => gp0[i]);

                    // shards: the pieces of the heart marked j in the shard map (red / 100),
                    // with their borders against the other pieces darkened. Their turnings
                    // are the heart's.
                    if (gsp != null) {
                        for (int j = 0; j < 3; j++) {
                            var cb = new Color32[live.Length];
                            var cg = new Color32[live.Length];
                            var liveQ = new List<int>();
                            for (int i = 0; i < live.Length; i++) {
                                // The piece number is red divided by 100: red 0–99 is piece 0,
                                // 100–199 is piece 1, and 200–255 is piece 2. Transparent texels
                                // belong to no piece.
                                if (gsp[i].a == 0 || gsp[i].r / 100 != j) continue;
                                int qx = i % hw, qy = i / hw;
                                bool edge = false;
                                foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }) {
                                    int nx = qx + dx, ny = qy + dy;
                                    if (nx < 0 || nx >= hw || ny < 0 || ny >= hh) continue;
                                    // A texel is a border when one of its four neighbours belongs
                                    // to another piece. Transparent neighbours and texels outside
                                    // the picture do not count.
                                    if (gsp[ny * hw + nx].a != 0 && gsp[ny * hw + nx].r / 100 != j) edge = true;
                                }
                                cb[i] = edge ? Dim(copper[i]) : copper[i];
                                cg[i] = edge ? Dim(gp0[i]) : gp0[i];
                                // Only texels the heart itself changes are made to change here, so
                                // a shard turns at the same moments as its heart.
                                if (mine.Contains(i)) liveQ.Add(i);
                            }
                            var qt = new Texture2D(hw, hh, TextureFormat.RGBA32, false)
                                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                            qt.SetPixels32(cb);
                            qt.Apply(false);
                            shards[v, j] = Make(qt, cb, liveQ, f, i => cb[i], i => cg[i]);
                        }
                    }
                }
                UnityEngine.Object.Destroy(gHeart);
                if (gShard != null) UnityEngine.Object.Destroy(gShard);
            }

            // The hands: each configured cosmetic hand item's sprites, with an oxidized picture
            // and a code map beside them. A code texel with blue 255 points with its red and
            // green at the skin texel whose turning it shares.
            foreach (var (cc, cd) in new[] { ("cuprum_hands", "right"), ("cuprum_hands_left", "left") }) {
                Cosmetic_HandItem hand = null;
                HandDict.Invoke()?.TryGetValue(cc, out hand);
                if (hand?.cosmeticData?.swapSprites == null) {
                    Plugin.Log.LogWarning("[cuprum] no hands " + cc);
                    continue;
                }
                foreach (var sp in hand.cosmeticData.swapSprites) {
                    if (sp.replacementSprites == null || sp.replacementSprites.Count == 0 || sp.replacementSprites[0] == null) continue;
                    var live = sp.replacementSprites[0].texture;
                    var path = Path.Combine(Dir, "hands", cd, "ox", sp.spriteName + ".png");
                    var codep = Path.Combine(Dir, "hands", cd, "code", sp.spriteName + ".png");
                    if (live == null || !live.isReadable || !File.Exists(path) || !File.Exists(codep)) continue;
                        var gHand = MinerPickaxe.Load(path);
                        var cCode = MinerPickaxe.Load(codep);
                        if (gHand == null || cCode == null || gHand.width != live.width || cCode.width != live.width || gHand.height != live.height || cCode.height != live.height) continue;
                    var livePix = live.GetPixels32();
                    var gpix = gHand.GetPixels32();
                    var codep2 = cCode.GetPixels32();
                    var pmine = new List<int>();
                    for (int i = 0; i < codep2.Length; i++)
                        if (codep2[i].a != 0 && codep2[i].b == 255 && livePix[i].a != 0) pmine.Add(i);
                    var layer = Make(live, livePix, pmine,
                        i => turn[(W - 1 - codep2[i].g) * W + codep2[i].r],
                        i => livePix[i],
                        i => gpix[i]);
                    if (layer != null) hands.Add(layer);
                    UnityEngine.Object.Destroy(gHand);
                    UnityEngine.Object.Destroy(cCode);
                }
            }
            Plugin.Log.LogInfo($"[cuprum] oxidation ready: figure {skin?.idx.Length ?? 0} texels, {hands.Count} hand sprites");
            } catch (Exception e) { Plugin.Log.LogError("[cuprum] oxidation: " + e); }
        }

        // a shard's border, darkened
        private static Color32 Dim(Color32 c) => new Color32((byte)(c.r * 0.45f), (byte)(c.g * 0.45f), (byte)(c.b * 0.45f), c.a);

        // a layer, its own copy of the pixels to change, with the pixels sorted by when they go.
        // Null when there is nothing of the layer to change
        private static Layer Make(Texture2D tex, Color32[] live, List<int> mine, Func<int, float> when,
            Func<int, Color32> bare, Func<int, Color32> green)
        {
            // A layer with nothing to change is null. Callers skip nulls, and hands add only
            // non-null layers.
            if (mine.Count == 0) return null;
            var idx = mine.ToArray();
            var thr = Array.ConvertAll(idx, i => when(i));
            // This sorts the turnings and moves the indices in step with them, which Turn's binary
            // search and band walk rely on.
            Array.Sort(thr, idx);
            return new Layer {
                tex = tex, live = live,
                idx = idx, thr = thr,
                bare = Array.ConvertAll(idx, i => bare(i)),
                green = Array.ConvertAll(idx, i => green(i)),
            };
        }

    }

    internal static class CuprumUnlock
    {
        internal const string Prefab = "Item_HNR_OxidePaper";
        internal const string Tag = "hnr_oxide_paper";
        internal const string LoreLine = "A great blacksmith could make this";
        internal static Item_Object Obj;
        internal static string Dir => Path.Combine(HNRMenu.Dir, "characters", "cuprum", "unlock");

        // Its own flat picture, loaded once
        private static Texture2D flat;
        /// <summary>
        /// Loaded on first use. A failed load stays null and is tried again on the next use.
        /// </summary>
        internal static Texture2D Icon => flat ??= MinerPickaxe.Load(Path.Combine(Dir, "paper.png"));

        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;

        // Whether the character is still locked
        internal static bool Locked
        {
            get
            {
                var c = HNRCharacters.All.Find(x => x.id == CuprumOxide.Id);
                // A character not found in the list counts as unlocked.
                return c != null && !HNRCharacters.Unlocked(c);
            }
        }

        // The item's body: a voxel model of the picture
        private static GameObject Body()
        {
            var o = new GameObject("OxidePaperBody");
            o.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Icon, 0);
            o.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Icon, false);
            o.transform.localScale = Vector3.one * 0.5f;
            return o;
        }

        // Registers the paper with the item databases: a copy of the game's note, with its own
        // body, picture and hand page.
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            var src = MinerPickaxe.FindItem(holders, "Item_Note_01");
            var pHand = MinerPickaxe.Load(Path.Combine(Dir, "paper_hand.png"));
            if (src == null || pHand == null || Icon == null) {
                Plugin.Log.LogWarning($"[cuprum] no paper: note {src != null}, its picture {pHand != null}");
                return;
            }

            var go = UnityEngine.Object.Instantiate(src, container);
            go.name = Prefab;
            var obj = go.GetComponent<Item_Object>();
            var it = obj.itemData;
            it.prefabName = Prefab;
            it.itemAsset = obj;
            it.allowCosmetics = false;
            it.itemName = "Paper";
            it.itemTags = new List<string> { Tag };
            // The text line is empty, so the note's text does not reach the paper.
            it.data = new List<string> { "text: " }; // empty, so the note's text does not reach it
            // ...nor through its text data module
            it.dataModules?.RemoveAll(m => m is Item_Data_Text);
            it.normalSprite = Sprite.Create(Icon, new Rect(0, 0, Icon.width, Icon.height),
                new Vector2(0.5f, 0.5f), Icon.width * 4f);
            // The note's own looks are hidden, and its colliders are removed at once so they do
            // not sit beside the new box collider.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            var body = Body();
            body.transform.SetParent(go.transform, false);
            body.layer = go.layer;
            // The collider is sized to the body, which is scaled by 0.5.
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.125f);

            // the note's own hand item, with the paper's page
            if (it.handItemAsset is HandItem_Note src1) {
                var ho = UnityEngine.Object.Instantiate(src1.gameObject, container);
                ho.name = "Item_Hands_OxidePaper";
                var hi = ho.GetComponent<HandItem_Note>();
                hi.noteObject.sprite = Sprite.Create(pHand, new Rect(0, 0, pHand.width, pHand.height),
                    new Vector2(0.5f, 0.5f), 100f);
                hi.noteObject.sprite.name = "Note_OxidePaper";
                // The copied hand item would otherwise still carry the note's words.
                if (hi.text != null) hi.text.text = "";
                it.handItemAsset = hi;
            }

            target.database.itemPrefabs.Add(go);
            // The dictionary is refreshed so the new prefab can be found by name.
            target.RefreshDictionary();
            Obj = obj;
            CuprumForge.LoadSounds();
            Plugin.Log.LogInfo("[cuprum] Oxide's paper registered");
        }

        // Puts it in the inventory while the character is still locked
        internal static void Grant()
        {
            if (Obj == null || Inventory.instance == null || !Locked) return;
            // The paper is only given while the character is locked. The console command below
            // gives it either way.
            Inventory.instance.AddItemToInventoryScreen(new Vector3(0, 0, 1), EnderChest.Bind(Obj.itemData.GetClone(null, false)), true, false, true);
            Plugin.Log.LogInfo("[cuprum] Oxide's paper given");
        }

        // Its lore line, first of the item's lore
        internal static List<(string, UnityEngine.Color)> WithLore(Item it, List<(string, UnityEngine.Color)> lore)
        {
            if (!Is(it)) return lore;
            lore ??= new List<(string, UnityEngine.Color)>();
            // Inserted at 0, so the line comes before any lore the item already has.
            lore.Insert(0, (LoreLine, MCAssets.Argb(0xFFAA00AA)));
            return lore;
        }

        // A console command that hands the paper out
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Commands
        {
            private static void Postfix()
            {
                try {
                    // Does nothing until the paper has been registered and an inventory exists.
                    CommandConsole.AddCommand("hnr-paper", args => {
                        if (Obj == null || Inventory.instance == null) return;
                        Inventory.instance.AddItemToInventoryScreen(new Vector3(0, 0, 1), EnderChest.Bind(Obj.itemData.GetClone(null, false)), true, false, true);
                        CommandConsole.Log("Oxide's paper given");
                    }, true);
                } catch (Exception e) { Plugin.Log.LogWarning("[cuprum] command: " + e.Message); }
            }
        }
    }
}
