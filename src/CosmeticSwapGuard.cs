using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

// Materials that SpriteSwap puts on a hand are remembered as copies. When a hand's
// record is returned while the hand still wears such a copy, the game's own return
// runs and the record's material is kept as worn; otherwise the record's sprite,
// position, material and colour are put back directly. When all sprites are returned,
// the copies nobody wears are destroyed.
internal static class CosmeticSwapGuard
{
    /// <summary>
    /// Materials that appeared on a hand through SpriteSwap and have not yet been returned.
    /// </summary>
    private static readonly HashSet<Material> copies = new();
    /// <summary>
    /// Materials put back by a return during this round; the sweep never destroys these.
    /// </summary>
    private static readonly HashSet<Material> worn = new();
    /// <summary>
    /// Copies whose hand was handed to the game's return during this round; each copy hands
    /// a return to the game at most once.
    /// </summary>
    private static readonly HashSet<Material> handed = new();

    // Before the game's swap each hand's material is noted; after it, a hand that now
    // holds a different material has that material listed as a copy.
    [HarmonyPatch(typeof(Cosmetic_HandItem), "SpriteSwap")]
    private static class Swap
    {
        private static readonly List<SpriteRenderer> found = new();
        private static readonly List<(SpriteRenderer hand, Material was)> before = new();

        private static void Prefix(GameObject root)
        {
            // Cleared first so a null root or failed lookup leaves no entries from an earlier
            // swap.
            before.Clear();
            if (root == null) return;
            try
            {
                // Fills the reused list in place; inactive children are not included.
                root.GetComponentsInChildren(false, found);
                foreach (var hand in found)
                    if (hand != null) before.Add((hand, hand.sharedMaterial));
            }
            catch { before.Clear(); }
        }

        private static void Postfix()
        {
            foreach (var (hand, was) in before)
            {
                if (hand == null) continue;
                var now = hand.sharedMaterial;
                // A material the swap put on the hand.
                if (now != null && now != was) copies.Add(now);
            }
            before.Clear();
        }
    }

    private static readonly Type T = AccessTools.Inner(typeof(Cosmetic_HandItem), "ReturnSprite");
    private static readonly FieldInfo Renderer = AccessTools.Field(T, "spriteRenderer");
    private static readonly FieldInfo Sprite = AccessTools.Field(T, "returnSprite");
    private static readonly FieldInfo Position = AccessTools.Field(T, "localposition");
    private static readonly FieldInfo Mat = AccessTools.Field(T, "material");
    private static readonly FieldInfo Colour = AccessTools.Field(T, "color");

    [HarmonyPatch]
    private static class Return
    {
        private static MethodBase TargetMethod() => AccessTools.Method(T, "Return");

        private static bool Prefix(object __instance)
        {
            try
            {
                var hand = Renderer.GetValue(__instance) as SpriteRenderer;
                // With no renderer there is nothing to restore, so the game's return is skipped as
                // well.
                if (hand == null || hand.transform == null) return false;

                var now = hand.sharedMaterial;
                // The copy stays listed so the sweep can still destroy it once it is unworn.
                if (now != null && copies.Contains(now) && handed.Add(now))
                {
                    // The game's own return handles this hand; the material it puts
                    // back is kept as worn, or the copy itself when it puts none back.
                    if (Mat.GetValue(__instance) is Material kept && kept != null) worn.Add(kept);
                    else worn.Add(now);
                    // The game's return then runs for this hand.
                    return true;
                }

                hand.sprite = Sprite.GetValue(__instance) as Sprite;
                // The unboxing casts throw if the field is null or of another type, which falls to
                // the catch below.
                hand.transform.localPosition = (Vector3)Position.GetValue(__instance);
                var back = Mat.GetValue(__instance) as Material;
                // A null stored material leaves the hand's current material on.
                if (back != null && back != null) { hand.sharedMaterial = back; worn.Add(back); }
                hand.color = (Color)Colour.GetValue(__instance);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[cosmetics] hand back: {ex.Message}");
                // On any failure the game's own return runs instead.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Cosmetic_HandItem), "ReturnSprites")]
    private static class Sweep
    {
        private static void Postfix()
        {
            // A copy still worn after the returns is left alive; all others are destroyed once the
            // sprites are back.
            foreach (var m in copies)
                if (m != null && !worn.Contains(m)) UnityEngine.Object.Destroy(m);
            // The sets start empty for the next round of swaps.
            copies.Clear();
            worn.Clear();
            handed.Clear();
        }
    }
}
