using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved {  
    [HarmonyPatch(typeof(ENT_Player), "FootstepAudio")]
    internal static class CourtEcho {
        private static readonly AccessTools.FieldRef<ENT_Player, float> StepTime = AccessTools.FieldRefAccess<ENT_Player, float>("footstepTime");
        private static readonly AccessTools.FieldRef<ENT_Player, int> LastStep = AccessTools.FieldRefAccess<ENT_Player, int>("lastFootstep");
        private static readonly AccessTools.FieldRef<ENT_Player, ENT_Player.Footsteps> Kind = AccessTools.FieldRefAccess<ENT_Player, ENT_Player.Footsteps>("curFootstep");
        // footstepTime advances once per step. Remember it, let the base clip play, then -- a
        // moment later -- play a fainter copy from just behind.
        private static void Prefix(ENT_Player __instance, out float __state) { __state = StepTime(__instance); }
        private static void Postfix(ENT_Player __instance, float __state) {
            try {
                if (KingAudience.Court == null || __instance != ENT_Player.playerObject || Plugin.Instance == null) return;
                // footstepTime rising between Prefix and Postfix means a step played in this call;
                // checking this stops an echo on calls where no step was taken.
                if (StepTime(__instance) <= __state) return;   // this frame took no step
                var fp = Kind(__instance);
                int i = LastStep(__instance);
                // lastFootstep must index into the clip list, or there is no clip to copy.
                if (fp == null || fp.audio == null || i < 0 || i >= fp.audio.Count) return;
                Plugin.Instance.StartCoroutine(Echo(__instance, fp.audio[i], fp.volume));
            } catch { }
        }
        private static System.Collections.IEnumerator Echo(ENT_Player pl, AudioClip clip, float vol) {
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.27f, 0.43f));   // the gap it walks behind by
            if (pl == null || clip == null || KingAudience.Court == null) yield break;
            // The forward vector is flattened before normalizing, so looking up or down still puts
            // the echo behind the player on the ground plane rather than above or below.
            Vector3 back = Vector3.ProjectOnPlane(-pl.transform.forward, Vector3.up).normalized;
            var go = new GameObject("CourtEchoStep"); go.transform.position = pl.transform.position + back * UnityEngine.Random.Range(1.6f, 2.4f);
            var src = go.AddComponent<AudioSource>(); src.clip = clip;
            src.volume = vol * UnityEngine.Random.Range(0.85f, 1.05f); src.pitch = UnityEngine.Random.Range(0.90f, 0.98f);
            src.spatialBlend = 1f; src.minDistance = 1.5f; src.maxDistance = 20f;
            if (AudioManager.instance != null) src.outputAudioMixerGroup = AudioManager.instance.gameMixer;   // it is a footstep, not room tone
            // The source lives for the clip played at the lower pitch: a 0.5 s clip at pitch 0.9
            // lasts about 0.56 s, plus 0.1 s of margin.
            src.Play(); UnityEngine.Object.Destroy(go, clip.length / src.pitch + 0.1f);
        }
    }
    // ---------------- the Knight's kit ----------------
    //
    // A copper sword and spear, and a copper armour set that is bound to the knight: it cannot be
    // taken off, and any bound piece found outside its own slot is put back.
    internal static class KnightKit {
        private const string BoundKey = "knightbound";
        // Factor applied to carried weight, jump height and climbing while the heavy armour is on.
        internal const float Heavy = 0.825f;

        private static float nextCheck;
        private static bool dressing;

        // the bound copper set and the armour slot each piece belongs in
        private static readonly (string, int)[] Set = {
            ("copper_boots", 36), ("copper_leggings", 37), ("copper_chestplate", 38), ("copper_helmet", 39)
        };

        // a knight in his copper, and nothing but
        internal static bool IsBound(Item it) { return it != null && MCItems.Data(it, BoundKey) == "1"; }

        internal static void Grant() {
            MinerPickaxe.GrantTier("copper_sword", null);   // copper sword
            var sp = MinerPickaxe.TierByMcId("copper_spear");
            if (sp?.obj != null && Inventory.instance != null) {
                var item = EnderChest.Bind(sp.obj.itemData.GetClone(null, false));
                MinerPickaxe.SetUses(item, sp.maxUses, sp);
                Inventory.instance.AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), item, true, false, true); // copper spear
            }
            // The same guard as in Tick: if a dress is already running, Grant does not start
            // another.
            if (Plugin.Instance != null && !dressing) { dressing = true; Plugin.Instance.StartCoroutine(Redress()); }
        }
        private static IEnumerator Dress() {
            float until = Time.time + 15f;
            while (Time.time < until && !(MinerInv.Active && Inventory.instance != null)) yield return null;
            yield return new WaitForSeconds(0.4f);   // the pickup's own inventory pass is in the way
            if (!MinerInv.Active) yield break;
            MinerInv.Rebuild();
            int n = 0;
            foreach (var (id, slot) in Set) {
                var held = MinerInv.Slots[slot];
                // Only the first item in a slot is checked; a bound piece there means this slot is
                // left as it is.
                if (held.Count > 0 && IsBound(held[0])) continue;   // already bound: nothing to do
                var pre = MCItems.PrefabOf(id);
                if (pre == null) continue;                          // mod not installed: leave it be
                if (held.Count > 0) {
                    // The slot's contents are copied before clearing, so the items can be moved
                    // back into free space with -1 without changing the list being walked.
                    var old = new List<Item>(held); held.Clear();
                    foreach (var o in old) MinerInv.Insert(o, -1, false);   // bump whatever was there
                }
                var item = EnderChest.Bind(pre.itemData.GetClone(null, false));   // can never leave a knight
                MCItems.InitDurability(item);
                item.SetFirstDataStringsofType(BoundKey, "1");
                // A return of 0 is taken as a clean insert; only those are counted in the log.
                if (MinerInv.Insert(item, slot, false) == 0) n++;
            }
            MinerInv.RetagAll(); MinerInv.Sync();
            Plugin.Log.LogInfo($"[knight] copper armour on ({n} piece(s)), bound");
        }

        // Once a second: if the bound set is not exactly in its slots, gather stray bound pieces back
        // into their slots, drop extra copies, and dress the knight again if a piece is missing.
        internal static void Tick() {
            // dressing is set before Redress starts and cleared only when Dress ends, so Tick
            // never sweeps slots while Dress is moving items, and a second Redress is never
            // started on top of the first.
            if (dressing || Time.unscaledTime < nextCheck || !MinerInv.Active) return;
            nextCheck = Time.unscaledTime + 1f;
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null || pl.dead || HNRCharacters.IdOf(pl) != "knight" || MinerInvUI.Open) return;
            if (Maze.IsMode(CL_GameManager.gamemode)) return;
            if (AllHome()) return;

            MinerInv.Rebuild();
            bool loose = false;   // a bound piece outside its slot, to be put back
            bool lost = false;    // a slot holds no bound piece at all
            foreach (var (id, slot) in Set) {
                var held = MinerInv.Slots[slot];
                bool right = held.Count > 0 && IsBound(held[0]) && MCItems.IdOf(held[0]) == id;
                // Other bound copies of the same piece elsewhere in the inventory: the first fills an
                // empty slot, the rest are discarded.
                for (int s = 0; s < 52; s++) {
                    if (s == slot) continue;
                    var other = MinerInv.Slots[s];
                    // This walks backwards, so RemoveAt does not shift items that are still to be
                    // visited.
                    for (int i = other.Count - 1; i >= 0; i--) {
                        var it = other[i];
                        if (!IsBound(it) || MCItems.IdOf(it) != id) continue;
                        other.RemoveAt(i); loose = true;
                        // Only the first stray copy fills an empty slot; if the slot holds a wrong
                        // item, the copy is discarded and lost is set, so Dress bumps that item
                        // and puts in a fresh bound piece.
                        if (!right && held.Count == 0) { held.Add(it); right = true; }
                        else MinerInv.Discard(it);
                    }
                }
                // A bound piece being carried is discarded as well.
                for (int i = MinerInv.Carried.Count - 1; i >= 0; --i)
                    if (IsBound(MinerInv.Carried[i])) { MinerInv.Discard(MinerInv.Carried[i]); MinerInv.Carried.RemoveAt(i); loose = true; }
                // Any piece missing from its slot brings on a full Dress after the loop, once the
                // stray pieces have been handled.
                if (!right) lost = true;
            }
            if (loose) {
                MinerInv.RetagAll(); MinerInv.Sync();
                Plugin.Log.LogInfo("[knight] bound armour put back");
            }
            if (lost && Plugin.Instance != null) {
                // dressing is set before the coroutine starts so the next tick, one second later,
                // already sees it and skips.
                dressing = true;
                Plugin.Instance.StartCoroutine(Redress());
            }
        }

        // Whether every armour slot holds exactly one bound piece of the right kind, not in use, and
        // no bound piece sits anywhere else. homeCount is kept in a field rather than being a fresh
        // array every tick.
        static readonly int[] homeCount = new int[4];
        /// <summary>
        /// A cheap check on the live bag and hands, run before the heavier Rebuild; it returns
        /// false when the inventory is missing, so the full sweep then runs.
        /// </summary>
        static bool AllHome() {
            Inventory inv = Inventory.instance;
            if (inv == null || inv.bagItems == null) return false;
            for (int i = 0; i < homeCount.Length; i++) homeCount[i] = 0;
            int n = MinerInv.HandCount();
            for (int i = 0; i < n; i++) if (!Fine(MinerInv.HandItem(i))) return false;
            foreach (Item it in inv.bagItems)
                if (it != null && MinerInv.HandHolding(it) < 0 && !Fine(it)) return false;
            // Each count must be exactly 1: 0 means a piece is missing, 2 or more means a
            // duplicate sits in the slot's tag.
            for (int i = 0; i < homeCount.Length; i++) if (homeCount[i] != 1) return false;
            return true;
        }
        static bool Fine(Item it) {
            // Empty or destroyed items are skipped rather than counted as faults.
            if (it == null || it.hasBeenDestroyed) return true;
            int tag = MinerInv.GetTag(it);
            bool bound = IsBound(it);
            string mc = bound ? MCItems.IdOf(it) : null;
            for (int i = 0; i < Set.Length; i++) {
                if (tag == Set[i].Item2) {
                    // A slot tagged for a piece must hold that bound piece and not one marked
                    // "inuse"; anything else fails the check.
                    if (!bound || mc != Set[i].Item1 || it.HasTag("inuse")) return false;
                    homeCount[i]++;
                    return true;   // a bound piece in its own slot
                }
                // A bound piece whose tag matched no earlier slot is out of place, but only once
                // its own entry in Set is reached, so earlier entries are still checked first.
                if (bound && mc == Set[i].Item1) return false;   // a bound piece outside its slot
            }
            return true;
        }
        private static IEnumerator Redress() { yield return Dress(); dressing = false; }
        private static bool HeavyOn(ENT_Player pl) {
            return pl != null && pl == ENT_Player.playerObject && MCEffects.Has(pl, MCEffects.HeavyArmor);
        }
        // ---------------- weight ----------------
        // While the local player has the heavy armour effect, encumbrance, jump height and the
        // climbing lift are scaled by Heavy.
        [HarmonyPatch(typeof(Inventory), "GetEncumberance")]
        private static class HeavyWalk {
            private static void Postfix(ref float __result) { if (HeavyOn(ENT_Player.playerObject)) __result *= Heavy; }
        }

        [HarmonyPatch(typeof(ENT_Player), "Jump")]
        private static class HeavyJump {
            private static void Prefix(ENT_Player __instance, out float __state) {
                __state = -1f;
                // __state stays -1 when the effect is off, and a saved jumpHeight is never
                // negative, so the Postfix restores only a height it changed. Restoring it after
                // each jump keeps the scaling from stacking, which repeated multiplying would do
                // (0.825, then 0.68, and so on).
                if (HeavyOn(__instance)) { __state = __instance.jumpHeight; __instance.jumpHeight *= Heavy; }
            }
            private static void Postfix(ENT_Player __instance, float __state) { if (__state >= 0f) __instance.jumpHeight = __state; }
        }

        [HarmonyPatch(typeof(ENT_Player), "Hang")]
        private static class HeavyClimb {
            private static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");
            private static void Prefix(ENT_Player __instance, out Vector3 __state) { __state = Vel(__instance); }
            private static void Postfix(ENT_Player __instance, Vector3 __state, ref Vector3 __result) {
                if (!HeavyOn(__instance)) return;
                // Only the change this call made to vel is scaled: the velocity from before Hang
                // is added back unscaled, so momentum already carried is kept and just the lift is
                // cut. With Heavy at 0.825, a lift of 4 becomes 3.3.
                Vel(__instance) = __state + (Vel(__instance) - __state) * Heavy;   // the lift it gave you
                __result = __result * Heavy;
            }
        }
    }
}
