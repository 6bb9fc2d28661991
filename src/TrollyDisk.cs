/*
 * Adds a floppy item cloned from the game's floppy. Its disk shows one marked file on an in-game
 * computer, and opening that file adds the computer's key to a set and puts a TrolledPC component
 * on it. The set is reloaded whenever the run id changes and saved both to a game flag and to a
 * run-stamped text file, so the Start postfix shuts a computer down again when it starts later in
 * the same run. Frames builds the covering animation from a sprite sheet and its JSON, which are
 * read once. It draws each frame in the text's most common color over the desktop's average color,
 * making one frame per game frame and caching the result per look. A console command clears the
 * set, toggles MotherGone, or gives the disk.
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

namespace HerobrineNotRemoved
{
    // The "Command Disk": a floppy whose one file, once opened, shuts down the computer
    // it was opened on for the rest of the run and covers its screen with an animation.
    internal static class TrollyDisk
    {
        /// <summary>
        /// Is compares an item's prefabName with this, so every item made from Obj is recognized by
        /// it.
        /// </summary>
        internal const string Prefab = "Item_HNR_TrollyDisk";
        internal const string Title = "Command Disk";
        internal const string DiskName = "HACK";
        internal const string FileName = "EzyCheatClient.trl";
        // Data no app recognizes, so the file is told apart from any other by it.
        private const string FileData = "\u200B\u200C\u200B";
        /// <summary>
        /// Key of the game flag whose data holds the shut-down computers' keys joined by '|'.
        /// </summary>
        private const string Flag = "hnr-trolled";

        internal static Item_Object Obj;                 // the item asset
        /// <summary>
        /// When RunId no longer equals this, Set drops its contents and reads both stores again.
        /// </summary>
        private static string setRun;                    // the run the set below is of
        internal static AudioClip Song;                  // the sound, its own .ogg beside the disk's files

        /// <summary>
        /// Read from trolled.json by JsonUtility. frames is the frame count, cols the columns of
        /// the sheet, w and h one frame's size in pixels, and seconds the time per frame.
        /// </summary>
        [Serializable]
        private class GifInfo
        {
            public int frames, cols, w, h;
            public float seconds;
        }
        private static GifInfo gif;
        private static Texture2D atlas;
        /// <summary>
        /// Set before loading, so a sheet that failed to load is never tried again.
        /// </summary>
        private static bool artTried;
        /// <summary>
        /// Computed once, then mapped into each picture size by Lines.
        /// </summary>
        private static int[] firstLines;   // the opaque pixels of the first frame, as indices within one frame

        internal static string Dir { get { return Path.Combine(HNRMenu.Dir, "trolly"); } }
        private static readonly HashSet<string> set = new HashSet<string>();
        private static string FilePath
        {
            // One file for all runs; each line starts with the run id it belongs to.
            get { return Path.Combine(Application.persistentDataPath, "hnr_trolled.txt"); }
        }

        // ----- the item, cloned from the floppy -----
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
                                      CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            try
            {
                Obj = FloppyMaze.CloneFloppy(holders, target, container,
                          Prefab, Title, DiskName, Dir, "trolly");
                // The song is loaded only when the clone succeeded; it is loaded as a coroutine on
                // the plugin's object.
                if (Obj == null) return;
                if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSong());
                Plugin.Log.LogInfo("[trolly] registered");
            }
            catch (Exception e) { Plugin.Log.LogError("[trolly] register: " + e); }
        }

        internal static bool Is(Item it)
        {
            return it != null && it.prefabName == Prefab;
        }

        // Whether the "popbob" character is unlocked.
        internal static bool BobKnown
        {
            get
            {
                HNRCharacters.Character c = HNRCharacters.All.Find(x => x.id == "popbob");
                return c != null && HNRCharacters.Unlocked(c);
            }
        }

        internal static Item Make()
        {
            if (Obj == null) return null;
            // The clone gets itemAsset set back to Obj.
            Item it = Obj.itemData.GetClone(null, false);
            it.itemAsset = Obj;
            return it;
        }

        internal static bool Caught(ENT_Player pl)
        {
            // True only in a HnrMachines run, after the end dimension has a root, and with the
            // player below VoidY.
            return HnrMachines.Run && pl != null && EndDimension.After && EndDimension.Root != null
                && pl.transform.position.y < EndDimension.VoidY;
        }

        // A computer's own ID when it has one, else its root's name and its rounded
        // position relative to that root.
        internal static string KeyOf(OS_Computer_Interface ci)
        {
            // A root "Lab(Clone)" with the computer at local (3.4, 0.6, -2.7) and no computerID
            // gives "Lab@3,1,-3". Two computers under equally named roots at the same rounded spot
            // share a key.
            if (!string.IsNullOrEmpty(ci.computerID)) return ci.computerID;
            Transform r = ci.transform.root;
            Vector3 l = r.InverseTransformPoint(ci.transform.position);
            return r.name.Replace("(Clone)", "").Trim() + "@"
                + Mathf.RoundToInt(l.x) + "," + Mathf.RoundToInt(l.y) + "," + Mathf.RoundToInt(l.z);
        }

        // The computers shut down this run, read from the game's flag and from our own file.
        private static HashSet<string> Set()
        {
            string run = HNRCharacters.RunId();
            // The set serves as a cache for one run; a different run id rebuilds it from both
            // stores.
            if (run != setRun)
            {
                setRun = run;
                // Cleared even for an empty run id, which leaves the set empty.
                set.Clear();
                if (!string.IsNullOrEmpty(run))
                {
                    try
                    {
                        string s = CL_GameManager.GetGameFlag(Flag)?.data;
                        if (!string.IsNullOrEmpty(s))
                            foreach (string k in s.Split('|')) if (k.Length > 0) set.Add(k);
                    }
                    catch { }
                    try
                    {
                        if (File.Exists(FilePath))
                            foreach (string line in File.ReadAllLines(FilePath))
                            {
                                // A line is "run key", split at the first space only, so a key may
                                // itself hold spaces. Lines of other runs are ignored, and the
                                // result is the union of flag and file.
                                int i = line.IndexOf(' ');
                                if (i > 0 && line.Substring(0, i) == run) set.Add(line.Substring(i + 1));
                            }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[trolly] reading: " + e.Message); }
                }
            }
            return set;
        }

        // Written both ways: the game's flag and our own run-stamped file.
        private static void Save()
        {
            try
            {
                // The flag is set true only while the set is nonempty, with every key joined by
                // '|'.
                CL_GameManager.SetGameFlag(Flag, set.Count > 0, string.Join("|", set.ToArray()), false, false);
            }
            catch { }
            // The whole file is rewritten with only this run's keys, so lines stamped with other
            // runs are not kept.
            try { File.WriteAllLines(FilePath, set.Select(k => setRun + " " + k)); }
            catch (Exception e) { Plugin.Log.LogWarning("[trolly] writing: " + e.Message); }
        }

        internal static bool Gone(OS_Computer_Interface ci)
        {
            // Always false outside a HnrMachines run, whatever the set holds.
            return ci != null && HnrMachines.Run && Set().Contains(KeyOf(ci));
        }

        internal static TrolledPC Apply(OS_Computer_Interface ci)
        {
            // Null when the component is already there, so a computer never gets a second one.
            // OpenPatch then skips assembling the picture.
            if (ci == null || ci.GetComponent<TrolledPC>() != null) return null;
            return ci.gameObject.AddComponent<TrolledPC>();
        }

        // The screen as it is; in linear color space a non-sRGB target is converted to gamma bytes.
        internal static Color32[] Shot(RenderTexture rt, out int w, out int h)
        {
            w = h = 0;
            // Returns null with zero sizes when there is no created texture; the active render
            // texture is put back in finally.
            if (rt == null || !rt.IsCreated()) return null;
            RenderTexture prev = RenderTexture.active;
            try
            {
                w = rt.width;
                h = rt.height;
                RenderTexture.active = rt;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
                Color32[] px = tex.GetPixels32();
                UnityEngine.Object.Destroy(tex);
                // ReadPixels from a non-sRGB target in linear space gives linear bytes. Each
                // channel is mapped through a 256-entry gamma table, and alpha is set to 255.
                if (QualitySettings.activeColorSpace == ColorSpace.Linear && !rt.sRGB)
                {
                    byte[] back = new byte[256];
                    for (int i = 0; i < 256; i++)
                        back[i] = (byte)Mathf.RoundToInt(Mathf.LinearToGammaSpace(i / 255f) * 255f);
                    for (int i = 0; i < px.Length; i++)
                    {
                        Color32 c = px[i];
                        px[i] = new Color32(back[c.r], back[c.g], back[c.b], 255);
                    }
                }
                Plugin.Log.LogInfo("[trolly] the screen as it was: " + w + "x" + h + ", " + rt.format
                    + ", sRGB " + rt.sRGB + ", space " + QualitySettings.activeColorSpace);
                return px;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[trolly] the screen as it was: " + e.Message); return null; }
            finally { RenderTexture.active = prev; }
        }

        // The sound, loaded from its .ogg file when there is one.
        private static IEnumerator LoadSong()
        {
            string path = Path.Combine(Dir, "trolled.ogg");
            // Without the file Song stays null.
            if (!File.Exists(path)) yield break;
            using (var w = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
            {
                yield return w.SendWebRequest();
                // Song is set only on a successful load.
                if (w.result == UnityWebRequest.Result.Success)
                    Song = HnrClip.Named(w);
            }
        }

        // ----- the animation sheet, loaded once -----
        internal static float FrameSeconds { get { return gif != null && gif.seconds > 0 ? gif.seconds : 0.08f; } }
        private static bool Art()
        {
            if (!artTried)
            {
                artTried = true;
                try
                {
                    gif = JsonUtility.FromJson<GifInfo>(File.ReadAllText(Path.Combine(Dir, "trolled.json")));
                    atlas = MinerPickaxe.Load(Path.Combine(Dir, "trolled.png"));
                }
                catch (Exception e) { Plugin.Log.LogWarning("[trolly] its gif: " + e.Message); }
            }
            // Later calls only recheck what was loaded. Both files and a positive frame count are
            // needed.
            return gif != null && atlas != null && gif.frames > 0;
        }

        // The size of a picture for a screen of this aspect and where a frame sits in it:
        // a tenth taller than a frame, at least half as wide as tall, the frame centered.
        internal static bool Layout(float aspect, out int w, out int h, out int ox, out int oy)
        {
            w = h = ox = oy = 0;
            if (!Art()) return false;
            // With a 100x80 frame and aspect 1.6: h = 88, w = max(100, round(140.8)) = 141, ox =
            // 20, oy = 4. An aspect of 0.3 counts as 0.5, giving w = max(100, 44) = 100 and ox =
            // 0.
            h = Mathf.RoundToInt(gif.h * 1.1f);
            w = Mathf.Max(gif.w, Mathf.RoundToInt(h * Mathf.Max(0.5f, aspect)));
            ox = (w - gif.w) / 2;
            oy = (h - gif.h) / 2;
            return true;
        }

        // The first frame's opaque pixels as indices into a picture this wide, with the
        // frame placed at ox, oy.
        internal static int[] Lines(int w, int ox, int oy)
        {
            if (!Art()) return new int[0];
            if (firstLines == null)
            {
                // The first frame is the top-left cell. Texture rows start at the bottom, so its
                // rows begin at atlas.height - gif.h. Alpha of 0.5 or more counts as opaque.
                Color[] c = atlas.GetPixels(0, atlas.height - gif.h, gif.w, gif.h);
                var raw = new List<int>();
                for (int i = 0; i < c.Length; i++) if (c[i].a >= 0.5f) raw.Add(i);
                firstLines = raw.ToArray();
            }
            var full = new int[firstLines.Length];
            for (int i = 0; i < full.Length; i++)
            {
                int f = firstLines[i];
                // Each index is split into a row f / gif.w and a column f % gif.w, then offset.
                // With gif.w = 100, f = 250 is row 2, column 50, which in the 141-wide picture
                // above (ox 20, oy 4) becomes 6 * 141 + 70 = 916.
                full[i] = (oy + f / gif.w) * w + (ox + f % gif.w);
            }
            return full;
        }

        // The desktop's average color, tinted, cached per sprite and tint.
        internal static Color32 Flat(Image desktop, int w, int h)
        {
            Sprite sp = desktop != null ? desktop.sprite : null;
            Color tint = desktop != null ? desktop.color : Color.black;
            // The key uses the sprite's instance id, or "-" for none, plus the RGBA tint. Under
            // paints every pixel alike, so pixel 0 is the color, rendered at least 8x8.
            string k = (sp != null ? sp.GetInstanceID().ToString() : "-")
                + "|" + ColorUtility.ToHtmlStringRGBA(tint);
            Color32 c;
            if (!flats.TryGetValue(k, out c))
                flats[k] = c = Under(sp, tint, Mathf.Max(8, w), Mathf.Max(8, h))[0];
            return c;
        }

        // Every frame of the sheet drawn in the ink color over the desktop's flat color,
        // at this screen's shape; cached, and handed over once all frames are made.
        internal static IEnumerator Frames(Image desktop, Color ink, float aspect, Action<Texture2D[]> done)
        {
            if (!Art()) yield break;
            Sprite sp = desktop != null ? desktop.sprite : null;
            Color tint = desktop != null ? desktop.color : Color.black;
            // The aspect is rounded to two places in the key, so 1.777 and 1.778 share one set of
            // frames.
            string k = (sp != null ? sp.GetInstanceID().ToString() : "-")
                + "|" + ColorUtility.ToHtmlStringRGB(tint)
                + "|" + ColorUtility.ToHtmlStringRGB(ink) + "|" + aspect.ToString("0.00");
            Texture2D[] had;
            if (looks.TryGetValue(k, out had))
            {
                // Already being made for another computer: waited for, then shared.
                while (had[had.Length - 1] == null) yield return null;
                done(had);
                yield break;
            }
            var made = new Texture2D[gif.frames];
            looks[k] = made;
            int w, h, ox, oy;
            // The picture size and frame offset come from Layout, the same numbers Lines uses for
            // this aspect.
            Layout(aspect, out w, out h, out ox, out oy);
            Color32[] under = Under(sp, tint, w, h);
            Color32[] src = atlas.GetPixels32();
            int aw = atlas.width, ah = atlas.height;
            Color32 hi = (Color32)ink;
            var px = new Color32[w * h];
            for (int f = 0; f < gif.frames; f++)
            {
                // Cells run left to right, then top to bottom. With cols 4, frame 5 is row 1,
                // column 1: tx = gif.w, and ty = ah - 2 * gif.h is that cell's bottom row.
                int row = f / gif.cols, col = f % gif.cols;
                int tx = col * gif.w, ty = ah - (row + 1) * gif.h;
                // Each frame starts from a fresh copy of the flat background.
                Array.Copy(under, px, px.Length);
                for (int y = 0; y < gif.h; y++)
                {
                    // s walks the source cell row by row; d is the same row in the picture,
                    // shifted by ox and oy.
                    int s = (ty + y) * aw + tx, d = (oy + y) * w + ox;
                    for (int i = 0; i < gif.w; i++)
                    {
                        byte a = src[s + i].a;
                        if (a == 0) continue;   // transparent: the background stays
                        Color32 b = px[d + i];
                        // Integer blend by the sheet's alpha: ink red 255 at alpha 128 over
                        // background red 0 gives 255 * 128 / 255 = 128.
                        int al = a, na = 255 - a;
                        px[d + i] = new Color32((byte)((hi.r * al + b.r * na) / 255),
                                                (byte)((hi.g * al + b.g * na) / 255),
                                                (byte)((hi.b * al + b.b * na) / 255), 255);
                    }
                }
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "HNR_Trolled_" + f };
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels32(px);
                // No mipmaps. The texture is made no longer readable, so its pixels cannot be read
                // back later.
                tex.Apply(false, true);
                made[f] = tex;
                // Spreads the work over game frames; done is called only after the last one.
                yield return null;   // one frame made per game frame
            }
            Plugin.Log.LogInfo("[trolly] its gif made for a screen (" + w + "x" + h + ")");
            done(made);
        }

        private static readonly Dictionary<string, Texture2D[]> looks = new Dictionary<string, Texture2D[]>();
        private static readonly Dictionary<string, Color32> flats = new Dictionary<string, Color32>();

        // A w x h picture of one flat color: the sprite's average color times the tint,
        // or the tint alone when there is no sprite or it cannot be read.
        private static Color32[] Under(Sprite sp, Color tint, int w, int h)
        {
            var px = new Color32[w * h];
            // Used when there is no sprite or reading fails.
            Color32 flat = (Color32)new Color(tint.r, tint.g, tint.b, 1f);
            if (sp == null || sp.texture == null)
            {
                for (int i = 0; i < px.Length; i++) px[i] = flat;
                return px;
            }
            // The temporary target is released and the previous active target restored in finally,
            // on every path.
            RenderTexture art = RenderTexture.GetTemporary(w, h, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            try
            {
                Texture2D y = sp.texture;
                Rect t = sp.textureRect;
                // Scale and offset crop the sprite's rect out of its texture, so only the sprite's
                // own area is averaged.
                Graphics.Blit(y, art, new Vector2(t.width / y.width, t.height / y.height),
                                      new Vector2(t.x / y.width, t.y / y.height));
                RenderTexture.active = art;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
                Color32[] got = tex.GetPixels32();
                UnityEngine.Object.Destroy(tex);
                long sr = 0, sg = 0, sb = 0;
                for (int i = 0; i < got.Length; i++)
                {
                    sr += got[i].r; sg += got[i].g; sb += got[i].b;
                }
                // Sums are in long to avoid overflow. Dividing by count * 255 gives each channel's
                // mean in 0..1, which is multiplied by the tint. The max guards against an empty
                // read.
                float m = Mathf.Max(1, got.Length) * 255f;
                Color32 fl = (Color32)new Color(sr / m * tint.r, sg / m * tint.g, sb / m * tint.b, 1f);
                for (int i = 0; i < px.Length; i++) px[i] = fl;
                return px;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[trolly] the screen's picture: " + e.Message);
                for (int i = 0; i < px.Length; i++) px[i] = flat;
                return px;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(art);
            }
        }

        // The most common color of visible, non-empty text under root; white if none.
        internal static Color Ink(Transform root)
        {
            var count = new Dictionary<Color32, int>();
            foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(true))
            {
                Color32 c = (Color32)t.color;
                // Skips text that is mostly transparent or empty. Alpha is set to 255, so colors
                // differing only in alpha are counted together.
                if (c.a < 128 || string.IsNullOrEmpty(t.text)) continue;
                c.a = 255;
                int n; count[c] = count.TryGetValue(c, out n) ? n + 1 : 1;
            }
            return count.Count > 0
                ? (Color)count.OrderByDescending(p => p.Value).First().Key : Color.white;
        }

        // ----- the file: added before the game builds the disks' contents -----
        private static readonly AccessTools.FieldRef<OS_Manager.DiskController, OS_Manager> DiskOs =
            AccessTools.FieldRefAccess<OS_Manager.DiskController, OS_Manager>("os");
        private static readonly AccessTools.FieldRef<OS_Manager.DiskController, List<Item>> Loaded =
            AccessTools.FieldRefAccess<OS_Manager.DiskController, List<Item>>("loadedDisks");
        private static readonly AccessTools.FieldRef<OS_Manager.DiskController, List<OS_File>> Folders =
            AccessTools.FieldRefAccess<OS_Manager.DiskController, List<OS_File>>("diskFolders");

        [HarmonyPatch(typeof(OS_Manager.DiskController), "CreateDiskContents")]
        private static class ContentsPatch
        {
            /// <summary>
            /// Runs before CreateDiskContents. It adds a desktop folder holding the file for each
            /// Command Disk not yet in loadedDisks.
            /// </summary>
            private static void Prefix(OS_Manager.DiskController __instance)
            {
                try
                {
                    List<Item> disks = __instance.disks;
                    List<Item> shown = Loaded(__instance);
                    if (disks == null || shown == null) return;
                    OS_Filesystem fs = DiskOs(__instance)?.GetFilesystem();
                    if (fs?.desktop == null) return;
                    OS_Filesystem.FileInfoDefault Kind(OS_Filesystem.FileInfo.fileType t)
                    {
                        return fs.defaultFiletypes?.Find(
                            d => d != null && d.info != null && d.info.type == t);
                    }
                    for (int i = 0; i < disks.Count; i++)
                    {
                        Item d = disks[i];
                        if (!Is(d) || shown.Contains(d)) continue;
                        // The file copies the first default type found: notepad text, then exe,
                        // then folder. With none of them, the disk gets no folder.
                        OS_Filesystem.FileInfoDefault kind = Kind(OS_Filesystem.FileInfo.fileType.NOTEPAD_TXT) ?? Kind(OS_Filesystem.FileInfo.fileType.EXE) ?? Kind(OS_Filesystem.FileInfo.fileType.FOLDER);
                        if (kind == null) continue;
                        // Adding the disk to loadedDisks makes a later run of this prefix skip it.
                        shown.Add(d);
                        // Folders stack down the left side, wrapping every 300: i = 0 sits at y
                        // -100, i = 4 at 0, and i = 5 at -50.
                        var pos = new Vector2(-60f, -Mathf.Repeat(50 * (i + 2), 300f));
                        OS_File folder = fs.desktop.NewFolder(pos, TrollyDisk.DiskName,
                                                              fs.GetIcon("disk"), false);
                        // A new folder may have no children list yet.
                        folder.fileInfo.children ??= new List<OS_Filesystem.FileInfo>();
                        OS_Filesystem.FileInfo f = kind.info.GetCopy();
                        f.name = TrollyDisk.FileName;
                        f.data = TrollyDisk.FileData;
                        f.position = new Vector2(-70f, -25f);
                        folder.fileInfo.children.Add(f);
                        Folders(__instance)?.Add(folder);
                        Plugin.Log.LogInfo("[trolly] in a computer: " + FileName + " (" + kind.name + ")");
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[trolly] its contents: " + e.Message); }
            }
        }

        // ----- opening it: not an app, this one -----
        [HarmonyPatch(typeof(OS_File), "OpenFile")]
        private static class OpenPatch
        {
            /// <summary>
            /// Any other file returns true and opens as usual. This one always returns false,
            /// skipping the game's opening even when no computer is found or an error occurs.
            /// </summary>
            private static bool Prefix(OS_File __instance)
            {
                OS_Filesystem.FileInfo f = __instance.fileInfo;
                if (f == null || f.name != FileName || f.data != FileData) return true;
                try
                {
                    OS_Manager os = OS_Manager.GetCurrentOS();
                    OS_Computer_Interface ci = os != null ? os.worldInterface : null;
                    if (ci == null) return false;
                    string key = KeyOf(ci);
                    // Saved only when the key is new.
                    if (Set().Add(key)) Save();
                    Plugin.Log.LogInfo("[trolly] " + FileName + " opened: computer " + key + " gone");
                    // The screen is read before Apply, so it holds what was shown when the file
                    // was opened.
                    Color32[] was = Shot(os.renderTexture, out int gw, out int gh);
                    TrolledPC pc = Apply(ci);
                    if (pc != null && was != null) pc.AssembleFrom(was, gw, gh);
                    Achievements.Grant("funny_way_back", false, 3.5f, false);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[trolly] opening: " + e); }
                return false;
            }
        }

        // A computer shut down earlier this run comes up shut down again.
        [HarmonyPatch(typeof(OS_Computer_Interface), "Start")]
        private static class ComputerPatch
        {
            private static void Postfix(OS_Computer_Interface __instance)
            {
                // Runs after each computer's Start; a computer whose key is in this run's set gets
                // TrolledPC.
                try { if (Gone(__instance)) Apply(__instance); }
                catch (Exception e) { Plugin.Log.LogWarning("[trolly] a computer: " + e.Message); }
            }
        }

        // ----- a console command for testing: hnr-trolly -----
        // clear: every computer of this run whole again; mother: the Mother gone/back
        // for this run; anything else: a Command Disk into the inventory.
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Command
        {
            private static void Postfix()
            {
                try
                {
                    CommandConsole.AddCommand("hnr-trolly", args =>
                    {
                        string op = args != null && args.Length > 0 ? args[0] : "";
                        if (op == "clear")
                        {
                            // Clearing saves a false flag and an empty file, then removes every
                            // TrolledPC in the scene.
                            Set().Clear();
                            Save();
                            foreach (TrolledPC pc in UnityEngine.Object.FindObjectsOfType<TrolledPC>())
                                UnityEngine.Object.Destroy(pc);
                            CommandConsole.Log("Every computer of this run is whole again.");
                            return;
                        }
                        if (op == "mother")
                        {
                            // Toggles the Mother's state for this run, marking her as fallen when
                            // she is set gone.
                            if (MotherGone.This) MotherGone.Clear();
                            else MotherGone.Mark(new MotherGone.Way { fell = true });
                            CommandConsole.Log(MotherGone.This
                                ? "The Mother is gone, this run: a way out where she was (Herobrine fallen)."
                                : "The Mother is back, this run.");
                            return;
                        }
                        // Any other argument, or none, gives one Command Disk; this fails when the
                        // item was never registered or there is no inventory.
                        Item it = Make();
                        Inventory inv = Inventory.instance;
                        if (it == null || inv == null) { CommandConsole.Log("No Command Disk to give."); return; }
                        inv.AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), it, true, false, true);
                        CommandConsole.Log("A Command Disk. (hnr-trolly clear: every computer whole again; "
                            + "hnr-trolly mother: the Mother gone/back, this run)");
                    }, true);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[trolly] console: " + e.Message); }
            }
        }
    }
}
