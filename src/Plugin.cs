using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

namespace HerobrineNotRemoved
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "beldaren.wk.herobrinenotremoved", Name = "Herobrine Not Removed", Version = "4.0.2";
        internal static ManualLogSource Log;
        internal static string AssetDir;
        internal static Plugin Instance;      // the running mod, for coroutines
        // a file that only a real assets folder holds
        const string Marker = "miner/hnr/title.png";

        // The assets folder normally sits beside the dll. Some managers reinstall
        // only the dll's folder: look for the folder itself, then further afield,
        // and say clearly when the files are gone.
        static string FindAssets(string dllDir)
        {
            // The marker file tells a real assets folder apart from any other folder that happens
            // to be named "assets".
            string beside = Path.Combine(dllDir, "assets");
            if (File.Exists(Path.Combine(beside, Marker))) return beside;
            try
            {
                // This walks every folder under the BepInEx root and can throw on an unreadable
                // one. The catch below turns that into a warning and a null result, so Awake then
                // refuses to load.
                foreach (string d in Directory.GetDirectories(Paths.BepInExRootPath, "assets",
                                                              SearchOption.AllDirectories))
                    if (File.Exists(Path.Combine(d, Marker)))
                    {
                        Log.LogWarning("assets not beside the dll (" + beside + "): using " + d);
                        return d;
                    }
            }
            catch (Exception e) { Log.LogWarning("assets search: " + e.Message); }
            return null;
        }

        public void Awake()
        {
            Log = Logger;
            Instance = this;
            AssetDir = FindAssets(Path.GetDirectoryName(Info.Location));
            if (AssetDir == null)
            {
                Log.LogError("Herobrine Not Removed can't find its 'assets' folder, so it is not loading. It must sit beside HerobrineNotRemoved.dll: reinstall the mod (with a mod manager, or copy the whole package - the dll AND its assets folder - into BepInEx/plugins/HerobrineNotRemoved/).");
                // Returning here leaves nothing patched and no helper objects made, so none of the
                // code below ever runs without its asset folder.
                return;   // the mod stays off rather than throwing on every load
            }
            Log.LogInfo("assets: " + AssetDir);
            // a home that outlives scenes
            var root = new GameObject("HerobrineNotRemoved");
            // Every helper below is attached to this one object, so they all live for the whole
            // session and are never rebuilt on a scene change.
            UnityEngine.Object.DontDestroyOnLoad(root);
            MinerInvUI.Ensure(root);
            GlintFX.Ensure(root);
            DerekSight.Ensure(root);
            KingVignette.Ensure(root);
            KingWatch.Ensure(root);
            KingMusic.Ensure(root);
            AbyssWatch.Ensure(root);
            MCView.Ensure(root);
            HNRPause.Ensure(root);
            var h = new Harmony(Guid);
            // Each type is patched on its own, so one failing patch is logged and skipped without
            // stopping the rest.
            foreach (Type t in typeof(Plugin).Assembly.GetTypes())
                try { h.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Log.LogError("PATCH FALHOU em " + t.FullName + ": " + e.Message); }
            MinerVoice.Preload();
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        /// <summary>Registers the mod's items once the cosmetic manager has
        /// scanned for cosmetics.</summary>
        [HarmonyPatch(typeof(CL_CosmeticManager), "ScanForCosmetics")]
        static class RegisterPatch
        {
            /// <summary>
            /// Registering after the scan means the item database the bundle is added to already
            /// exists. Any error is logged, so it never breaks the game's own scan.
            /// </summary>
            static void Postfix()
            {
                try { ItemBuilder.EnsureRegistered(); }
                catch (Exception e) { Log.LogError("register failed: " + e); }
            }
        }
    }

    /// <summary>"popbob": while he is the one played he sometimes sings, and
    /// the Bazaar is watched: leaving it with something never paid for grants
    /// an achievement.</summary>
    static class PopbobKit
    {
        internal const string Id = "popbob";

        static readonly string[] Songs = { "popbob_sing_1", "popbob_sing_2" };

        // -------------------------------------------------------------------
        // HIS SONG: a one-in-four roll every thirty seconds, and a full sing
        // when it hits.
        const float SingEvery = 30f, SingChance = 0.25f;
        static float nextSing;
        static bool preloaded;

        internal static void Sing(ENT_Player pl)
        {
            if (pl == null) return;
            string clip = Songs[UnityEngine.Random.Range(0, Songs.Length)];
            VoiceLines.Line line = new VoiceLines.Line
            {
                clip = clip,
                subtitles = new List<VoiceLines.Subtitle>
                    { new VoiceLines.Subtitle { at = 0f, text = "*singing*" } },
            };
            VoiceLines.Say(Id, line, pl.transform);
        }

        // -------------------------------------------------------------------
        // THE BAZAAR WATCH: unpurchased things he carries beside a roach trader
        // are remembered, and walking away with one of them counts as theft.
        static readonly Dictionary<int, bool> isBazaar = new Dictionary<int, bool>();
        static readonly HashSet<Item> taken = new HashSet<Item>();
        static readonly List<Item> carried = new List<Item>();
        static readonly List<Item> drop = new List<Item>();
        /// <summary>
        /// A value of -1 means "not counting". Any other value is the time he first stood away with
        /// something on the list, and the grace period is measured from it.
        /// </summary>
        static float awaySince = -1f;   // when he left the Bazaar; -1 while in it

        static float nextLook;
        /// <summary>
        /// Between 25 and 40 he is neither beside the trader nor away from it. In that band nothing
        /// is noted or judged, so standing at the edge cannot flip him back and forth.
        /// </summary>
        const float Near = 25f, Away = 40f;   // he counts as beside it inside Near, as away from it past Away
        /// <summary>
        /// Grace is in seconds. Ten seconds after leaving, if none of the listed things is on him,
        /// the list is dropped.
        /// </summary>
        const float Grace = 10f;              // left the Bazaar: what was taken is out of his bag by then

        static ENV_RoachTrader trader;

        internal static void Tick(float step)
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null || pl.dead) return;
            if (HNRCharacters.IdOf(pl) == Id)
            {
                BobHearts.Tick(pl);
                if (!preloaded && Plugin.Instance != null)
                {
                    preloaded = true;
                    foreach (string song in Songs)
                        Plugin.Instance.StartCoroutine(VoiceLines.Preload(song));
                }
                // his own song: a one-in-four roll every thirty seconds
                if (nextSing <= 0f) nextSing = Time.time + SingEvery;
                else if (Time.time >= nextSing)
                {
                    nextSing = Time.time + SingEvery;
                    bool sing = UnityEngine.Random.value < SingChance;
                    Plugin.Log.LogInfo("[popbob] the thirty seconds' chance: "
                        + (sing ? "he sings" : "not this time"));
                    if (sing) Sing(pl);
                }
            }
            // The Bazaar reads run at most twice a second (0.5 s apart), but only once the check
            // below lets them through.
            if (Time.time < nextLook) return;
            // The Bazaar reads skip until they are needed: something was taken,
            // or there is a trader to watch, and the achievement is not had yet.
            if (taken.Count == 0 && PopbobKit.Traders.Current == null) return;
            // Once the achievement is had, the watch stops for good.
            if (Achievements.Has("bazaar_thief")) return;
            nextLook = Time.time + 0.5f;
            WatchBazaar();
        }

        /// <summary>Beside the trader, the unpurchased things he carries are
        /// noted; away from him, carrying one of them grants the achievement,
        /// and after a grace time the list is forgotten.</summary>
        static void WatchBazaar()
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (pl == null || Inventory.instance == null) return;
            // The trader is looked up once and kept. A destroyed trader compares equal to null in
            // Unity, so a fresh one is picked up on a later look.
            if (trader == null) trader = PopbobKit.Traders.Current;
            M_Level l = null;
            try { l = WorldLoader.instance?.currentBranch?.currentLevel?.GetLevel(); } catch { }
            float d = trader != null ? Vector3.Distance(trader.transform.position, pl.transform.position) : float.MaxValue;
            // he is with the wares when the trader is close, or (with no trader
            // known) when the level is the Bazaar, and gone when he is far or
            // there is plainly no Bazaar
            bool here = trader != null ? d < Near
                                       : l != null && IsBazaar(l);
            bool away = trader != null ? d > Away
                                       : l == null || !IsBazaar(l);
            // With nothing on the list, or with him in the band between near and away, there is
            // nothing to note or judge, and the inventory is not read.
            if (!here && (taken.Count == 0 || !away)) return;
            List<Item> now = Carried();
            if (here)
            {
                awaySince = -1f;
                int before = taken.Count;
                // an unpurchased thing on him by the trader joins the list at once
                foreach (Item it in now)
                    if (it.HasTag("unpurchased")) taken.Add(it);
                // settle: a thing bought or thrown away in the Bazaar is not what
                // he carried out - let it go
                drop.Clear();
                // Anything that left his hands, was destroyed, or lost its unpurchased tag by
                // being bought is dropped from the list. So a paid-for item never counts as theft.
                foreach (Item it in taken)
                    if (it == null || !now.Contains(it) || !it.HasTag("unpurchased")) drop.Add(it);
                foreach (Item it in drop) taken.Remove(it);
                if (taken.Count != before)
                    Plugin.Log.LogInfo("[popbob] bazaar watch: " + taken.Count + " unpaid thing(s) on him by the trader");
                return;
            }
            if (taken.Count == 0 || !away) return;
            if (awaySince < 0f)
            {
                awaySince = Time.time;
                Plugin.Log.LogInfo("[popbob] bazaar watch: away from the Bazaar (level "
                    + (l != null ? l.name : "?") + ", "
                    + (trader != null ? d.ToString("0") + " from the trader" : "no trader")
                    + "), looking for what was taken");
            }
            // Destroyed items compare equal to null and are cleared from the set before it is
            // walked.
            taken.Remove(null);
            foreach (Item it in taken)
            {
                if (it == null) continue;
                if (!now.Contains(it)) continue;
                Plugin.Log.LogInfo("[popbob] left the Bazaar with " + MinerItems.Name(it) + ", never paid for");
                // Clearing and resetting here means one theft grants the achievement once. The
                // return then stops the loop over the set.
                taken.Clear();
                awaySince = -1f;
                Achievements.Grant("bazaar_thief");
                return;
            }
            // grace: past it, nothing that was taken is on him any more
            if (Time.time - awaySince > Grace)
            {
                Plugin.Log.LogInfo("[popbob] bazaar watch: nothing taken is on him any more");
                taken.Clear();
                awaySince = -1f;
            }
        }

        // everything on him: the inventory, the miner's slots and what the
        // miner carries
        static List<Item> Carried()
        {
            // One shared list is reused on every call. Callers must not keep the result past the
            // next call.
            List<Item> now = carried; now.Clear();
            try { now.AddRange(Inventory.instance.GetItems()); } catch { }
            foreach (List<Item> s in MinerInv.Slots) now.AddRange(s);
            now.AddRange(MinerInv.Carried);
            // Walking backwards lets entries be removed without skipping the one after.
            for (int i = now.Count - 1; i >= 0; i--) if (now[i] == null) now.RemoveAt(i);
            return now;
        }

        static bool IsBazaar(M_Level l)
        {
            int id = l.GetInstanceID();
            // The answer is cached per level instance, so the name and child search run once per
            // level. The true argument also finds a trader that is currently inactive.
            if (!isBazaar.TryGetValue(id, out bool yes))
                isBazaar[id] = yes = l.name.IndexOf("Bazaar", StringComparison.OrdinalIgnoreCase) >= 0
                    || l.GetComponentInChildren<ENV_RoachTrader>(true) != null;
            return yes;
        }

        // Every roach trader that has started; an active one is preferred.
        [HarmonyPatch(typeof(ENV_RoachTrader), "Start")]
        static class Traders
        {
            static readonly List<ENV_RoachTrader> all = new List<ENV_RoachTrader>();
            internal static ENV_RoachTrader Current
            {
                get
                {
                    ENV_RoachTrader first = null;
                    // The list is walked from newest to oldest. The most recently started active
                    // trader wins. If none is active, the oldest surviving one is returned, and
                    // destroyed ones are pruned along the way.
                    for (int i = all.Count - 1; i >= 0; i--)
                    {
                        ENV_RoachTrader t = all[i];
                        if (t == null) { all.RemoveAt(i); continue; }
                        if (t.isActiveAndEnabled) return t;
                        first = t;
                    }
                    return first;
                }
            }
            /// <summary>
            /// A prefix on Start records each trader once, however often Start runs for it.
            /// </summary>
            static void Prefix(ENV_RoachTrader __instance)
            {
                if (__instance != null && !all.Contains(__instance))
                {
                    all.Add(__instance);
                    Plugin.Log.LogInfo("[popbob] bazaar watch: a roach trader is here");
                }
            }
        }
    }

    // =====================================================================
    // THE BUNDLE: an item built on the hammer's prefab that holds a mixed
    // stack of other items, kept in its own save data, with its own
    // inventory panel, weight bar and sounds.
    // =====================================================================
    static class RelicBundle
    {
        internal const string Prefab = "Item_HNR_Bundle";
        internal const string HeldId = "relic:bundle";
        internal const string Title = "Bundle";
        internal static Item_Object Obj;

        // the flat texture its model is built from, and its inventory icon
        static Texture2D flat, icon;
        static string BDir => Path.Combine(Relics.Dir, "bundle");
        /// <summary>
        /// The texture loads on first use and is then kept. A failed load stays null, and Register
        /// then declines to build the bundle.
        /// </summary>
        static Texture2D Flat => flat ??= MinerPickaxe.Load(Path.Combine(BDir, "bundle.png"));
        internal static Texture2D Icon => icon ??= Relics.LoadIcon(Prefab);
        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;

        /// <summary>The bundle's model: a voxel mesh built from its flat
        /// texture, at half size.</summary>
        static GameObject Body()
        {
            GameObject g = new GameObject("BundleBody");
            g.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Flat, 0);
            g.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Flat);
            g.transform.localScale = Vector3.one * 0.5f;
            return g;
        }

        /// <summary>Builds the bundle from a copy of the hammer's prefab: its
        /// own item data, model, collider and hand item, then adds it to the
        /// item database and loads its inventory textures and sounds.</summary>
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
                                      CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            GameObject axe = MinerPickaxe.FindItem(holders, "Item_Hammer");
            if (axe == null || Flat == null)
            {
                Plugin.Log.LogWarning("[bundle] no bundle: hammer " + (axe != null)
                    + ", texture " + (Flat != null));
                return;
            }
            // the held model is looked up by this id
            MCItems.CustomBodies[HeldId] = Body;

            GameObject b = UnityEngine.Object.Instantiate(axe, container);
            b.name = Prefab;
            Item_Object it = b.GetComponent<Item_Object>();
            Item her = it.itemData;
            // The copy still carries the hammer's item data. Every field that would make it act as
            // a hammer is overwritten here before the prefab is added.
            her.prefabName = Prefab; her.itemAsset = it; her.allowCosmetics = false;
            her.itemName = Title;
            her.itemTags = new List<string> { "bundle" };
            her.data = new List<string>();                 // the serialized contents
            her.upDirection = Vector3.forward;
            if (Icon != null)
                her.normalSprite  = Sprite.Create(Icon, new Rect(0, 0, Icon.width, Icon.height),
                                                  new Vector2(0.5f, 0.5f), Icon.width * 4f);
            // the hammer's own look and colliders go; the bundle's model and a
            // box collider take their place
            foreach (Renderer r in b.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Collider c in b.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            GameObject model = Body();
            model.transform.SetParent(b.transform, false);
            model.layer = b.layer;
            BoxCollider col = b.AddComponent<BoxCollider>();
            // The box is half a unit square and an eighth deep, matching the half-scale flat
            // model.
            col.size = new Vector3(0.5f, 0.5f, 0.125f);
            HandItem hand = MCItems.BuddyHandFor(HeldId, Title, container);
            if (hand != null) her.handItemAsset = hand;
            target.database.itemPrefabs.Add(b);
            target.RefreshDictionary();
            MCItems.AddOwn("wk:" + Prefab, it);
            Obj = it;

            // the inventory look
            SlotBg = MinerPickaxe.Load(Path.Combine(BDir, "slot_background.png"));
            HighBack = MinerPickaxe.Load(Path.Combine(BDir, "slot_highlight_back.png"));
            HighFront = MinerPickaxe.Load(Path.Combine(BDir, "slot_highlight_front.png"));
            BarBorder = MinerPickaxe.Load(Path.Combine(BDir, "bundle_progressbar_border.png"));
            BarFill = MinerPickaxe.Load(Path.Combine(BDir, "bundle_progressbar_fill.png"));
            BarFull = MinerPickaxe.Load(Path.Combine(BDir, "bundle_progressbar_full.png"));
            // the sounds for putting in, taking out, letting out and failing
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSounds());
            Plugin.Log.LogInfo("[bundle] bundle registered");
        }

        // the bundle's sounds, filled in as they load
        static AudioClip[] insert = new AudioClip[0], remove = new AudioClip[0];
        static AudioClip[] drop = new AudioClip[0], fail = new AudioClip[0];

        static IEnumerator LoadSounds()
        {
            yield return Load("insert", 3, c => insert = c);
            yield return Load("remove_one", 3, c => remove = c);
            yield return Load("drop_contents", 3, c => drop = c);
            yield return Load("insert_fail", 0, c => fail = c);
        }

        internal static IEnumerator Load(string name, int n, Action<AudioClip[]> done, string dir = null)
        {
            List<AudioClip> cs = new List<AudioClip>();
            // With n = 0 a single unnumbered file is read (insert_fail.ogg). Otherwise files 1 to
            // n are read (insert1.ogg to insert3.ogg). Missing files are skipped, so a sound may
            // end up with no clips.
            for (int i = n == 0 ? 0 : 1; i <= n; i++)
            {
                string p = Path.Combine(dir ?? BDir, name + (n == 0 ? "" : i.ToString()) + ".ogg");
                if (!File.Exists(p)) continue;
                using UnityWebRequest w = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS);
                yield return w.SendWebRequest();
                if (w.result == UnityWebRequest.Result.Success) cs.Add(HnrClip.Named(w));
            }
            // Called even when nothing loaded, so the field becomes an empty array, never null.
            done(cs.ToArray());
        }

        internal static void PlayInsert() =>
            CommandBlock.Play2D(insert, 0.8f, UnityEngine.Random.Range(0.8f, 1.2f));
        internal static void PlayRemove() =>
            CommandBlock.Play2D(remove, 0.8f, UnityEngine.Random.Range(0.8f, 1.2f));
        internal static void PlayFail() => CommandBlock.Play2D(fail, 1f, 1f);
        static void PlayDrop() => CommandBlock.Play2D(drop, 0.8f, UnityEngine.Random.Range(0.8f, 1.2f));

        // ----------------------------------------------- the container rules

        internal static Item Make() => Obj == null ? null : Obj.itemData.GetClone(null);

        // a thing is stored as its save data (JsonUtility) base64'd into one
        // data entry; decoding is cached by exact text.
        const string Prefix = "hnrbundle:", Key = "hnrbundle";

        // The take-in line when there is nothing in it.
        internal const string EmptyText = "Can hold a mixed stack of items";

        static string Encode(Item it)
        {
            Item clean = it.GetClone(null);
            // Slot markers are stripped from the copy, so a stored item carries no record of a
            // slot it was in.
            clean.data?.RemoveAll(d => d != null && d.StartsWith("mcslot:", StringComparison.Ordinal));
            string json = JsonUtility.ToJson(clean.GetSaveInfo());
            return Prefix + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
        }

        static readonly Dictionary<string, Item> decoded = new Dictionary<string, Item>();
        static Item Decode(string entry)
        {
            // The cached item is returned as is and shared by every reader. Code that changes an
            // item must clone it first, as Put does.
            if (decoded.TryGetValue(entry, out Item it)) return it;
            try
            {
                string json = System.Text.Encoding.UTF8.GetString(
                    Convert.FromBase64String(entry.Substring(Key.Length + 1)));
                it = Item.CreateFromSaveInfo(JsonUtility.FromJson<SaveableInfo>(json));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[bundle] a thing in it could not be read: " + e.Message);
                it = null;
            }
            // Past 400 entries the whole cache is dropped, which bounds its memory. Unreadable
            // entries are cached as null too, so a bad entry warns only once until then.
            if (decoded.Count > 400) decoded.Clear();
            decoded[entry] = it;
            return it;
        }

        static bool IsEntry(string d) => d != null && d.StartsWith(Prefix, StringComparison.Ordinal);

        // Read-only view of what is in it: a shared list, the clones shared.
        static readonly List<Item> shown = new List<Item>();
        internal static List<Item> Contents(Item b)
        {
            shown.Clear();
            if (b?.data != null)
                for (int i = 0; i < b.data.Count; i++)
                    if (IsEntry(b.data[i]))
                    {
                        Item it = Decode(b.data[i]);
                        if (it != null) shown.Add(it);
                    }
            return shown;
        }

        internal static bool Empty(Item b)
        {
            if (b?.data != null)
                for (int i = 0; i < b.data.Count; i++) if (IsEntry(b.data[i])) return false;
            return true;
        }

        /// <summary>The raw entries, for the paths that change what is in it.</summary>
        static List<string> Entries(Item b)
        {
            List<string> l = new List<string>();
            if (b?.data != null)
                foreach (string d in b.data) if (IsEntry(d)) l.Add(d);
            return l;
        }

        static void SetEntries(Item b, List<string> entries)
        {
            b.data ??= new List<string>();
            // Entries are replaced in one step, so other data strings keep their place and only
            // the bundle's entries move to the end.
            b.data.RemoveAll(IsEntry);
            b.data.AddRange(entries);
            MCSave.MarkDirty();
        }

        // A thing weighs its count over its stack size; a full bundle weighs 1.
        static float WeightOf(Item it) =>
            (float)MCItems.Count(it) / Mathf.Max(1, MinerItems.MaxStack(it));

        internal static float Weight(Item b)
        {
            float w = 0;
            foreach (Item it in Contents(b)) w += WeightOf(it);
            return w;
        }

        internal static bool CanHold(Item it) =>
            it != null && !it.hasBeenDestroyed && !Is(it) && !it.HasTag("unpurchased")
            && !it.HasTag("inuse") && !Endermite.Is(it);

        /// <summary>How many more of this thing the bundle has room for, by
        /// the weight left in it and the thing's stack size.</summary>
        internal static int Room(Item b, Item it)
        {
            if (!CanHold(it)) return 0;
            int max = Mathf.Max(1, MinerItems.MaxStack(it));
            // Example: with weight 0.5 and a stack of 16, floor(0.5 * 16) = 8 more fit. The 0.0001
            // keeps float error (like 7.99999) from losing one.
            return Mathf.Max(0, Mathf.FloorToInt((1f - Weight(b)) * max + 0.0001f));
        }

        /// <summary>Puts n copies of a thing in: matching stacks inside are
        /// topped up first, the rest goes in as a new entry.</summary>
        internal static int Put(Item b, Item it, int n)
        {
            // n is capped by the room left and by the count actually held. Zero or less puts
            // nothing in and leaves the entries untouched.
            n = Mathf.Min(n, Room(b, it), MCItems.Count(it));
            if (n <= 0) return 0;
            List<string> es = Entries(b);
            int max = Mathf.Max(1, MinerItems.MaxStack(it));
            int left = n;
            for (int i = 0; i < es.Count && left > 0; i++)
            {
                Item x = Decode(es[i]);
                if (x != null && MinerItems.SameStack(x, it))
                {
                    int have = MCItems.Count(x);
                    int add = Mathf.Min(left, max - have);
                    if (add <= 0) continue;
                    // The cached item is cloned before its count changes, so the cache still
                    // matches its old text.
                    Item up = x.GetClone(null);
                    MCItems.SetCount(up, have + add);
                    es[i] = Encode(up);
                    left -= add;
                }
            }
            if (left > 0)
            {
                Item one = it.GetClone(null);
                MCItems.SetCount(one, left);
                es.Insert(0, Encode(one));       // newest shown first
            }
            SetEntries(b, es);
            // Indexes shift after an insert, so the old selection could point at another entry.
            Selected = -1;                      // the old selection was of other copies
            return n;
        }

        /// <summary>The selected thing out whole; with no valid selection the
        /// first one comes out.</summary>
        internal static Item TakeOut(Item b)
        {
            List<string> es = Entries(b);
            if (es.Count == 0) return null;
            int i = Selected >= 0 && Selected < es.Count ? Selected : 0;
            string entry = es[i];
            Item it;
            try
            {
                it = Item.CreateFromSaveInfo(JsonUtility.FromJson<SaveableInfo>(
                    System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(entry.Substring(Key.Length + 1)))));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[bundle] taking a thing out: " + e.Message);
                it = null;
            }
            // The entry is removed even if it could not be read, so an unreadable entry does not
            // block the ones behind it.
            es.RemoveAt(i);
            SetEntries(b, es);
            Selected = -1;
            return it;
        }

        /// <summary>Takes the selected thing out and drops it in the world;
        /// with nothing to take out, the fail sound plays.</summary>
        internal static void Use(Item b)
        {
            Item it = TakeOut(b);
            if (it == null) { PlayFail(); return; }
            MinerInv.EnsureStored(it);
            MinerInv.DropToWorld(it);
            PlayDrop();
            Plugin.Log.LogInfo("[bundle] let out: " + MinerItems.Name(it) + " x" + MCItems.Count(it));
        }

        // ------------------------------------------------- the two progress bars

        /// <summary>The weight bar over the bundle's slot once it holds
        /// something: red when full.</summary>
        internal static void DrawBar(Item it, float x, float y)
        {
            if (!Is(it) || Empty(it)) return;
            float w = Weight(it);
            // Example: weight 0.5 gives 1 + floor(12 * 0.5) = 7 pixels. The bar never exceeds 13
            // pixels, and it shows at least 1 once anything is in.
            int px = Mathf.Min(1 + Mathf.FloorToInt(12f * Mathf.Min(w, 1f) + 0.0001f), BarH);
            MCAssets.Fill(x + 2f, y + 13f, 13f, 2f, Color.black);
            MCAssets.Fill(x + 2f, y + 13f, px, 1f,
                    w >= 0.9999f ? MCAssets.Argb(0xFFFF5555) : MCAssets.Argb(0xFF7086FF));
        }

        // ------------------------------------------------------ the panel itself
        internal static Texture2D SlotBg, HighBack, HighFront;
        internal static Texture2D BarBorder, BarFill, BarFull;
        internal static int Selected = -1;
        const int PerRow = 4, MaxRows = 3, Cell = 24, BarW = 96, BarH = 13;

        internal static float PanelHeight(Item b)
        {
            int n = Contents(b).Count;
            // Empty: 14 + 13 = 27. Example with 5 things: 2 rows, 2 * 24 + 4 + 13 = 65. At most 3
            // rows are counted.
            if (n == 0) return 14 + BarH;      // the take-in line + the empty bar
            int rows = Mathf.Min(MaxRows, (n + PerRow - 1) / PerRow);
            return rows * Cell + 4 + BarH;
        }
        internal static float PanelWidth => BarW;

        /// <summary>The open bundle: the take-in line when empty, else the
        /// slots of what it holds, then the weight bar.</summary>
        internal static void DrawPanel(Item b, float x, float y, Action<Item, float, float> drawItem)
        {
            // This takes a copy of the shared list, because drawItem may call code that refills
            // it.
            List<Item> shown = new List<Item>(Contents(b));
            float w = Weight(b);
            float barY;
            if (shown.Count == 0)
            {
                MCFont.Draw(EmptyText, x, y, MCAssets.Argb(0xFFAAAAAA), true);

                barY = y + 14;
            }
            else
            {
                // At most 12 cells are shown. With more things, the last cell becomes a counter.
                int n = Mathf.Min(shown.Count, PerRow * 3);
                int sel = Selected >= 0 && Selected < shown.Count ? Selected : -1;
                for (int i = 0; i < n; i++)
                {
                    float sx = x + (i % PerRow) * Cell, sy = y + (i / PerRow) * Cell;
                    MCAssets.Blit(SlotBg, sx, sy, Cell, Cell);
                    if (shown.Count > n && i == n - 1)
                    {
                        // The counter cell replaces one thing. With 15 things, 11 are drawn and it
                        // reads "+4".
                        string more = "+" + (shown.Count - n + 1);
                        MCFont.Draw(more, sx + Cell / 2f - MCFont.Width(more) / 2f, sy + 8, Color.white, true);
                        continue;
                    }
                    if (i == sel) MCAssets.Blit(HighBack, sx, sy, Cell, Cell);     // under the item
                    drawItem(shown[i], sx + 4, sy + 4);
                    if (i == sel) MCAssets.Blit(HighFront, sx, sy, Cell, Cell);    // over its edges
                }
                barY = y + Mathf.Min(3, (shown.Count + PerRow - 1) / PerRow) * Cell + 4;
            }
            NineSlice(BarBorder, x, barY, BarW, BarH, 2);
            if (w > 0)
            {
                // The fill is kept between 1 pixel and the inner width of 94 pixels.
                float fill = Mathf.Clamp(Mathf.Ceil((BarW - 2f) * Mathf.Min(w, 1f)), 1f, BarW - 2f);
                // Below 4 pixels, two 2-pixel corners would not fit, so a plain stretched blit is
                // used instead.
                if (fill >= 2f * 2f) NineSlice(w >= 0.9999f ? BarFull : BarFill, x + 1, barY + 1, fill, BarH - 2f, 2);
                else MCAssets.Blit(w >= 0.9999f ? BarFull : BarFill, x + 1, barY + 1, fill, BarH - 2f);
            }
            string t = shown.Count == 0 ? "Empty" : (w >= 0.9999f ? "Full" : null);
            if (t != null) MCFont.Draw(t, x + BarW / 2f - MCFont.Width(t) / 2f, barY + 3, Color.white, true);
        }

        // corners keep their source pixels, the edges and the middle stretch
        static void NineSlice(Texture2D t, float x, float y, float w, float h, int b)
        {
            if (t == null) return;
            float tw = t.width, th = t.height;
            // Each call gives the screen rectangle first, then the source rectangle. The border b
            // is the same in both, so only the edges and the middle are scaled.
            MCAssets.BlitScaled(t, x,         y,         b, b, 0,       0,       b, b);
            MCAssets.BlitScaled(t, x+w-b,     y,         b, b, tw-b,    0,       b, b);
            MCAssets.BlitScaled(t, x,         y+h-b,     b, b, 0,       th-b,    b, b);
            MCAssets.BlitScaled(t, x+w-b,     y+h-b,     b, b, tw-b,    th-b,    b, b);
            MCAssets.BlitScaled(t, x+b,       y,         w-2*b, b,   b,       0,       tw-2*b, b);
            MCAssets.BlitScaled(t, x+b,       y+h-b,     w-2*b, b,   b,       th-b,    tw-2*b, b);
            MCAssets.BlitScaled(t, x,         y+b,       b, h-2*b,   0,       b,       b, th-2*b);
            MCAssets.BlitScaled(t, x+w-b,     y+b,       b, h-2*b,   tw-b,    b,       b, th-2*b);
            MCAssets.BlitScaled(t, x+b,       y+b,       w-2*b, h-2*b, b,    b,       tw-2*b, th-2*b);
        }
    }

    /// <summary>A relic: its id and name, where to look for it, the
    /// achievement that grants it, its description, icon and maker.</summary>
    internal sealed class Relic
    {
        internal string id, name;
        internal string lockedHint;          // where to look for it
        // the achievement that grants it, or null
        internal string unlockedBy;
        internal string[] about;
        internal Func<Texture2D> icon;
        internal Func<Item> make;
        // the prefab name of the item it makes, by which a carried item is known as this relic
        internal string prefab;
        // for a relic that is an effect, not an item: applied at the run's start instead of make
        internal Action grant;
    }
}
