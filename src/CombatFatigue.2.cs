using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // combat fatigue. the game costs a hit nothing, so ten swings a second kill ten times faster. a strike is weakened
    // until its weapon's cooldown has passed since the last one, counted in the HUD in the game's own sprites. switching
    // what is in hand starts the count again
    internal static class CombatFatigue
    {
        private static ENT_Player player;
        // seconds since each hand last swung
        private static readonly float[] since = new float[] { 99f, 99f };
        /// <summary>
        /// What each hand last held; a change resets that hand's timer.
        /// </summary>
        private static readonly HandItem[] holding = new HandItem[2];

        private static Texture2D barBack, barFill;

        private const float GameMeleeSpeed = 1.6f, RapierSpeed = 1.2f;
        private const float Gap = 30f;

        // swings a second by tool kind and material: a sword at the game's melee rate (one every 0.625 s), a pickaxe at
        // the rapier's
        internal static float Speed(MinerPickaxe.Tier t)
        {
            // With no tier the speed is 4 swings a second, a 0.25 s cooldown.
            if (t == null) return 4f;
            string mat = t.stats ?? t.material;
            switch (t.kind)
            {
                case MinerPickaxe.Kind.Sword: return GameMeleeSpeed;
                case MinerPickaxe.Kind.Pickaxe: return RapierSpeed;
                case MinerPickaxe.Kind.Shovel: return 1f;
                // An iron axe swings 0.9 times a second, gold, diamond and netherite 1.0, the rest
                // 0.8.
                case MinerPickaxe.Kind.Axe: return mat == "iron" ? 0.9f : (mat == "golden" || mat == "diamond" || mat == "netherite") ? 1.0f : 0.8f;
                case MinerPickaxe.Kind.Hoe:
                    // A hoe goes faster by material: wooden or golden 1, stone or copper 2, iron
                    // 3, anything else 4.
                    return mat == "wooden" || mat == "golden" ? 1f : mat == "stone" || mat == "copper" ? 2f : mat == "iron" ? 3f : 4f;
                default:
                    // Other kinds go by spear stats, Swing being the seconds per swing; unknown
                    // materials give 1.1.
                    MCSpears.Stats s = MCSpears.OfMaterial(mat); return s != null ? 1f / s.Swing : 1.1f;
            }
        }

        // which of the player's two hands holds this item, or -1
        private static int HandIndex(HandItem hi)
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (pl?.hands == null || hi == null) return -1;
            for (int j = 0; j < pl.hands.Length && j < 2; j++) if (pl.hands[j] == hi.hand) return j;
            return -1;
        }

        // the mod's tools go by their tier, everything else by its item; enchantments and effects scale both
        internal static float Speed(HandItem_Melee m)
        { return BaseSpeed(m) * Enchants.SpeedFactor(m.item) / MCEffects.FatigueScale(ENT_Player.playerObject, false); }

        internal static float SpeedOf(Item it)
        {
            MinerPickaxe.Tier t = MinerPickaxe.TierOf(it);
            float brand = it != null ? Enchants.SpeedFactor(it) : 1f, tonic = MCEffects.FatigueScale(ENT_Player.playerObject, false);
            if (t != null) return Speed(t) * brand / tonic;
            HandItem_Melee m = it?.handItemAsset as HandItem_Melee;
            return (m != null ? BaseSpeed(m) : EndPillarFists.DungeonFist(ENT_Player.playerObject) ? GameMeleeSpeed : 4f) * brand / tonic;
        }

        private static float BaseSpeed(HandItem_Melee m)
        {
            if (m is MCToolMelee tm) return Speed(MinerPickaxe.TierByKey(tm.tierKey));
            if (m is HandItem_Melee_Rapier) return RapierSpeed;
            // the game's other melee items swing faster the less they hit for, by their original damage where it is known
            string id = m.item?.prefabName;
            float d = id != null && GameMelee.TryGetValue(id, out var g) ? g.damage : m.damage;
            // E.g. an item that hit for 3.2 swings 0.5 times a second; the result is kept between
            // 0.5 and 2.5.
            return Mathf.Clamp(GameMeleeSpeed / Mathf.Max(0.1f, d), 0.5f, 2.5f);
        }

        // how far a hand's bar has refilled, 0..1, counted a tick ahead
        private static float Strength(int h, HandItem_Melee m) { return Strength(h, Speed(m)); }
        private static float Strength(int h, float speed)
        { float mc = 1f / Mathf.Max(0.1f, speed); return Mathf.Clamp01((since[h] + 0.025f) / mc); }

        private static bool Blade(int h) { return h == 0 && UnitArm.BladeOut(ENT_Player.playerObject); }
        private static float BladeSpeed => 2f / MCEffects.FatigueScale(ENT_Player.playerObject, true);
        // the blade's swing, on the first hand
        internal static float BladeSwing()
        {
            if (!MinerInv.Active) return 1f;
            int j = 0;
            float s = Strength(j, BladeSpeed); since[j] = 0f;
            // Damage goes as the square of the bar, from 0.2 empty to 1.0 full; a half bar gives
            // 0.2 + 0.8 × 0.25 = 0.4. Reading the bar empties it.
            return ChargeRate + 0.8f * s * s;
        }

        private static bool Fist(int h) { return EndPillarFists.FistOut(ENT_Player.playerObject, h); }
        internal static float FistSwing(int h)
        {
            if (!MinerInv.Active || h < 0 || h > 1) return 1f;
            float s = Strength(h, EndPillarFists.Speed); since[h] = 0f;
            return ChargeRate + 0.8f * s * s;
        }

        private static bool Bite(int h) { return WitheromeoBite.Out(ENT_Player.playerObject, h); }
        // the bite's swing, on the second hand
        internal static float BiteSwing()
        {
            if (!MinerInv.Active) return 1f;
            int j = 1;
            float s = Strength(j, WitheromeoBite.Speed); since[j] = 0f;
            return ChargeRate + 0.8f * s * s;
        }

        // the least a swing is worth, and how fast the bar refills while a charge is held
        internal const float ChargeRate = 0.2f;
        internal static void Tick()
        {
            ENT_Player pl = ENT_Player.playerObject;
            // A new player object starts both hands full with nothing recorded as held.
            if (pl != player) { player = pl; since[0] = since[1] = 99f; holding[0] = holding[1] = null; }
            if (pl?.hands == null) return;
            for (int j = 0; j < 2 && j < pl.hands.Length; j++)
            {
                // Any exception from the hand is treated as holding nothing.
                HandItem now = null; try { now = pl.hands[j]?.GetHandItem(); } catch { }
                if (now != holding[j]) { holding[j] = now; since[j] = 0f; }   // switching what is in hand starts the count again
                bool charging = now is HandItem_Melee hm && Charging(hm)
                     || (now == null && (UnitArm.Charging && Blade(j) || EndPillarFists.Charging(j) && Fist(j) || WitheromeoBite.Charging && Bite(j)));
                // While a charge is held the bar fills at a fifth of the usual rate; capped at 99
                // to keep the float bounded.
                since[j] = Mathf.Min(since[j] + Time.deltaTime * (charging ? ChargeRate : 1f), 99f);
            }
        }

        // the factor a swing's damage is scaled by: from the charge rate on an empty bar to 1 on a full one
        private static readonly HarmonyLib.AccessTools.FieldRef<HandItem_Melee, bool> Charging = HarmonyLib.AccessTools.FieldRefAccess<HandItem_Melee, bool>("isCharging");
        internal static float Swing(HandItem_Melee m)
        {
            if (!MinerInv.Active) return 1f;
            int h = HandIndex(m);
            if (h < 0) return 1f;
            float s = Strength(h, m);
            since[h] = 0f;
            return ChargeRate + 0.8f * s * s;
        }

        // the attack indicators beside the crosshair, one per hand
        internal static void DrawHud(float w, float hgt)
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (pl?.hands == null || pl.dead || !MinerInv.Active) return;
            if (barBack == null) { barBack = MCAssets.Load("crosshair_attack_indicator_background.png"); barFill = MCAssets.Load("crosshair_attack_indicator_progress.png"); }
            if (barBack == null || barFill == null) return;
            
            // in the dungeon the bar follows the cursor instead
            if (Dungeon.Active) 
            {
                float k = Dungeon.AttackStrength; if (k >= 1f) return;
                // u is the ratio of screen pixels to GUI units, used to move the mouse position
                // into the HUD's coordinates.
                float u = Screen.width / Mathf.Max(1f, w);
                float x = Mathf.Floor(Input.mousePosition.x / u) - 8f, y = Mathf.Floor((Screen.height - Input.mousePosition.y) / u) - 7f + 16f;
                MCAssets.Blit(barBack, x, y, 16f, 4f);
                // 17 steps over 16 pixels so that only a near-full bar fills the last pixel; the
                // cap covers k at exactly 1.
                int px = Mathf.Min(16, (int)(k * 17f));
                if (px > 0) MCAssets.Blit(barFill, x, y, 0f, 0f, px, 4f);
                return;
            }

            float cx = Mathf.Floor(w / 2f), baseY = Mathf.Floor(hgt / 2f);
            for (int j = 0; j < 2 && j < pl.hands.Length; j++)
            {
                float s; HandItem_Melee mm = holding[j] as HandItem_Melee;
                if (mm != null) s = Strength(j, mm);
                else if (holding[j] == null && Blade(j)) s = Strength(j, BladeSpeed);
                else if (holding[j] == null && Fist(j)) s = Strength(j, EndPillarFists.Speed);
                else if (holding[j] == null && Bite(j)) s = Strength(j, WitheromeoBite.Speed);
                else continue;
                if (s >= 1f) continue;                                                // a full bar draws nothing
                // The first hand's bar sits left of the crosshair, the second's right, each Gap
                // units away.
                float x = j == 0 ? cx - Gap - 16f : cx + Gap, y = baseY - 2f;
                MCAssets.Blit(barBack, x, y, 16f, 4f);
                int px = Mathf.Min(16, (int)(s * 17f));
                if (px > 0) MCAssets.Blit(barFill, x, y, 0f, 0f, px, 4f);
            }
        }

        private static readonly Dictionary<HandItem_Melee, float> factor = new Dictionary<HandItem_Melee, float>();

        // the game's own melee items by name, with their original damage and charged damage
        internal static readonly Dictionary<string, (float damage, float bonus)> GameMelee = new Dictionary<string, (float, float)>();

        internal static void Survey(List<CL_AssetManager.WKDatabaseHolder> holders)
        {
            try
            {
                foreach (var h in holders) if (h?.database?.itemPrefabs != null)
                    foreach (GameObject pf in h.database.itemPrefabs)
                    {
                        HandItem_Melee m = pf != null ? pf.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Melee : null;
                        // The first prefab seen under a name wins; the mod's own tools are left
                        // out.
                        if (m == null || m is MCToolMelee || GameMelee.ContainsKey(pf.name)) continue;
                        GameMelee[pf.name] = (m.damage, m.chargeAttackDamage);
                    }
                Plugin.Log.LogInfo(string.Format("[fatigue] {0} of the game's melee items: ", GameMelee.Count) + string.Join(", ", GameMelee.Select(kv => string.Format("{0} {1}", kv.Key, kv.Value.damage))));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[fatigue] survey: " + e.Message); }
        }

        // a swing of one of the game's melee items notes what its hit will be worth
        [HarmonyPatch(typeof(HandItem_Melee), "StartUse")]
        private static class GameSwing
        {
            /// <summary>
            /// The factor is taken when the swing starts, which also empties that hand's bar.
            /// </summary>
            private static void Prefix(HandItem_Melee __instance) { if (!(__instance is MCToolMelee) && MinerInv.Active) factor[__instance] = CombatFatigue.Swing(__instance); }
        }

        // the hit lands scaled by that factor, and the item's damage is put back afterwards
        [HarmonyPatch(typeof(HandItem_Melee), "Hit")]
        private static class GameBlow
        {
            private static void Prefix(HandItem_Melee __instance, out (float damage, float bonus)? __state)
            {
                __state = null;
                // A full-strength swing leaves damage untouched; no stored factor means no change.
                if (__instance is MCToolMelee || !factor.TryGetValue(__instance, out var f) || f >= 1f) return;
                __state = (__instance.damage, __instance.chargeAttackDamage);
                __instance.damage *= f; __instance.chargeAttackDamage *= f;
                // The factor is used once; a later hit of the same swing lands at full damage.
                factor.Remove(__instance);
            }
            /// <summary>
            /// A finalizer runs even if Hit throws, so the scaled damage never stays on the item.
            /// </summary>
            private static void Finalizer(HandItem_Melee __instance, (float damage, float bonus)? __state)
            { if (__state.HasValue) { __instance.damage = __state.Value.damage; __instance.chargeAttackDamage = __state.Value.bonus; } }
        }
    }
}
