using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

// swaps the built arms; only offered once they are built and outside a dungeon
internal class ThingSwap : Ability
{
    /// <summary>
    /// Set 1 shows the outer icon and any other value the inner; each texture is loaded on first
    /// use and kept.
    /// </summary>
    private static Texture2D inner, outer;
    internal override bool Of(ENT_Player pl)
    {
        return ThingArms.Built && !Dungeon.Active;
    }
    internal override Texture2D Icon
    {
        get
        {
            if (ThingArms.Set == 1)
            {
                return outer != null ? outer : outer = Ability.CharTex("thing", "ability_outer.png");
            }
            return inner != null ? inner : inner = Ability.CharTex("thing", "ability_inner.png");
        }
    }
    internal override float Cooling
    {
        get
        {
            return ThingArms.Cooling;
        }
    }
    internal override bool Use(ENT_Player pl)
    {
        return ThingArms.Swap();
    }
}

// marks the hand whose id is read, so the arms know which hand they carry
public static class ThingArmsIL
{
    /// <summary>
    /// Records the hand as its id is read and returns the id unchanged.
    /// </summary>
    public static int MarkId(ENT_Player.Hand h)
    {
        ThingArms.Marked = h;
        return h.id;
    }
}

// runs the arms' late tick once a frame, after the other scripts
[DefaultExecutionOrder(10000)]
internal class ThingArmsDriver : MonoBehaviour
{
    private void LateUpdate()
    {
        // A failing tick is only logged, and the next frame runs it again.
        try { ThingArms.LateTick(); }
        catch (System.Exception e) { Plugin.Log.LogWarning("[thing] flash: " + e.Message); }
    }
}
