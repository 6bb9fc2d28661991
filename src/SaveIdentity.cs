using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Saved things keep what they are called, so that a thing of this mod's
    // comes back as itself and not as the vanilla thing it copies.
    internal static class SaveIdentity
    {
        // True for a prefab name whose asset lives in a loaded scene - a Thing
        // this mod made. Answered once per name.
        internal static bool Ours(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // Answers are cached, a false one too, so a name asked for before its asset exists
            // stays false.
            if (ours.TryGetValue(prefab, out bool v)) return v;
            GameObject go = null;
            try { go = CL_AssetManager.GetAssetGameObject(prefab, ""); }
            catch { }
            // Prefab assets have no valid scene. Only an object living in a loaded scene passes.
            return ours[prefab] = go != null && go.scene.IsValid();
        }
        private static readonly Dictionary<string, bool> ours = new Dictionary<string, bool>();

        // A list of names, each once, with how many of it there were.
        private static string Summary(IEnumerable<string> ids)
        {
            // Null names are grouped as "?". For example, a, a, b gives "a x2, b".
            return string.Join(", ", ids.GroupBy(i => i ?? "?").Select(g =>
                g.Count() > 1 ? g.Key + " x" + g.Count() : g.Key));
        }

        // The saved record, corrected when its own data names one of this mod's
        // things under another id.
        private static bool Repair(GameEntity.BaseEntitySaveData e)
        {
            if (string.IsNullOrEmpty(e.entityData)) return false;
            // This may throw on malformed data, and callers catch it.
            string from = JsonUtility.FromJson<SaveableInfo>(e.entityData)?.id;
            // The id is left alone when the data names the same id, or a name that is not this
            // mod's.
            if (from == null || from == e.entityID || !Ours(from)) return false;
            e.entityID = from;
            return true;
        }

        // Whether this thing stood where a spawner that forces its things
        // kinematic stood; if so it is made kinematic again.
        private static bool HeldInPlace(GameObject go, GameEntity.BaseEntitySaveData e,
            UT_SpawnEntityByID[] spawners, Transform lt)
        {
            Rigidbody rb = go.GetComponent<Rigidbody>();
            // No body, or an already kinematic one, counts as not held.
            if (rb == null || rb.isKinematic) return false;
            foreach (UT_SpawnEntityByID sp in spawners)
            {
                if (sp == null || !sp.forceKinematicIfRigidbody) continue;
                // Only a spawner that makes this very id matches.
                if (sp.idToSpawn != e.entityID) continue;
                // Positions are compared in level space. A squared distance of .0025 is 0.05
                // units.
                if ((lt.InverseTransformPoint(sp.transform.position) - e.position).sqrMagnitude >= .0025f) continue;
                rb.isKinematic = true;
                return true;
            }
            return false;
        }

        // An item whose data names one of this mod's prefabs is saved under
        // that name.
        [HarmonyPatch(typeof(GameEntity), nameof(GameEntity.GetEntitySaveData))]
        private static class SavePatch
        {
            private static void Postfix(GameEntity __instance, GameEntity.BaseEntitySaveData __result)
            {
                try
                {
                    if (__result == null || __instance == null) return;
                    Item_Object ob = __instance.GetComponent<Item_Object>();
                    string md = ob != null && ob.itemData != null ? ob.itemData.prefabName : null;
                    // The id is replaced only when the item names a different prefab of this
                    // mod's.
                    if (md != null && md != __result.entityID && Ours(md)) __result.entityID = md;
                }
                catch { /* one thing refusing lets the rest still save */ }
            }
        }

        // What a level saved with, written to the log.
        [HarmonyPatch(typeof(M_Level.SaveData), nameof(M_Level.SaveData.GetSave))]
        private static class GetSavePatch
        {
            private static void Postfix(M_Level targetLevel, M_Level.SaveData __result)
            {
                try
                {
                    if (__result?.baseEntitySaves == null) return;
                    Plugin.Log.LogInfo($"[save] {targetLevel?.name}: {__result.baseEntitySaves.Count} thing(s) kept - " +
                        SaveIdentity.Summary(__result.baseEntitySaves.Select(e => e.entityID)));
                }
                catch { /* saving must never be blocked */ }
            }
        }

        // The level's saved things are made again here instead of by the game,
        // and anything that did not come back is logged.
        [HarmonyPatch(typeof(M_Level.SaveData), nameof(M_Level.SaveData.LoadDataIntoLevel))]
        private static class LoadPatch
        {
            private static void Prefix(M_Level.SaveData data, M_Level targetLevel, ref bool loadEntities)
            {
                if (!loadEntities || data?.baseEntitySaves == null || targetLevel == null) return;
                // The game's own entity load is switched off, and the level is cleared first so
                // nothing is made twice.
                loadEntities = false;
                M_Level.SaveData.ClearGameEntitiesFromLevel(targetLevel);
                UT_SpawnEntityByID[] spawners = targetLevel.GetComponentsInChildren<UT_SpawnEntityByID>(true);
                Transform lt = targetLevel.transform;
                int made = 0, corrected = 0, held = 0;
                List<string> notFound = new List<string>(), failed = new List<string>();
                foreach (GameEntity.BaseEntitySaveData e in data.baseEntitySaves)
                {
                    if (e == null) continue;
                    try
                    {
                        // A failed repair keeps the saved id and still tries to make the thing.
                        try { if (SaveIdentity.Repair(e)) corrected++; } catch { }
                        GameObject asset = CL_AssetManager.GetAssetGameObject(e.entityID, "");
                        if (asset == null) { notFound.Add(e.entityID); continue; }
                        // Instantiate takes world space, so the saved level-local position is
                        // converted.
                        GameObject go = UnityEngine.Object.Instantiate(asset, lt.TransformPoint(e.position), e.rotation, lt);
                        // The saved rotation is level-local, so it is composed with the level's
                        // rotation.
                        go.transform.rotation = lt.rotation * e.rotation;
                        // This marks the object as made from a save.
                        go.AddComponent<SavedThing>();
                        GameEntity ge = go.GetComponent<GameEntity>();
                        if (ge != null) ge.LoadEntitySaveData(e);
                        Item_Object io = go.GetComponent<Item_Object>();
                        // Item data is set up only after the saved data is loaded into the entity.
                        if (io != null && io.itemData != null) io.itemData.InitializeItemData(io);
                        // This runs after loading, so a kinematic flag from the save data cannot
                        // undo it.
                        if (SaveIdentity.HeldInPlace(go, e, spawners, lt)) held++;
                        made++;
                    }
                    catch (Exception ex) { failed.Add(e.entityID); Plugin.Log.LogWarning("[save] " + targetLevel.name + ": " + e.entityID + " could not be made again - " + ex.GetType().Name + ": " + ex.Message); }
                }
                string line = $"[save] {targetLevel.name}: {made} thing(s) made again";
                if (corrected > 0) line += $", {corrected} named as themselves (an older save)";
                if (held > 0) line += $", {held} held in place";
                if (notFound.Count > 0) line += " - not found: " + SaveIdentity.Summary(notFound);
                if (failed.Count > 0) line += " - failed: " + SaveIdentity.Summary(failed);
                Plugin.Log.LogInfo(line);
            }
        }
    }

    internal class SavedThing : MonoBehaviour { }
}
