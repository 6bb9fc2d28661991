using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>The Mode's cost of swinging: a fresh strong swing leaves
    ///   you spent. The bar above the cross is your strength, filling as
    ///   you watch; a swing at full strength costs full damage and counts
    ///   as spent, one too early close to nothing. Slow weapons fill
    ///   slower, beams cost nothing, and the game's hits are scaled
    ///   through the same factor.</summary>
    internal static class CombatFatigue
    {
        private static ENT_Player player;
        private static Texture2D barBack, barFill;
        private static readonly AccessTools.FieldRef<HandItem_Melee, bool> Charging =
                AccessTools.FieldRefAccess<HandItem_Melee, bool>("isCharging");
        /// <summary>
        /// 99 counts as long rested, so both arms start at full strength.
        /// </summary>
        private static readonly float[] since = { 99f, 99f }; // seconds since the arm last swung
        private static readonly HandItem[] holding = new HandItem[2];
        private static readonly Dictionary<HandItem_Melee, float> factor =
            new Dictionary<HandItem_Melee, float>();

        private const float GameMeleeSpeed = 1.6f;    // a sword's
        private const float RapierSpeed = 1.2f;       // a recorded shot's clip
        internal const float ChargeRate = .2f;        // what holding the strike costs
        private const float Gap = 30f;

        internal static float Speed(MinerPickaxe.Tier t) {
            // Without a tier the speed is 4, which means a 0.25 s recovery.
            if (t == null) return 4f;
            string mat = t.stats ?? t.material;
            switch (t.kind) {
                case MinerPickaxe.Kind.Sword:   return GameMeleeSpeed;
                case MinerPickaxe.Kind.Pickaxe: return RapierSpeed;
                case MinerPickaxe.Kind.Shovel:  return 1.0f;
                case MinerPickaxe.Kind.Axe:
                    switch (mat) {
                        case "iron":    return .9f;
                        case "emerald": return .95f;
                        case "golden": case "diamond": case "netherite": return 1.0f;
                        default: return .8f;
                    }
                case MinerPickaxe.Kind.Hoe:
                    switch (mat) {
                        case "wooden": case "golden": return 1.0f;
                        case "stone": case "copper": return 2.0f;
                        case "iron": return 3.0f;
                        case "emerald": return 3.5f;
                        default: return 4.0f;
                    }
                default:
                    var s = MCSpears.OfMaterial(mat);          // 2.98 / material
                    // A spear's speed is the inverse of its swing time, so a Swing of 2 gives 0.5.
                    return s == null ? 1.1f : 1f / s.Swing;
            }
        }

        /// <summary>The native tools don't carry a material tag: the swing
        ///   finds its arm, and the arm its tier, by what it is holding.</summary>
        private static int HandIndex(HandItem hi) {
            var pl = ENT_Player.playerObject;
            if (pl?.hands == null || hi == null) return -1;
            // Only the first two hands are arms with a recovery clock.
            for (int i = 0; i < pl.hands.Length && i < 2; i++)
                if (pl.hands[i] == hi.hand) return i;
            return -1;
        }

        /// <summary>A GameMelee by who holds it: each item's factors are
        ///   the game's own — except what whole own the arm, which have
        ///   one held swing of their own.</summary>
        internal static float Speed(HandItem_Melee m) =>
            BaseSpeed(m) * Enchants.SpeedFactor(m.item)
            / MCEffects.FatigueScale(ENT_Player.playerObject, false);

        /// <summary>Another board's weapon: its speed,
        ///   from what defines it — a native tool's tier, the rapier's
        ///   shot, the game's own melee.</summary>
        internal static float SpeedOf(Item it) {
            var t = MinerPickaxe.TierOf(it);
            float b = t != null ? Speed(t)
                : it?.handItemAsset is HandItem_Melee m ? BaseSpeed(m)
                : EndPillarFists.DungeonFist(ENT_Player.playerObject) ? GameMeleeSpeed : 4f;
            return b * (it != null ? Enchants.SpeedFactor(it) : 1f)
                 / MCEffects.FatigueScale(ENT_Player.playerObject, false);
        }

        private static float BaseSpeed(HandItem_Melee m) {
            if (m is MCToolMelee tm) return Speed(MinerPickaxe.TierByKey(tm.tierKey));
            if (m is HandItem_Melee_Rapier) return RapierSpeed;
            string n = m.item?.prefabName;
            float dmg = n != null && GameMelee.TryGetValue(n, out var g) ? g.dmg : m.damage;
            // Heavier game weapons recover slower. Damage 1 gives speed 1.6, and damage 4 gives
            // 0.4, clamped up to 0.5. The 0.1 floor keeps zero damage from dividing by zero.
            return Mathf.Clamp(GameMeleeSpeed / Mathf.Max(.1f, dmg), .5f, 2.5f);
        }
        private static float Strength(int h, HandItem_Melee m) => Strength(h, Speed(m));
        private static float Strength(int h, float speed) {
            // The speed floor caps a full recovery at 10 s. At speed 1.6 the period is 0.625 s, so
            // 0.3 s of rest gives (0.3 + 0.025) / 0.625 = 0.52.
            float period = 1f / Mathf.Max(.1f, speed);
            // the factor is read AFTER the bar has already shown this frame's
            // fill, so the count credits that first instalment
            return Mathf.Clamp01((since[h] + .025f) / period);
        }

        // the beam is the mode's: charging costs less, a fresh swing more
        private static bool Blade(int h) => h == 0 && UnitArm.BladeOut(ENT_Player.playerObject);
        private static float BladeSpeed =>
            2f / MCEffects.FatigueScale(ENT_Player.playerObject, true);
        internal static float BladeSwing() {
            if (!MinerInv.Active) return 1f;
            int h = 0;
            float s = Strength(h, BladeSpeed);
            since[h] = 0f;
            // Every swing pays the same curve: s = 1 returns 1, s = 0.5 returns 0.4, and s = 0
            // still returns ChargeRate, 0.2.
            return ChargeRate + .8f * s * s;
        }

        // an end pillar's fists are the mode's too
        private static bool Fist(int h) => EndPillarFists.FistOut(ENT_Player.playerObject, h);
        internal static float FistSwing(int h) {
            // A hand index other than 0 or 1 is not fatigued and deals full damage.
            if (!MinerInv.Active || h < 0 || h > 1) return 1f;
            float s = Strength(h, EndPillarFists.Speed);
            since[h] = 0f;
            return ChargeRate + .8f * s * s;
        }

        // and a Withercrow's bite, in the other hand
        private static bool Bite(int h) => WitheromeoBite.Out(ENT_Player.playerObject, h);
        internal static float BiteSwing() {
            if (!MinerInv.Active) return 1f;
            int h = 1;
            float s = Strength(h, WitheromeoBite.Speed);
            since[h] = 0f;
            return ChargeRate + .8f * s * s;
        }

        internal static void Tick() {
            var pl = ENT_Player.playerObject;
            // A new or missing player object resets both arms to rested.
            if (pl != player) { player = pl; since[0] = since[1] = 99f;
                holding[0] = holding[1] = null; }
            if (pl?.hands == null) return;
            for (int i = 0; i < 2 && i < pl.hands.Length; i++) {
                HandItem hi = null;
                try { hi = pl.hands[i]?.GetHandItem(); } catch { }
                // Drawing a different item, or emptying the hand, restarts that arm from zero
                // strength.
                if (hi != holding[i]) { holding[i] = hi; since[i] = 0f; }
                float draw = hi is HandItem_Melee m && Charging(m)
                    || (hi == null && UnitArm.Charging && Blade(i))
                    || (hi == null && EndPillarFists.Charging(i) && Fist(i))
                    || (hi == null && WitheromeoBite.Charging && Bite(i))
                    ? ChargeRate : 1f; // a blade stood and aimed charges: cheaper
                // While charging, recovery runs at ChargeRate, one fifth of real time. The 99 cap
                // keeps the counter from growing without bound.
                since[i] = Mathf.Min(since[i] + Time.deltaTime * draw, 99f);
            }
        }

        internal static float Swing(HandItem_Melee m) {
            if (!MinerInv.Active) return 1f;
            int h = HandIndex(m);
            // An item not found in either hand swings at full damage and resets no clock.
            if (h < 0) return 1f; // a beam swing costs nothing
            float s = Strength(h, m);
            since[h] = 0f;       // the swing spends what the sword had over
            return ChargeRate + .8f * s * s;
        }

        internal static void DrawHud(float w, float hgt) {
            var pl = ENT_Player.playerObject;
            if (pl?.hands == null || pl.dead || !MinerInv.Active) return;
            if (barBack == null) {
                barBack = MCAssets.Load("crosshair_attack_indicator_background.png");
                barFill = MCAssets.Load("crosshair_attack_indicator_progress.png");
            }
            if (barBack == null || barFill == null) return;
            if (Dungeon.Active) {
                // inside a dungeon the game draws no cross, so we place one
                // at the cursor (it captures the mouse): its own gap, and
                // the same strength as the swing
                float d = Dungeon.AttackStrength;
                if (d >= 1f) return; // gone tool by tool, like the crosshair
                // s converts screen pixels into HUD units. The mouse's y runs upward, so it is
                // flipped before the bar is placed.
                float s = Screen.width / Mathf.Max(1f, w);
                float sx = Mathf.Floor(Input.mousePosition.x / s) - 8f;
                float sy = Mathf.Floor((Screen.height - Input.mousePosition.y) / s) - 7f + 16f;
                MCAssets.Blit(barBack, sx, sy, 16f, 4f);
                // The fill is 17 steps clipped to 16 pixels: the bar is full from about 0.94 and
                // empty below about 0.06.
                int cw = Mathf.Min(16, (int)(d * 17f));
                if (cw > 0)
                    MCAssets.Blit(barFill, sx, sy, 0f, 0f, cw, 4f);
                return;
            }
            float cx = Mathf.Floor(w * .5f), cy = Mathf.Floor(hgt * .5f);
            for (int i = 0; i < 2 && i < pl.hands.Length; i++) {
                float s;
                if (holding[i] is HandItem_Melee m) s = Strength(i, m);
                else if (holding[i] == null && Blade(i)) s = Strength(i, BladeSpeed);
                else if (holding[i] == null && Fist(i)) s = Strength(i, EndPillarFists.Speed);
                else if (holding[i] == null && Bite(i)) s = Strength(i, WitheromeoBite.Speed);
                else continue;
                if (s >= 1f) continue; // ready: an empty bar tells nothing
                // in MC's attack rects: the crosshair factor gone, the bar's own
                float rx = (i == 0 ? cx - Gap - 16f : cx + Gap), y = cy - 2f;
                MCAssets.Blit(barBack, rx, y, 16f, 4f);
                int w2 = Mathf.Min(16, (int)(s * 17f));
                if (w2 > 0)
                    MCAssets.Blit(barFill, rx, y, 0f, 0f, w2, 4f);
            }
        }

        /// <summary>Collect the game's own melee items (once): their damage
        ///   and charge, so one Round of The Mode weighs them against each
        ///   other, against mineral boards' melee, and against ours.</summary>
        internal static readonly Dictionary<string, (float dmg, float ch)> GameMelee
            = new Dictionary<string, (float, float)>();

        internal static void Survey(List<CL_AssetManager.WKDatabaseHolder> holders) {
            try {
                foreach (var db in holders)
                    if (db?.database?.itemPrefabs != null)
                        foreach (var p in db.database.itemPrefabs) {
                            var m = p != null ? p.GetComponent<Item_Object>()?.itemData?.handItemAsset
                                    as HandItem_Melee : null;
                            // Our own tools are skipped, and the first prefab seen under a name
                            // keeps its entry.
                            if (m == null || m is MCToolMelee || GameMelee.ContainsKey(p.name)) continue;
                            GameMelee[p.name] = (m.damage, m.chargeAttackDamage);
                        }
                Plugin.Log.LogInfo($"[fatigue] {GameMelee.Count} of the game's melee items: "
                    + string.Join(", ", GameMelee.Select(kv => $"{kv.Key} {kv.Value.dmg}")));
            } catch (Exception e) { Plugin.Log.LogWarning($"[fatigue] survey: {e.Message}"); }
        }

        // the game's blades, the round's: a swing counts its clip from the
        // moment it is sent — and what it then does, it does at the swung
        // strength. A mineral board's swords wear the mode already (their
        // blows are theirs); so does Golem's beam.
        [HarmonyPatch(typeof(HandItem_Melee), "StartUse")]
        private static class GameSwing
        {
            private static void Prefix(HandItem_Melee __instance) {
                if (__instance is MCToolMelee || !MinerInv.Active) return;
                // The factor is taken when the swing starts, which also resets the arm, and it
                // waits for the Hit that follows.
                factor[__instance] = Swing(__instance);
            }
        }

        // a fatalized swing pays its strength in damage, and is spent —
        // the game's damage scaled for the blow, restored after, so it
        // neither persists nor leaks into mid-swing checks
        [HarmonyPatch(typeof(HandItem_Melee), "Hit")]
        private static class GameBlow
        {
            private static void Prefix(HandItem_Melee __instance, out (float dmg, float ch)? __state) {
                __state = null;
                // A full-strength factor scales nothing, so __state stays null and the Finalizer
                // leaves damage alone.
                if (__instance is MCToolMelee || !factor.TryGetValue(__instance, out float f)
                    || f >= 1f) return;
                __state = (__instance.damage, __instance.chargeAttackDamage);
                __instance.damage *= f;
                __instance.chargeAttackDamage *= f;
                // Removing the entry means only the first Hit after each StartUse is scaled.
                factor.Remove(__instance);
            }
            // even when the original blow didn't run (mining, bows): the
            // weapon's own damage is never left lent out
            private static void Finalizer(HandItem_Melee __instance, (float dmg, float ch)? __state) {
                // The Finalizer runs even if the original Hit throws or is skipped, so the lowered
                // damage is always put back.
                if (__state == null) return;
                __instance.damage = __state.Value.dmg;
                __instance.chargeAttackDamage = __state.Value.ch;
            }
        }
    }
}
