using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    internal static class RhoBlade
    {
        internal const float McDamage = 30f;

        internal const float Charged = 10.25f;

        internal const float FrameTime = 0.12f;

        internal static MinerPickaxe.Tier Tier;

        /// <summary>The frame the animation is on.</summary>
        internal static int Frame
        {
            // Uses the same 0.12 s unscaled clock as the swirl; with no frames it stays at 0, so
            // nothing divides by zero.
            get => Textures.Count > 0 ? (int)(Time.unscaledTime / FrameTime) % Textures.Count : 0;
        }

        internal static readonly List<Texture2D> Textures = new List<Texture2D>();
        internal static readonly List<Sprite> Held = new List<Sprite>();
        internal static readonly List<Sprite> Charge = new List<Sprite>();

        private static readonly HashSet<Sprite> heldSet = new HashSet<Sprite>();
        private static readonly HashSet<Sprite> chargeSet = new HashSet<Sprite>();

        /// <param name="dir">The file is texture_{n}, with the art's own numbering.</param>
        internal static void LoadFrames(string dir, Vector2 pivot, MinerPickaxe.Tier tier)
        {
            Tier = tier;
            Textures.Clear();
            Held.Clear();
            Charge.Clear();

            // Frames are read from 0 upward until texture_n is missing, so a gap in the numbering
            // ends the animation there.
            for (var n = 0;; n++)
            {
                var tex = MinerPickaxe.Load(Path.Combine(dir, $"texture_{n}.png"));
                if (tex == null) break;

                Textures.Add(tex);
                // A missing hand sprite still adds an entry, keeping Held and Charge aligned with
                // Textures by index.
                Held.Add(MinerPickaxe.MakeSprite(MinerPickaxe.Load(Path.Combine(dir, $"Item_Hands_Pickaxe_{n}.png")), pivot, 100f, $"miner_pickaxe_held_sword_rho_{n}"));
                Charge.Add(MinerPickaxe.MakeSprite(MinerPickaxe.Load(Path.Combine(dir, $"Item_Hands_Pickaxe_Charge_{n}.png")), pivot, 100f, $"miner_pickaxe_charge_sword_rho_{n}"));
            }

            // The sprites a hand may show for the held and the charging
            // states: the pack's frames and the tier's own two.
            heldSet.Clear();
            chargeSet.Clear();
            foreach (var s in Held) if (s != null) heldSet.Add(s);
            foreach (var s in Charge) if (s != null) chargeSet.Add(s);

            if (tier.held != null) heldSet.Add(tier.held);
            if (tier.charge != null) chargeSet.Add(tier.charge);

            // A pulse object is created on each call that finds frames, so calling this more than
            // once adds more pulses.
            if (Textures.Count > 0)
            {
                var anchor = new GameObject("RhoBladePulse");
                Object.DontDestroyOnLoad(anchor);
                anchor.AddComponent<RhoBladePulse>();
            }

            Plugin.Log.LogInfo($"[rho] blade: {Textures.Count} frames, charged blow {Charged:0.##}");
        }

        /// <summary>
        /// The frame to show in place of a held or charging sprite; any other sprite is returned as it is.
        /// </summary>
        internal static Sprite HeldFor(Sprite now, int f)
        {
            // Held is checked before charge, so a sprite in both sets gets the held frame.
            if (heldSet.Contains(now) && f < Held.Count && Held[f] != null) return Held[f];
            if (chargeSet.Contains(now) && f < Charge.Count && Charge[f] != null) return Charge[f];
            return now;
        }
    }

    /// <summary>
    /// Swaps the blade material's texture on unscaled time, so the animation
    /// keeps moving while the game is paused.
    /// </summary>
    public class RhoBladePulse : MonoBehaviour
    {
        private int shown = -1;

        private void LateUpdate()
        {
            var f = RhoBlade.Frame;
            // The texture is assigned only when the frame changes, not on every frame.
            if (f == shown || RhoBlade.Tier?.mat == null || f >= RhoBlade.Textures.Count) return;
            shown = f;
            RhoBlade.Tier.mat.mainTexture = RhoBlade.Textures[f];
        }
    }

    /// <summary>
    /// Animates the blade inside the hand by replacing each renderer's
    /// held or charging sprite with the current frame.
    /// </summary>
    public class RhoBladeHand : MonoBehaviour
    {
        private SpriteRenderer[] srs;

        private void LateUpdate()
        {
            // Renderers are gathered once, so ones added later are never animated.
            if (srs == null) srs = GetComponentsInChildren<SpriteRenderer>(true);

            var f = RhoBlade.Frame;
            foreach (var sr in srs)
            {
                if (sr == null || sr.sprite == null) continue;
                var pull = RhoBlade.HeldFor(sr.sprite, f);
                // The sprite is set only when it differs, so there is no needless reassign each
                // frame.
                if (pull != sr.sprite) sr.sprite = pull;
            }
        }
    }

    [HarmonyPatch(typeof(ENV_RhoAltar), "CheckItemObject")]
    internal static class RhoEnchantPatch
    {
        /// <summary>
        /// Returning true lets the altar's own check run; any error also falls back to it, so a
        /// failed offer does not break the altar.
        /// </summary>
        private static bool Prefix(ENV_RhoAltar __instance, Item_Object item)
        {
            if (!HnrMachines.Run || __instance == null || item == null || item.itemData == null) return true;
            try { return RhoEnchant.For(__instance).Offer(item); }
            catch (System.Exception err) { Plugin.Log.LogError("[rhoench] offer: " + err); return true; }
        }
    }
}
