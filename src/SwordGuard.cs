using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// W. Bones's ancient tactics: a sword held back in a charge is held up as a guard, and takes
    /// the blows from the front as a raised shield does (the shield's block patch asks Active, then
    /// Block). Every blow caught wears the sword; a strong one knocks it aside, ending the charge,
    /// and the guard stays down for KnockedFor seconds.
    /// </summary>
    internal sealed class SwordGuard
    {
        internal const float KnockedFor = 1.5f;

        // the clang of a blow on the blade; the shield's block sounds when there are none
        internal static AudioClip[] Clang = new AudioClip[0];
        private static bool preloaded;
        private static float knockedUntil = -9f;

        internal readonly HandItem_Melee sword;

        private SwordGuard(HandItem_Melee sword) { this.sword = sword; }

        /// <summary>The clang clips (guard1..3.ogg beside W. Bones's other sounds), loaded once.</summary>
        internal static void Preload()
        {
            if (preloaded || Plugin.Instance == null) return;
            preloaded = true;
            Plugin.Instance.StartCoroutine(Drowned.Clips(WBones.Dir, "guard", 3, c => Clang = c));
        }

        /// <summary>
        /// The guarding sword of this player, or null: only W. Bones, alive, with a sword tier
        /// in a hand that is charging, and not while knocked aside.
        /// </summary>
        internal static SwordGuard Active(ENT_Player pl)
        {
            if (!WBonesKit.Is(pl) || pl.dead || pl.hands == null || Time.time < knockedUntil) return null;
            foreach (ENT_Player.Hand h in pl.hands)
                if (h?.GetHandItem() is HandItem_Melee m && m.item != null
                    && MinerPickaxe.TierOf(m.item)?.kind == MinerPickaxe.Kind.Sword && MinerPickaxe.IsChargingRef(m))
                    return new SwordGuard(m);
            return null;
        }

        /// <summary>
        /// A blow of mcDamage points caught on the blade: the clang and a shake, one use of wear
        /// (two for a strong blow), and a strong blow knocks the sword out of its charge.
        /// </summary>
        internal static void Block(ENT_Player pl, float mcDamage, bool strong)
        {
            SwordGuard g = Active(pl);
            if (g == null) return;
            Vector3 at = pl.transform.position;
            AudioClip[] set = Clang.Length > 0 ? Clang : MCShield.Block;
            if (set.Length > 0)
                AudioManager.PlaySound(set[Random.Range(0, set.Length)], at, 0.8f, Random.Range(0.9f, 1.1f), 0f, false, 1f, null, "");
            CL_CameraControl.Shake.Invoke(strong ? 0.05f : 0.02f);
            if (strong)
            {
                MinerPickaxe.IsChargingRef(g.sword) = false;
                knockedUntil = Time.time + KnockedFor;
            }
            MinerPickaxe.Wear(g.sword.item, at, strong ? 2f : 1f);
            Plugin.Log.LogInfo("[wbones] his sword takes the blow (" + mcDamage.ToString("0.#") + ")" + (strong ? ", knocked aside" : ""));
        }
    }
}
