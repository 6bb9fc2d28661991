using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// the totem of undying: a held item that, when a hit would kill the
    /// player, is used up instead, restoring a little health and granting a
    /// short invulnerability.
    /// </summary>
    internal static class Totem
    {
        internal const string Prefab = "Item_HNR_Totem";
        internal const string HeldId = "relic:totem";
        internal const string Title = "Totem of Undying";

        /// <summary>The totem's item, registered once by <see cref="Register"/>; null until then.</summary>
        internal static Item_Object Obj;

        private static Texture2D flat;
        private static Texture2D icon;
        private static AudioClip[] use;
        private static Sprite[] glitter;
        private static int inDamage;
        private static bool savedNow;
        internal const float InvulnerableFor = 3f;
        private static float safeUntil;
        private static bool skipped;

        static Totem()
        {
            use = new AudioClip[0];
            // Clear runs on every scene change, so an invulnerability window or a pending skip
            // never carries over into a new scene.
            SceneManager.activeSceneChanged += (a, b) => Clear();
        }

        /// <summary>The totem's own folder, under the relics' assets.</summary>
        private static string TDir => System.IO.Path.Combine(Relics.Dir, "totem");

        /// <summary>The totem's flat texture.</summary>
        internal static Texture2D Flat =>
            flat != null ? flat
                : flat = MinerPickaxe.Load(System.IO.Path.Combine(TDir, "totem.png"));

        /// <summary>The inventory item icon.</summary>
        internal static Texture2D Icon =>
            icon != null ? icon : icon = Relics.LoadIcon(Prefab);

        /// <summary>True for the totem item itself; the only item with this prefab.</summary>
        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;

        /// <summary>The held voxel body, built from the flat texture.</summary>
        private static GameObject Body()
        {
            GameObject g = new GameObject("TotemBody");
            g.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Flat);
            g.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Flat);
            g.transform.localScale = Vector3.one * 0.5f;
            return g;
        }

        /// <summary>
        /// registers the totem as a clone of the hammer with its own body,
        /// icon and hand, and loads its use sound.
        /// </summary>
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
                                      CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            GameObject hammerPrefab = MinerPickaxe.FindItem(holders, "Item_Hammer");
            // Flat is tried even when the hammer is missing, so the log line reports both causes.
            if (hammerPrefab == null || Flat == null)
            {
                Plugin.Log.LogWarning($"[totem] no totem: hammer {hammerPrefab != null}, texture {Flat != null}");
                return;
            }
            // The body is registered as a factory, so each use builds its own mesh object.
            MCItems.CustomBodies[HeldId] = Body;
            GameObject go = UnityEngine.Object.Instantiate(hammerPrefab, container);
            go.name = Prefab;

            Item_Object obj = go.GetComponent<Item_Object>();
            Item data = obj.itemData;
            data.prefabName = Prefab;
            data.itemAsset = obj;
            data.allowCosmetics = false;
            data.itemName = Title;
            data.itemTags = new List<string> { "totem" };
            data.data = new List<string>();
            data.upDirection = Vector3.forward;
            if (Icon != null)
                data.normalSprite = Sprite.Create(Icon, new Rect(0, 0, Icon.width, Icon.height),
                                                  new Vector2(0.5f, 0.5f), Icon.width * 4f);

            // hammer's cube meshes are off
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(col);

            // the held voxel body
            GameObject body = Body();
            body.transform.SetParent(go.transform, false);
            body.layer = go.layer;
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.125f);

            HandItem hand = MCItems.BuddyHandFor(HeldId, "Totem", container);
            if (hand != null) data.handItemAsset = hand;

            target.database.itemPrefabs.Add(go);
            target.RefreshDictionary();
            // Registered under its prefabricated id, so lookups by that id find this item.
            MCItems.AddOwn("wk:Item_HNR_Totem", obj);
            Obj = obj;
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(RelicBundle.Load("use_totem", 0, clips => use = clips, TDir));
            Plugin.Log.LogInfo("[totem] totem of undying registered");
        }

        /// <summary>A fresh totem item, or null before registration.</summary>
        internal static Item Make() => Obj != null ? Obj.itemData.GetClone(null) : null;

        /// <summary>
        /// the inventory slot holding the totem in any hand, or -1.
        /// </summary>
        private static int HeldSlot()
        {
            if (!MinerInv.Active) return -1;
            // The main hand is checked first, then the off hand, then any others, so the first
            // totem found in that order is the one used up.
            var order = new List<int> { MinerInv.SlotOfHand(MinerInv.MainId), MinerInv.SlotOfHand(MinerInv.OffId) };
            for (int i = 2; i < MinerInv.HandCount(); i++) order.Add(MinerInv.SlotOfHand(i));
            foreach (int slot in order)
                if (slot >= 0 && slot < 52 && MinerInv.Slots[slot].Count > 0
                    && Is(MinerInv.Slots[slot][0])) return slot;
            return -1;
        }

        /// <summary>
        /// true while a save is in effect; damage taken in it is not taken.
        /// </summary>
        internal static bool Invulnerable => UnityEngine.Time.time < safeUntil;
        internal static bool Absorbing => false;
        internal static bool Regenerating => false;

        /// <summary>
        /// the save: health back to a twentieth of the maximum, a short
        /// invulnerability, the totem shown, glitter and the use sound.
        /// </summary>
        private static void Saved(ENT_Player pl, string type)
        {
            // A twentieth of maximum health: a maximum of 100 gives 5; the floor of 1e-4 keeps
            // health above zero when the maximum is zero.
            float cap = pl.maxHealth / 20f;
            pl.health = Mathf.Max(cap, 1e-4f);
            safeUntil = UnityEngine.Time.time + InvulnerableFor;
            TotemShow.Play(Flat);
            Glitter(pl);
            CommandBlock.Play2D(use);
            Plugin.Log.LogInfo($"[totem] kept from a death ({type})");
        }

        internal static void Tick(ENT_Player pl)
        {
        }
        internal static void Clear()
        {
            safeUntil = 0f;
            skipped = false;
        }

        /// <summary>
        /// loads the glitter frames once, then starts the particle burst.
        /// </summary>
        private static void Glitter(ENT_Player pl)
        {
            if (glitter == null)
            {
                var frames = new List<Sprite>();
                // Missing glitter files are skipped, so fewer than eight frames can load; an empty
                // result gives an empty array, no burst, and no reload.
                for (int i = 0; i < 8; i++)
                {
                    var fy = MinerPickaxe.Load(
                        System.IO.Path.Combine(TDir, $"glitter_{i}.png"));
                    if (fy == null) continue;
                    fy.filterMode = FilterMode.Point;
                    frames.Add(Sprite.Create(fy,
                        new Rect(0, 0, fy.width, fy.height), new Vector2(0.5f, 0.5f),
                        fy.width));
                }
                // The frames are reversed, so the burst plays its eight files from last to first.
                frames.Reverse();
                glitter = frames.ToArray();
            }
            if (glitter.Length > 0 && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(Emit(pl));
        }

        /// <summary>
        /// 30 ticks at 20 a second, each emitting up to 16 particles in front
        /// of the player's view.
        /// </summary>
        private static IEnumerator Emit(ENT_Player pl)
        {
            const float b = 1.25f;
            // The loop stops early if the player is destroyed during the burst.
            for (int tick = 0; tick < 30 && pl != null; tick++)
            {
                var t = pl.cam != null ? pl.cam.transform : pl.transform;
                var centre = t.position + t.forward * (0.35f * b)
                    - Vector3.up * (0.6f * b);
                for (int i = 0; i < 16; i++)
                {
                    var w = new Vector3(UnityEngine.Random.value * 2f - 1f,
                        UnityEngine.Random.value * 2f - 1f,
                        UnityEngine.Random.value * 2f - 1f);
                    // Points outside the unit sphere are dropped rather than retried, so a tick
                    // usually emits fewer than 16 particles.
                    if (w.sqrMagnitude > 1f) continue;      // rejection sampling
                    float g = UnityEngine.Random.value;        // one colour noise
                    // one in four yellow, the rest green
                    bool self = UnityEngine.Random.Range(0, 4) == 0;
                    var col = self
                        ? new Color(0.6f + g * 0.2f, 0.6f + g * 0.3f, g * 0.2f)
                        : new Color(0.1f + g * 0.2f, 0.4f + g * 0.3f, g * 0.2f);
                    var at = centre + new Vector3(w.x * 0.3f, w.y * 0.9f,
                        w.z * 0.3f) * b;
                    var push = new Vector3(w.x, w.y + 0.2f, w.z).normalized
                        * (UnityEngine.Random.Range(0.5f, 1.1f) * 0.25f * b);
                    MCParticles.Sprite(glitter, at, push,
                        1.25f, 0.6f, 60 + UnityEngine.Random.Range(0, 12),
                        0.075f * UnityEngine.Random.Range(0.8f, 1.2f), col);
                }
                yield return new UnityEngine.WaitForSeconds(0.05f);  // 20 a second
            }
        }

        /// <summary>
        /// Prefix: skips the damage while a save is in effect and counts the
        /// call, Postfix: reports that the hit was not lethal after a skip or
        /// a save, Finalizer: ends the count.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        private static class DamagePatch
        {
            private static bool Prefix(ENT_Player __instance)
            {
                // Only the local player's hits are counted or skipped.
                if (__instance != ENT_Player.playerObject) return true;
                // The counter rises before any early return, and the Finalizer lowers it even when
                // the prefix skipped the original, so the count stays balanced.
                inDamage++;
                if (!Invulnerable) return true;
                // The skip is remembered so the Postfix can report the hit as not lethal.
                skipped = true;
                return false;
            }

            private static void Postfix(ENT_Player __instance, ref bool __result)
            {
                if (__instance != ENT_Player.playerObject) return;
                if (skipped) { skipped = false; __result = false; }
                if (savedNow)
                {
                    savedNow = false;
                    // the hit reports no death, and the collider is turned
                    // back on.
                    __result = false;
                    // Any error from turning the controller back on is swallowed so the Postfix
                    // still finishes.
                    try { __instance.cCon.enabled = true; } catch { }
                }
            }

            private static Exception Finalizer(ENT_Player __instance, Exception __exception)
            {
                // The count is not allowed below zero, and any exception from Damage is passed on
                // unchanged.
                if (__instance == ENT_Player.playerObject && inDamage > 0) inDamage--;
                return __exception;
            }
        }

        /// <summary>
        /// a death from damage, while a totem is held, uses up the totem
        /// instead of killing the player.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), "Kill")]
        private static class KillPatch
        {
            /// <summary>
            /// This runs near the start of the Kill prefixes, so the save is decided before most
            /// other patches see the death.
            /// </summary>
            [HarmonyPriority(Priority.First + 1)]
            private static bool Prefix(ENT_Player __instance, string type)
            {
                try
                {
                    // Only deaths that happen inside a Damage call are caught; a Kill from
                    // anywhere else goes ahead.
                    if (__instance != ENT_Player.playerObject || __instance.dead
                        || inDamage <= 0)
                        return true;
                    if (__instance.GetGodMode()) return true;
                    var gm = CL_GameManager.gMan;
                    if (gm != null && gm.IsReviving()) return true;
                    int i = HeldSlot();
                    if (i < 0) return true;
                    var totem = MinerInv.Slots[i][0];
                    // The totem is taken out of the inventory and synced before the save effects
                    // play, so a second lethal hit cannot use the same totem.
                    MinerInv.Slots[i].Remove(totem);
                    MinerInv.Discard(totem);
                    MinerInv.Sync();
                    savedNow = true;
                    Saved(__instance, type);
                    return false;  // the death never happens
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[totem] saving: {e.Message}");
                    // If the save itself fails, the death goes ahead rather than leaving the
                    // player in an unknown state.
                    return true;
                }
            }
        }
    }
}
