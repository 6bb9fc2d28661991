/*
 * Replaces a hand's melee component with a subclass that scales each swing by combat fatigue and
 * enchantment and plays tool swing sounds. When ModToggle is on and a hit lands on a plain
 * surface, it lodges the tool through MinerPickaxe instead of running the normal hit, and cracks
 * the surface with MCHitCrack. Adopt builds it once per hand by copying the old component's
 * fields, repointing other components' references and destroying the old one. StartUse then sets
 * the swing factor that the next Hit applies and resets.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved {
    public class MCToolMelee : HandItem_Melee {
        public string tierKey;
        /// <summary>
        /// Resolved from tierKey on every access; null for an unknown key.
        /// </summary>
        private MinerPickaxe.Tier Tier { get { return MinerPickaxe.TierByKey(tierKey); } }

        public override void Use() {
            try {
                // A biting tier lodged in something is freed before the normal use goes ahead.
                if (ModToggle.On && hand != null && Tier != null && Tier.Bites && MinerPickaxe.IsLodged(hand)) MinerPickaxe.Release(hand, false, false);
            } catch (Exception e) { Plugin.Log.LogError("[tool] use: " + e); }
            base.Use();
        }

        private AudioSource mcSource;
        /// <summary>
        /// Set in StartUse and spent by one Hit, which puts it back to 1.
        /// </summary>
        private float swingFactor = 1f;
        internal float swingStrength = 1f;

        public override void StartUse(bool charged = false) {
            swingStrength = CombatFatigue.Swing(this);
            swingFactor = swingStrength * Enchants.DamageFactor(item); base.StartUse(charged);
            bool sword = Tier?.kind == MinerPickaxe.Kind.Sword;
            // Charged swings of any tier play the heavy clips; plain swings play only for swords.
            AudioClip[] swing = charged ? MinerPickaxe.SwordHeavy : sword ? MinerPickaxe.SwordSwing : null;
            if (swing == null || swing.Length == 0) return;
            if (mcSource == null) mcSource = base.GetComponent<AudioSource>();
            if (mcSource == null) return;
            mcSource.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
            SafeAudio.OneShot(mcSource, swing[UnityEngine.Random.Range(0, swing.Length)], 0.8f);
        }

        public override void Hit() {
            // The charged flag is read first since the hit can clear it. Off plain surfaces,
            // damage and charge damage are scaled for base.Hit and restored in finally, so the
            // factor never compounds across swings even if the hit throws.
            bool hammer = MinerPickaxe.ChargedRef(this); var hit = MinerPickaxe.HitRef(this); bool plain = MinerPickaxe.HasHitRef(this) && hit.collider != null; if (!ModToggle.On || !plain || !MinerPickaxe.PlainSurface(hit, MinerPickaxe.HitTaggerRef(this))) { float amount=damage, chargeDmg=chargeAttackDamage; damage*=swingFactor; chargeAttackDamage*=swingFactor; try { base.Hit(); MinerPickaxe.AfterHit(this, hammer); } finally { damage=amount; chargeAttackDamage=chargeDmg; swingFactor=1f; } }
            else {
                // Noting whether the hand was already lodged lets only a fresh lodge play the
                // sound and crack, and never on an MCBlock.
                bool lodged = hand != null && MinerPickaxe.IsLodged(hand);
                MinerPickaxe.AfterHit(this, hammer);
                if (!lodged && hand != null && MinerPickaxe.IsLodged(hand) && hit.collider.GetComponentInParent<MCBlock>() == null) { MinerPickaxe.PlayOneOf(MinerPickaxe.StoneHit, hit.point, 0.9f, UnityEngine.Random.Range(0.45f, 0.55f)); MCHitCrack.Strike(hit, hammer); }
                CL_CameraControl.Shake(0.015f);
                // Marks the swing used and clears the charge here, since this branch never calls
                // base.Hit.
                used = true; MinerPickaxe.ChargedRef(this) = false;
            }
        }

        internal static MCToolMelee Adopt(GameObject hand, MinerPickaxe.Tier tier) {
            HandItem_Melee vanilla = hand.GetComponent<HandItem_Melee>();
            // Returns an already adopted component as is, and null when the hand has no melee.
            if (vanilla == null || vanilla is MCToolMelee) return vanilla as MCToolMelee;
            MCToolMelee mine = hand.AddComponent<MCToolMelee>();
            var bases = typeof(HandItem).Assembly;
            // Copies every field declared from HandItem_Melee upward while the type stays in the
            // game's assembly, so Unity's own base types are left alone.
            for (Type t = typeof(HandItem_Melee); t != null && t.Assembly == bases; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(mine, f.GetValue(vanilla));
            // Rewire the hand's own references to the old melee
            foreach (var comp in hand.GetComponentsInChildren<Component>(true)) {
                if (comp == null || comp == vanilla || comp == mine) continue;
                // Checks each component's declared fields up to MonoBehaviour, inactive children
                // included, swapping any HandItem field that held the old melee.
                for (Type t = comp.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (typeof(HandItem).IsAssignableFrom(f.FieldType) && f.GetValue(comp) == vanilla) f.SetValue(comp, mine);
            }
            // Warn about Unity events that persist a call on the old melee
            foreach (UnityEngine.Events.UnityEventBase events in new UnityEngine.Events.UnityEventBase[] { mine.firstGrabEvent, mine.itemUseEvent })
                if (events != null) for (int i = 0; i < events.GetPersistentEventCount(); i++)
                    if (events.GetPersistentTarget(i) == vanilla) Plugin.Log.LogWarning($"[tool] {hand.name}: an event calls {events.GetPersistentMethodName(i)} on the hammer's melee (now gone)");
            // Removed at once so a later GetComponent for a melee finds only this one.
            UnityEngine.Object.DestroyImmediate(vanilla);
            mine.tierKey = tier.key;
            // Blanks the audio names for the cases where StartUse plays its own clips: charged
            // swings always, plain swings for swords.
            mine.chargeSwingAudioName = "";
            if (tier.kind == MinerPickaxe.Kind.Sword) mine.swingAudioName = "";
            return mine;
        }
    }
}
