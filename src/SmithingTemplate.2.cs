/*
 * Adds a Netherite Upgrade smithing-template item and turns diamond gear into its netherite
 * counterpart. Register clones the hammer prefab, swaps its look for a voxel body built from the
 * template texture, adds it to the item database and starts loading the anvil sounds. UpgradeOf
 * picks the target id. Upgrade builds that item and carries over wear, enchantments and the bound
 * tag.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Rewired;
using CL_AssetManager;
using TMPro;
using static TMPro.TMP_Dropdown;

namespace HerobrineNotRemoved
{
    internal static class SmithingTemplate
    {
        internal const string Prefab = "Item_NetheriteUpgrade";
        internal const string HeldId = "smith:template";
        internal const string Title = "Netherite Upgrade";
        internal static Item_Object Obj;
        static Texture2D flat;
        static Texture2D icon;
        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "smithing");
        /// <summary>
        /// Lazily loads and caches the texture. A failed load leaves the field null, so each later
        /// access tries to load it again.
        /// </summary>
        static Texture2D Flat => flat != null ? flat : (flat = MinerPickaxe.Load(Path.Combine(Dir, "template.png")));
        internal static Texture2D Icon => icon != null ? icon : (icon = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", Prefab + ".png")));

        /// <summary>
        /// Builds a fresh voxel mesh object each call. Register attaches one, and CustomBodies
        /// keeps the method to build more.
        /// </summary>
        static GameObject Body()
        {
            var go = new GameObject("NetheriteUpgradeBody");
            go.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Flat, 0);
            go.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Flat, false);
            go.transform.localScale = Vector3.one * 0.5f;
            return go;
        }

        internal static void Register(List<WKDatabaseHolder> holders, WKDatabaseHolder target, Transform container)
        {
            var hammer = MinerPickaxe.FindItem(holders, "Item_Hammer");
            if (hammer == null || Flat == null) return; // without those there is nothing to hold

            MCItems.CustomBodies[HeldId] = Body;
            var go = UnityEngine.Object.Instantiate(hammer, container);
            go.name = Prefab;
            var io = go.GetComponent<Item_Object>();
            var item = io.itemData;
            item.prefabName = Prefab;
            item.itemAsset = io;
            item.allowCosmetics = false; // the in-bag model is ours
            item.itemName = Title;
            item.itemTags = new List<string> { "smithingtemplate" };
            item.data = new List<string>();
            item.upDirection = Vector3.forward;
            // Pixels per unit is four times the width, so the sprite is a quarter unit wide: a
            // 16-pixel icon gives 64 per unit.
            if (Icon != null)
                item.normalSprite = Sprite.Create(Icon, new Rect(0, 0, Icon.width, Icon.height),
                    new Vector2(.5f, .5f), Icon.width * 4f);

            // The cloned hammer's own renderers are hidden and its colliders destroyed at once.
            // That way only the voxel body shows, and the box collider added below is the only
            // one.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            var body = Body();
            // Passing false keeps the body's local half scale relative to the clone.
            body.transform.SetParent(go.transform, false);
            body.layer = go.layer;

            go.AddComponent<BoxCollider>().size = new Vector3(.5f, .5f, .125f);  // held size

            var hand = MCItems.BuddyHandFor(HeldId, "NetheriteUpgrade", container);
            if (hand != null) item.handItemAsset = hand;
            target.database.itemPrefabs.Add(go);
            // Rebuilds the lookup so the newly added prefab can be found.
            target.RefreshDictionary();
            Obj = io;
            // Sounds load asynchronously. Until the coroutine finishes, the clip array stays
            // empty.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSound());
            Plugin.Log.LogInfo("[smith] netherite upgrade registered");
        }

        // the anvil going to work: three takes of the forging clunk
        static AudioClip[] sound = new AudioClip[0];

        /// <summary>
        /// Tries smithing_table1 to 3.ogg in turn. Missing files and failed requests are skipped,
        /// so the array can end up with zero to three clips.
        /// </summary>
        static IEnumerator LoadSound()
        {
            var clips = new List<AudioClip>();
            for (int i = 1; i <= 3; i++)
            {
                string p = Path.Combine(Dir, "smithing_table" + i + ".ogg");
                if (!File.Exists(p)) continue;
                // The using declaration disposes each request at the end of its loop iteration.
                using var req = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS);
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                    clips.Add(HnrClip.Named(req));
            }
            // The field is assigned only once all requests are done, so readers never see a
            // half-filled list.
            sound = clips.ToArray();
        }

        internal static void PlaySound() => CommandBlock.Play2D(sound, 1f);

        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;

        // what the card makes of an item: the netherite that item becomes
        // (diamond pick -> netherite pick)
        internal static string UpgradeOf(Item it)
        {
            string id = MCItems.IdOf(it);
            // Only ids with the diamond_ prefix qualify. For example, diamond_pickaxe becomes
            // netherite_pickaxe, and the result is null when no such prefab exists.
            if (id == null || !id.StartsWith("diamond_")) return null;
            string target = "netherite_" + id.Substring("diamond_".Length);
            return MCItems.PrefabOf(target) != null ? target : null;
        }

        internal static bool IsNetherite(Item it) => MCItems.IdOf(it) == "netherite_ingot";

        // the upgrade itself: the same uses used of the total
        internal static Item Upgrade(Item from)
        {
            var target = UpgradeOf(from);
            var made = target != null ? MCItems.Create(target) : null;
            if (made == null) return null;
            var before = MinerItems.Durability(from);
            var after = MinerItems.Durability(made);
            if (before.HasValue && after.HasValue)
            {
                // The new value is the new maximum minus the wear already taken, clamped at zero.
                // For example, before max 100 and cur 60 means 40 worn; with a new max of 200,
                // this gives 160.
                float used = Mathf.Max(0, after.Value.max - (before.Value.max - before.Value.cur));
                var t = MinerPickaxe.TierOf(made);
                // Items without a tier store the value in the mcdur data string instead, with
                // invariant culture and up to three decimals.
                if (t != null) MinerPickaxe.SetUses(made, used, t);
                else made.SetFirstDataStringsofType("mcdur", used.ToString("0.###", CultureInfo.InvariantCulture));
            }
            // enchanted diamond gear comes out netherite, enchanted
            Enchants.CopyTo(from, made);
            // A bound source item keeps its ender-chest binding on the result.
            if (from.HasTag("hnr_bound")) EnderChest.Bind(made);
            return made;
        }
    }
}
