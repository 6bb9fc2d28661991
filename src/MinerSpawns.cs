/*
 * Queues each level loaded through HandholdManager.LoadHandholds, then after a one-second delay,
 * once it is active and not yet in done, runs a Process coroutine for it. Update drives the queue
 * and Work steps the coroutines within a per-frame time budget: a yielded true means "keep going"
 * and a yielded false means "the level is hidden, try another". Process removes some grips, swaps
 * or removes items, repaints renderers and hands the level to other look-over passes. Every chance
 * comes from Roll, so a level in a given run gets the same outcome each time. Separate Harmony
 * patches add Minecraft rows to supply crates for one spawn and set up Minecraft items when they
 * start.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Everything that happens the first time a level is seen in a run, and each level only once (done).
    /// Levels come from HandholdManager.LoadHandholds and are picked up a second after they load.
    /// Work runs as coroutines bounded to Budget milliseconds per frame.
    ///
    /// Handholds: basic handholds and piton world objects come off at 40%, as long as they are small, still and
    /// hold nothing else.
    ///
    /// Items: rebar may turn into a stick, grub items into a cursed book or netherite, pitons, food, rebar and
    /// medicine into emeralds. Floppy disks are taken away.
    ///
    /// Supply crates carry Minecraft materials at the table's median chance, and Hero of the Village spawns
    /// one more round from each crate.
    /// </summary>
    internal static class MinerSpawns
    {
        /// <summary>
        /// A grip is taken off when its roll is below this, so about 40% of the grips that pass
        /// HoldToRemove go.
        /// </summary>
        const float HandholdChance = 0.4f;
        /// <summary>
        /// TryEmerald compares one roll with both EmeraldChance and BlockShare * EmeraldChance: a
        /// roll of 0.01 gives an emerald block, 0.1 a single emerald, and 0.2 nothing.
        /// </summary>
        const float RebarChance = 0.2f, GrubChance = 0.55f, CursedBookChance = 0.09f, EmeraldChance = 0.15f, BlockShare = 0.1f, MedicineBlockChance = 0.06f;
        /// <summary>
        /// World-space limit on each axis of a grip's combined bounds.
        /// </summary>
        const float MaxGripSize = 1f;

        // Levels are picked up a short while after they load; each scene change forgets the ones done.
        static readonly List<(Transform level, float due)> pending = new List<(Transform, float)>();
        /// <summary>
        /// Instance IDs of levels already given a Process coroutine; a second load of the same
        /// level is dropped until a scene change clears this.
        /// </summary>
        static readonly HashSet<int> done = new HashSet<int>();
        /// <summary>
        /// A missing loader or any exception gives seed 0, so rolls still work but no longer differ
        /// between runs.
        /// </summary>
        static int RunSeed() { try { return WorldLoader.instance != null ? WorldLoader.instance.seed : 0; } catch { return 0; } }
        /// <summary>Deterministic 0 to 1 value for something in this level, in this run.</summary>
        internal static float Roll(string salt, Vector3 p)
        {
            // FNV-1a offset basis; Mix feeds each int in as four bytes, lowest byte first, with
            // the FNV prime.
            uint h = 2166136261u;
            void Mix(int x) { for (int j = 0; j < 4; j++) { h = (h ^ (uint)((x >> j * 8) & 255)) * 16777619u; } }
            Mix(RunSeed());
            foreach (char ch in salt) Mix(ch);
            // Level-local positions are scaled by 10 and rounded, so two objects closer than about
            // 0.05 on every axis get the same roll for the same salt.
            Mix(Mathf.RoundToInt(p.x * 10)); Mix(Mathf.RoundToInt(p.y * 10)); Mix(Mathf.RoundToInt(p.z * 10));
            // Shifts and a multiply spread the high bits into the low 24 bits read below.
            h ^= h >> 15; h *= 2246822519u; h ^= h >> 13;
            // The low 24 bits divided by 2^24 give a value from 0 up to just under 1.
            return (h & 0xFFFFFF) / 16777216f;
        }
        const double Budget = 1.5;
        /// <summary>
        /// Coroutines in queue order; Work always starts from the front, so an early level finishes
        /// before later ones get time unless it is waiting.
        /// </summary>
        static readonly List<(Transform level, IEnumerator<bool> step)> working = new List<(Transform, IEnumerator<bool>)>();
        static readonly Stopwatch clock = new Stopwatch();

        // Materials a supply crate can carry, with how many come at once.
        static readonly (string id, int count)[] supplies =
        {
            ("oak_log", 4), ("iron_ingot", 2), ("gold_ingot", 3), ("copper_ingot", 3), ("stick", 12), ("diamond", 1)
        };

        /// <summary>
        /// The handler is subscribed once, when the class is first used.
        /// </summary>
        static MinerSpawns()
        {
            SceneManager.activeSceneChanged += (_, __) =>
            {
                // Only destroyed levels are dropped from pending; live ones still get processed
                // after the scene change.
                pending.RemoveAll(p => p.level == null);
                done.Clear();
                SupplyPatch.heroCrates.Clear();
            };
        }

        static string Clean(string n) => (n ?? "").Replace("(Clone)", "").Trim();

        internal static void Update()
        {
            // Nothing runs while the inventory mode is off or the world is still loading; queued
            // levels simply wait.
            if ((pending.Count == 0 && working.Count == 0) || !MinerInv.Active || !WorldLoader.isLoaded) return;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var (level, due) = pending[i];
                if (level == null) { pending.RemoveAt(i); continue; }
                // A level that is not yet due or is hidden stays in pending and is checked again
                // next frame.
                if (Time.unscaledTime < due || !level.gameObject.activeInHierarchy) continue;
                pending.RemoveAt(i);
                if (done.Add(level.GetInstanceID())) working.Add((level, Process(level)));
            }
            Work();
        }

        static void Work()
        {
            clock.Restart();
            // The index only moves past coroutines that are waiting on a hidden level; a finished
            // one is removed in place.
            for (int i = 0; i < working.Count && clock.Elapsed.TotalMilliseconds < Budget;)
            {
                var (level, step) = working[i];
                bool more = false, held = false;
                try
                {
                    if (level == null) more = false;
                    else if (!level.gameObject.activeInHierarchy) { more = held = true; }
                    else
                    {
                        // Steps the coroutine while it yields true and time is left; this stops on
                        // completion, on a yielded false or when the budget runs out.
                        while ((more = step.MoveNext()) && step.Current && clock.Elapsed.TotalMilliseconds < Budget) { }
                        // held means the coroutine asked to wait, so the loop goes on to the next
                        // one; running out of budget mid-work breaks instead, and this coroutine
                        // resumes first next frame.
                        held = more && !step.Current;
                    }
                }
                catch (Exception e) { Plugin.Log.LogError("[mcspawn] " + (level != null ? level.name : "a level") + ": " + e); more = false; }
                // A finished coroutine, a destroyed level or an exception all end the coroutine; i
                // is not advanced because the next entry moves into this slot.
                if (!more) { step.Dispose(); working.RemoveAt(i); continue; }
                if (held) i++;
                else break;
            }
        }

        /// <summary>
        /// The sub-coroutines share counts with this one, and their yields are passed straight up
        /// to Work.
        /// </summary>
        static IEnumerator<bool> Process(Transform level)
        {
            string key = MCWorld.LevelKey(level);
            var counts = new int[3]; // handholds, items, disks
            using (var hold = RemoveHandholds(level, key, counts)) while (hold.MoveNext()) yield return hold.Current;
            // Each stage checks whether the level was destroyed while the coroutine was paused
            // between yields.
            if (level == null) yield break;
            using (var hold = Items(level, key, counts)) while (hold.MoveNext()) yield return hold.Current;
            if (level == null) yield break;

            // Includes inactive renderers; after collecting it yields, then yields again after
            // every 16th renderer (i = 15, 31, ...).
            var rs = level.GetComponentsInChildren<Renderer>(true);
            yield return true;
            for (int i = 0; i < rs.Length; i++) { Emeralds.Repaint(rs[i]); if ((i & 15) == 15) yield return true; }

            while (level != null && !level.gameObject.activeInHierarchy) yield return false;
            if (level == null) yield break;
            // The three look-over calls run together in one step, only once the level is active
            // again.
            WBones.LookOver(level);
            WitherSkull.LookOver(level);
            FloppyMaze.LookOver(level);
            Plugin.Log.LogInfo($"[mcspawn] {key}: {counts[0]} handhold(s) gone, {counts[1]} item(s) changed, {counts[2]} disk(s) taken away");
        }

        /// <summary>
        /// Walks from t itself up to, but not including, level; if t is not below level the walk
        /// runs to the scene root.
        /// </summary>
        static bool Below(Transform t, Transform level, Func<Transform, bool> test)
        {
            for (var p = t; p != null && p != level; p = p.parent) if (test(p)) return true;
            return false;
        }

        /// <summary>
        /// Cached after the first search; an empty string after a failed search stops the search
        /// repeating and turns off piton matching.
        /// </summary>
        static string pitonName;
        /// <summary>Name of the piton world object, learned from the piton tool's item data.</summary>
        static string PitonName()
        {
            if (pitonName != null) return pitonName;
            pitonName = "";
            try
            {
                // The first item prefab whose hand item is a piton with a world object sets the
                // name.
                foreach (var h in GameCompat.Databases)
                {
                    if (h?.database?.itemPrefabs == null) continue;
                    foreach (var g in h.database.itemPrefabs)
                    {
                        var piton = g != null ? g.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Piton : null;
                        if (piton != null && piton.pitonWorldObject != null)
                        {
                            pitonName = piton.pitonWorldObject.name;
                            Plugin.Log.LogInfo("[mcspawn] piton world object: " + pitonName);
                            return pitonName;
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[mcspawn] piton name: " + e.Message); }
            return pitonName;
        }

        /// <summary>The object whose grip this is, if it is safe to remove: a basic handhold, or the piton world
        /// object next to the CL_Handhold. Things it refuses: hidden, ours or part of an item, moving, holding
        /// other handholds, without a body, or larger than MaxGripSize on any side.</summary>
        static GameObject HoldToRemove(CL_Handhold h, Transform level, out string why)
        {
            why = null;
            if (h == null || !h.gameObject.activeInHierarchy) { why = "hidden"; return null; }
            if (h.GetComponentInParent<MCBlock>() != null || h.GetComponentInParent<Item_Object>() != null) { why = "ours/item"; return null; }
            if (Below(h.transform, level, p => p.GetComponent<Rigidbody>() != null || p.GetComponent<Animator>() != null
                                             || p.GetComponent<Animation>() != null)) { why = "moving"; return null; }
            GameObject g = null;
            string piton = PitonName();
            string n = Clean(h.gameObject.name);
            // A grip named as a basic handhold or as the piton is removed itself; otherwise a
            // piton-named parent other than the level is removed, as in Piton(Clone)/Handhold.
            if (n.StartsWith("Handhold-Basic", StringComparison.OrdinalIgnoreCase)
                || (piton.Length > 0 && n.StartsWith(piton, StringComparison.OrdinalIgnoreCase))) g = h.gameObject;
            else if (piton.Length > 0 && h.transform.parent != null && h.transform.parent != level
                     && Clean(h.transform.parent.name).StartsWith(piton, StringComparison.OrdinalIgnoreCase))
                g = h.transform.parent.gameObject;
            if (g == null) { why = "not a grip or piton"; return null; }
            // The search includes h itself, so any second CL_Handhold below g rejects it.
            foreach (var o in g.GetComponentsInChildren<CL_Handhold>(true))
                if (o != h) { why = "holds others"; return null; }
            bool any = false;
            Bounds b = default;
            // The first active renderer or enabled collider seeds the bounds, so a default box at
            // the origin never widens them.
            foreach (var r in g.GetComponentsInChildren<Renderer>(false)) { if (!any) b = r.bounds; else b.Encapsulate(r.bounds); any = true; }
            foreach (var c in g.GetComponentsInChildren<Collider>(false))
                if (c.enabled) { if (!any) b = c.bounds; else b.Encapsulate(c.bounds); any = true; }
            // For example, bounds of 0.8 x 1.2 x 0.5 are rejected as too big.
            if (!any || b.size.x > MaxGripSize || b.size.y > MaxGripSize || b.size.z > MaxGripSize) { why = any ? "too big" : "no body"; return null; }
            return g;
        }

        /// <summary>Full name of a transform below the level, for the log line that says which hold went.</summary>
        static string PathIn(Transform t, Transform level)
        {
            string s = t.name;
            // Builds names like A/B/C, leaving out the level's own name.
            for (var c = t.parent; c != null && c != level; c = c.parent) s = c.name + "/" + s;
            return s;
        }

        static IEnumerator<bool> RemoveHandholds(Transform level, string key, int[] counts)
        {
            var why = new Dictionary<string, int>();
            var gone = new HashSet<GameObject>();
            string salt = "hold|" + key;
            // Only active grips are collected, as a snapshot taken before any are turned off.
            var all = level.GetComponentsInChildren<CL_Handhold>(false);
            yield return true;
            foreach (var h in all)
            {
                while (level != null && !level.gameObject.activeInHierarchy) yield return false;
                if (level == null) yield break;
                if (h == null) continue;
                string reason;
                var g = HoldToRemove(h, level, out reason);
                // Counts each refusal reason for the summary line logged after the loop.
                if (g == null) { why[reason] = why.TryGetValue(reason, out int w) ? w + 1 : 1; yield return true; continue; }
                // An object that was already handled is skipped, and the rest go only when the
                // roll is below HandholdChance.
                if (!gone.Add(g) || Roll(salt, level.InverseTransformPoint(g.transform.position)) >= HandholdChance) { yield return true; continue; }
                // The object is deactivated, not destroyed.
                g.SetActive(false);
                // Only the first three removals per level are logged by path; counts[0] still
                // counts all of them.
                if (counts[0] < 3) Plugin.Log.LogInfo($"[mcspawn] {key}: hold removed - {PathIn(g.transform, level)}");
                counts[0]++;
                yield return true;
            }
            if (why.Count > 0)
            {
                var parts = new List<string>();
                foreach (var kv in why) parts.Add(kv.Key + " " + kv.Value);
                Plugin.Log.LogInfo($"[mcspawn] {key}: holds kept - " + string.Join(", ", parts));
            }
        }

        static IEnumerator<bool> Items(Transform level, string key, int[] counts)
        {
            string emeraldSalt = "emerald|" + key;
            string rebarSalt = "rebar|" + key, bookSalt = "cursedbook|" + key, bookType = "blessing|" + key,
                   grubSalt = "grub|" + key, medSalt = "medicine|" + key;
            // Includes inactive items, so inactive floppy disks are destroyed too; other inactive
            // items are skipped below.
            var objs = level.GetComponentsInChildren<Item_Object>(true);
            yield return true;
            for (int i = 0; i < objs.Length; i++)
            {
                // Yields after every eighth item (i = 7, 15, ...).
                if ((i & 7) == 7) yield return true;
                while (level != null && !level.gameObject.activeInHierarchy) yield return false;
                if (level == null) yield break;
                var o = objs[i];
                // Skips items destroyed or moved out of the level since the snapshot.
                if (o == null || !o.transform.IsChildOf(level)) continue;
                // Floppies are destroyed before the bag, active and SavedThing checks, so none of
                // those states keeps them.
                if (HnrMachines.IsFloppy(o)) { UnityEngine.Object.Destroy(o.gameObject); counts[2]++; continue; }
                if (o.itemData == null || o.itemData.inBag || !o.gameObject.activeInHierarchy
                    || o.GetComponent<SavedThing>() != null) continue;
                // Falls back to the object name without "(Clone)" when the item data has no prefab
                // name.
                string name = o.itemData.prefabName ?? Clean(o.name);
                string replacement = null, enchanted = null;
                bool emerald = false, block = false;
                var p = level.InverseTransformPoint(o.transform.position);
                if (name == "Item_Rebar" || name == "Item_RebarRope")
                {
                    // Under 0.2 the rebar becomes a stick; otherwise it gets an emerald roll under
                    // a separate salt.
                    if (Roll(rebarSalt, p) < RebarChance) replacement = "stick"; else emerald = TryEmerald(emeraldSalt, p, out block);
                }
                else if (o.GetComponent<DEN_SlugGrub>() != null && !o.itemData.HasTag("unpurchased"))
                {
                    if (Roll(bookSalt, p) < CursedBookChance)
                    {
                        var types = Enchants.All;
                        // The roll picks a curse type, and Min clamps the index; with 5 types a
                        // roll of 0.7 gives index 3.
                        enchanted = Enchants.CursedBook(types[UnityEngine.Mathf.Min(types.Length - 1, (int)(Roll(bookType, p) * types.Length))]);
                    }
                    else if (Roll(grubSalt, p) < GrubChance) replacement = "netherite_ingot";
                }
                else if (!o.itemData.HasTag("unpurchased"))
                {
                    // Pitons and food use the usual emerald odds; medicine only ever turns into a
                    // block, when its roll is below 0.06.
                    if (name.StartsWith("Item_Piton") || o.itemData.handItemAsset is HandItem_Food) emerald = TryEmerald(emeraldSalt, p, out block);
                    else if (name == "Item_Pillbottle" || name == "Item_Injector")
                        emerald = block = Roll(medSalt, p) < MedicineBlockChance;
                }
                // The original is destroyed only when a replacement was chosen and its spawn
                // returned an object; nothing chosen or a failed spawn keeps it.
                if (enchanted != null
                    ? Enchants.SpawnBook(enchanted, o.transform.position, o.transform.parent) == null
                    : emerald
                        ? Emeralds.Spawn(block, 1, o.transform.position, o.transform.parent) == null
                        : replacement == null || MCItems.Spawn(replacement, 1, o.transform.position, o.transform.parent) == null) continue;
                UnityEngine.Object.Destroy(o.gameObject);
                counts[1]++;
            }
        }

        static bool TryEmerald(string salt, Vector3 p, out bool block)
        { float v = Roll(salt, p); block = v < BlockShare * EmeraldChance; return v < EmeraldChance; }

        [HarmonyPatch(typeof(HandholdManager), "LoadHandholds")]
        static class LoadPatch
        {
            static void Postfix(GameObject g)
            {
                try
                {
                    // The manager's own object is skipped, and a level is due one unscaled second
                    // after it loads.
                    if (g != null && ModToggle.On && g.GetComponent<HandholdManager>() == null)
                        pending.Add((g.transform, Time.unscaledTime + 1f));
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(UT_SPT_Spawner), nameof(UT_SPT_Spawner.Spawn), typeof(string))]
        static class SupplyPatch
        {
            /// <summary>
            /// IDs of crates that already gave their Hero of the Village bonus; cleared on scene
            /// change.
            /// </summary>
            internal static readonly HashSet<int> heroCrates = new HashSet<int>();
            /// <summary>
            /// Set during the bonus Spawn so the nested call's finalizer gives no second bonus.
            /// </summary>
            static bool bonusing;

            /// <summary>Supply crates get a row for each Minecraft material for the length of one spawn; the
            /// rows come off again in the finalizer.</summary>
            static void Prefix(UT_SPT_Spawner __instance, string spawnID, out List<SpawnTable.SpawnTableAsset> __state)
            {
                __state = null;
                try
                {
                    // Only spawns with no spawn ID are changed; the bonus call passes an empty
                    // string, so it gets the extra rows too.
                    if (!MinerInv.Active || __instance.spawnTable?.spawnList == null || !string.IsNullOrEmpty(spawnID)) return;
                    bool crate = false;
                    // A spawner counts as a crate if it or any ancestor has SupplyCrate in its
                    // name.
                    for (Transform p = __instance.transform; p != null && !crate; p = p.parent) if (p.name.Contains("SupplyCrate")) crate = true;
                    if (!crate) return;
                    List<float> chances = new List<float>();
                    // A row's chance is its spawnChance times its chanceMultiplier.
                    foreach (var row in __instance.spawnTable.spawnList) if (row?.spawnSettings != null) chances.Add(row.spawnSettings.spawnChance * row.spawnSettings.chanceMultiplier);
                    if (chances.Count == 0) return;
                    chances.Sort(); // hug the table's own median so the row's items aren't out-odded
                    // With an even count this takes the upper middle: chances 0.1, 0.2, 0.5, 0.9
                    // give 0.5.
                    float median = chances[chances.Count / 2];
                    __state = new List<SpawnTable.SpawnTableAsset>();
                    foreach (var (id, count) in supplies)
                    {
                        Item_Object prefab = MCItems.PrefabOf(id);
                        // Materials without a registered prefab get no row.
                        if (prefab == null) continue;
                        // Each row holds a single prefab, and its data carries the stack size as
                        // "mccount:" plus the count.
                        var s = new SpawnTable.SpawnTableAsset
                        {
                            name = "mc_" + id,
                            tags = new List<string>(),
                            prefabs = new List<GameObject> { prefab.gameObject },
                            spawnSettings = new SpawnTable.SpawnSettings { spawnChance = median, chanceMultiplier = 1f },
                            data = new List<string> { "mccount:" + count }
                        };
                        // __state keeps these rows so the finalizer removes exactly them, even
                        // when there are none.
                        __state.Add(s);
                        __instance.spawnTable.spawnList.Add(s);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[mcspawn] supply: " + e.Message); }
            }

            /// <summary>
            /// Harmony runs a finalizer even when Spawn throws, so the rows never stay in the
            /// table.
            /// </summary>
            static void Finalizer(UT_SPT_Spawner __instance, List<SpawnTable.SpawnTableAsset> __state)
            {
                if (__state == null || __instance?.spawnTable?.spawnList == null) return;
                foreach (var s in __state) __instance.spawnTable.spawnList.Remove(s);
                // The bonus needs rows added by the prefix (__state set), no bonus already
                // running, and the player to have Hero of the Village.
                if (bonusing || !MCEffects.Has(ENT_Player.playerObject, MCEffects.HeroOfTheVillage)) return;
                Transform crate = __instance.transform;
                // Keeps the highest ancestor named SupplyCrate, falling back to the spawner
                // itself.
                for (Transform p = __instance.transform; p != null; p = p.parent) if (p.name.Contains("SupplyCrate")) crate = p;
                // Each crate gives its bonus once per scene.
                if (!heroCrates.Add(crate.GetInstanceID())) return;
                bonusing = true;
                // The nested Spawn runs the prefix and finalizer again; bonusing stops that
                // finalizer from recursing, and finally always resets it.
                try { __instance.Spawn(""); } catch (Exception e) { Plugin.Log.LogWarning("[mcspawn] hero: " + e.Message); }
                finally { bonusing = false; }
                Plugin.Log.LogInfo($"[mcspawn] Hero of the Village: one more from {crate.name}");
            }
        }

        /// <summary>A Minecraft item points its item data back at its own prefab and gets its durability set up.</summary>
        [HarmonyPatch(typeof(Item_Object), "Start")]
        static class ItemStartPatch
        {
            /// <summary>
            /// Items whose prefab name maps to a Minecraft id get their item asset pointed at the
            /// registered prefab, unless this is that prefab, and their durability set up each time
            /// Start runs.
            /// </summary>
            static void Postfix(Item_Object __instance)
            {
                try
                {
                    Item i = __instance.itemData;
                    string id = MCItems.IdOfPrefab(i?.prefabName);
                    if (id == null) return;
                    Item_Object prefab = MCItems.PrefabOf(id);
                    if (prefab != null && prefab != __instance) i.itemAsset = prefab;
                    MCItems.InitDurability(i);
                }
                catch { }
            }
        }
    }
}
