/*
 * Builds a gilded copy of the beans food and adds a can and an eaten can to the game's item
 * database and to MCItems. Register finds the beans, the eaten beans and the food bar. It clones
 * one hand, raises that hand's grip, heal and buff values, then clones both items and points them
 * at the hand. Clone and GildedHand gild each copy's look through Gild, which recolours textures
 * and sprites by luminance and caches each result per source in static dictionaries. GildedSprites
 * then swaps, each frame, the sprites a cloned hand draws for their cached gilded twins.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Golden Beans: Item_Beans ringed by gold nuggets. The hand heals and adds grip twice
    // over, and carries the food bar's buffs at half strength for twice as long; the can
    // and its eaten form are gilded copies of the beans.
    internal static class GoldenBeans
    {
        internal const string Prefab = "Item_GoldenBeans";
        internal const string EatenPrefab = "Item_GoldenBeans_Eaten";
        internal const string Id = "wk:" + Prefab;
        internal const string EatenId = "wk:" + EatenPrefab;
        internal const string Title = "Golden Beans";
        internal const string EatenTitle = "Golden Can";

        /// <summary>
        /// Scale applied to each food bar buff's maxAmount, so a bar buff of 10 becomes 5 here.
        /// </summary>
        private const float BarShare = 0.5f;

        /// <summary>
        /// Built anew on every get. The shaped 3x3 grid is read row by row, so the beans sit in the
        /// centre cell with a gold nugget in each of the other eight, and the result is one item
        /// under the wk: id.
        /// </summary>
        internal static MCRecipe Recipe
        {
            get
            {
                MCRecipe r = new MCRecipe();
                r.id = "golden_beans";
                r.shaped = true;
                r.w = 3;
                r.h = 3;
                r.result = Id;
                r.count = 1;
                r.cells = new string[]
                {
                    "gold_nugget", "gold_nugget", "gold_nugget",
                    "gold_nugget", "wk:Item_Beans", "gold_nugget",
                    "gold_nugget", "gold_nugget", "gold_nugget"
                };
                return r;
            }
        }

        internal static void Register(
            List<CL_AssetManager.WKDatabaseHolder> holders,
            CL_AssetManager.WKDatabaseHolder target,
            Transform container)
        {
            GameObject srcCan = MinerPickaxe.FindItem(holders, "Item_Beans");
            GameObject srcEaten = MinerPickaxe.FindItem(holders, "Item_Beans_Eaten");
            HandItem_Food srcFood = srcCan != null
                ? srcCan.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Food
                : null;
            // All three sources must be found; if any is missing, nothing is cloned or added.
            if (srcCan == null || srcEaten == null || srcFood == null)
            {
                Plugin.Log.LogWarning("[gold] the beans are missing; no golden beans");
                return;
            }

            Item_Object eaten = Clone(srcEaten, container, EatenPrefab, EatenTitle);
            // The hand is built before either item so both can point at it; usedObject links it to
            // the eaten copy.
            HandItem_Food eatenHand = GildedHand(srcFood, container, "Item_Hands_GoldenBeans");
            eatenHand.usedObject = eaten;
            eatenHand.gripAmountAdded *= 2f;
            eatenHand.healAmount *= 2f;
            // Doubling each of the hand's buffs holds only when the food bar or its buff list is
            // not found, because the block below replaces the whole container.
            if (eatenHand.buff?.buffs != null)
            {
                foreach (BuffContainer.Buff b in eatenHand.buff.buffs)
                {
                    b.maxAmount *= 2f;
                }
            }
            BuffContainer barBuff = (MinerPickaxe.FindItem(holders, "Item_Food_Bar")?
                .GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Buff)?.buff;
            if (barBuff?.buffs != null)
            {
                List<BuffContainer.Buff> buffs = new List<BuffContainer.Buff>();
                foreach (BuffContainer.Buff b in barBuff.buffs)
                {
                    // Null entries and the roided and pilled buffs are left out. Every other bar
                    // buff is copied into a new Buff with maxAmount scaled by BarShare, so the
                    // bar's own buffs are untouched.
                    if (b == null || b.id == "roided" || b.id == "pilled")
                    {
                        continue;
                    }
                    buffs.Add(new BuffContainer.Buff { id = b.id, maxAmount = b.maxAmount * BarShare });
                }
                eatenHand.useBuff = true;
                // This buff replaces the doubled one set up above. The loseRate is half the
                // bar's; the log line below reads its duration as 1/loseRate, so a rate of 0.01
                // gives 100 s for the bar and 200 s here.
                eatenHand.buff = new BuffContainer
                {
                    id = "golden_beans",
                    desc = "",
                    buffs = buffs,
                    loseRate = barBuff.loseRate / 2f,
                    loseOverTime = barBuff.loseOverTime,
                    loseRateEffectedByPerks = barBuff.loseRateEffectedByPerks
                };
            }
            // When the eaten beans have no hand, or share the beans' food hand, the eaten copy
            // uses the golden hand; a hand of its own gets a separate gilded copy.
            HandItem srcEatenHand = srcEaten.GetComponent<Item_Object>()?.itemData?.handItemAsset;
            eaten.itemData.handItemAsset = srcEatenHand == null || srcEatenHand == srcFood
                ? eatenHand
                : GildedHand(srcEatenHand, container, "Item_Hands_GoldenBeans_Eaten");

            Item_Object can = Clone(srcCan, container, Prefab, Title);
            // The can takes the same golden hand, so it carries the doubled grip and heal and the
            // replacement buff.
            can.itemData.handItemAsset = eatenHand;

            // Both prefabs are added before a single RefreshDictionary, then handed to MCItems
            // under their wk: ids.
            foreach (Item_Object o in new[] { can, eaten })
            {
                target.database.itemPrefabs.Add(o.gameObject);
            }
            target.RefreshDictionary();
            MCItems.AddOwn(Id, can);
            MCItems.AddOwn(EatenId, eaten);
            // The duration prints 0 when there is no buff or its loseRate is not above zero, which
            // keeps 1/loseRate from dividing by zero; a missing buff list prints as empty.
            Plugin.Log.LogInfo($"[gold] golden beans registered (grip {eatenHand.gripAmountAdded}, heal {eatenHand.healAmount}; the bean bar's buff at x{BarShare}, " +
                $"{(eatenHand.buff != null && eatenHand.buff.loseRate > 0f ? 1f / eatenHand.buff.loseRate : 0f):0} s: " +
                $"{string.Join(", ", (eatenHand.buff?.buffs ?? new List<BuffContainer.Buff>()).ConvertAll(b => $"{b.id} {b.maxAmount}"))})");
        }

        // A golden copy of a food: its icon from icons/<prefab>.png, its materials gilded
        // and shining.
        private static Item_Object Clone(
            GameObject donor, Transform container, string prefab, string title)
        {
            GameObject go = Object.Instantiate(donor, container);
            go.name = prefab;
            Item_Object itemObj = go.GetComponent<Item_Object>();
            Item item = itemObj.itemData;
            item.prefabName = prefab;
            item.itemAsset = itemObj;
            item.itemName = title;
            // The copy's data list starts empty instead of keeping the donor's entries.
            item.data = new List<string>();
            // A missing icon leaves the donor's sprite in place. Otherwise pixels per unit are
            // four times the width, so a 16-pixel icon becomes a sprite a quarter unit wide.
            Texture2D tex = MinerPickaxe.Load(
                Path.Combine(Plugin.AssetDir, "miner", "icons", prefab + ".png"));
            if (tex != null)
            {
                item.normalSprite = Sprite.Create(
                    tex, new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), tex.width * 4f);
            }
            foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                // sharedMaterials hands back a copy of the array, so each non-null slot is
                // replaced with a new material and the array is assigned back, leaving the donor's
                // materials unchanged. A texture shared by several materials is gilded once,
                // through Gild's cache.
                Material[] mats = mr.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null)
                    {
                        continue;
                    }
                    Material m = new Material(mats[i]) { name = mats[i].name + "_gold" };
                    if (m.mainTexture != null)
                    {
                        m.mainTexture = Gild(m.mainTexture);
                    }
                    MCItems.ShineMat(m);
                    mats[i] = m;
                }
                mr.sharedMaterials = mats;
            }
            MCItems.Sparkle(go);
            return itemObj;
        }

        // The food's first-person hand, the foods' hold script kept, the held sprites
        // gilded as they draw.
        private static HandItem_Food GildedHand(HandItem donor, Transform container, string name)
        {
            GameObject go = Object.Instantiate(donor.gameObject, container);
            go.name = name;
            go.AddComponent<GildedSprites>();
            // Returns null when the copied hand has no HandItem_Food component.
            return go.GetComponent<HandItem_Food>();
        }

        // The ramp: the shades by luminance, dark to glint.
        private static readonly System.ValueTuple<float, Color32>[] Ramp = new[]
        {
            (0f, new Color32(38, 22, 4, 255)),
            (0.3f, new Color32(125, 78, 12, 255)),
            (0.55f, new Color32(206, 150, 30, 255)),
            (0.8f, new Color32(250, 213, 74, 255)),
            (1f, new Color32(255, 250, 196, 255))
        };

        // One texel, gilded: luminance up a little, the ramp through it, blended over the
        // original colour except near black.
        private static Color32 Gold(Color32 c)
        {
            // Rec. 601 weights, raised by 15% and clamped to 0..1. For grey (100, 100, 100), lum =
            // 100/255 × 1.15 ≈ 0.451.
            float lum = Mathf.Clamp01((0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f * 1.15f);
            Color32 on = Ramp[Ramp.Length - 1].Item2;
            // Finds the first stop at or above lum and interpolates from the stop before it. Since
            // lum never exceeds 1 and the last stop is 1, the loop always sets on. For lum 0.451,
            // that is between 0.3 and 0.55 at t ≈ 0.60, giving about (173, 121, 22).
            for (int i = 1; i < Ramp.Length; i++)
            {
                if (lum <= Ramp[i].Item1)
                {
                    on = Color32.Lerp(Ramp[i - 1].Item2, Ramp[i].Item2,
                        (lum - Ramp[i - 1].Item1) / (Ramp[i].Item1 - Ramp[i - 1].Item1));
                    break;
                }
            }
            // The dye weight is 0 below lum 0.1 and 1 from 0.25, with a smooth step between, so
            // near-black texels keep their own colour. The grey example gets dye 1 and turns fully
            // gold, with alpha kept from the original.
            float dye = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((lum - 0.1f) / 0.15f));
            Color32 gilt = Color32.Lerp(c, on, dye);
            gilt.a = c.a;
            return gilt;
        }

        /// <summary>
        /// gilt keeps one gilded texture per source texture and giltSprites one twin per source
        /// sprite. isGilt holds the twins themselves, so a twin is never gilded again. Entries stay
        /// for the life of the process.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D> gilt = new Dictionary<Texture, Texture2D>();
        private static readonly Dictionary<Sprite, Sprite> giltSprites = new Dictionary<Sprite, Sprite>();
        private static readonly HashSet<Sprite> isGilt = new HashSet<Sprite>();

        // The texture gilded, once per texture.
        internal static Texture2D Gild(Texture src)
        {
            if (src == null)
            {
                return null;
            }
            if (gilt.TryGetValue(src, out Texture2D done))
            {
                return done;
            }
            // Blitting into a temporary render texture and reading it back works whether or not
            // src can be read on the CPU. ReadPixels reads from RenderTexture.active, so rt is
            // made active, and the finally block restores the previous target and releases rt even
            // if a step throws.
            RenderTexture rt = RenderTexture.GetTemporary(
                src.width, src.height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                Texture2D with = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
                {
                    filterMode = src.filterMode,
                    wrapMode = src.wrapMode,
                    name = src.name + "_gold"
                };
                with.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                Color32[] px = with.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    px[i] = Gold(px[i]);
                }
                with.SetPixels32(px);
                with.Apply(false);
                gilt[src] = with;
                return with;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        // The sprite's twin, gilded: made once per sprite, its own pivot, rect and scale,
        // its texture the one Gild gave. Null and the twins come back as they are.
        internal static Sprite Gild(Sprite src)
        {
            if (src == null || isGilt.Contains(src))
            {
                return src;
            }
            if (!giltSprites.TryGetValue(src, out Sprite done))
            {
                Texture2D tex = Gild(src.texture);
                // Sprite.pivot is in pixels from the rect's corner, while Sprite.Create takes a
                // fraction, so pivot (16, 8) in a 32×32 rect becomes (0.5, 0.25). The gilded
                // texture has the source's size, so src.rect still fits it. When no texture comes
                // back, the source sprite itself is cached.
                done = tex == null
                    ? src
                    : Sprite.Create(tex, src.rect,
                        new Vector2(src.pivot.x / src.rect.width, src.pivot.y / src.rect.height),
                        src.pixelsPerUnit, 0, SpriteMeshType.FullRect);
                done.name = src.name + "_gold";
                giltSprites[src] = done;
                isGilt.Add(done);
            }
            return done;
        }
    }

    // On a golden food's hand: the sprites it draws, gilded each frame. The hand's own
    // sprites (named HND_) and Hand_SpriteController renderers are left as they are.
    [DefaultExecutionOrder(9000)]
    public class GildedSprites : MonoBehaviour
    {
        /// <summary>
        /// Reused every frame, so GetComponentsInChildren refills it instead of allocating a new
        /// list.
        /// </summary>
        private readonly List<SpriteRenderer> renderers = new List<SpriteRenderer>();
        /// <summary>
        /// Static and shared by every instance; cleared whole once it passes 4096 entries, so it
        /// cannot grow without bound.
        /// </summary>
        private static readonly Dictionary<Sprite, bool> handSprite = new Dictionary<Sprite, bool>();
        private static bool HandSprite(Sprite s)
        {
            if (!handSprite.TryGetValue(s, out bool b))
            {
                if (handSprite.Count > 4096)
                {
                    handSprite.Clear();
                }
                handSprite[s] = b = s.name.StartsWith("HND_");
            }
            return b;
        }

        // Runs late, so the swap comes after whatever set the sprite this frame.
        private void LateUpdate()
        {
            // Inactive children are included. DefaultExecutionOrder 9000 also places this after
            // lower-ordered scripts within the same LateUpdate pass.
            renderers.Clear();
            GetComponentsInChildren(true, renderers);
            foreach (SpriteRenderer sr in renderers)
            {
                Sprite src = sr.sprite;
                if (src == null || sr.GetComponent<Hand_SpriteController>() != null
                    || HandSprite(src))
                {
                    continue;
                }
                // Gild returns the same sprite for twins and for sprites whose texture could not
                // be gilded, so the renderer is only reassigned on a real change.
                Sprite gold = GoldenBeans.Gild(src);
                if (gold != src)
                {
                    sr.sprite = gold;
                }
            }
        }
    }
}
