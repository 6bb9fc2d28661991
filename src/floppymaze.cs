/*
 * Adds a custom floppy disk to the game and gives it behaviour inside the in-game computer.
 * Register copies the stock floppy into the item database and sets Obj, which every later step
 * needs; LookOver then places one copy in a single level unless one is already there or being
 * carried. When the disk is loaded in a computer, the contents patch builds a desktop folder
 * holding a help file and a program file. Reading the help file shows an image in place of its
 * text, and opening the program shows an error box that grants an achievement and, once closed,
 * flashes a face with a sound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace HerobrineNotRemoved;

internal static class FloppyMaze
{
    internal const string Prefab = "Item_HNR_FloppyMaze";
    internal const string Title = "Fllllllllop hy";
    internal const string DiskName = "DUNGEON_STEVE";
    internal const string HelpName = "help.txt";
    internal const string BasName = "maze.bas";

    /// <summary>
    /// The two files' contents. Ours matches on these as well as on the file name, so only files
    /// made by the contents patch count as the disk's.
    /// </summary>
    private const string HelpData = "\u200B\u200B";
    private const string BasData = "\u200B\u200B\u200B";
    /// <summary>
    /// Game flag that keeps the face to a single showing across sessions.
    /// </summary>
    private const string ScareFlag = "hnr-maze-bas-scare";

    /// <summary>
    /// Folder holding sheet.png, hand.png, help.png and scare_face.png.
    /// </summary>
    static string Dir => Path.Combine(Maze.Dir, "floppy");

    internal static Item_Object Obj;

    /// <summary>
    /// True once maze_read is held and either no character with id "thing" exists or that character
    /// is still locked; the is-not pattern is true when Find returns null.
    /// </summary>
    internal static bool MazeOpen =>
        Achievements.Has("maze_read") &&
        (HNRCharacters.All.Find(c => c.id == "thing") is not { } t || !HNRCharacters.Unlocked(t));

    // the safe area before the nest, where the disk is laid
    private const string Level = "Campaign_Interlude_Abyss_To_Nest_01_SafeArea";
    /// <summary>
    /// Given in the level's local space; LookOver turns it into a world position.
    /// </summary>
    private static readonly Vector3 Point = new(-23.208f, 0.0f, -39.569f);
    private const float Yaw = -21.5470009f;

    private static Texture2D helpTex;
    private static AudioClip scareClip;
    /// <summary>
    /// Any exception is logged and swallowed, so a failed registration only leaves the disk out of
    /// the game.
    /// </summary>
    internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
        CL_AssetManager.WKDatabaseHolder target, Transform container)
    {
        try
        {
            // Obj is set only after the prefab is in the database, so a throw leaves it null.
            Obj = CloneFloppy(holders, target, container, Prefab, Title, DiskName, Dir, "floppymaze");
            if (Obj == null) return;
            // the jumpscare
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(LoadScareSound());
            Plugin.Log.LogInfo("[floppymaze] registered");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[floppymaze] register: " + e);
        }
    }

    /// <summary>
    /// A copy of the game's own floppy as a disk of the mod's (this one, and the Trolly disk): its
    /// prefab and item names, the disk name its folder shows in a computer, and its sheet.png and
    /// hand.png from dir; added to the item database. Null, with a warning under tag, when the
    /// floppy or a picture is missing.
    /// </summary>
    internal static Item_Object CloneFloppy(List<CL_AssetManager.WKDatabaseHolder> holders,
        CL_AssetManager.WKDatabaseHolder target, Transform container,
        string prefab, string title, string diskName, string dir, string tag)
    {
        {
            // The game's tier-one floppy is the template; all three assets must exist or nothing
            // is registered.
            GameObject src = MinerPickaxe.FindItem(holders, "Item_Floppy_T1");
            Texture2D front = MinerPickaxe.Load(Path.Combine(dir, "sheet.png"));
            Texture2D hand = MinerPickaxe.Load(Path.Combine(dir, "hand.png"));
            if (src == null || front == null || hand == null)
            {
                Plugin.Log.LogWarning("[" + tag + "] no floppy to make it from, or its textures missing");
                return null;
            }
            // a copy of the game's own floppy
            GameObject go = UnityEngine.Object.Instantiate(src, container);
            go.name = prefab;
            var obj = go.GetComponent<Item_Object>();
            Item it = obj.itemData;
            it.prefabName = prefab;
            it.itemAsset = obj;
            it.itemName = title;
            // the floppy has to be a disk: loaded in a computer, it gives up
            // its files to Initialize -> CreateDiskContents
            it.itemTags = new List<string> { "disk" };
            // These are the entries a disk item carries: the folder name shown in a computer and a
            // capacity of one.
            it.data = new List<string> { $"name:{diskName}", "capacity:1" };

            // the floppy's sheet texture swapped for its own
            foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] mats = mr.sharedMaterials;
                // Only materials whose main texture is named Item_Floppy_Sheet are swapped, and
                // each is swapped for a new copy, so the game's own floppy keeps its sheet.
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && mats[i].HasProperty("_MainTex") &&
                        mats[i].mainTexture != null && mats[i].mainTexture.name == "Item_Floppy_Sheet")
                        mats[i] = new Material(mats[i])
                        {
                            name = "MAT_" + prefab.Replace("Item_", ""),
                            mainTexture = front,
                        };
                // The array is written back because editing the array read from sharedMaterials
                // does not change the renderer.
                mr.sharedMaterials = mats;
            }

            // held, it keeps its own look in the hand too
            HandItem hi = it.handItemAsset;
            if (hi != null)
            {
                // The hand prefab is cloned rather than edited, so the stock floppy still shows
                // its own sprite when held.
                GameObject hgo = UnityEngine.Object.Instantiate(hi.gameObject, container);
                hgo.name = "Item_Hands_" + prefab.Replace("Item_", "");
                foreach (SpriteRenderer sr in hgo.GetComponentsInChildren<SpriteRenderer>(true))
                    if (sr.name == "Item_Floppy" && sr.sprite != null)
                    {
                        Sprite s = sr.sprite;
                        // The old pivot is turned into a fraction of its rect so the new sprite
                        // sits the same way: a pivot of (16, 8) in a 32 by 32 rect gives (0.5,
                        // 0.25), applied to the whole hand picture.
                        Sprite ns = Sprite.Create(hand, new Rect(0.0f, 0.0f, hand.width, hand.height),
                            new Vector2(s.pivot.x / s.rect.width, s.pivot.y / s.rect.height), s.pixelsPerUnit);
                        ns.name = hgo.name;
                        sr.sprite = ns;
                    }
                it.handItemAsset = hgo.GetComponent<HandItem>();
            }

            // The prefab is added, then the holder's dictionary is refreshed, before the item is
            // handed back.
            target.database.itemPrefabs.Add(go);
            target.RefreshDictionary();
            return obj;
        }
    }

    /// <summary>
    /// Matches by prefab name, so every copy of the disk counts, including ones restored from a
    /// save; a null item is not ours.
    /// </summary>
    internal static bool Is(Item it) => it is not null && it.prefabName == Prefab;

    internal static void LookOver(Transform level)
    {
        try
        {
            if (Obj == null || !HnrMachines.Run || level == null) return;
            // Instantiated levels carry a "(Clone)" suffix, which is removed before the name is
            // compared with Level.
            if ((level.name ?? "").Replace("(Clone)", "").Trim() != Level) return;
            // none laid while one is carried, or while the one kept by the save lies here again
            bool kept = level.GetComponentsInChildren<Item_Object>(true).Any(o => Is(o.itemData));
            if (kept || Carried())
            {
                Plugin.Log.LogInfo(kept ? "[floppymaze] kept in the level: none laid" : "[floppymaze] carried: none laid");
                return;
            }
            // The point is raised 0.04 units along the level's up axis.
            Vector3 pos = level.TransformPoint(Point) + level.up * 0.04f;
            Item_Object go = UnityEngine.Object.Instantiate(Obj, pos,
                level.rotation * Quaternion.Euler(0f, Yaw, 0f), level);
            go.gameObject.SetActive(true);
            // The placed copy's item is pointed back at the registered prefab.
            go.itemData.itemAsset = Obj;
            Plugin.Log.LogInfo($"[floppymaze] laid at {pos}");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[floppymaze] look over: " + e.Message); }
    }

    /// <summary>
    /// Looks through every place the player could hold the disk and stops at the first hit. Any
    /// exception counts as not carried, which lets LookOver place a disk.
    /// </summary>
    static bool Carried()
    {
        try
        {
            if (RespawnAnchor.Carrying(Is)) return true;
            // The miner inventory is rebuilt first, so the slots, carried list and hands read
            // below are up to date.
            MinerInv.Rebuild();
            foreach (List<Item> slot in MinerInv.Slots)
                if (slot != null && slot.Exists(Is)) return true;
            if (MinerInv.Carried.Exists(Is)) return true;
            Inventory inv = Inventory.instance;
            if (inv != null && inv.bagItems != null && inv.bagItems.Exists(Is)) return true;
            for (int i = 0; i < MinerInv.HandCount(); i++)
                if (Is(MinerInv.HandItem(i))) return true;
            return false;
        }
        catch { return false; }
    }

    // in a computer's file system it behaves the way a disk of the game's
    // own does - its files show up on the desktop when it is loaded
    static readonly AccessTools.FieldRef<OS_Manager.DiskController, OS_Manager> DiskOs =
        AccessTools.FieldRefAccess<OS_Manager.DiskController, OS_Manager>("os");
    /// <summary>
    /// Disks already given a folder; the prefix adds ours here and skips any disk already listed.
    /// </summary>
    static readonly AccessTools.FieldRef<OS_Manager.DiskController, List<Item>> Loaded =
        AccessTools.FieldRefAccess<OS_Manager.DiskController, List<Item>>("loadedDisks");
    /// <summary>
    /// Folders made for loaded disks; ours is added so it is kept with the game's own disk folders.
    /// </summary>
    static readonly AccessTools.FieldRef<OS_Manager.DiskController, List<OS_File>> Folders =
        AccessTools.FieldRefAccess<OS_Manager.DiskController, List<OS_File>>("diskFolders");

    [HarmonyPatch(typeof(OS_Manager.DiskController), nameof(OS_Manager.DiskController.CreateDiskContents))]
    static class ContentsPatch
    {
        /// <summary>
        /// Runs before the game builds its disk contents and handles only this disk.
        /// </summary>
        static void Prefix(OS_Manager.DiskController __instance)
        {
            try
            {
                List<Item> disks = __instance.disks;
                List<Item> loaded = Loaded(__instance);
                if (disks == null || loaded == null) return;
                OS_Filesystem fs = DiskOs(__instance)?.GetFilesystem();
                OS_Filesystem.FileInfoDefault Kind(OS_Filesystem.FileInfo.fileType t) =>
                    fs.defaultFiletypes?.Find(d => d?.info != null && d.info.type == t);
                if (fs?.desktop == null) return;
                for (int i = 0; i < disks.Count; i++)
                {
                    Item it = disks[i];
                    // A disk already in loaded gets no second folder when this runs again.
                    if (!Is(it) || loaded.Contains(it)) continue;
                    OS_Filesystem.FileInfoDefault text = Kind(OS_Filesystem.FileInfo.fileType.TEXT_FILE);
                    // the program file takes the first of these kinds the computer has, else the text kind
                    OS_Filesystem.FileInfoDefault any = Kind(OS_Filesystem.FileInfo.fileType.TXT) ??
                        Kind(OS_Filesystem.FileInfo.fileType.BIN) ?? text;
                    // Without a text kind the disk is skipped but not marked loaded, so a later
                    // call tries again.
                    if (text == null)
                    {
                        Plugin.Log.LogWarning("[floppymaze] no text kind among the computer's: " +
                            string.Join(", ", fs.defaultFiletypes?.Select(d => d?.name + "=" + d?.info?.type) ?? Array.Empty<string>()));
                        continue;
                    }
                    loaded.Add(it);
                    // Folders step 50 units down the left edge and wrap every six: i = 0 gives y =
                    // -100, i = 3 gives -250, i = 4 gives 300 mod 300 = 0.
                    var pos = new Vector2(-60.0f, -Mathf.Repeat(50 * (i + 2), 300.0f));
                    OS_File folder = fs.desktop.NewFolder(pos, DiskName, fs.GetIcon("disk"));
                    folder.fileInfo.children ??= new List<OS_Filesystem.FileInfo>();
                    // The two files are built from copies of the computer's default file kinds,
                    // then given this disk's names, contents and positions inside the folder.
                    OS_Filesystem.FileInfo h = text.info.GetCopy();
                    h.name = HelpName;
                    h.data = HelpData;
                    h.position = new Vector2(-70.0f, -25.0f);
                    OS_Filesystem.FileInfo b = any.info.GetCopy();
                    b.name = BasName;
                    b.data = BasData;
                    b.position = new Vector2(-140.0f, -25.0f);
                    folder.fileInfo.children.Add(h);
                    folder.fileInfo.children.Add(b);
                    Folders(__instance)?.Add(folder);
                    Plugin.Log.LogInfo($"[floppymaze] in a computer: {h.name} ({text.name}), {b.name} ({any.name})");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[floppymaze] its contents: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(App_DocumentReader), "Start")]
    static class ReadPatch
    {
        /// <summary>
        /// Acts only on a window whose file matches the help file's name and contents; any other
        /// document opens unchanged.
        /// </summary>
        static void Postfix(App_DocumentReader __instance)
        {
            try
            {
                if (!Ours(__instance.GetComponent<OS_Window>()?.file?.fileInfo, HelpName, HelpData)) return;
                // If loading fails, helpTex stays null and the load is tried again the next time
                // the file is opened.
                helpTex ??= MinerPickaxe.Load(Path.Combine(Dir, "help.png"));
                // the biggest text box in the window
                TMP_Text box = __instance.GetComponentsInChildren<TMP_Text>(true)
                    .OrderByDescending(t => t.rectTransform.rect.width * t.rectTransform.rect.height)
                    .FirstOrDefault();
                if (box == null || helpTex == null) return;
                // the text cleared, the help image shown in its place
                box.text = "";
                // the box keeps its own size: the image rides in where the text is
                var go = new GameObject("HNR_HelpWords", typeof(RectTransform));
                RectTransform rt = (RectTransform)go.transform;
                rt.SetParent(box.rectTransform, false);
                // pinned to the top of the box, full width, its height from the image's aspect
                rt.anchorMin = new Vector2(0.0f, 1.0f);
                rt.anchorMax = new Vector2(1.0f, 1.0f);
                rt.pivot = new Vector2(0.0f, 1.0f);
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                float w = Mathf.Max(1.0f, box.rectTransform.rect.width);
                // With the anchors stretched across the box, a zero width delta means full width,
                // and the height keeps the image's aspect: a 400-wide box and an 800 by 600 image
                // give a height of 300.
                rt.sizeDelta = new Vector2(0.0f, w * helpTex.height / helpTex.width);
                var img = go.AddComponent<RawImage>();
                img.texture = helpTex;
                // Tinted with the text colour so the image matches the computer's palette.
                img.color = box.color;
                img.raycastTarget = false;
                Plugin.Log.LogInfo("[floppymaze] help.txt read");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[floppymaze] help.txt: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(OS_File), nameof(OS_File.OpenFile))]
    static class OpenPatch
    {
        /// <summary>
        /// Returning false skips the game's OpenFile for maze.bas; every other file returns true
        /// and opens as usual.
        /// </summary>
        static bool Prefix(OS_File __instance)
        {
            try
            {
                if (!Ours(__instance.fileInfo, BasName, BasData)) return true;
                OS_Manager os = OS_Manager.GetCurrentOS();
                // Without a message manager the file still does not open, and nothing is shown.
                if (os?.messageManager == null) return false;
                if (!Achievements.Has("maze_read"))
                    Plugin.Log.LogInfo("[floppymaze] maze.bas opened: the MAZE had");
                // The grant is made on every open; the log line above appears only the first time.
                Achievements.Grant("maze_read", true);
                OS_Manager.soundPlayer?.PlaySound("os:error");
                var pk = new Message_Manager.Message_Packet
                {
                    type = "default",
                    closeText = "OK",
                    message = "<color=red>maze.bas could not be run.</color>\n" +
                              "?STACK OVERFLOW IN 10\n" +
                              "10 GOTO 10",
                    screenPos = Vector2.zero,
                    // the face comes once the message is closed
                    closeFunction = () => Scare(os),
                };
                os.messageManager.CreateMessage(pk);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[floppymaze] maze.bas: " + e.Message); }
            // Also reached after an exception, so maze.bas is never opened by the game.
            return false;
        }
    }

    /// <summary>
    /// Loaded once when Register runs. If the file is missing or the request fails, scareClip stays
    /// null and the face appears without sound.
    /// </summary>
    static IEnumerator LoadScareSound()
    {
        string p = Path.Combine(Maze.Dir, "thing", "jumpscare.wav");
        if (!File.Exists(p)) yield break;
        using UnityWebRequest w = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.WAV);
        yield return w.SendWebRequest();
        if (w.result == UnityWebRequest.Result.Success)
            scareClip = HnrClip.Named(w);
    }

    static Texture2D scareTex;
    private const float ScareFor = 0.25f;

    static void Scare(OS_Manager os)
    {
        try
        {
            // once only: a game flag, not the per-level save
            if (CL_GameManager.HasActiveFlag(ScareFlag) ||
                os?.messageManager?.messageParent == null) return;
            // The flag is set before anything is drawn, so a failure below does not bring the face
            // back later.
            CL_GameManager.SetGameFlag(ScareFlag, true);
            scareTex ??= MinerPickaxe.Load(Path.Combine(Dir, "scare_face.png"));
            if (scareTex != null) scareTex.filterMode = FilterMode.Bilinear;
            // Falls back to the canvas above the message parent, and then to the message parent
            // itself.
            Canvas cv = os.canvas != null ? os.canvas : os.messageManager.messageParent.GetComponentInParent<Canvas>();
            Transform root = cv != null ? cv.rootCanvas.transform : os.messageManager.messageParent;
            // the face in the most used text colour
            Color ink = Ink(root);
            // laid over the computer's canvas, topmost among its siblings
            var go = new GameObject("HNR_ThingOnScreen", typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(root, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // As the last sibling it draws over everything else on that canvas.
            rt.SetAsLastSibling();
            // a black backdrop behind the face
            go.AddComponent<Image>().color = Color.black;
            if (scareTex != null)
            {
                var f = new GameObject("Face", typeof(RectTransform));
                RectTransform fr = (RectTransform)f.transform;
                fr.SetParent(rt, false);
                fr.anchorMin = Vector2.zero;
                fr.anchorMax = Vector2.one;
                fr.offsetMin = fr.offsetMax = Vector2.zero;
                RawImage img = f.AddComponent<RawImage>();
                img.texture = scareTex;
                img.color = ink;
                img.raycastTarget = false;
                // contain the whole face in the screen, never fill or cut it
                AspectRatioFitter ar = f.AddComponent<AspectRatioFitter>();
                ar.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                // The ratio is width over height: a 1024 by 512 face gives 2, fitted whole inside
                // the screen.
                ar.aspectRatio = (float)scareTex.width / scareTex.height;
            }

            // the scare sound, flat and not paused with the listener
            if (scareClip != null)
            {
                AudioSource a = go.AddComponent<AudioSource>();
                a.clip = scareClip;
                a.spatialBlend = 0.0f;
                // Starts at 0.9, the same level Unscare fades down from.
                a.volume = 0.9f;
                a.ignoreListenerPause = true;
                // through the game's own mixer
                if (AudioManager.instance != null) a.outputAudioMixerGroup = AudioManager.instance.gameMixer;
                a.Play();
            }
            Plugin.Log.LogInfo("[floppymaze] his face on the screen");
            // Without the plugin instance there is no fade; the object is destroyed after ScareFor
            // seconds.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(Unscare(go));
            else
                UnityEngine.Object.Destroy(go, ScareFor);
        }
        catch (Exception e) { Plugin.Log.LogWarning("[floppymaze] the face: " + e.Message); }
    }

    // the most common colour among the visible, non-empty text
    static Color Ink(Transform root)
    {
        // Counts the colours of active TMP texts that are mostly opaque and not empty; with none,
        // the result is white.
        var used = new Dictionary<Color32, int>();
        foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(false))
        {
            Color32 c = t.color;
            if (c.a < 128 || string.IsNullOrEmpty(t.text)) continue;
            // Alpha is forced to 255 so texts of the same colour and different opacity are counted
            // together.
            c.a = 255;
            used[c] = used.TryGetValue(c, out int v) ? v + 1 : 1;
        }
        return used.Count > 0 ? (Color)used.OrderByDescending(p => p.Value).First().Key : Color.white;
    }

    // the face shown for a moment, then taken down
    static IEnumerator Unscare(GameObject go)
    {
        // Real time, so a paused or slowed game still takes the face down after 0.25 s.
        yield return new WaitForSecondsRealtime(ScareFor);
        // Returns early if the object was already destroyed, for example with its canvas.
        if (go == null) yield break;
        AudioSource src = go.GetComponent<AudioSource>();
        // the face goes at once, the sound fades out so it does not click
        foreach (Graphic m in go.GetComponentsInChildren<Graphic>(true)) m.enabled = false;
        // Linear fade over 0.06 s of unscaled time: at 0.03 s the volume is 0.45; with no
        // AudioSource the loop is skipped.
        for (float f = 0.0f; src != null && f < 0.06f; f += Time.unscaledDeltaTime)
        {
            src.volume = 0.9f * (1.0f - f / 0.06f);
            yield return null;
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Both name and contents must match, so a file with the same name and other contents is left
    /// alone.
    /// </summary>
    static bool Ours(OS_Filesystem.FileInfo f, string name, string data) =>
        f != null && f.name == name && f.data == data;
}
