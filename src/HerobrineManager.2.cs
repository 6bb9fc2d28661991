/*
 * Replaces the game's Face denizen with a single Herobrine while MinerInv.Active is set, and adds
 * console names for Herobrine, a faster rage variant, zombies, skeletons and a Thing, spawned at
 * the crosshair. Movement speed and the blocking mask come from the Face prefab's movement module,
 * widened by the layers the player collides with, and that layer set is worked out once and
 * cached. Create keeps the one-at-a-time rule through the shared All list, which the spawn, vanish
 * and despawn paths keep pruned of destroyed entries. Console spawning depends on ListPatch having
 * registered placeholders during InitializeCommands before SpawnEntity resolves the names.
 * Projectiles get a HerobrineBane at creation, and the hit patch reads it later when that same
 * projectile collides.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Replaces the Face with Herobrine, adds console entries for him and the mobs,
    // and routes projectile and piton hits on him.
    internal static class HerobrineManager
    {
        /// <summary>
        /// Game flag name: while its state is true, FaceStartPatch still removes the Face but
        /// spawns nothing in its place.
        /// </summary>
        internal const string AbyssFlag = "hnr-herobrine-gone";
        internal const string EntityName = "Denizen_Herobrine";
        internal const string RageEntityName = "Denizen_HerobrineRage";
        internal const string ZombieEntityName = "Denizen_Zombie";
        internal const string SkeletonEntityName = "Denizen_Skeleton";

        // The placeholders registered with the console; the scene's own Denizen_Face is never touched.
        private static GameEntity placeholder;
        private static GameEntity ragePlaceholder;
        private static GameEntity zombiePlaceholder;
        private static GameEntity skeletonPlaceholder;
        private static GameEntity thingPlaceholder;

        // What a piercing projectile deals.
        internal const float PierceDamage = 2.5f;

        /// <summary>
        /// A missing flag reads as false through the null-conditional, and any exception from the
        /// game manager also reads as false, so a failed lookup never suppresses a spawn.
        /// </summary>
        internal static bool AbyssDone
        {
            get { try { return CL_GameManager.GetGameFlag(AbyssFlag)?.state ?? false; } catch { return false; } }
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so each caller prunes with RemoveAll(x
        /// =&gt; x == null) before trusting Count.
        /// </summary>
        internal static readonly List<Herobrine> All = new List<Herobrine>();

        // Speed and mask taken from the Face prefab registered with the game manager.
        internal static void Standard(out float speed, out LayerMask mask)
        {
            // Stays null if no registered prefab carries DEN_Face, and SpeedOf then falls back to
            // its defaults.
            DEN_Face face = null;
            CL_GameManager gm = CL_GameManager.gMan;
            if (gm != null && gm.gameEntityPrefabs != null)
            {
                foreach (GameEntity g in gm.gameEntityPrefabs)
                {
                    // The assignment inside the condition keeps the matching component in face
                    // when the loop breaks.
                    if (g != null && (face = g.GetComponent<DEN_Face>()) != null) break;
                }
            }
            SpeedOf(face, out speed, out mask);
        }

        /// <summary>
        /// Speed is min(maxSpeed·v, maxForce)·v·addForceMultiplayer; e.g. maxSpeed 5, v 1.2,
        /// maxForce 4, multiplier 1 gives min(6, 4)·1.2 = 4.8.
        /// </summary>
        private static void SpeedOf(DEN_Face face, out float speed, out LayerMask mask)
        {
            DenizenMovement_SteeringVehicle m = face != null ? face.movementModule : null;
            speed = 4f;
            // Default mask, used when there is no Face or it has no movement module; -5 has every
            // bit set except bit 2.
            mask = (LayerMask)(-5);
            if (m != null)
            {
                float v = face.baseVelocityMult;
                speed = Mathf.Min(m.maxSpeed * v, m.maxForce) * v * m.addForceMultiplayer;
                mask = m.blockMask;
            }
            // NaN fails every comparison, so it needs its own check; a zero, negative or NaN speed
            // falls back to 4.
            if (speed <= 0.01f || float.IsNaN(speed)) speed = 4f;

            // Everything the player collides with is solid for him too.
            mask |= SolidForClimber();
        }

        /// <summary>
        /// -1 means not yet computed.
        /// </summary>
        private static int solidMask = -1;

        // The layers the player collides with, taken off Physics.GetIgnoreLayerCollision the first time we look.
        internal static int SolidForClimber()
        {
            if (solidMask != -1) return solidMask;
            // Uses the live player's layer if there is one, otherwise the layer named "Player";
            // NameToLayer gives -1 when no such layer exists.
            int own = ENT_Player.playerObject != null ? ENT_Player.playerObject.gameObject.layer : LayerMask.NameToLayer("Player");
            // This fallback is not cached, so a later call can compute the real mask once the
            // layer is known.
            if (own < 0) return 1;
            int m = 0;
            List<string> names = new List<string>();
            // Walks all 32 Unity layers and skips the player's own layer and unnamed ones; a layer
            // counts as solid unless collisions with it are ignored.
            for (int l = 0; l < 32; l++)
            {
                string n = LayerMask.LayerToName(l);
                if (l == own || string.IsNullOrEmpty(n)) continue;
                if (Physics.GetIgnoreLayerCollision(own, l)) continue;
                m |= 1 << l;
                names.Add(n + "(" + l + ")");
            }
            // Cached for the rest of the process; the log lists entries such as "Default(0)".
            solidMask = m;
            Plugin.Log.LogInfo("[herobrine] solid like the climber: " + string.Join(", ", names));
            return m;
        }

        [HarmonyPatch(typeof(DEN_Face), "Start")]
        private static class FaceStartPatch
        {
            // The Face is removed and, unless he is gone for good this run, Herobrine takes its place.
            private static bool Prefix(DEN_Face __instance)
            {
                try
                {
                    if (!MinerInv.Active || __instance == null) return true;
                    if (HerobrineManager.AbyssDone)
                        Plugin.Log.LogInfo("[herobrine] gone for good this run: the Face goes, and nothing comes for it");
                    else
                        Spawn(__instance);
                    // The Face is switched off, removed from the game's Face registry, deactivated
                    // and destroyed, in that order.
                    __instance.active = false;
                    DEN_Face.RemoveFaceInstance(__instance);
                    __instance.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(__instance.gameObject);
                    return false;
                }
                catch (Exception e) { Plugin.Log.LogError("[herobrine] replace: " + e); return true; }
            }
        }

        [HarmonyPatch(typeof(DEN_Face), "Despawn")]
        private static class FaceDespawnPatch
        {
            /// <summary>
            /// Runs after the game despawns the Face and clears every Herobrine not spawned from
            /// the console; console ones stay.
            /// </summary>
            private static void Postfix() { DespawnAll(false); }
        }

        private static void Spawn(DEN_Face face)
        {
            // Inside the maze nothing spawns, but the caller still removes the Face.
            if (Maze.Inside) return;
            float speed; LayerMask mask;
            SpeedOf(face, out speed, out mask);
            Create(face.transform.position, speed, mask, false);
        }

        // One at a time. 'quiet' skips the haunt and the join message; 'rage' makes him faster.
        internal static Herobrine Create(Vector3 feet, float speed, LayerMask mask, bool fromCommand, bool quiet = false, bool rage = false)
        {
            // Returns null while one exists, and callers count null as "not spawned".
            All.RemoveAll(x => x == null);
            if (All.Count > 0) { Plugin.Log.LogInfo("[herobrine] one is already here: no second"); return null; }
            HerobrineTheme.Ensure();
            if (!quiet) HerobrineHaunt.Trigger(0.6f);
            GameObject go = new GameObject("Herobrine");
            go.transform.position = feet;
            Herobrine h = go.AddComponent<Herobrine>();
            Maze.Light(go);
            // Rage multiplies speed by 1.35, so a base of 4 becomes 5.4.
            h.speed = rage ? speed * 1.35f : speed;
            h.blockMask = mask;
            h.fromCommand = fromCommand;
            h.rage = rage;
            All.Add(h);
            Plugin.Log.LogInfo("[herobrine] " + (rage ? "herobrineRage" : "herobrine") + " spawned at " + feet + " (speed " + h.speed.ToString("0.##") + (fromCommand ? ", from the console" : "") + ")");
            // At most one join message per second.
            if (!quiet && SceneClock.Now - lastJoin > 1f)
            {
                MCChat.Add("Herobrine joined the game", MCChat.Yellow);
                HerobrineFX.Play2D(HerobrineFX.CaveNoise, 1f);
                lastJoin = SceneClock.Now;
            }
            return h;
        }

        private static float lastJoin = -10f;

        // An existing one is moved there and placed; otherwise one is made first.
        internal static Herobrine ScriptedAt(Vector3 feet)
        {
            All.RemoveAll(x => x == null);
            // With none present, one is made through Create as console-spawned with speed 4 and
            // the default mask; quiet is left off, so the haunt and join message fire.
            Herobrine h = All.Count > 0 ? All[0] : Create(feet, 4f, (LayerMask)(-5), true);
            if (h != null) h.PlaceScripted(feet);
            return h;
        }

        // Portal effect and sound, then he is removed.
        internal static void Vanish(Herobrine h)
        {
            if (h == null) return;
            Vector3 feet = h.transform.position;
            HerobrineFX.Portal(feet, feet, 0.4f, 2.25f);
            HerobrineFX.PlayNear(HerobrineFX.EndermanPortal, feet + Vector3.up, 1f, 4f);
            // Removed from All before the destroy call, because Unity destroys the object only at
            // the end of the frame and a null check would not yet catch it.
            All.Remove(h);
            UnityEngine.Object.Destroy(h.gameObject);
        }

        // Removes every Herobrine; those spawned from the console only when asked to.
        internal static void DespawnAll(bool fromConsoleToo)
        {
            // Iterates a copy because the loop removes from All.
            foreach (Herobrine h in All.ToArray())
            {
                if (h == null) continue;
                if (fromConsoleToo || !h.fromCommand)
                {
                    All.Remove(h);
                    UnityEngine.Object.Destroy(h.gameObject);
                }
            }
            // Also drops entries destroyed elsewhere.
            All.RemoveAll(x => x == null);
        }

        /// <summary>
        /// Aims 4 units ahead or 0.4 off the surface the crosshair hits within 200, scatters by up
        /// to 0.3, then casts down up to 6 from half a unit above to stand the mob 0.02 above the
        /// floor; with no floor the scattered point is used as is.
        /// </summary>
        private static MCMob MobAtCursor(CL_GameManager gm, MCMob.Kind kind)
        {
            Camera cam = UnityEngine.Camera.main;
            if (cam == null) return null;
            Standard(out float _, out LayerMask mask);
            Vector3 target = cam.transform.position + cam.transform.forward * 4f;
            if (Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 200f, (int)mask, QueryTriggerInteraction.Ignore))
                target = hit.point + hit.normal * 0.4f;
            // A little scatter, so several spawned at once do not stack.
            target += UnityEngine.Random.insideUnitSphere * 0.3f;
            // Feet on the nearest floor below.
            if (Physics.Raycast(target + Vector3.up * 0.5f, Vector3.down, out RaycastHit floor, 6f, (int)mask, QueryTriggerInteraction.Ignore))
                target = floor.point + Vector3.up * 0.02f;
            return MCMob.Spawn(kind, target, (int)mask);
        }

        /// <summary>
        /// Reads speed and mask from the Face prefab in the same way as Standard, places him at the
        /// crosshair clear of walls, and creates him as console-spawned so the Face's despawn
        /// leaves him alone.
        /// </summary>
        private static Herobrine SpawnAtCursor(CL_GameManager gm, bool rage = false)
        {
            Camera cam = UnityEngine.Camera.main;
            if (cam == null) return null;

            DEN_Face face = null;
            if (gm.gameEntityPrefabs != null)
                foreach (GameEntity g in gm.gameEntityPrefabs)
                    if (g != null && (face = g.GetComponent<DEN_Face>()) != null) break;
            SpeedOf(face, out float speed, out LayerMask mask);

            const float legBelow = 1.125f; // the aim point is his centre, his feet are this much lower

            // Put where the crosshair points, clear of the surface; if his capsule does not fit,
            // try spots scattered ever further around it.
            Vector3 aim = cam.transform.position + cam.transform.forward * 4f;
            if (Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 200f, (int)mask, QueryTriggerInteraction.Ignore))
                aim = hit.point + hit.normal * 1.225f;
            Vector3 feet = aim - Vector3.up * legBelow;
            Vector3 origin = feet;
            // Tests a capsule of radius 0.4 from 0.45 to 1.8 above the feet; each failed try picks
            // a spot within 0.3 + 0.1·i of the first, e.g. 1.3 on try 10. After 30 failures the
            // last picked spot is used without a check.
            for (int i = 0; i < 30; i++)
            {
                Vector3 lo = feet + Vector3.up * (0.25f + 0.2f);
                Vector3 hi = feet + Vector3.up * 1.8f;
                if (!Physics.CheckCapsule(lo, hi, 0.4f, (int)mask, QueryTriggerInteraction.Ignore)) break;
                feet = origin + UnityEngine.Random.insideUnitSphere * (0.3f + i * 0.1f);
            }
            return Create(feet, speed, mask, true, rage: rage);
        }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class ListPatch
        {
            // Registers the placeholders in the prefab list and the console's name dictionary.
            private static void Prefix(CL_GameManager __instance)
            {
                try
                {
                    // Made once, under an inactive holder that survives scene loads, so the
                    // placeholder entities never become active.
                    if (placeholder == null)
                    {
                        GameObject holder = new GameObject("HerobrineEntityHolder");
                        holder.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(holder);
                        GameObject g = new GameObject(EntityName);
                        g.transform.SetParent(holder.transform, false);
                        placeholder = g.AddComponent<GameEntity>();

                        GameObject rg = new GameObject(RageEntityName);
                        rg.transform.SetParent(holder.transform, false);
                        ragePlaceholder = rg.AddComponent<GameEntity>();

                        GameObject z = new GameObject(ZombieEntityName);
                        z.transform.SetParent(holder.transform, false);
                        zombiePlaceholder = z.AddComponent<GameEntity>();

                        GameObject s = new GameObject(SkeletonEntityName);
                        s.transform.SetParent(holder.transform, false);
                        skeletonPlaceholder = s.AddComponent<GameEntity>();

                        GameObject t = new GameObject("Denizen_Thing");
                        t.transform.SetParent(holder.transform, false);
                        thingPlaceholder = t.AddComponent<GameEntity>();
                    }
                    // The Contains check keeps a repeated InitializeCommands from adding
                    // duplicates.
                    foreach (GameEntity entity in new[] { placeholder, ragePlaceholder, zombiePlaceholder, skeletonPlaceholder, thingPlaceholder })
                        if (__instance.gameEntityPrefabs != null && !__instance.gameEntityPrefabs.Contains(entity))
                            __instance.gameEntityPrefabs.Add(entity);

                    // Stored under lower-case names; indexer assignment replaces any earlier entry
                    // instead of throwing on a repeat.
                    Dictionary<string, GameEntity> dict = EntityDict(__instance);
                    if (dict != null)
                    {
                        dict[EntityName.ToLower()] = placeholder;
                        dict[RageEntityName.ToLower()] = ragePlaceholder;
                        dict[ZombieEntityName.ToLower()] = zombiePlaceholder;
                        dict[SkeletonEntityName.ToLower()] = skeletonPlaceholder;
                        dict["Denizen_Thing".ToLower()] = thingPlaceholder;
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[herobrine] console entry: " + e.Message); }
            }
        }

        /// <summary>
        /// Reflection-built accessor for the manager's private name-to-prefab dictionary.
        /// </summary>
        private static readonly AccessTools.FieldRef<CL_GameManager, Dictionary<string, GameEntity>> EntityDict =
            AccessTools.FieldRefAccess<CL_GameManager, Dictionary<string, GameEntity>>("entityPrefabDictionary");

        // Our names are spawned at the crosshair here; everything else is passed on to the game's own command.
        [HarmonyPatch(typeof(CL_GameManager), "SpawnEntity")]
        private static class SpawnCommandPatch
        {
            /// <summary>
            /// If the game's method can't be found this stays null, and the patch passes every
            /// command through unchanged.
            /// </summary>
            private static readonly MethodInfo Counts = AccessTools.Method(typeof(CL_GameManager), "PostProcessArgsForCounts");

            private static bool Prefix(CL_GameManager __instance, ref string[] args)
            {
                try
                {
                    if (args == null || args.Length == 0 || Counts == null) return true;
                    // The game's own parser turns the arguments into (name, count) pairs.
                    List<(string, int)> counted = (List<(string, int)>)Counts.Invoke(__instance, new object[] { args });

                    List<string> ours = new List<string>();
                    int mine = 0, mobs = 0;
                    // Each pair goes to one branch: Thing, mob, Herobrine or the game.
                    foreach ((string name, int n) in counted)
                    {
                        if (string.Equals(name, "Denizen_Thing", StringComparison.OrdinalIgnoreCase))
                        {
                            if (MazeThing.SpawnAtCursor() != null) CommandConsole.Log("It is here.");
                        }
                        else if (string.Equals(name, ZombieEntityName, StringComparison.OrdinalIgnoreCase) || string.Equals(name, SkeletonEntityName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Calls MobAtCursor once per requested count and counts only non-null
                            // results.
                            for (int i = 0; i < n; i++) if (MobAtCursor(__instance, string.Equals(name, SkeletonEntityName, StringComparison.OrdinalIgnoreCase) ? MCMob.Kind.Skeleton : MCMob.Kind.Zombie) != null) mobs++;
                        }
                        else if (string.Equals(name, RageEntityName, StringComparison.OrdinalIgnoreCase) || string.Equals(name, EntityName, StringComparison.OrdinalIgnoreCase))
                        {
                            bool rage = string.Equals(name, RageEntityName, StringComparison.OrdinalIgnoreCase);
                            // Because Create allows only one, asking for 3 yields at most one
                            // success and two nulls.
                            for (int i = 0; i < n; i++) if (SpawnAtCursor(__instance, rage) != null) mine++;
                            // mine is summed across every Herobrine pair, so the message appears
                            // only while none has succeeded so far.
                            if (mine == 0) CommandConsole.Log("Herobrine is already here.");
                        }
                        else { ours.Add(name); ours.Add(n.ToString()); }
                    }

                    if (mine > 0) CommandConsole.Log("Spawned " + mine + " Herobrine.");
                    if (mobs > 0) CommandConsole.Log("Spawned " + mobs + " mob(s).");
                    // Everything was handled here, so the original command is skipped.
                    if (ours.Count == 0) return false;

                    // The original command now sees only the remaining names.
                    args = ours.ToArray();
                    return true;
                }
                catch (Exception e) { Plugin.Log.LogWarning("[herobrine] console spawn: " + e); return true; }
            }
        }

        // Marks each new projectile with what the item that fired it can do to him.
        [HarmonyPatch(typeof(HandItem_Shoot), "CreateProjectile")]
        private static class MarkPatch
        {
            private static void Postfix(HandItem_Shoot __instance, Projectile __result)
            {
                try
                {
                    Item item = __instance.item;
                    if (__result == null || item == null) return;
                    HerobrineBane bane = __result.gameObject.AddComponent<HerobrineBane>();
                    // Exact prefab-name matches, apart from the explosive check, which matches a
                    // substring; the spear or rebar tag sets pierce.
                    bane.instantKill = item.prefabName == "brian_killer";
                    bane.phaseEnd = item.prefabName == "phase_ender";
                    bane.stormKill = item.prefabName == "storm_killer";
                    bane.pierce = MinerSpear.IsSpear(item) || item.HasTag("rebar");
                    bane.explosive = item.prefabName != null && item.prefabName.Contains("Rebar_Explosive");
                }
                catch { }
            }
        }

        // One hit lands per projectile: a mark, not an armour stat.
        [HarmonyPatch(typeof(Projectile), "OnCollisionHit")]
        private static class HitPatch
        {
            /// <summary>
            /// Checks the storm first, then mobs, then Herobrine; returning false skips the game's
            /// own collision handling.
            /// </summary>
            private static bool Prefix(Projectile __instance, RaycastHit hit)
            {
                try
                {
                    WitherStorm storm = WitherStorm.Of(hit.collider);
                    if (storm != null) return WitherStorm.Shot(__instance, hit, storm);

                    MCMob mob = hit.collider != null ? hit.collider.GetComponentInParent<MCMob>() : null;
                    if (mob != null)
                    {
                        // A dead mob absorbs the hit without further effect.
                        if (mob.Dead) return false;
                        // Fire projectiles are left to the game's own handling.
                        if (__instance.GetComponentInChildren<FlintSteelFireball>(true) != null) return true;
                        HerobrineBane bm = __instance.GetComponent<HerobrineBane>();
                        bool pierced = bm != null && bm.pierce;
                        Trident.Pierced(__instance, hit.point);
                        // The hurt source is placed 2 units back along the projectile's flight.
                        mob.Hurt(pierced ? PierceDamage : __instance.damage, hit.point - __instance.transform.forward * 2f);
                        // Piercing projectiles stay alive and continue past the mob.
                        if (pierced) return false;
                        // Projectile_ReturnRebar is never destroyed here.
                        if (!(__instance is Projectile_ReturnRebar)) UnityEngine.Object.Destroy(__instance.gameObject);
                        return false;
                    }

                    Herobrine h = hit.collider != null ? hit.collider.GetComponentInParent<Herobrine>() : null;
                    if (h == null) return true;
                    // Scripted: he only reacts to the touch
                    if (h.scripted)
                    {
                        h.Touch();
                        if (!(__instance is Projectile_ReturnRebar)) UnityEngine.Object.Destroy(__instance.gameObject);
                        return false;
                    }
                    HerobrineBane bane = __instance.GetComponent<HerobrineBane>();
                    // Instant kill comes before the banished and once-per-projectile checks; that
                    // projectile is not destroyed here.
                    if (bane != null && bane.instantKill) { h.Defeat(); return false; }
                    // Ending a phase needs the rage variant and the vulnerable state; otherwise
                    // the hit goes on to the normal damage path.
                    if (bane != null && bane.phaseEnd && h.rage && h.vulnerable) { h.EndPhase(); if (!(__instance is Projectile_ReturnRebar)) UnityEngine.Object.Destroy(__instance.gameObject); return false; }
                    if (h.Banished) return false;
                    // A Flint and Steel flame
                    if (__instance.GetComponentInChildren<FlintSteelFireball>(true) != null) { FlintSteel.HitHerobrine(__instance, h, hit); return false; }

                    // The HerobrinePassed mark lets a projectile hurt a given Herobrine only once,
                    // so a piercing one crossing his colliders again does nothing more.
                    HerobrinePassed pass = __instance.GetComponent<HerobrinePassed>();
                    if (pass != null && pass.who == h) return false;
                    HerobrinePassed marked = __instance.gameObject.AddComponent<HerobrinePassed>();
                    marked.who = h;

                    bool piercing = bane != null && bane.pierce;
                    float damage = piercing ? PierceDamage : __instance.damage;
                    Vector3 through = __instance.transform.forward;
                    Trident.Pierced(__instance, hit.point);
                    // When a piercing hit leaves Hurt returning false, he is made to teleport soon
                    // after.
                    bool last = h.Hurt(damage, hit.point - through * 2f, true);

                    Plugin.Log.LogInfo("[herobrine] shot (" + __instance.name + ") for " + damage.ToString("0.##") + (piercing ? ", through him" : ""));
                    if (piercing)
                    {
                        SpearFlight flight = __instance.GetComponent<SpearFlight>();
                        if (flight != null) flight.WearOnHit(__instance.transform.position, through);
                        if (!last) h.TeleportSoon();
                        return false;
                    }
                    if (!(__instance is Projectile_ReturnRebar)) UnityEngine.Object.Destroy(__instance.gameObject);
                    return false;
                }
                catch (Exception e) { Plugin.Log.LogWarning("[herobrine] hit: " + e.Message); return true; }
            }
        }

        // Pitons do not hold on him or on the storm.
        [HarmonyPatch(typeof(HandItem_Piton), "PitonRaycast")]
        private static class PitonPatch
        {
            /// <summary>
            /// Reads the piton's private hit field, which the raycast has just filled.
            /// </summary>
            private static readonly AccessTools.FieldRef<HandItem_Piton, RaycastHit> Hit =
                AccessTools.FieldRefAccess<HandItem_Piton, RaycastHit>("hit");

            private static void Postfix(HandItem_Piton __instance, ref bool __result)
            {
                try
                {
                    if (!__result) return;
                    RaycastHit hit = Hit.Invoke(__instance);
                    if (hit.collider == null) return;
                    // Forcing the result to false makes the piton report no hold on him or the
                    // storm.
                    if (hit.collider.GetComponentInParent<Herobrine>() != null || WitherStorm.Of(hit.collider) != null) __result = false;
                }
                catch { }
            }
        }
    }
}
