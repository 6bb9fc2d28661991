using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Oxide's paper, the item that goes with unlocking the copper character
    internal static class CuprumUnlock
    {
        internal const string Prefab = "Item_HNR_OxidePaper";
        internal const string Tag = "hnr_oxide_paper";
        internal const string LoreLine = "A great blacksmith could make this";

        internal static Item_Object Obj;
        /// <summary>
        /// Cached after the first successful load; a failed load is retried on the next access.
        /// </summary>
        private static Texture2D flat;

        internal static string Dir =>
            Path.Combine(HNRMenu.Dir, "characters", "cuprum", "unlock");

        // the flat picture, for the inventory and the item's body
        internal static Texture2D Icon =>
            flat != null ? flat : (flat = MinerPickaxe.Load(Path.Combine(Dir, "paper.png")));

        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;

        // only while the character is still locked
        internal static bool Locked
        {
            get
            {
                HNRCharacters.Character c = HNRCharacters.All.Find(x => x.id == "cuprum");
                // False when the character is not in the list, so no paper is given then.
                return c != null && !HNRCharacters.Unlocked(c);
            }
        }

        // a voxel mesh of the paper's picture, half a block in size
        private static GameObject Body()
        {
            var go = new GameObject("OxidePaperBody");
            go.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Icon, 0);
            go.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Icon, false);
            go.transform.localScale = Vector3.one * 0.5f;
            return go;
        }

        // builds the paper from a copy of the game's note and adds it to the item database
        internal static void Register(
            List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            GameObject note = MinerPickaxe.FindItem(holders, "Item_Note_01");
            Texture2D handPic = MinerPickaxe.Load(Path.Combine(Dir, "paper_hand.png"));
            // With nothing registered, Obj stays null and both Grant and the command do nothing.
            if (note == null || handPic == null || Icon == null)
            {
                Plugin.Log.LogWarning($"[cuprum] no paper: note {note != null}, its picture {handPic != null}");
                return;
            }

            GameObject go = UnityEngine.Object.Instantiate(note, container);
            go.name = Prefab;
            Item_Object obj = go.GetComponent<Item_Object>();
            Item data = obj.itemData;
            data.prefabName = Prefab;
            data.itemAsset = obj;
            data.allowCosmetics = false;
            data.itemName = "Paper";
            // Replaces the note's tags rather than adding to them.
            data.itemTags = new List<string> { Tag };
            data.data = new List<string> { "text: " };
            data.dataModules?.RemoveAll(m => m is Item_Data_Text); // the note's own, left over from the clone
            // Pixels per unit of four times the width make the sprite a quarter unit wide, e.g. 16
            // px at 64 per unit.
            data.normalSprite = Sprite.Create(
                Icon, new Rect(0, 0, Icon.width, Icon.height), new Vector2(0.5f, 0.5f), Icon.width * 4f);

            // the note's own renderers and colliders give way to the paper's voxel body
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(col);
            GameObject book = Body();
            book.transform.SetParent(go.transform, false);
            // Same layer as the item, so the body is drawn and picked like it.
            book.layer = go.layer;
            // Matches the half-block body, with a thin depth.
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.125f);

            // the handheld: the note's own, showing the paper's picture
            var note3d = data.handItemAsset as HandItem_Note;
            if (note3d != null)
            {
                // Cloned so the game's note keeps its own picture.
                GameObject hgo = UnityEngine.Object.Instantiate(note3d.gameObject, container);
                hgo.name = "Item_Hands_OxidePaper";
                HandItem_Note h = hgo.GetComponent<HandItem_Note>();
                h.noteObject.sprite = Sprite.Create(
                    handPic, new Rect(0, 0, handPic.width, handPic.height), new Vector2(0.5f, 0.5f), 100f);
                h.noteObject.sprite.name = "Note_OxidePaper";
                if (h.text != null) h.text.text = ""; // no text over the picture
                data.handItemAsset = h;
            }

            target.database.itemPrefabs.Add(go);
            // Rebuilds the lookup so the new prefab can be found by name.
            target.RefreshDictionary();
            Obj = obj;
            CuprumForge.LoadSounds();
            Plugin.Log.LogInfo("[cuprum] Oxide's paper registered");
        }

        // gives the paper while the character is still locked
        internal static void Grant()
        {
            // Unlike the console command, giving is refused once the character is unlocked.
            if (Obj == null || Inventory.instance == null || !Locked) return;
            Inventory.instance.AddItemToInventoryScreen(
                new Vector3(0, 0, 1), EnderChest.Bind(Obj.itemData.GetClone()), true, false, true);
            Plugin.Log.LogInfo("[cuprum] Oxide's paper given");
        }

        // the paper's lore line comes first
        internal static List<(string, Color)> WithLore(Item it, List<(string, Color)> lore)
        {
            if (!Is(it)) return lore;
            // A null list becomes a new one holding just the lore line.
            lore ??= new List<(string, Color)>();
            lore.Insert(0, (LoreLine, MCAssets.Argb(0xFFAA00AAu)));
            return lore;
        }

        // console command that hands out the paper
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Commands
        {
            private static void Postfix()
            {
                try
                {
                    // Unlike Grant, this gives the paper whether or not the character is locked.
                    CommandConsole.AddCommand("hnr-paper", args =>
                    {
                        if (Obj == null || Inventory.instance == null) return;
                        Inventory.instance.AddItemToInventoryScreen(
                            new Vector3(0, 0, 1), EnderChest.Bind(Obj.itemData.GetClone()), true, false, true);
                        CommandConsole.Log("Oxide's paper given");
                    }, true);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[cuprum] command: " + e.Message); }
            }
        }
    }
}
