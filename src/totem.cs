/*
 * Keeps the player alive once when a death comes while a totem of undying is in one of the hands.
 * Register clones the hammer item into a totem prefab with its own voxel body, icon, hand and use
 * sound. The Damage patch counts nested hits and records the collider state, and the Kill patch
 * runs inside that hit: if a totem is held, it removes it from the inventory, skips the death and
 * calls Saved. Saved heals, starts three seconds of invulnerability and plays the effects. The
 * Damage postfix then reports the hit as doing no damage and restores the collider.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved;

// the totem of undying: held, it is a dying's one second chance
internal static class Totem
{
    internal const string Prefab = "Item_HNR_Totem", HeldId = "relic:totem", Title = "Totem of Undying";
    internal static Item_Object Obj;
    private static Texture2D flat, icon;
    private static string TDir { get { return Path.Combine(Relics.Dir, "totem"); } }
    internal static Texture2D Flat
    {
        get { return flat != null ? flat : flat = MinerPickaxe.Load(Path.Combine(TDir, "totem.png")); }
    }
    internal static Texture2D Icon
    {
        get { return icon != null ? icon : icon = Relics.LoadIcon(Prefab); }
    }
    internal static bool Is(Item it)
    {
        return it != null && it.prefabName == Prefab;
    }

    /// <summary>
    /// Runs on first use of Totem, so every later scene change calls Clear and ends any
    /// invulnerability left from the previous scene.
    /// </summary>
    static Totem()
    {
        // a new scene ends any invulnerability left over
        SceneManager.activeSceneChanged += delegate (Scene a, Scene b) { Clear(); };
    }

    // the visible voxel body, scaled into the sprite's square
    private static GameObject Body()
    {
        GameObject body = new GameObject("TotemBody");
        body.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Flat, 0);
        body.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Flat);
        body.transform.localScale = Vector3.one * 0.5f;
        return body;
    }

    internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
        CL_AssetManager.WKDatabaseHolder target, Transform container)
    {
        GameObject baseObj = MinerPickaxe.FindItem(holders, "Item_Hammer");
        // Both are required: the hammer supplies the item components to clone, and the flat
        // texture supplies the body mesh and the save animation.
        if (baseObj == null || Flat == null)
        {
            Plugin.Log.LogWarning("[totem] no totem: hammer " + (baseObj != null) + ", texture " + (Flat != null));
            return;
        }
        // held, it shows the same voxel body
        MCItems.CustomBodies[HeldId] = Body;
        GameObject clone = Object.Instantiate(baseObj, container);
        clone.name = Prefab;
        Item_Object obj = clone.GetComponent<Item_Object>();
        Item item = obj.itemData;
        item.prefabName = Prefab;
        item.itemAsset = obj;
        item.allowCosmetics = false;
        item.itemName = Title;
        item.itemTags = new List<string> { "totem" };
        item.data = new List<string>();
        item.upDirection = Vector3.forward;
        if (Icon != null)
        {
            item.normalSprite = Sprite.Create(Icon,
                new Rect(0, 0, Icon.width, Icon.height), new Vector2(0.5f, 0.5f), Icon.width * 4f);
        }
        // The hammer's visuals are hidden and its colliders destroyed, so only the totem body and
        // the box added below are seen and hit.
        foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (Collider c in clone.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
        GameObject body = Body();
        body.transform.SetParent(clone.transform, false);
        body.layer = clone.layer;
        clone.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.125f);
        // a hand like every other held item's
        HandItem bh = MCItems.BuddyHandFor(HeldId, "Totem", container);
        if (bh != null) item.handItemAsset = bh;
        target.database.itemPrefabs.Add(clone);
        target.RefreshDictionary();
        MCItems.AddOwn("wk:" + Prefab, obj);
        Obj = obj;
        // The clips arrive later through the callback; until then use stays an empty array, so a
        // save made before loading finishes plays with no clips.
        if (Plugin.Instance != null)
            Plugin.Instance.StartCoroutine(RelicBundle.Load("use_totem", 0,
                delegate (AudioClip[] c) { use = c; }, TDir));
        Plugin.Log.LogInfo("[totem] totem of undying registered");
    }

    private static AudioClip[] use = new AudioClip[0];

    // a fresh totem, or null when none is registered
    internal static Item Make()
    {
        return Obj != null ? Obj.itemData.GetClone(null, false) : null;
    }

    // the slot of a held totem, if any: main hand first, then off hand, then the rest
    private static int HeldSlot()
    {
        if (!MinerInv.Active) return -1;
        // Candidate slots are checked in hand order, so a totem in the main hand is spent before
        // one in the off hand.
        List<int> order = new List<int> { MinerInv.SlotOfHand(MinerInv.MainId),
            MinerInv.SlotOfHand(MinerInv.OffId) };
        for (int h = 2; h < MinerInv.HandCount(); h++) order.Add(MinerInv.SlotOfHand(h));
        foreach (int slot in order)
            if (slot >= 0 && slot < 52 && MinerInv.Slots[slot].Count > 0
                && Is(MinerInv.Slots[slot][0]))
                return slot;
        return -1;
    }

    // spend a held totem on this player now; true if one was spent
    internal static bool TryUse(ENT_Player pl, string type)
    {
        try
        {
            if (pl == null || pl.dead) return false;
            int slot = HeldSlot();
            if (slot < 0) return false;
            Item it = MinerInv.Slots[slot][0];
            MinerInv.Slots[slot].Remove(it);
            MinerInv.Discard(it);
            MinerInv.Sync();
            // If this runs inside a Damage call, the Damage postfix will report no damage and
            // restore the collider.
            savedNow = true;
            Saved(pl, type);
            return true;
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[totem] saving: " + e.Message); return false; }
    }

    private static int inDamage;
    private static bool savedNow;
    private static bool bodyWas;

    // the frame of the last save
    internal static int SavedFrame = -1;
    /// <summary>
    /// Seconds of invulnerability after a save, measured on Time.time, so it counts scaled game
    /// time.
    /// </summary>
    internal const float InvulnerableFor = 3f;

    // until then the player takes no damage
    private static float safeUntil;
    internal static bool Invulnerable { get { return Time.time < safeUntil; } }
    internal static bool Absorbing { get { return false; } }
    internal static bool Regenerating { get { return false; } }

    // a hit was dropped while invulnerable
    private static bool skipped;
    private static void Saved(ENT_Player pl, string type)
    {
        SavedFrame = Time.frameCount;
        HealHalf(pl);
        safeUntil = Time.time + InvulnerableFor;
        TotemShow.Play(Flat);
        // inside a dungeon its world shows the glitter
        if (Dungeon.Active && Dungeon.World != null) Dungeon.World.TotemGlitter();
        else Glitter(pl);
        CommandBlock.Play2D(use, 1f);
        Plugin.Log.LogInfo("[totem] kept from a death (" + type + ")");
    }

    // at least half the maximum health back, through the body's own healing where it has one
    private static void HealHalf(ENT_Player pl)
    {
        // A zero or negative maximum would leave nothing to take half of, so no healing is done.
        if (pl.maxHealth <= 0f) return;
        if (CuprumBody.Is(pl)) CuprumBody.HealHalf(pl);
        else if (EndPillarBody.Is(pl)) EndPillarBody.HealHalf(pl);
        else if (TrolordHearts.Is(pl))
            TrolordHearts.HealHalf();
        else pl.health = Mathf.Clamp(Mathf.Max(pl.health, pl.maxHealth * 0.5f), 0.0001f, pl.maxHealth);
        Plugin.Log.LogInfo("[totem] mended to " + (pl.health / pl.maxHealth).ToString("P0") + " of its health");
    }

    internal static void Tick(ENT_Player pl) { }

    // ends any invulnerability
    internal static void Clear()
    {
        safeUntil = 0f;
        skipped = false;
    }

    // the glitter frames, loaded once and played in reverse, emitted around the player
    private static Sprite[] glitter;
    private static void Glitter(ENT_Player pl)
    {
        // Frames are loaded only on the first call. A missing glitter_n is skipped rather than
        // ending the search, and the result is cached even when it is empty, so a run with no
        // frames never looks for them again.
        if (glitter == null)
        {
            List<Sprite> f = new List<Sprite>();
            for (int i = 0; i < 8; i++)
            {
                Texture2D t = MinerPickaxe.Load(Path.Combine(TDir, "glitter_" + i + ".png"));
                if (t == null) continue;
                t.filterMode = FilterMode.Point;
                f.Add(Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), t.width));
            }
            // The frame list is reversed, so the frames play in reverse order.
            f.Reverse();
            glitter = f.ToArray();
        }
        if (glitter.Length == 0 || Plugin.Instance == null) return;
        Plugin.Instance.StartCoroutine(Emit(pl));
    }

    private static IEnumerator Emit(ENT_Player pl)
    {
        const float scale = 1.25f;
        // 30 ticks at 0.05 seconds each give about one and a half seconds of glitter. The loop
        // stops early if the player object goes away.
        for (int tick = 0; tick < 30 && pl != null; tick++)
        {
            Transform cam = pl.cam != null ? pl.cam.transform : pl.transform;
            // The centre sits 0.4375 units ahead of the camera and 0.75 below it.
            Vector3 at = cam.position + cam.forward * (0.35f * scale) - Vector3.up * (0.6f * scale);
            for (int i = 0; i < 16; i++)
            {
                // A point is drawn in the cube from -1 to 1 and kept only if it lies inside the
                // unit sphere, so about half of the 16 tries per tick emit a particle.
                Vector3 box = new Vector3(Random.value * 2f - 1f, Random.value * 2f - 1f, Random.value * 2f - 1f);
                if (box.sqrMagnitude > 1f) continue;
                float dark = Random.value;
                // About one particle in four is yellowish; the rest are green. Dark shifts each
                // colour within its band.
                Color col = Random.Range(0, 4) == 0
                    ? new Color(0.6f + dark * 0.2f, 0.6f + dark * 0.3f, dark * 0.2f)
                    : new Color(0.1f + dark * 0.2f, 0.4f + dark * 0.3f, dark * 0.2f);
                // The sphere point is stretched to a tall ellipsoid, 0.375 wide and 1.125 tall
                // after the 1.25 scale.
                Vector3 start = at + new Vector3(box.x * 0.3f, box.y * 0.9f, box.z * 0.3f) * scale;
                // The direction leans upward by 0.2 before it is normalised. The speed falls
                // between 0.156 and 0.344.
                Vector3 vel = new Vector3(box.x, box.y + 0.2f, box.z).normalized
                    * (Random.Range(0.5f, 1.1f) * 0.25f * scale);
                MCParticles.Sprite(glitter, start, vel, 1.25f, 0.6f, 60 + Random.Range(0, 12), 0.075f * Random.Range(0.8f, 1.2f), col);
            }
            yield return new WaitForSeconds(0.05f);
        }
    }

    // while invulnerable a hit is dropped before any of its logic runs; a hit the totem
    // saved from reports no damage and gets the body's collider state back
    [HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.Damage))]
    private static class DamagePatch
    {
        private static bool Prefix(ENT_Player __instance)
        {
            // Only the local player is handled; other ENT_Player instances are passed through
            // untouched.
            if (__instance != ENT_Player.playerObject) return true;
            // Only the outermost of any nested Damage calls resets the save flag and records
            // whether the controller was enabled. A missing controller, or any error, counts as
            // enabled.
            if (inDamage == 0)
                try { savedNow = false; bodyWas = __instance.cCon == null || __instance.cCon.enabled; }
                catch { bodyWas = true; }
            // The counter is raised even when the hit is dropped, because the finalizer lowers it
            // on every exit.
            inDamage++;
            // Returning false skips the original Damage. The postfix still runs and, through
            // skipped, makes the call report false.
            if (Invulnerable) { skipped = true; return false; }
            return true;
        }

        private static void Postfix(ENT_Player __instance, ref bool __result)
        {
            if (__instance != ENT_Player.playerObject) return;
            if (skipped) { skipped = false; __result = false; }
            if (savedNow)
            {
                savedNow = false;
                __result = false;
                // Puts the controller back as it was before the hit, whatever the skipped death
                // had left it.
                try { __instance.cCon.enabled = bodyWas; } catch { }
            }
        }

        private static System.Exception Finalizer(ENT_Player __instance, System.Exception __exception)
        {
            // The finalizer runs whether or not Damage threw, so the count stays balanced.
            // Returning the exception unchanged lets it propagate.
            if (__instance == ENT_Player.playerObject && inDamage > 0) inDamage--;
            return __exception;
        }
    }

    // a death during a hit, with a totem held, becomes a save while the player is still alive
    [HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.Kill))]
    private static class KillPatch
    {
        /// <summary>
        /// This runs before other Kill prefixes, even those at Priority.First, so the save is
        /// decided before their logic sees the death.
        /// </summary>
        [HarmonyPriority(Priority.First + 1)]
        private static bool Prefix(ENT_Player __instance, string type)
        {
            try
            {
                // Only deaths inside a Damage call are saved. Deaths from other causes, an already
                // dead player, god mode and a revive in progress all let Kill run normally.
                if (__instance != ENT_Player.playerObject || __instance.dead || inDamage <= 0
                    || __instance.GetGodMode())
                    return true;
                CL_GameManager g = CL_GameManager.gMan;
                if (g != null && g.IsReviving()) return true;
                int slot = HeldSlot();
                if (slot < 0) return true;
                Item it = MinerInv.Slots[slot][0];
                MinerInv.Slots[slot].Remove(it);
                MinerInv.Discard(it);
                MinerInv.Sync();
                savedNow = true;
                Saved(__instance, type);
                // Skipping Kill leaves the player alive; savedNow then tells the Damage postfix to
                // report the hit as doing no damage.
                return false;
            }
            catch (System.Exception e)
            {
                // On any error the death goes ahead as usual instead of leaving the player
                // half-saved.
                Plugin.Log.LogWarning("[totem] saving: " + e.Message);
                return true;
            }
        }
    }
}
