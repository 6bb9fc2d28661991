/*
 * Registers a guide book item as a copy of the hammer. The hammer's renderers and colliders give
 * way to a voxel body built from the book's art, a box collider and, when MCItems supplies one, a
 * hand of its own. Register stores the finished item in Obj, which Grant needs before it can give
 * the book. Register also starts a coroutine that fills Turn with page-turn sounds, and Turn stays
 * empty until that finishes. WoodPart, StonePart and WoodOrder sort block ids into the wood and
 * stone pieces listed in WoodParts and StoneParts.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // The guide book: a copy of the hammer carrying the book's art, given to the player
    // by Grant.
    internal static class GuideBook
    {
        internal const string Prefab = "Item_GuideBook";
        internal const string HeldId = "guide:book";
        internal const string Id = "guide_book";
        internal const string Title = "Survival Guide";

        /// <summary>
        /// Set only by Register; Grant does nothing while it is null.
        /// </summary>
        internal static Item_Object Obj;
        private static Texture2D flat;
        private static Texture2D icon;
        /// <summary>
        /// Starts as an empty array, so readers get no clips rather than null before LoadTurns
        /// finishes or when no sound loads.
        /// </summary>
        internal static AudioClip[] Turn = new AudioClip[0];

        // The wood pieces, in order.
        internal static readonly string[] WoodParts = new[]
        {
            "planks", "stairs", "slab", "fence", "fence_gate", "door", "trapdoor", "sign",
        };

        // The stone pieces, in order.
        internal static readonly string[] StoneParts = new[]
        {
            "stonecutter", "bricks", "tiles", "polished", "chiseled", "mossy", "stairs", "slab", "wall",
        };

        // The wood piece of an id <wood>_<piece>, null otherwise.
        internal static string WoodPart(string id)
        {
            if (id == null)
            {
                return null;
            }
            // With a wood named oak, "oak_stairs" gives "stairs" and "oak_log" gives null, since
            // log is not in WoodParts. The first wood that both prefixes the id and leaves a
            // listed piece wins.
            foreach (string wood in DungeonWorld.Woods)
            {
                if (id.StartsWith(wood + "_"))
                {
                    string piece = id.Substring(wood.Length + 1);
                    if (System.Array.IndexOf(WoodParts, piece) >= 0)
                    {
                        return piece;
                    }
                }
            }
            return null;
        }

        // The stone piece of a kept, non-wood id (or the stonecutter itself), null otherwise.
        internal static string StonePart(string id)
        {
            // Checked before the keep test, so the stonecutter counts even without a kept
            // definition.
            if (id == "stonecutter")
            {
                return id;
            }
            // The id needs an MCData definition with keep set. Wood pieces are excluded, so
            // "oak_stairs" never counts as stone stairs.
            if (id == null || MCData.Def(id)?.keep != true || WoodPart(id) != null)
            {
                return null;
            }
            // Check order settles overlaps: the stairs, slab and wall suffixes first, then the
            // prefixes, then bricks and tiles. So "polished_granite_stairs" gives "stairs" and
            // "mossy_stone_bricks" gives "mossy".
            if (id.EndsWith("_stairs")) return "stairs";
            if (id.EndsWith("_slab")) return "slab";
            if (id.EndsWith("_wall")) return "wall";
            foreach (string p in new[] { "polished", "chiseled", "mossy" })
            {
                if (id.StartsWith(p + "_")) return p;
            }
            if (id.EndsWith("_bricks")) return "bricks";
            if (id.EndsWith("_tiles")) return "tiles";
            return null;
        }

        /// <summary>
        /// Uses the index of the id's wood in DungeonWorld.Woods, so wood pieces sort in that
        /// order; ids of no wood get 99 and sort after them. Expects a non-null id.
        /// </summary>
        internal static int WoodOrder(string id)
        {
            for (int i = 0; i < DungeonWorld.Woods.Length; i++)
            {
                if (id.StartsWith(DungeonWorld.Woods[i] + "_")) return i;
            }
            return 99;
        }

        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", Id);

        // The book's art, loaded once from written_book.png.
        private static Texture2D Flat => flat != null ? flat
            : flat = MinerPickaxe.Load(Path.Combine(Dir, "written_book.png"));

        // The item's 2D icon, icons/Item_GuideBook.png.
        internal static Texture2D Icon => icon != null ? icon
            : icon = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", "Item_GuideBook.png"));

        /// <summary>
        /// Each call makes a new object with a half-scale voxel mesh of the book art.
        /// </summary>
        private static GameObject Body()
        {
            GameObject go = new GameObject("GuideBookBody");
            go.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Flat, 0);
            go.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Flat, false);
            go.transform.localScale = Vector3.one * 0.5f;
            return go;
        }

        // A copy of the hammer with the book's art: its own body and collider, and a hand
        // from MCItems.BuddyHandFor.
        internal static void Register(
            List<CL_AssetManager.WKDatabaseHolder> holders,
            CL_AssetManager.WKDatabaseHolder target,
            Transform container)
        {
            GameObject srcHam = MinerPickaxe.FindItem(holders, "Item_Hammer");
            // Flat loads on first use. A failed load leaves it null, so the next access tries
            // again, and here it stops registration.
            if (srcHam == null || Flat == null)
            {
                return;
            }
            // Stores the Body method rather than one built body, so further bodies can be made
            // from it.
            MCItems.CustomBodies[HeldId] = Body;
            GameObject goBook = Object.Instantiate(srcHam, container);
            goBook.name = Prefab;
            Item_Object itObj = goBook.GetComponent<Item_Object>();
            Item item = itObj.itemData;
            item.prefabName = Prefab;
            item.itemAsset = itObj;
            item.allowCosmetics = false;
            item.itemName = Title;
            item.itemTags = new List<string> { "guidebook" };
            item.data = new List<string>();
            item.upDirection = Vector3.forward;
            if (Icon != null)
            {
                item.normalSprite = Sprite.Create(
                    Icon, new Rect(0f, 0f, Icon.width, Icon.height),
                    new Vector2(0.5f, 0.5f), Icon.width * 4f);
            }
            // The hammer's renderers are disabled, not removed. Its colliders are destroyed
            // immediately, because Destroy would wait until the frame ends and they would linger
            // beside the new box collider.
            foreach (Renderer r in goBook.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            foreach (Collider c in goBook.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(c);
            }
            GameObject body = Body();
            body.transform.SetParent(goBook.transform, false);
            body.layer = goBook.layer;
            BoxCollider col = goBook.AddComponent<BoxCollider>();
            col.size = new Vector3(0.5f, 0.5f, 0.125f);
            // When no hand comes back, the hammer's hand stays on the item.
            HandItem hand = MCItems.BuddyHandFor(HeldId, "GuideBook", container);
            if (hand != null)
            {
                item.handItemAsset = hand;
            }
            target.database.itemPrefabs.Add(goBook);
            target.RefreshDictionary();
            Obj = itObj;
            // Without a plugin instance no coroutine runs, and Turn stays empty.
            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(LoadTurns());
            }
            Plugin.Log.LogInfo("[guide] guide book registered");
        }

        // The page turn sounds, page_turn1-3.ogg in Dir.
        private static IEnumerator LoadTurns()
        {
            List<AudioClip> clips = new List<AudioClip>();
            for (int i = 1; i <= 3; i++)
            {
                string p = Path.Combine(Dir, $"page_turn{i}.ogg");
                // Missing files and failed requests are skipped, so Turn ends up with zero to
                // three clips in file order.
                if (!File.Exists(p))
                {
                    continue;
                }
                using (UnityEngine.Networking.UnityWebRequest r =
                    UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(
                        "file://" + p, AudioType.OGGVORBIS))
                {
                    yield return r.SendWebRequest();
                    if (r.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                    {
                        clips.Add(HnrClip.Named(r));
                    }
                }
            }
            // Turn is replaced only after all three files have been tried.
            Turn = clips.ToArray();
        }

        // Gives the player a guide book.
        internal static void Grant()
        {
            // Does nothing before Register has set Obj or while there is no inventory.
            if (Obj == null || Inventory.instance == null)
            {
                return;
            }
            // The player gets a clone of the registered item data, not the registered item itself.
            Inventory.instance.AddItemToInventoryScreen(
                new Vector3(0f, 0f, 1f), EnderChest.Bind(Obj.itemData.GetClone(null, false)), true, false, true);
            Plugin.Log.LogInfo("[guide] guide book given");
        }

        /// <summary>
        /// Matches by prefab name, so every copy made from Obj counts as a guide book.
        /// </summary>
        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;
    }
}
