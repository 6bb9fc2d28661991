using UnityEngine;

namespace HerobrineNotRemoved;

// Repaints the held hammer as the chosen pickaxe tier, and hides its visuals while the pickaxe is lodged or being pulled.
public class PickaxeHandFX : MonoBehaviour
{
    /// <summary>
    /// Looked up once in Awake, so a key set after the component wakes has no effect; an unknown
    /// key falls back to the stone tier.
    /// </summary>
    public string tierKey = "stone";
    private MinerPickaxe.Tier tier;
    private HandItem handItem;
    private readonly System.Collections.Generic.List<SpriteRenderer> hidden = new System.Collections.Generic.List<SpriteRenderer>();
    /// <summary>
    /// Starts well in the past so the fresh window is closed until OnEnable stamps the real time.
    /// </summary>
    private float shownAt = -10f;
    private readonly System.Collections.Generic.List<SpriteRenderer> glowOff = new System.Collections.Generic.List<SpriteRenderer>();
    private readonly System.Collections.Generic.List<SpriteRenderer> mine = new System.Collections.Generic.List<SpriteRenderer>();
    /// <summary>
    /// Seconds after enabling during which charge-looking sprites are held hidden.
    /// </summary>
    private const float FreshFor = 0.3f;

    // Sprite kinds: the hammer pose, the hammer's charge pose, and any sprite named like a charge.
    private const int Hammer = 1, HammerCharge = 2, ChargeLike = 4;

    private void OnEnable()
    {
        shownAt = Time.time;
    }

    private static int Kind(Sprite s)
    {
        if (s == null) return 0;
        // Sprites are checked many times a frame - classify each one once.
        if (kindOf.TryGetValue(s, out int cached)) return cached;
        // Caps the cache; a full clear only costs reclassifying sprites on later calls.
        if (kindOf.Count > 4096) kindOf.Clear();
        var n = s.name;
        // Exact name match, case-sensitive; only the two hammer poses get a base kind.
        int kind = n == "Item_Hands_Hammer" ? Hammer : n == "Item_Hands_Hammer_Charge" ? HammerCharge : 0;
        // Any name containing "Charge" in any case is flagged, so charge flares from other items
        // count too.
        if (n.IndexOf("Charge", System.StringComparison.OrdinalIgnoreCase) >= 0) kind |= ChargeLike;
        return kindOf[s] = kind;
    }

    private static readonly System.Collections.Generic.Dictionary<Sprite, int> kindOf = new System.Collections.Generic.Dictionary<Sprite, int>();

    /// <summary>
    /// Shared buffer for the static Swap, cleared after each use so it holds no renderers between
    /// calls.
    /// </summary>
    private static readonly System.Collections.Generic.List<SpriteRenderer> scratch = new System.Collections.Generic.List<SpriteRenderer>();

    internal static void Swap(GameObject root, MinerPickaxe.Tier tier)
    {
        if (tier == null) return;
        // Includes inactive children, so sprites get repainted before they are ever shown.
        root.GetComponentsInChildren<SpriteRenderer>(true, scratch);
        Swap(scratch, tier);
        scratch.Clear();
    }

    private static void Swap(System.Collections.Generic.List<SpriteRenderer> all, MinerPickaxe.Tier tier)
    {
        if (tier == null) return;
        foreach (var r in all)
        {
            var kind = r != null ? Kind(r.sprite) : 0;
            // Vanilla hammer pose only - never repaint a charge flare as a hammer head.
            if ((kind & Hammer) != 0 && tier.held != null) r.sprite = tier.held;
            else if ((kind & HammerCharge) != 0 && tier.charge != null) r.sprite = tier.charge;
        }
    }

    private void Awake()
    {
        handItem = GetComponent<HandItem>();
        tier = MinerPickaxe.TierByKey(tierKey) ?? MinerPickaxe.Stone;
    }

    private void LateUpdate()
    {
        // Refilled each frame, replacing the list's contents, so renderers added since the last
        // frame are covered.
        GetComponentsInChildren(true, mine);
        // Repainted every frame because the hand item can set the vanilla sprite back at any time.
        Swap(mine, tier);

        // Shortly after the item appears, charge sprites stay hidden unless a charge is really under way.
        bool charging = handItem is HandItem_Melee melee && MinerPickaxe.IsChargingRef(melee);
        if (Time.time - shownAt < FreshFor && !charging)
        {
            foreach (var r in mine)
            {
                // Matches the tier's own charge sprite too, since after repainting its name may
                // not contain "Charge".
                if (r != null && r.enabled && r.sprite != null && (r.sprite == tier.charge || (Kind(r.sprite) & ChargeLike) != 0))
                {
                    r.enabled = false;
                    // Records only renderers this component switched off, so the restore leaves
                    // others as they were.
                    glowOff.Add(r);
                }
            }
        }
        else if (glowOff.Count > 0)
        {
            foreach (var r in glowOff)
            {
                if (r != null) r.enabled = true;
            }
            glowOff.Clear();
        }

        var hand = handItem != null ? handItem.hand : null;
        bool lodged = hand != null && MinerPickaxe.IsLodged(hand);
        // While lodged or being pulled out, the held visuals are hidden.
        bool pulled = hand != null && MinerPickaxe.IsPulling(hand);
        // Only renderers still enabled are recorded, so restoring never turns on one that was off
        // for another reason.
        if (lodged || pulled)
        {
            foreach (var r in mine)
            {
                if (r != null && r.enabled)
                {
                    r.enabled = false;
                    hidden.Add(r);
                }
            }
        }
        else if (hidden.Count > 0)
        {
            foreach (var r in hidden)
            {
                if (r != null) r.enabled = true;
            }
            hidden.Clear();
        }

        if (!lodged) return;

        // Runs every lodged frame, before either release check below.
        MinerPickaxe.Unlock(hand);
        var fakes = ThingArms.FakesOf(hand);
        // A hand holding its own fake handhold lets the pickaxe go.
        bool borrowing = hand.handhold != null && fakes != null && hand.id >= 0 && hand.id < fakes.Length && hand.handhold == fakes[hand.id];
        if (borrowing)
        {
            MinerPickaxe.Release(hand, true, false);
            return;
        }
        // Gives out only once grip is nearly spent and no grab wait is pending; the 1s wait set
        // below keeps it from firing again at once.
        if (hand.gripStrength <= 0.1f && hand.grabWait < 0.1f)
        {
            Plugin.Log.LogInfo("[pickaxe] hand " + hand.id + " gave out");
            MinerPickaxe.Release(hand, false, false);
            hand.grabWait = 1f;
        }
    }
}
