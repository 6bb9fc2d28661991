using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using static CL_AssetManager;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    // Item_NetheriteUpgrade - a Smithing Template. In the world it's a normal item (cloned from Item_Hammer); held in
    // the buddy's hand it uses the body registered in MCItems.CustomBodies under the id "smith:template".
    //
    // Recipe (shaped 3x3): diamonds around the template and a netherrack, giving two templates. A Diamond tool upgraded
    // with it becomes the matching Netherite tool, keeping the Diamond tool's used durability and its enchants.
    static class SmithingTemplate
    {
        /// <summary>
        /// Is() matches on this prefab name, and the recipe refers to it with the "wk:" prefix.
        /// </summary>
        internal const string Prefab = "Item_NetheriteUpgrade";
        internal const string HeldId = "smith:template";                       // the item id of the held template - MCItems.CustomBodies is keyed on it
        internal const string Title = "Smithing Template";
        internal const string Table = "smithing_table";                        // the smithing table's id
        internal static Item_Object Obj;

        // The template's duplication recipe.
        internal static MCRecipe Recipe => new MCRecipe
        {
            id = "hnr_smithing_template",                                      // a unique recipe id
            shaped = true, w = 3, h = 3,
            result = "wk:" + Prefab, count = 2,                                // Smithing Template recipes go out two at a time
            // top row: diamond / template / diamond, then diamond / netherrack / diamond, then diamonds
            cells = new[] { "diamond", "wk:" + Prefab, "diamond",
                            "diamond", "netherrack", "diamond",
                            "diamond", "diamond", "diamond" },
        };

        static Texture2D flat, icon;

        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "smithing");          // 16x16 sprite lives here

        /// <summary>
        /// Loaded once and cached. A destroyed texture tests false, so it is loaded again.
        /// </summary>
        static Texture2D Flat => flat ? flat : (flat = MinerPickaxe.Load(Path.Combine(Dir, "template.png")));

        // The inventory icon
        internal static Texture2D Icon => icon ? icon : (icon = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", "Item_NetheriteUpgrade.png")));

        // The voxel body built from the flat sprite, at half scale
        static GameObject Body()
        {
            var obj = new GameObject("NetheriteUpgradeBody");
            obj.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Flat, 0);
            obj.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Flat);
            obj.transform.localScale = Vector3.one * 0.5f;
            return obj;
        }

        internal static void Register(List<WKDatabaseHolder> holders, WKDatabaseHolder target, Transform container)
        {
            var hammer = MinerPickaxe.FindItem(holders, "Item_Hammer");            // plain item: not a pickaxe -> no mining/bow scripts, no pickaxe animations
            // If the hammer or the sprite is missing, nothing is registered and Obj stays null.
            if (!hammer || !Flat) return;

            // The body is a factory, so each held template gets its own model.
            MCItems.CustomBodies[HeldId] = Body;                                   // held: this model instead of the shared icon pane

            var go = Object.Instantiate(hammer, container);
            go.name = Prefab;
            var it = go.GetComponent<Item_Object>();
            var data = it.itemData;
            data.prefabName = Prefab;
            data.itemAsset = it;
            data.allowCosmetics = false;
            data.itemName = Title;
            data.itemTags = new List<string> { "smithingtemplate" };
            data.data = new List<string>();
            data.upDirection = Vector3.forward;
            // Pixels per unit is four times the width, so the sprite is a quarter unit across. A
            // 16px icon gives 64 per unit.
            if (Icon) data.normalSprite = Sprite.Create(Icon, new Rect(0, 0, Icon.width, Icon.height), new Vector2(0.5f, 0.5f), Icon.width * 4f);

            // The item cloned from Item_Hammer carries its own colliders and hammer renderers - neither belongs on a
            // template, so they are switched off / removed and the voxel body takes their place.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // Colliders are removed immediately and before the BoxCollider below is added, so the
            // new collider is the only one left. The voxel body is attached after the renderer
            // loop, so its own renderer stays enabled.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            var model = Body(); model.transform.SetParent(go.transform, false); model.layer = go.layer;
            // The body is at half scale, so this box matches its 0.5 by 0.5 face, and 0.125 gives
            // it some thickness.
            var col = go.AddComponent<BoxCollider>(); col.size = new Vector3(0.5f, 0.5f, 0.125f);  // the pane, so it can still be picked up

            var hand = MCItems.BuddyHandFor(HeldId, "NetheriteUpgrade", container);  // what the ally's hand instantiates
            if (hand) data.handItemAsset = hand;

            target.database.itemPrefabs.Add(go);                                  // the world item prefab (PlayerInventory resolves prefab names from this)
            // Rebuilt after the Add so lookups by prefab name can find the template.
            target.RefreshDictionary();
            Obj = it;
            // Clips load asynchronously; until that finishes, sound is an empty array.
            if (Plugin.Instance) Plugin.Instance.StartCoroutine(LoadSound());
            Plugin.Log.LogInfo("[smith] netherite upgrade registered");
        }

        static AudioClip[] sound = new AudioClip[0];

        static IEnumerator LoadSound()    // smithing_table1-3.ogg from the smithing folder, whichever exist
        {
            var dir = Path.Combine(Plugin.AssetDir, "miner", "smithing");
            var clips = new List<AudioClip>();
            for (var i = 1; i <= 3; i++)
            {
                var path = Path.Combine(dir, "smithing_table" + i + ".ogg");
                // Missing files and failed requests are skipped, so any subset of the three clips
                // works, including none.
                if (!File.Exists(path)) continue;
                using (var r = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                {
                    yield return r.SendWebRequest();
                    if (r.result == UnityWebRequest.Result.Success) clips.Add(HnrClip.Named(r));
                }
            }
            sound = clips.ToArray();
        }

        internal static void PlaySound() => CommandBlock.Play2D(sound, 1, 1);

        internal static bool Is(Item it) => it?.prefabName == Prefab;

        // What a Diamond tool becomes: the Netherite tool of the same kind, or null
        internal static string UpgradeOf(Item it)
        {
            var id = MCItems.IdOf(it);
            // For example, "diamond_pickaxe" becomes "netherite_pickaxe". Any id without the
            // prefix is not upgradable.
            if (id == null || !id.StartsWith("diamond_")) return null;
            var result = "netherite_" + id.Substring("diamond_".Length);
            return MCItems.PrefabOf(result) ? result : null;                       // only ids whose prefab exists
        }

        internal static bool IsNetherite(Item it) => MCItems.IdOf(it) == "netherite_ingot";

        // The Diamond tool -> the Netherite tool, keeping the Diamond tool's enchants and its used durability
        internal static Item Upgrade(Item from)
        {
            var result = UpgradeOf(from);
            var to = result != null ? MCItems.Create(result) : null;
            // Null when the item is not a Diamond tool or the Netherite tool cannot be created,
            // and callers must handle that.
            if (to == null) return null;

            var old = MinerItems.Durability(from);                                 // the Diamond tool, whether it's a pickaxe or not
            var newMax = MinerItems.Durability(to);
            // If either tool has no durability, the new tool keeps the durability it was created
            // with.
            if (old != null && newMax != null)
            {
                // With a new cap of 2000, an old cap of 1500 and 1200 left, 300 uses are spent and
                // 1700 remain. This floors at 0 if more was spent than the new cap allows.
                var remaining = Mathf.Max(0f, newMax.Value.max - (old.Value.max - old.Value.left));  // the uses already spent, taken off the new tool's cap
                var upgradeTier = MinerPickaxe.TierOf(to);
                // Pickaxe tiers store uses through SetUses. Other tools keep it as an "mcdur"
                // string written with a dot decimal in every locale.
                if (upgradeTier != null) MinerPickaxe.SetUses(to, remaining, upgradeTier);
                else to.SetFirstDataStringsofType("mcdur", remaining.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            }
            Enchants.CopyTo(from, to);                                             // the enchants ride on the new tool too
            // a bound tool stays bound through the upgrade
            if (from.HasTag("hnr_bound")) EnderChest.Bind(to);
            return to;
        }
    }
}
