/*
 * Replaces the game's Face denizen with a Herobrine entity, and adds console entries and
 * projectile handling for him and for a few other creatures. When DEN_Face.Start runs while
 * MinerInv.Active holds, the Face is destroyed and Create spawns a Herobrine at its position,
 * unless a persistent game flag marks him as gone. The static list All is shared by every spawn
 * and despawn path, and Create refuses to add a Herobrine while a live one is listed. Harmony
 * patches add the console spawn names, tag each fired projectile with what it can do to him, route
 * projectile hits to Herobrine, mobs, the Wither Storm or John, and stop pitons from planting in
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved;

internal static class HerobrineManager
{
    /// <summary>
    /// These are game-flag keys. Once either flag's state is true, GoneForGood holds and the Face
    /// patch removes the Face without spawning anything.
    /// </summary>
    internal const string AbyssFlag = "hnr-herobrine-gone";
    internal const string RageFlag = "hnr-herobrine-rage-gone";

    internal static bool AbyssDone
    {
        get
        {
            try
            {
                // A missing flag gives null and so reads as false. Any exception thrown while
                // reading it also reads as false.
                return CL_GameManager.GetGameFlag(AbyssFlag)?.state ?? false;
            }
            catch
            {
                return false;
            }
        }
    }

    internal static bool RageDone
    {
        get
        {
            try
            {
                return CL_GameManager.GetGameFlag(RageFlag)?.state ?? false;
            }
            catch
            {
                return false;
            }
        }
    }

    internal static bool GoneForGood => AbyssDone || RageDone;

    /// <summary>
    /// Sets only the requested flags that are not already set, so calling this again does not
    /// rewrite a flag. Failures are logged as warnings and swallowed.
    /// </summary>
    internal static void MarkGone(bool abyss, bool rage)
    {
        try
        {
            if (abyss && !AbyssDone) CL_GameManager.SetGameFlag(AbyssFlag, true, "", false, false);
            if (rage && !RageDone) CL_GameManager.SetGameFlag(RageFlag, true, "", false, false);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[herobrine] gone flags: " + ex.Message);
        }
    }
    /// <summary>
    /// These are console entity names. SpawnCommandPatch matches them case-insensitively, and
    /// ListPatch registers them lowercased in the game's prefab dictionary.
    /// </summary>
    internal const string EntityName = "Denizen_Herobrine";
    internal const string RageEntityName = "Denizen_HerobrineRage";
    internal const string ZombieEntityName = "Denizen_Zombie";
    internal const string SkeletonEntityName = "Denizen_Skeleton";
    /// <summary>
    /// These are empty GameEntity objects that ListPatch builds once so the console accepts these
    /// names. SpawnCommandPatch strips the names from the arguments before the game's own spawn
    /// code sees them.
    /// </summary>
    private static GameEntity placeholder;
    private static GameEntity ragePlaceholder;
    private static GameEntity zombiePlaceholder;
    private static GameEntity skeletonPlaceholder;
    private static GameEntity thingPlaceholder;
    /// <summary>
    /// A piercing shot (a spear or a rebar-tagged item) deals this damage to Herobrine or a mob in
    /// place of the projectile's own damage.
    /// </summary>
    internal const float PierceDamage = 2.5f;

    /// <summary>
    /// Holds the live Herobrines. Destroyed entries compare equal to null and are pruned before
    /// counting, and Create adds only when the list is empty.
    /// </summary>
    internal static readonly List<Herobrine> All = new List<Herobrine>();
    /// <summary>
    /// Reflected accessor for CL_GameManager's private name-to-prefab dictionary, which ListPatch
    /// fills.
    /// </summary>
    private static readonly AccessTools.FieldRef<CL_GameManager, Dictionary<string, GameEntity>> EntityDict =
        AccessTools.FieldRefAccess<CL_GameManager, Dictionary<string, GameEntity>>("entityPrefabDictionary");
    /// <summary>
    /// Holds the clock time of the last "joined" chat line. It starts at -10 so that a spawn at
    /// clock 0 still passes the one-second throttle.
    /// </summary>
    private static float lastJoin = -10f;
    /// <summary>
    /// A value of -1 means the mask is not yet computed. SolidForClimber stores its result here,
    /// and that result is kept for the rest of the process.
    /// </summary>
    private static int solidMask = -1;

    /// <summary>
    /// Takes movement settings from the first entity prefab that carries a DEN_Face. If there is
    /// none, face stays null and SpeedOf's defaults apply.
    /// </summary>
    internal static void Standard(out float speed, out LayerMask mask)
    {
        DEN_Face face = null;
        CL_GameManager gm = CL_GameManager.gMan;
        if (gm != null && gm.gameEntityPrefabs != null)
            foreach (GameEntity g in gm.gameEntityPrefabs)
                if (g != null && (face = g.GetComponent<DEN_Face>()) != null)
                    break;
        SpeedOf(face, out speed, out mask);
    }

    private static void SpeedOf(DEN_Face face, out float speed, out LayerMask mask)
    {
        DenizenMovement_SteeringVehicle mv = face != null ? face.movementModule : null;
        speed = 4f;
        // The default mask covers every layer except layer 2. It is kept only if no movement
        // module is found.
        mask = (LayerMask)(-5);
        if (mv != null)
        {
            float m = face.baseVelocityMult;
            // The velocity multiplier is applied both inside and outside the Min. For example,
            // maxSpeed 5, m 1.2, maxForce 10 and addForceMultiplayer 1 give min(6, 10) × 1.2 × 1 =
            // 7.2.
            speed = Mathf.Min(mv.maxSpeed * m, mv.maxForce) * m * mv.addForceMultiplayer;
            mask = mv.blockMask;
        }
        // A zero, negative or NaN result from the formula falls back to 4.
        if (speed <= 0.01f || float.IsNaN(speed)) speed = 4f;
        // Also blocked by everything the player collides with.
        mask = (LayerMask)((int)mask | SolidForClimber());
    }

    // The named layers the player's body collides with, worked out once.
    internal static int SolidForClimber()
    {
        // The player's layer is used when the player object exists; otherwise the layer named
        // "Player" is used. If that layer is not found, this returns 1 (layer 0 only) without
        // caching, so a later call tries again.
        if (solidMask != -1) return solidMask;
        int self = ENT_Player.playerObject != null
            ? ENT_Player.playerObject.gameObject.layer : LayerMask.NameToLayer("Player");
        if (self < 0) return 1;
        int m = 0;
        List<string> names = new List<string>();
        for (int l = 0; l < 32; l++)
        {
            string nm = LayerMask.LayerToName(l);
            // The player's own layer and unnamed layers are skipped, as are layers that physics is
            // set to ignore against the player. Each remaining layer sets its bit.
            if (l == self || string.IsNullOrEmpty(nm))
                continue;
            if (Physics.GetIgnoreLayerCollision(self, l))
                continue;
            m |= 1 << l;
            names.Add(nm + "(" + l + ")");
        }
        solidMask = m;
        Plugin.Log.LogInfo("[herobrine] solid like the climber: " + string.Join(", ", names));
        return m;
    }

    private static void Spawn(DEN_Face face)
    {
        // No Herobrine spawns from a Face while Maze.Inside holds, although FaceStartPatch still
        // removes the Face.
        if (Maze.Inside) return;
        SpeedOf(face, out float b, out LayerMask m);
        Create(face.transform.position, b, m, false);
    }

    /// <summary>
    /// Returns null if a live Herobrine exists. quiet suppresses the haunt trigger and the join
    /// announcement. rage multiplies the speed by 1.35, so 4 becomes 5.4.
    /// </summary>
    internal static Herobrine Create(Vector3 feet, float speed, LayerMask mask, bool fromCommand,
        bool quiet = false, bool rage = false)
    {
        All.RemoveAll(x => x == null);
        if (All.Count > 0)
        {
            Plugin.Log.LogInfo("[herobrine] one is already here: no second");
            return null;
        }
        HerobrineTheme.Ensure();
        if (!quiet) HerobrineHaunt.Trigger(0.6f);

        GameObject go = new GameObject("Herobrine");
        go.transform.position = feet;
        Herobrine h = go.AddComponent<Herobrine>();
        Maze.Light(go);
        h.speed = rage ? speed * 1.35f : speed;
        h.blockMask = mask;
        h.fromCommand = fromCommand;
        h.rage = rage;
        All.Add(h);
        Plugin.Log.LogInfo($"[herobrine] {(rage ? "herobrineRage" : "herobrine")} spawned at {feet} (speed {h.speed:0.##}{(fromCommand ? ", from the console" : "")})");
        // Limits the chat line and cave sound to one per second of SceneClock, even across several
        // quick spawns.
        if (!quiet && SceneClock.Now - lastJoin > 1f)
        {
            MCChat.Add("Herobrine joined the game", MCChat.Yellow);
            HerobrineFX.Play2D(HerobrineFX.CaveNoise, 1f);
            lastJoin = SceneClock.Now;
        }
        return h;
    }

    // A scripted Herobrine: the one already here, or a new one, placed at the given spot.
    internal static Herobrine ScriptedAt(Vector3 feet)
    {
        All.RemoveAll(x => x == null);
        // Reuses any existing Herobrine, scripted or not. A new one gets speed 4 and the default
        // mask straight from Create, without the player-collision layers that SpeedOf adds.
        Herobrine h = All.Count > 0 ? All[0] : Create(feet, 4f, (LayerMask)(-5), true);
        if (h != null) h.PlaceScripted(feet);
        return h;
    }

    /// <summary>
    /// Unlike DespawnAll, this plays the portal effect and sound at his position before removing
    /// him from All and destroying him.
    /// </summary>
    internal static void Vanish(Herobrine h)
    {
        if (h == null) return;
        Vector3 at = h.transform.position;
        HerobrineFX.Portal(at, at, 0.4f, 2.25f);
        HerobrineFX.PlayNear(HerobrineFX.EndermanPortal, at + Vector3.up, 1f, 4f, 1f);
        All.Remove(h);
        UnityEngine.Object.Destroy(h.gameObject);
    }

    // A mob where the viewer is looking.
    private static MCMob MobAtCursor(CL_GameManager gm, MCMob.Kind kind)
    {
        Camera cam = Camera.main;
        if (cam == null) return null;
        Standard(out float speed, out LayerMask mask);
        // The spot is 4 units ahead of the camera, or 0.4 along the surface normal from the first
        // hit within 200 units.
        Vector3 at = cam.transform.position + cam.transform.forward * 4f;
        if (Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit h, 200f, mask,
                QueryTriggerInteraction.Ignore))
            at = h.point + h.normal * 0.4f;
        // A little jitter, then down onto the ground below, where there is any.
        at += UnityEngine.Random.insideUnitSphere * 0.3f;
        // Casts from 0.5 above the jittered point down to 5.5 below it. On a hit, the mob stands
        // 0.02 above the ground; otherwise it spawns in the air.
        if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit g, 6f, mask,
                QueryTriggerInteraction.Ignore))
            at = g.point + Vector3.up * 0.02f;
        return MCMob.Spawn(kind, at, mask);
    }

    /// <summary>
    /// Finds the Face prefab the same way Standard does and then places Herobrine where the camera
    /// aims. It returns null when there is no main camera or when Create refuses.
    /// </summary>
    private static Herobrine SpawnAtCursor(CL_GameManager gm, bool rage = false)
    {
        Camera cam = Camera.main;
        if (cam == null) return null;
        DEN_Face face = null;
        if (gm.gameEntityPrefabs != null)
            foreach (GameEntity g in gm.gameEntityPrefabs)
                if (g != null && (face = g.GetComponent<DEN_Face>()) != null)
                    break;
        SpeedOf(face, out float speed, out LayerMask mask);
        Vector3 aim = cam.transform.position + cam.transform.forward * 4f;
        if (Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit h, 200f, mask,
                QueryTriggerInteraction.Ignore))
            aim = h.point + h.normal * 1.225f;   // 1.125 body over 0.1 surface: feet-origin clears it
        // On a floor with an upward normal at y 0, aim sits at 1.225, so the feet land at 0.1. The
        // check capsule from 0.45 to 1.8 with radius 0.4 then spans 0.05 to 2.2.
        Vector3 preferred = aim - Vector3.up * 1.125f;
        Vector3 at = preferred;
        // Each blocked try jitters around the preferred spot with a radius of 0.3 + 0.1 × tries.
        // The last candidate, with radius 3.2, is used without being checked.
        for (int tries = 0; tries < 30; tries++)
        {
            Vector3 p1 = at + Vector3.up * 0.45f, p2 = at + Vector3.up * 1.8f;
            if (!Physics.CheckCapsule(p1, p2, 0.4f, mask, QueryTriggerInteraction.Ignore)) break;
            at = preferred + UnityEngine.Random.insideUnitSphere * (0.3f + tries * 0.1f);
        }
        return Create(at, speed, mask, true, false, rage);
    }

    // What a shot does once it has hit: a disc plays its hit and is struck, a returning rebar
    // is left alone, anything else is destroyed.
    internal static void EndShot(Projectile p, RaycastHit hit)
    {
        DiscFlight disc = p.GetComponent<DiscFlight>();
        if (disc != null)
        {
            MinerDisc.Play(MinerDisc.HitSnd, hit.point, 0.8f,
                MinerDisc.PitchOf(disc.tierKey) * UnityEngine.Random.Range(0.95f, 1.1f));
            disc.Struck(hit);
            return;
        }
        // A returning rebar is neither destroyed nor ended here, so its own flight continues.
        if (!(p is Projectile_ReturnRebar))
            UnityEngine.Object.Destroy(p.gameObject);
    }

    /// <summary>
    /// With fromConsoleToo false, console-spawned Herobrines are kept. Iterating over a copy lets
    /// entries be removed from All during the loop.
    /// </summary>
    internal static void DespawnAll(bool fromConsoleToo)
    {
        foreach (Herobrine h in All.ToArray())
        {
            if (h == null || (!fromConsoleToo && h.fromCommand)) continue;
            All.Remove(h);
            UnityEngine.Object.Destroy(h.gameObject);
        }
        // Drops entries that were already null, which the loop skipped.
        All.RemoveAll(h => h == null);
    }

    // With the mod active the Face never starts: Herobrine comes in its place, unless he is
    // gone for good, and the Face is removed either way.
    [HarmonyPatch(typeof(DEN_Face), "Start")]
    static class FaceStartPatch
    {
        /// <summary>
        /// Returning false skips the game's Start. When the mod is inactive or an exception is
        /// thrown, the original Start runs instead.
        /// </summary>
        static bool Prefix(DEN_Face __instance)
        {
            try
            {
                if (!MinerInv.Active || __instance == null) return true;
                if (HerobrineManager.GoneForGood)
                {
                    Plugin.Log.LogInfo("[herobrine] gone for good this run (" +
                        (HerobrineManager.AbyssDone ? "the Abyss" : "the arena") + "): the Face goes, and nothing comes for it");
                }
                else HerobrineManager.Spawn(__instance);
                // Marks the Face inactive, removes it from the Face registry, disables its object
                // and then destroys it, so nothing treats it as a live Face meanwhile.
                __instance.active = false;
                DEN_Face.RemoveFaceInstance(__instance);
                __instance.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(__instance.gameObject);
                return false;
            }
            catch (Exception ex) { Plugin.Log.LogError("[herobrine] replace: " + ex); return true; }
        }
    }

    // When the Face despawns, so does every Herobrine not spawned from the console.
    [HarmonyPatch(typeof(DEN_Face), "Despawn")]
    static class FaceDespawnPatch
    {
        /// <summary>
        /// Runs after any Face despawn and removes only the Herobrines that did not come from the
        /// console.
        /// </summary>
        static void Postfix() => HerobrineManager.DespawnAll(false);
    }

    // Console: Denizen_Herobrine is offered, and 'spawnentity Denizen_Herobrine' is him.
    [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
    static class ListPatch
    {
        static void Prefix(CL_GameManager __instance)
        {
            try
            {
                // The placeholders are built once, under an inactive root kept across scene loads,
                // so their components never run.
                if (placeholder == null)
                {
                    GameObject root = new GameObject("HerobrineEntityHolder");
                    root.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(root);
                    GameObject go = new GameObject(EntityName);
                    go.transform.SetParent(root.transform, false);
                    placeholder = go.AddComponent<GameEntity>();
                    GameObject go2 = new GameObject(RageEntityName);
                    go2.transform.SetParent(root.transform, false);
                    ragePlaceholder = go2.AddComponent<GameEntity>();
                    GameObject gz = new GameObject(ZombieEntityName);
                    gz.transform.SetParent(root.transform, false);
                    zombiePlaceholder = gz.AddComponent<GameEntity>();
                    GameObject gs = new GameObject(SkeletonEntityName);
                    gs.transform.SetParent(root.transform, false);
                    skeletonPlaceholder = gs.AddComponent<GameEntity>();
                    GameObject gt = new GameObject("Denizen_Thing");
                    gt.transform.SetParent(root.transform, false);
                    thingPlaceholder = gt.AddComponent<GameEntity>();
                }
                // Each time the commands initialize, any placeholder missing from the prefab list
                // is added again. The dictionary keys are rewritten lowercased, which overwrites
                // any existing entry for those names.
                foreach (GameEntity p in new[] { placeholder, ragePlaceholder, zombiePlaceholder, skeletonPlaceholder, thingPlaceholder })
                    if (__instance.gameEntityPrefabs != null && !__instance.gameEntityPrefabs.Contains(p))
                        __instance.gameEntityPrefabs.Add(p);
                Dictionary<string, GameEntity> d = EntityDict(__instance);
                if (d != null)
                {
                    d[EntityName.ToLower()] = placeholder;
                    d[RageEntityName.ToLower()] = ragePlaceholder;
                    d[ZombieEntityName.ToLower()] = zombiePlaceholder;
                    d[SkeletonEntityName.ToLower()] = skeletonPlaceholder;
                    d["Denizen_Thing".ToLower()] = thingPlaceholder;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[herobrine] console entry: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(CL_GameManager), "SpawnEntity")]
    static class SpawnCommandPatch
    {
        /// <summary>
        /// This is the game's own parser that turns spawn arguments into name and count pairs. If
        /// it cannot be found, the patch leaves the command untouched.
        /// </summary>
        static readonly MethodInfo Counts =
            AccessTools.Method(typeof(CL_GameManager), "PostProcessArgsForCounts");

        // 'spawnentity Denizen_Herobrine', and 'spawnentity Denizen_Zombie' as a spawn egg.
        static bool Prefix(CL_GameManager __instance, ref string[] args)
        {
            try
            {
                if (args == null || args.Length == 0 || Counts == null) return true;
                var counts = (List<(string, int)>)Counts.Invoke(__instance, new object[] { args });
                List<string> rest = new List<string>();
                int n = 0, m = 0;
                foreach ((string name, int count) in counts)
                {
                    if (string.Equals(name, "Denizen_Thing", StringComparison.OrdinalIgnoreCase))
                    {
                        // The Thing ignores its count and spawns at most once for each time it
                        // appears.
                        if (MazeThing.SpawnAtCursor() != null) CommandConsole.Log("It is here.");
                        continue;
                    }
                    bool isZombie = string.Equals(name, ZombieEntityName, StringComparison.OrdinalIgnoreCase);
                    bool isSkeleton = string.Equals(name, SkeletonEntityName, StringComparison.OrdinalIgnoreCase);
                    if (isZombie || isSkeleton)
                    {
                        for (int c = 0; c < count; c++)
                            if (MobAtCursor(__instance, isZombie ? MCMob.Kind.Zombie : MCMob.Kind.Skeleton) != null) m++;
                        continue;
                    }
                    bool rage = string.Equals(name, RageEntityName, StringComparison.OrdinalIgnoreCase);
                    bool ours = rage || string.Equals(name, EntityName, StringComparison.OrdinalIgnoreCase);
                    if (!ours) { rest.Add(name); rest.Add(count.ToString()); continue; }
                    // Create refuses a second Herobrine, so a count of 3 still adds at most 1.
                    // Because n is shared across entries, the "already here" line appears only
                    // while nothing has spawned yet in this command.
                    for (int i = 0; i < count; i++) if (SpawnAtCursor(__instance, rage) != null) n++;
                    if (n == 0) CommandConsole.Log("Herobrine is already here.");
                }
                if (n > 0) CommandConsole.Log($"Spawned {n} Herobrine.");
                if (m > 0) CommandConsole.Log($"Spawned {m} mob(s).");
                if (rest.Count == 0) return false;
                // The arguments are replaced in place so that the game's spawn sees only the
                // remaining names and counts.
                args = rest.ToArray();
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[herobrine] console spawn: " + ex); return true; }
        }
    }

    // Every shot is marked with what its item can do to him.
    [HarmonyPatch(typeof(HandItem_Shoot), "CreateProjectile")]
    static class MarkPatch
    {
        /// <summary>
        /// Attaches a HerobrineBane to each created projectile, with flags read from the item's
        /// prefab name and tags. Any error is ignored, and the shot is then unmarked.
        /// </summary>
        static void Postfix(HandItem_Shoot __instance, Projectile __result)
        {
            try
            {
                Item it = __instance.item;
                if (__result == null || it == null) return;
                HerobrineBane b = __result.gameObject.AddComponent<HerobrineBane>();
                b.instantKill = it.prefabName == "brian_killer";
                b.phaseEnd = it.prefabName == "phase_ender";
                b.stormKill = it.prefabName == "storm_killer";
                b.pierce = MinerSpear.IsSpear(it) || it.HasTag("rebar");
                b.explosive = it.prefabName != null && it.prefabName.Contains("Rebar_Explosive");
            }
            catch { }
        }
    }

    // What a shot does to him, the Wither Storm, John or a mob.
    [HarmonyPatch(typeof(Projectile), "OnCollisionHit")]
    static class HitPatch
    {
        /// <summary>
        /// Checks the Wither Storm, then John, then a mob, then Herobrine. Returning false skips
        /// the game's own hit handling, and true hands the hit back to it.
        /// </summary>
        static bool Prefix(Projectile __instance, RaycastHit hit)
        {
            try
            {
                WitherStorm w = WitherStorm.Of(hit.collider);
                if (w != null) return WitherStorm.Shot(__instance, hit, w);
                John jh = John.Of(hit.collider);
                if (jh != null) return John.Shot(__instance, hit, jh);
                MCMob mob = hit.collider != null
                    ? hit.collider.GetComponentInParent<MCMob>() : null;
                if (mob != null)
                {
                    // A dead mob skips the game's handling, and the shot is not ended.
                    if (mob.Dead) return false;
                    // Fireballs that hit a mob go through the game's own handling.
                    if (__instance.GetComponentInChildren<FlintSteelFireball>(true) != null) return true;
                    HerobrineBane mb = __instance.GetComponent<HerobrineBane>();
                    bool mp = mb != null && mb.pierce;
                    Trident.Pierced(__instance, hit.point);
                    mob.Hurt(mp ? HerobrineManager.PierceDamage : __instance.damage,
                        hit.point - __instance.transform.forward * 2f);
                    // A piercing shot is not ended, so it keeps flying past the mob.
                    if (mp) return false;                // the spear goes through, as it does his
                    HerobrineManager.EndShot(__instance, hit);
                    return false;
                }
                Herobrine h = hit.collider != null ? hit.collider.GetComponentInParent<Herobrine>() : null;
                if (h == null) return true;
                // A scripted Herobrine only reacts to the touch and takes no damage, and the shot
                // ends.
                if (h.scripted) { h.Touch(); HerobrineManager.EndShot(__instance, hit); return false; }
                HerobrineBane b = __instance.GetComponent<HerobrineBane>();
                // The killer item ends him outright.
                if (b != null && b.instantKill) { h.Defeat(); return false; }
                // The phase-ending item works only on a rage Herobrine while he is vulnerable. In
                // any other case the shot continues to the checks below.
                if (b != null && b.phaseEnd && h.rage && h.vulnerable) { h.EndPhase(); HerobrineManager.EndShot(__instance, hit); return false; }
                if (h.Banished) return false;        // gone for now: the shot just passes
                if (__instance.GetComponentInChildren<FlintSteelFireball>(true) != null)
                {
                    FlintSteel.HitHerobrine(__instance, h, hit);
                    return false;
                }
                // A shot counts only once against him, even when it passes through.
                HerobrinePassed passed = __instance.GetComponent<HerobrinePassed>();
                // The marker stores who was hit. A shot passing through the same Herobrine again
                // is ignored, while a different Herobrine can still be hit.
                if (passed != null && passed.who == h) return false;
                __instance.gameObject.AddComponent<HerobrinePassed>().who = h;
                bool pierce = b != null && b.pierce;
                float dmg = pierce ? HerobrineManager.PierceDamage : __instance.damage;
                Vector3 aim = __instance.transform.forward;
                Trident.Pierced(__instance, hit.point);  // only counted when he is actually hit
                // Hurt returns whether the hit stunned him, which decides the teleport below.
                bool stunned = h.Hurt(dmg, hit.point - aim * 2f, true);
                Plugin.Log.LogInfo($"[herobrine] shot ({__instance.name}) for {dmg:0.##}" +
                    (pierce ? ", through him" : ""));
                if (pierce)
                {
                    SpearFlight f = __instance.GetComponent<SpearFlight>();
                    if (f != null) f.WearOnHit(__instance.transform.position, aim);
                    // If the hit did not stun him, he teleports away soon.
                    if (!stunned) h.TeleportSoon();
                    return false;                    // the spear keeps going
                }
                HerobrineManager.EndShot(__instance, hit);
                return false;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[herobrine] hit: " + ex.Message); return true; }
        }
    }

    // Pitons do not plant in him, the Wither Storm or John.
    [HarmonyPatch(typeof(HandItem_Piton), "PitonRaycast")]
    static class PitonPatch
    {
        /// <summary>
        /// Reflected accessor for the piton's last raycast hit.
        /// </summary>
        static readonly AccessTools.FieldRef<HandItem_Piton, RaycastHit> Hit =
            AccessTools.FieldRefAccess<HandItem_Piton, RaycastHit>("hit");
        /// <summary>
        /// Turns a successful piton raycast into a failure when the hit collider belongs to
        /// Herobrine, the Wither Storm or John. Errors leave the result unchanged.
        /// </summary>
        static void Postfix(HandItem_Piton __instance, ref bool __result)
        {
            try
            {
                if (__result && Hit(__instance).collider != null &&
                    (Hit(__instance).collider.GetComponentInParent<Herobrine>() != null ||
                     WitherStorm.Of(Hit(__instance).collider) != null ||
                     John.Of(Hit(__instance).collider) != null))
                    __result = false;
            }
            catch { }
        }
    }
}
