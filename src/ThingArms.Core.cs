using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The Thing's second pair of arms. Built once his perk is on (ThingChar), as two more hands
    /// on the player: copies of his own two, with the same ids, drawn a little higher and in his
    /// upper hands' look. One pair is up at a time (Set: 0 his own, 1 the outer one) and only the
    /// pair that is up answers the hands' buttons; his ability swaps them (Swap).
    ///
    /// When the game's inventory takes two more hands, each outer arm holds its own slot
    /// (OuterSlots: 50 and 51) and, while the outer pair is up, is worked instead of the hotbar
    /// (OuterWorked). When it doesn't, the outer arms hold nothing and his items go in pairs
    /// instead (ItemPairs): a second hotbar cell and a second offhand wait for the swap, which
    /// trades them with what his hands hold.
    /// </summary>
    internal static class ThingArms
    {
        /// <summary>The hand whose id was read last, as the IL hook records it.</summary>
        internal static ENT_Player.Hand Marked;

        const float SwapCooldown = 0.6f;
        const float FlashFor = 0.25f;
        /// <summary>How much higher the outer pair is drawn than his own, in the hand's space.</summary>
        static readonly Vector3 OuterLift = new Vector3(0f, 0.18f, 0.02f);

        static ENT_Player owner;
        static ENT_Player.Hand[] outer;
        static readonly string[] buttons = new string[2];
        static CL_Handhold[] outerFakes;
        static Transform[] outerHits;
        static Vector3[] outerPoss;
        static bool pairs;
        static int set;
        static float swappedAt = -100f;

        static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static T Copy<T>(T src) where T : class => (T)Clone.Invoke(src, null);

        /// <summary>While the player who was given them still has all four.</summary>
        internal static bool Built =>
            owner != null && outer != null && owner == ENT_Player.playerObject && owner.hands != null
            && owner.hands.Length == 4 && owner.hands[2] == outer[0] && owner.hands[3] == outer[1];

        /// <summary>Which pair is up: 0 his own, 1 the outer one.</summary>
        internal static int Set => Built ? set : 0;

        /// <summary>Each outer arm holds its own slot.</summary>
        internal static bool OuterSlots => Built && !pairs;

        /// <summary>His items go in pairs, traded by the swap.</summary>
        internal static bool ItemPairs => Built && pairs;

        /// <summary>The outer arms carry items, one way or the other.</summary>
        internal static bool ArmsHoldItems => ItemPairs || OuterSlots;

        /// <summary>The outer arms hold their own slots and are the pair that is up.</summary>
        internal static bool OuterWorked => OuterSlots && set == 1;

        /// <summary>The swap's cooldown, 1 just after it and 0 once it can be used again.</summary>
        internal static float Cooling => Mathf.Clamp01((swappedAt + SwapCooldown - Time.time) / SwapCooldown);

        /// <summary>
        /// Which of the four arms a hand is: his own by their ids (0, 1), the outer ones 2 and 3.
        /// Any other hand counts by its id; no hand is -1.
        /// </summary>
        internal static int Slot(ENT_Player.Hand h)
        {
            if (h == null) return -1;
            if (outer != null && (h == outer[0] || h == outer[1])) return 2 + Mathf.Clamp(h.id, 0, 1);
            return h.id;
        }

        /// <summary>The fake handholds a hand grabs wherever it bites in, by hand id: the game's
        /// own for his arms, the outer pair's own for theirs.</summary>
        internal static CL_Handhold[] FakesOf(ENT_Player.Hand h)
        {
            if (Slot(h) >= 2) return outerFakes;
            ENT_Player pl = Owner();
            return pl != null ? pl.grabAnywhereFakeHandholds : null;
        }

        /// <summary>What a hand's grab-anywhere hold is on, by hand id.</summary>
        internal static Transform[] HitsOf(ENT_Player.Hand h)
        {
            if (Slot(h) >= 2) return outerHits;
            ENT_Player pl = Owner();
            return pl != null ? MinerPickaxe.GrabHitRef(pl) : null;
        }

        /// <summary>Where on it, in its own space, by hand id.</summary>
        internal static Vector3[] PossOf(ENT_Player.Hand h)
        {
            if (Slot(h) >= 2) return outerPoss;
            ENT_Player pl = Owner();
            return pl != null ? MinerPickaxe.GrabPosRef(pl) : null;
        }

        static ENT_Player Owner() => Built ? owner : ENT_Player.playerObject;

        // ---- building --------------------------------------------------------------------------

        /// <summary>
        /// Gives the player two more hands, copies of his own: their own hand models (his upper
        /// hands' look), their own inventory hands where the game's inventory takes them, and
        /// their own fake handholds. False, with the reason, when it can't.
        /// </summary>
        internal static bool Build(ENT_Player pl, out string reason)
        {
            reason = null;
            if (Built && owner == pl) return true;
            if (pl == null) { reason = "no player"; return false; }
            if (pl.hands == null || pl.hands.Length != 2 || pl.hands[0] == null || pl.hands[1] == null)
            { reason = "he doesn't have two hands to copy"; return false; }
            Inventory inv = Inventory.instance;
            var made = new ENT_Player.Hand[2];
            try
            {
                for (int i = 0; i < 2; i++) made[i] = CopyHand(pl.hands[i]);
            }
            catch (Exception e)
            {
                foreach (ENT_Player.Hand h in made)
                    if (h?.handModel != null) UnityEngine.Object.Destroy(h.handModel.gameObject);
                reason = "the hands can't be copied: " + e.Message;
                return false;
            }

            // Their own inventory hands, when the inventory takes them; else the items go in pairs.
            // An inventory that already has four (kept from an earlier body) has its last two
            // made again for the new one.
            bool own = false;
            try
            {
                if (inv != null && inv.itemHands != null && inv.itemHands.Length >= 2)
                {
                    var hands = new Inventory.ItemHand[4];
                    hands[0] = inv.itemHands[0];
                    hands[1] = inv.itemHands[1];
                    for (int i = 0; i < 2; i++)
                    {
                        hands[2 + i] = Copy(inv.itemHands[i]);
                        hands[2 + i].currentItem = null;
                        Remap(hands[2 + i], pl.hands[i].handModel, made[i].handModel);
                        made[i].inventoryHand = hands[2 + i];
                    }
                    inv.itemHands = hands;
                    own = true;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[thing] the outer arms hold nothing of their own: " + e.Message); }

            pl.hands = new[] { pl.hands[0], pl.hands[1], made[0], made[1] };
            for (int i = 0; i < 2; i++) buttons[i] = pl.hands[i].fireButton;

            outerFakes = new CL_Handhold[2];
            outerHits = new Transform[2];
            outerPoss = new Vector3[2];
            CL_Handhold[] inner = pl.grabAnywhereFakeHandholds;
            for (int i = 0; i < 2; i++)
            {
                if (inner == null || i >= inner.Length || inner[i] == null) continue;
                GameObject f = UnityEngine.Object.Instantiate(inner[i].gameObject, inner[i].transform.parent);
                f.name = inner[i].gameObject.name + "_Outer";
                f.SetActive(false);
                outerFakes[i] = f.GetComponent<CL_Handhold>();
            }

            owner = pl;
            outer = made;
            pairs = !own;
            set = 0;
            swappedAt = -100f;
            Buttons();
            if (pl.GetComponent<ThingArmsDriver>() == null) pl.gameObject.AddComponent<ThingArmsDriver>();
            MinerInv.MarkDirty();
            Plugin.Log.LogInfo("[thing] his arms built: four hands, " + (pairs ? "his items in pairs" : "the outer pair in slots 50 and 51"));
            return true;
        }

        /// <summary>A copy of one of his hands with a hand model of its own, sitting higher, and no
        /// button until its pair is up.</summary>
        static ENT_Player.Hand CopyHand(ENT_Player.Hand src)
        {
            ENT_Player.Hand o = Copy(src);
            o.fireButton = "";
            if (src.handModel != null)
            {
                GameObject go = UnityEngine.Object.Instantiate(src.handModel.gameObject, src.handModel.parent);
                go.name = src.handModel.name + "_Outer";
                go.transform.localPosition = src.handModel.localPosition + OuterLift;
                Remap(o, src.handModel, go.transform);
                o.handModel = go.transform;
            }
            return o;
        }

        /// <summary>
        /// Points a copied hand's references to parts of the old hand model (its sprite, its model
        /// component...) at the same parts of the new one, found by the same path and type.
        /// References to anything else stay shared.
        /// </summary>
        static void Remap(object copy, Transform from, Transform to)
        {
            if (copy == null || from == null || to == null) return;
            for (Type t = copy.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    UnityEngine.Object was = null;
                    if (typeof(Component).IsAssignableFrom(f.FieldType) || f.FieldType == typeof(GameObject))
                        was = f.GetValue(copy) as UnityEngine.Object;
                    if (was == null) continue;
                    Transform at = was is GameObject g ? g.transform : ((Component)was).transform;
                    if (at == null || !at.IsChildOf(from)) continue;
                    Transform there = Counterpart(at, from, to);
                    object now = there == null ? null
                        : was is GameObject ? there.gameObject
                        : was is Transform ? (object)there
                        : there.GetComponent(was.GetType());
                    f.SetValue(copy, now);
                }
        }

        /// <summary>The part of a copy that stands where a part stands in the original, by the
        /// children's places (a copy keeps its children in order).</summary>
        static Transform Counterpart(Transform part, Transform from, Transform to)
        {
            var steps = new List<int>();
            for (Transform t = part; t != null && t != from; t = t.parent) steps.Insert(0, t.GetSiblingIndex());
            Transform there = to;
            foreach (int i in steps)
            {
                if (there == null || i >= there.childCount) return null;
                there = there.GetChild(i);
            }
            return there;
        }

        /// <summary>Only the pair that is up answers the buttons.</summary>
        static void Buttons()
        {
            if (owner?.hands == null || outer == null) return;
            for (int i = 0; i < 2; i++)
            {
                owner.hands[i].fireButton = set == 0 ? buttons[i] : "";
                outer[i].fireButton = set == 1 ? buttons[i] : "";
            }
        }

        /// <summary>Forgets the arms when their player is gone.</summary>
        static void Forget()
        {
            foreach (CL_Handhold f in outerFakes ?? new CL_Handhold[0])
                if (f != null) UnityEngine.Object.Destroy(f.gameObject);
            owner = null;
            outer = null;
            outerFakes = null;
            outerHits = null;
            outerPoss = null;
            set = 0;
            Marked = null;
        }

        // ---- the swap --------------------------------------------------------------------------

        /// <summary>
        /// Raises the other pair: the buttons move to it, and with items in pairs the waiting pair
        /// of items is traded with the one in hand. False while it cools down or with no arms.
        /// </summary>
        internal static bool Swap()
        {
            if (!Built || Cooling > 0f) return false;
            set = 1 - set;
            swappedAt = Time.time;
            if (pairs) MinerInv.PairsSwapping();
            Buttons();
            MinerInv.MarkDirty();
            MinerInv.Sync();
            Plugin.Log.LogInfo("[thing] " + (set == 1 ? "the outer arms" : "his own arms") + " up");
            return true;
        }

        // ---- per frame -------------------------------------------------------------------------

        /// <summary>Once a frame: arms whose player is gone are forgotten, and the buttons are kept
        /// on the pair that is up.</summary>
        internal static void Tick()
        {
            if (owner == null) return;
            if (owner != ENT_Player.playerObject || owner.hands == null || owner.hands.Length != 4)
            {
                Plugin.Log.LogInfo("[thing] his arms are gone with their player");
                Forget();
                return;
            }
            // Something else may have handed a button back; the pair that is down gets none.
            for (int i = 0; i < 2; i++)
            {
                string up = set == 0 ? owner.hands[i].fireButton : outer[i].fireButton;
                string down = set == 0 ? outer[i].fireButton : owner.hands[i].fireButton;
                if (!string.IsNullOrEmpty(down) || up != buttons[i]) { Buttons(); break; }
            }
        }

        static readonly Dictionary<string, Sprite>[] looks = new Dictionary<string, Sprite>[2];
        static readonly List<SpriteRenderer> sprites = new List<SpriteRenderer>();

        /// <summary>
        /// After everything else has drawn the hands this frame: the outer hands wear his upper
        /// hands' sprites, the pair that is down is dimmed, and the pair just raised brightens out of it.
        /// </summary>
        internal static void LateTick()
        {
            Marked = null;
            if (!Built) return;
            float flash = Mathf.Clamp01(1f - (Time.time - swappedAt) / FlashFor);
            for (int i = 0; i < 2; i++)
            {
                Dictionary<string, Sprite> swap = Look(i);
                ENT_Player.Hand o = outer[i];
                if (o.handModel != null)
                {
                    o.handModel.GetComponentsInChildren(true, sprites);
                    foreach (SpriteRenderer sr in sprites)
                        if (sr != null && sr.sprite != null && swap != null && swap.TryGetValue(sr.sprite.name, out Sprite s) && s != null)
                            sr.sprite = s;
                }
                // The pair that is down is drawn dim; the pair just raised comes up out of it.
                ENT_Player.Hand up = set == 1 ? o : owner.hands[i], down = set == 1 ? owner.hands[i] : o;
                Tint(down, Dim);
                Tint(up, Mathf.Lerp(1f, Dim, flash));
            }
        }

        const float Dim = 0.55f;

        static void Tint(ENT_Player.Hand h, float k)
        {
            if (h?.handSprite == null) return;
            h.handSprite.color = new Color(k, k, k, h.handSprite.color.a);
        }

        /// <summary>His upper hands' sprites by the name of the one they replace, for one side.</summary>
        static Dictionary<string, Sprite> Look(int side)
        {
            if (looks[side] != null) return looks[side];
            Cosmetic_HandItem c = ThingChar.OuterCosmetic(owner, side);
            if (c?.cosmeticData?.swapSprites == null) return null;
            var d = new Dictionary<string, Sprite>();
            foreach (var sw in c.cosmeticData.swapSprites)
                if (sw != null && !string.IsNullOrEmpty(sw.spriteName) && sw.replacementSprites != null
                    && sw.replacementSprites.Count > 0 && sw.replacementSprites[0] != null)
                    d[sw.spriteName] = sw.replacementSprites[0];
            return looks[side] = d;
        }
    }
}
