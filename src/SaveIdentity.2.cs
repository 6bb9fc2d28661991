using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Keeps this mod's things under their own prefab names in a level's save, and makes them again from it on load.
    // An entry whose name is not one of this mod's prefabs is taken from its entityData id when that names one.
    internal static class SaveIdentity
    {
        /// <summary>
        /// Cache of prefab name to whether it is one of ours, so each name is looked up at most
        /// once; failed lookups are cached as false too.
        /// </summary>
        private static readonly Dictionary<string, bool> ours = new Dictionary<string, bool>();

        internal static bool Ours(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            if (ours.TryGetValue(prefab, out var known)) return known;
            GameObject prefabObject = null;
            try { prefabObject = CL_AssetManager.GetAssetGameObject(prefab, ""); }
            catch { /* an asset that cannot be looked up counts as not ours */ }
            // A prefab counts as ours only when its object belongs to a valid scene; assets the
            // game loads from its own bundles are taken as not ours.
            known = prefabObject != null && prefabObject.scene.IsValid();
            ours[prefab] = known;
            return known;
        }

        // Renames an entry to the prefab its entityData names, when that prefab is one of ours.
        private static bool Repair(GameEntity.BaseEntitySaveData e)
        {
            if (string.IsNullOrEmpty(e.entityData)) return false;
            var data = JsonUtility.FromJson<SaveableInfo>(e.entityData);
            string prefab = data?.id;
            // An id equal to the current name needs no change, so the entry is counted as renamed
            // only when it actually changes.
            if (prefab == null || prefab == e.entityID || !Ours(prefab)) return false;
            e.entityID = prefab;
            return true;
        }

        // A thing made again within five centimetres of a spawner that forces what it spawns to be kinematic, and
        // spawns this id, is made kinematic too.
        private static bool HeldInPlace(GameObject go, GameEntity.BaseEntitySaveData e,
            UT_SpawnEntityByID[] spawners, Transform lt)
        {
            var rb = go.GetComponent<Rigidbody>();
            if (rb == null || rb.isKinematic) return false;
            foreach (var s in spawners)
            {
                if (s == null || !s.forceKinematicIfRigidbody || s.idToSpawn != e.entityID) continue;
                // Compared as squared distance in the level's local space, since save positions
                // are local: 0.05 squared is 0.0025.
                if ((lt.InverseTransformPoint(s.transform.position) - e.position).sqrMagnitude
                    >= 0.05f * 0.05f) continue;
                rb.isKinematic = true;
                return true;
            }
            return false;
        }

        // An item's save entry is written under its item's prefab name when that prefab is one of ours.
        [HarmonyLib.HarmonyPatch(typeof(GameEntity), nameof(GameEntity.GetEntitySaveData))]
        private static class SavePatch
        {
            private static void Postfix(GameEntity __instance, GameEntity.BaseEntitySaveData __result)
            {
                try
                {
                    // Any throw here is swallowed, so a save is never lost over a renaming.
                    if (__result == null || __instance == null) return;
                    var item = __instance.GetComponent<Item_Object>();
                    string prefab = item != null && item.itemData != null ? item.itemData.prefabName : null;
                    if (prefab != null && prefab != __result.entityID && Ours(prefab))
                        __result.entityID = prefab;
                }
                catch { /* the entry is kept as the game wrote it */ }
            }
        }

        // Reports every level's save as it is made.
        [HarmonyLib.HarmonyPatch(typeof(M_Level.SaveData), nameof(M_Level.SaveData.GetSave))]
        private static class GetSavePatch
        {
            private static void Postfix(M_Level targetLevel, M_Level.SaveData __result)
            {
                try
                {
                    if (__result?.baseEntitySaves == null) return;
                    // For example "[save] L1: 3 thing(s) kept - lamp x2, sign".
                    Plugin.Log.LogInfo($"[save] {targetLevel?.name}: {__result.baseEntitySaves.Count} thing(s) kept - "
                        + Summary(__result.baseEntitySaves.Select(e => e.entityID)));
                }
                catch { /* the save is made the same, reported or not */ }
            }
        }

        // Takes over loading a level's entities: each entry is renamed if needed, made again from its prefab, and
        // counted, so one bad entry does not stop the rest.
        [HarmonyLib.HarmonyPatch(typeof(M_Level.SaveData), nameof(M_Level.SaveData.LoadDataIntoLevel))]
        private static class LoadPatch
        {
            private static void Prefix(M_Level.SaveData data, M_Level targetLevel, ref bool loadEntities)
            {
                // Only an entity load on a real level is taken over; otherwise the game's own load
                // runs unchanged.
                if (!loadEntities || data?.baseEntitySaves == null || targetLevel == null) return;
                // Cleared so the original method does not load the entities a second time after
                // this prefix.
                loadEntities = false;
                M_Level.SaveData.ClearGameEntitiesFromLevel(targetLevel);

                // Inactive spawners are included, since a spawner need not be active to have
                // placed a thing.
                var spawners = targetLevel.GetComponentsInChildren<UT_SpawnEntityByID>(true);
                var lt = targetLevel.transform;
                int made = 0, named = 0, held = 0;
                var lost = new List<string>();    // entries whose prefab was not found
                var broke = new List<string>();   // and those that could not be made again

                foreach (var e in data.baseEntitySaves)
                {
                    if (e == null) continue;
                    try
                    {
                        // Renaming runs before the prefab lookup so an older save entry finds this
                        // mod's prefab under its real name.
                        try { if (Repair(e)) named++; }
                        catch { /* a save entry that cannot be mended is made as it is */ }

                        var prefab = CL_AssetManager.GetAssetGameObject(e.entityID, "");
                        // A missing prefab is recorded and skipped; it is not counted as made.
                        if (prefab == null) { lost.Add(e.entityID); continue; }

                        var go = UnityEngine.Object.Instantiate(prefab,
                            lt.TransformPoint(e.position), e.rotation, lt);
                        // Set again after Instantiate so the rotation is the level's rotation
                        // composed with the saved local one.
                        go.transform.rotation = lt.rotation * e.rotation;
                        // Marked before the rest of the load can throw.
                        go.AddComponent<SavedThing>();

                        var ge = go.GetComponent<GameEntity>();
                        if (ge != null) ge.LoadEntitySaveData(e);
                        var it = go.GetComponent<Item_Object>();
                        if (it != null && it.itemData != null) it.itemData.InitializeItemData(it);
                        if (HeldInPlace(go, e, spawners, lt)) held++;
                        made++;
                    }
                    catch (Exception ex)
                    {
                        // The entry is reported by name and loading goes on with the next one.
                        broke.Add(e.entityID);
                        Plugin.Log.LogWarning($"[save] {targetLevel.name}: {e.entityID} could not be made again - "
                            + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                string line = $"[save] {targetLevel.name}: {made} thing(s) made again";
                // Each part is added only when nonzero, so a clean load logs just the count.
                if (named > 0) line += $", {named} named as themselves (an older save)";
                if (held > 0) line += $", {held} held in place";
                if (lost.Count > 0) line += " - not found: " + Summary(lost);
                if (broke.Count > 0) line += " - failed: " + Summary(broke);
                Plugin.Log.LogInfo(line);
            }
        }

        // "id, other x3": each id once, with its count when it appears more than once.
        private static string Summary(IEnumerable<string> ids) => string.Join(", ",
            ids.Select(i => i ?? "?").GroupBy(i => i)
               .Select(g => g.Count() > 1 ? g.Key + " x" + g.Count() : g.Key));
    }

    // Marks a thing made again from a save.
    internal class SavedThing : MonoBehaviour { }
}
