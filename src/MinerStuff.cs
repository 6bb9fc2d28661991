/*
 * Three Harmony-driven features for the miner characters. AbyssWatch hooks level entry and perk
 * pickup to grant a per-character Abyss achievement. AdaptedHook clones the game's piton prefab,
 * world hold and hand item into a new item with a voxel body and custom sounds. Its patches share
 * two static fields: SwingPatch records the swinging melee item in `swinging`, and HammerPatch
 * swaps that item's hit sounds into `swapped`; SwingPatch's finalizer restores them when Hit ends.
 * AdminHands keeps a fixed set of hand cosmetic ids out of the cosmetics window and out of what
 * GetCosmeticInHand returns.
 */
using BepInEx;
using HarmonyLib;
using Rewired;
using Rewired.Integration.UnityUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Grants the Abyss achievement of the character being played when a level is entered or a perk is taken
    /// while the current region is an Abyss region.
    /// </summary>
    public class AbyssWatch : MonoBehaviour
    {
        /// <summary>
        /// Adds the component only when the host has none, so repeated calls never stack copies.
        /// </summary>
        internal static void Ensure(GameObject host) { if (host.GetComponent<AbyssWatch>() == null) host.AddComponent<AbyssWatch>(); }
        static void Check()
        {
            // Both values are read fresh on each call, so the check always uses the region and
            // player current at that moment.
            M_Region r = CL_EventManager.currentRegion; ENT_Player p = ENT_Player.playerObject;
            if (r == null || p == null || p.dead) return;
            // Case-insensitive substring match, so a region named "Deep_ABYSS_2" qualifies while
            // any name without that substring does nothing.
            if (r.name.IndexOf("Abyss", StringComparison.OrdinalIgnoreCase) < 0) return;
            // Only the ids "alex" and "steve" grant anything; any other character id passes
            // through silently.
            string id = HNRCharacters.IdOf(p);
            if (id == "alex") Achievements.Grant("abyss_alex");
            else if (id == "steve") Achievements.Grant("abyss_steve");
        }

        /// <summary>
        /// Runs after EnterLevel returns; a throwing check is caught and logged as a warning, so
        /// level entry never fails because of it.
        /// </summary>
        [HarmonyPatch(typeof(CL_EventManager), "EnterLevel")]
        static class EnterPatch { static void Postfix() { try { Check(); } catch (Exception e) { Plugin.Log.LogWarning("[achievements] abyss: " + e.Message); } } }
        /// <summary>
        /// The perk hook lets a player who is already inside an Abyss region earn the achievement
        /// without entering a new level.
        /// </summary>
        [HarmonyPatch(typeof(ENT_Player), "AddPerk")]
        static class PerkPatch { static void Postfix() { try { Check(); } catch (Exception e) { Plugin.Log.LogWarning("[achievements] abyss: " + e.Message); } } }
    }

    /// <summary>The Adapted Hook: the game's piton, crafted from an iron nugget over a stick,
    /// with its own body, hand sprite and sounds.</summary>
    internal static class AdaptedHook
    {
        /// <summary>
        /// Prefab is both the clone's GameObject name and the prefabName that Is compares; Id is
        /// the recipe result and the key passed to MCItems.AddOwn.
        /// </summary>
        internal const string Prefab = "Item_AdaptedHook", Id = "wk:Item_AdaptedHook", Title = "Adapted Hook";
        internal static Item_Object Obj;
        internal const int Stack = 16;
        /// <summary>
        /// Target length of the placed hold, used to scale and offset the re-meshed hold below.
        /// </summary>
        const float Length = 0.63f;
        /// <summary>
        /// The world hold built by Register; LoadSounds reads it later to fit the placement and
        /// break sounds.
        /// </summary>
        static UnityEngine.GameObject hold;
        /// <summary>
        /// Set in SwingPatch's prefix and cleared in its finalizer, so it is non-null only for the
        /// duration of a melee Hit call.
        /// </summary>
        static HandItem_Melee swinging;
        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "adapted_hook");
        /// <summary>
        /// Matches on prefabName alone, so any item carrying that name counts, and null gives
        /// false.
        /// </summary>
        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;
        /// <summary>The hold, or anything standing in the world as one.</summary>
        internal static bool IsHold(Component c)
        {
            // Searches parents as well, so a collider on a child of a hook hold still counts as
            // that hold.
            return c != null && c.GetComponentInParent<AdaptedHookHold>() != null;
        }
        /// <summary>
        /// Each access builds a fresh recipe: a shaped 1×2 grid with the iron nugget in the first
        /// cell and the stick in the second.
        /// </summary>
        internal static MCRecipe Recipe => new MCRecipe {
            id = "adapted_hook", shaped = true, w = 1, h = 2,
            cells = new[] { "iron_nugget", "stick" }, result = Id, count = 1 };
        /// <summary>
        /// Needs the piton prefab, its HandItem_Piton with a world object, both textures and
        /// MCItems.WorldMat; if any is missing, it logs and returns before touching the database,
        /// leaving Obj null.
        /// </summary>
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            Texture2D art = MinerPickaxe.Load(Path.Combine(Dir, "texture.png"));
            GameObject piton = MinerPickaxe.FindItem(holders, "Item_Piton");
            // Any broken link in the chain (no Item_Object, no itemData, or a hand item that is
            // not a piton) yields null and triggers the skip below.
            HandItem_Piton node = piton != null ? piton.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Piton : null;
            Texture2D hand = MinerPickaxe.Load(Path.Combine(Dir, "Item_Hands_Piton.png"));
            if (node == null || node.pitonWorldObject == null || art == null || hand == null || MCItems.WorldMat == null)
            { Plugin.Log.LogWarning("[hook] the piton or the art is missing; skipped"); return; }
            // One mesh shared by the item body and the hold's mesh filters.
            Mesh hookMesh = MinerPickaxe.BuildVoxelMesh(art, 0);
            Material hookMat = MCItems.TexturedMat(art, false); hookMat.name = "hnr_adapted_hook";
            GameObject itemGo = Object.Instantiate(piton, container);
            itemGo.name = Prefab;
            Item_Object io = itemGo.GetComponent<Item_Object>();
            Item itemData = io.itemData;
            itemData.prefabName = Prefab;
            itemData.itemAsset = io;
            itemData.itemName = Title;
            // No cosmetics: the hook keeps its own look.
            itemData.allowCosmetics = false;
            // A new list, so tags added to the hook later do not land in the source list.
            itemData.itemTags = new List<string>(itemData.itemTags ?? new List<string>());
            itemData.data = new List<string>();
            itemData.worth = 0;
            itemData.pickupSounds = new List<AudioClip>();
            itemData.upDirection = Vector3.back;
            Texture2D icon = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", "Item_AdaptedHook.png"));
            // With pixels-per-unit set to four times the width, the icon is always a quarter unit
            // wide; a 16 px icon gives 64 ppu. Without the file, the piton's sprite stays.
            if (icon != null) itemData.normalSprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), icon.width * 4f);
            // The piton's own renderers are hidden and its colliders dropped.
            foreach (Renderer r in itemGo.GetComponentsInChildren<Renderer>(true))
                if (!(r is SpriteRenderer)) r.enabled = false;
            // Immediate destruction removes the piton's colliders now rather than at frame end, so
            // the box collider added below is the only one left.
            foreach (Collider col in itemGo.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
            // The hook's own voxel body.
            GameObject body = new GameObject("HookBody");
            body.AddComponent<MeshFilter>().sharedMesh = hookMesh;
            body.AddComponent<MeshRenderer>().sharedMaterial = hookMat;
            body.transform.SetParent(itemGo.transform, false);
            body.transform.localScale = Vector3.one * 0.5f;
            body.layer = itemGo.layer;
            // A thin box matching the half-scaled voxel body.
            itemGo.AddComponent<BoxCollider>().size = new Vector3(0.45f, 0.45f, 0.075f);
            GameObject count = new GameObject("MCCount");
            count.transform.SetParent(itemGo.transform, false);
            // Places the stack count label above the body.
            count.transform.localPosition = new Vector3(0f, 0.37f, 0f);
            count.AddComponent<MCCountLabel>();
            // The world hold is the piton's own, re-meshed.
            hold = Object.Instantiate(node.pitonWorldObject, container);
            hold.name = "Item_AdaptedHook_Handhold";
            // The marker component that IsHold looks for.
            hold.AddComponent<AdaptedHookHold>();
            Transform heldGeo = hold.transform.Find("Item_Piton_Handhold_GEO");
            // Falls back to the whole hold when the GEO child is missing.
            foreach (MeshFilter mf in (heldGeo != null ? heldGeo : hold.transform).GetComponentsInChildren<MeshFilter>(true))
            {
                // Mesh filters under an inventory checker keep their own mesh.
                if (mf.GetComponentInParent<UT_InventoryChecker>() != null) continue;
                mf.sharedMesh = hookMesh;
                if (mf.GetComponent<MeshRenderer>() is MeshRenderer mr) mr.sharedMaterials = new[] { hookMat };
                // Scaled to the hold's length
                float s = Length * 16f / 13f;
                mf.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                mf.transform.localScale = Vector3.one * s;
                mf.transform.localPosition = new Vector3(0f, 0f, -Length * 0.5f + 0.5f * s);
            }
            // Points the hold's breakObject at the hook item clone.
            CL_Handhold cl = hold.GetComponent<CL_Handhold>(); if (cl != null) cl.breakObject = itemGo;
            GameObject handGo = Object.Instantiate(((Component)node).gameObject, container);
            handGo.name = "Item_Hands_AdaptedHook";
            HandItem_Piton handItem = handGo.GetComponent<HandItem_Piton>();
            // Makes this hand item spawn the hook's hold instead of the piton's.
            handItem.pitonWorldObject = hold;
            handItem.itemCosmetics = new List<Cosmetic_Item>();
            Sprite cosSprite = Sprite.Create(hand, new Rect(0, 0, hand.width, hand.height), new Vector2(0.5f, 0.5f), 100f);
            cosSprite.name = "Item_Hands_AdaptedHook";
            foreach (SpriteRenderer s in handGo.GetComponentsInChildren<SpriteRenderer>(true))
                if (s.name.StartsWith("Piton_Sprite")) s.sprite = cosSprite;
            itemData.handItemAsset = handItem;
            target.database.itemPrefabs.Add(itemGo);
            // The prefab is added first, then the dictionary is refreshed so lookups can see it.
            target.RefreshDictionary();
            MCItems.AddOwn(Id, io);
            // Obj is set last, so it is non-null only after a full registration.
            Obj = io;
            // Loading runs as a coroutine; until it finishes, the clip arrays stay empty and every
            // use checks Length first.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSounds());
            Plugin.Log.LogInfo("[hook] Adapted Hook registered");
        }
        static IEnumerator LoadSounds()
        {
            // Each tuple holds a file stem, a count and a setter. A count of 0 means one file,
            // "name.ogg"; otherwise files run from name1 to nameN, so ("hit", 6) reads hit1.ogg
            // through hit6.ogg.
            foreach (var (name, n, set) in new[] {
                ("place", 4, (Action<AudioClip[]>)(c => place = c)),
                ("hit", 6, c => knock = c),
                ("click", 0, c => click = c),
                ("break", 0, c => slip = c)})
            {
                List<AudioClip> got = new List<AudioClip>();
                for (int i = n == 0 ? 0 : 1; i <= n; i++)
                {
                    string p = Path.Combine(Dir, n == 0 ? name + ".ogg" : name + i + ".ogg");
                    // Missing or failed files are skipped, so an array can be shorter than its
                    // count or empty.
                    if (!File.Exists(p)) continue;
                    // Files load one at a time; each yield waits for that request to finish.
                    using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
                    { yield return www.SendWebRequest(); if (www.result == UnityWebRequest.Result.Success) got.Add(HnrClip.Named(www)); }
                }
                set(got.ToArray());
            }
            // Stops here if the hold is gone; the clips are still stored for later use.
            if (hold == null) yield break;
            foreach (UT_PlaySoundOnStart ps in hold.GetComponentsInChildren<UT_PlaySoundOnStart>(true))
            {
                // Skips inventory-checker parts and leaves everything untouched when no placement
                // clips loaded.
                if (ps.GetComponentInParent<UT_InventoryChecker>() != null || place.Length == 0) continue;
                ps.clip = place[0];
                ps.clips = new List<AudioClip>(place);
                // Placement sounds play lower, at pitch 0.80 ± 0.05.
                ps.pitch = 0.80f; ps.pitchVariance = 0.05f;
            }
            UT_AudioClipHandler aud = hold.GetComponent<UT_AudioClipHandler>();
            // Only audio sets named "break" are replaced, and only when break clips exist.
            if (aud?.groups != null && slip.Length != 0)
                foreach (UT_AudioClipHandler.AudioGroup g in aud.groups)
                    if (g?.audioSets != null) foreach (UT_AudioClipHandler.AudioSet s in g.audioSets)
                            if (s != null && s.name == "break") s.clips = new List<AudioClip>(slip);
            Plugin.Log.LogInfo($"[hook] sounds: {place.Length} place, {knock.Length} hit, {click.Length} click, {slip.Length} break");
        }
        internal static void Placed(Vector3 at)
        {
            // Plays the first click clip at volume 0.6 with a random pitch from 1.3 to 1.45, and
            // stays silent if none loaded.
            if (click.Length != 0) AudioManager.PlaySound(click[0], at, 0.6f, UnityEngine.Random.Range(1.3f, 1.45f));
        }
        /// <summary>
        /// Start as empty arrays so Length checks work before loading finishes.
        /// </summary>
        static AudioClip[] place = new AudioClip[0], knock = new AudioClip[0], click = new AudioClip[0],
            slip = new AudioClip[0];
        /// <summary>
        /// Each entry stores an audio set's original clips, volume and pitch as they were before
        /// HammerPatch changed them; SwingPatch's finalizer writes them back.
        /// </summary>
        static readonly List<(UT_AudioClipHandler.AudioSet set, List<AudioClip> clips, float minVolume, float maxVolume, float minPitch, float maxPitch)> swapped =
            new List<(UT_AudioClipHandler.AudioSet set, List<AudioClip> clips, float minVolume, float maxVolume, float minPitch, float maxPitch)>();
        /// <summary>With more than one hook in the miner's inventory, a use sets only one aside.</summary>
        [HarmonyPatch(typeof(HandItem), "RemoveItem")]
        static class UseOne
        { static void Prefix(HandItem __instance)
            { try { if (__instance is HandItem_Piton&&Is(__instance.item)&&MinerInv.Active&&MinerInv.Count(__instance.item)>1) MinerInv.SetAside(__instance.item); }
              catch (Exception e) { Plugin.Log.LogWarning("[hook] use one: " + e.Message); } } }
        /// <summary>A hook that has just been placed clicks where it went in.</summary>
        [HarmonyPatch(typeof(HandItem_Piton), "PitonHit")]
        static class PlacePatch
        { static void Prefix(HandItem_Piton __instance, out bool __state) { __state = __instance.used; }
          /// <summary>
          /// __state holds `used` from before PitonHit, so the click plays only when that call
          /// flips it from false to true.
          /// </summary>
          static void Postfix(HandItem_Piton __instance, bool __state)
            { if (!__state && __instance.used && Is(__instance.item)) Placed(__instance.transform.position); } }
        /// <summary>Remembers the swinging melee item and puts back any sounds swapped during its hit.</summary>
        [HarmonyPatch(typeof(HandItem_Melee), "Hit")]
        static class SwingPatch
        { static void Prefix(HandItem_Melee __instance) { swinging = __instance; }
          /// <summary>
          /// A finalizer runs even if Hit throws, so the swapped sets are restored and `swinging`
          /// is cleared either way.
          /// </summary>
          static void Finalizer()
            { foreach (var b in swapped)
                { b.set.clips = b.clips; b.set.minVolume = b.minVolume; b.set.maxVolume = b.maxVolume;
                  b.set.minPitch = b.minPitch; b.set.maxPitch = b.maxPitch; }
              swapped.Clear(); swinging = null; } }
        /// <summary>Hammering a hook's hold in plays the hook's own hit sounds for that swing.</summary>
        [HarmonyPatch(typeof(CL_Handhold), "HammerIn")]
        static class HammerPatch
        { static void Prefix(CL_Handhold __instance)
            { try
                { if (swinging == null || knock.Length == 0 || swapped.Count > 0 || !IsHold(__instance) || swinging.aud?.groups == null) return;
                  // Only groups named "hit" are considered; the `swapped.Count > 0` guard above
                  // limits swapping to once per swing.
                  foreach (UT_AudioClipHandler.AudioGroup g in swinging.aud.groups)
                  { if (g?.name != "hit" || g.audioSets == null) continue;
                    foreach (UT_AudioClipHandler.AudioSet s in g.audioSets)
                    { if (s == null || (s.name != "hit-piton" && s.name != "hit-secure")) continue;
                      // The originals are saved before the overwrite so the finalizer can restore
                      // them.
                      swapped.Add((s, s.clips, s.minVolume, s.maxVolume, s.minPitch, s.maxPitch));
                      s.clips = new List<AudioClip>(knock);
                      s.minVolume = s.maxVolume = 0.9f;
                      // The piton set plays from 0.70 to 0.78 and the secure set from 0.50 to
                      // 0.58, both at volume 0.9.
                      s.minPitch = s.name == "hit-piton" ? 0.7f : 0.5f;
                      s.maxPitch = s.minPitch + 0.08f; } } }
              catch (Exception e) { Plugin.Log.LogWarning("[hook] hammer sound: " + e.Message); } } }
    }

    /// <summary>Marks a world hold that belongs to an Adapted Hook.</summary>
    public class AdaptedHookHold : MonoBehaviour
    {
    }

    /// <summary>The characters' own hands: kept out of the cosmetics window and never handed out as a chosen cosmetic.</summary>
    internal static class AdminHands
    {
        internal const string RightId = "admin_hands", LeftId = "admin_hands_left";
        static Cosmetic_HandItem Find(string id)
        {
            // Reads the game's private static dictionary through the field accessor; a null
            // dictionary or an unknown id gives null.
            Dictionary<string, Cosmetic_HandItem> dict = Dict();
            return dict != null && dict.TryGetValue(id, out Cosmetic_HandItem c) ? c : null;
        }
        /// <summary>
        /// Ids not yet in the dictionary are skipped and left out of the count, so the log line
        /// might read "28 … (of 30)".
        /// </summary>
        internal static void HideOurs()
        {
            try
            {
                int hidden = 0;
                foreach (string id in Locked)
                {
                    Cosmetic_HandItem c = Find(id);
                    if (c != null) { c.showInCosmeticsWindow = false; hidden++; }
                }
                Plugin.Log.LogInfo($"[hands] {hidden} of the characters' hands kept out of the cosmetics window (of {Locked.Count})");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[hands] hide: " + e.Message); }
        }
        /// <summary>
        /// The 30 ids shared by HideOurs and ChoicePatch; lookups are exact and case-sensitive.
        /// </summary>
        static readonly HashSet<string> Locked = new HashSet<string> {
            "admin_hands", "admin_hands_left", "admin_op_hands", "admin_op_hands_left", "miner_steve", "alex_hands",
            "oxide_hands", "oxide_hands_left", "jesse_hands", "jesse_hands_left", "drowned_hands", "drowned_hands_left",
            "derek_hands", "derek_hands_left", "popbob_hands", "archie_hands", "cuprum_hands", "cuprum_hands_left",
            "wbones_hands", "unit_hands", "unit_hands_left", "endpillar_hands", "endpillar_hands_left",
            "eleanor_hands", "eleanor_hands_left", "witheromeo_hands_left", "thing_hands", "thing_hands_left",
            "thing_upper_hands", "thing_upper_hands_left" };
        /// <summary>
        /// A reference to CL_CosmeticManager's private static field, read fresh on every call.
        /// </summary>
        static readonly AccessTools.FieldRef<Dictionary<string, Cosmetic_HandItem>> Dict =
            AccessTools.StaticFieldRefAccess<Dictionary<string, Cosmetic_HandItem>>(AccessTools.Field(typeof(CL_CosmeticManager), "cosmeticHandDict"));
        /// <summary>
        /// When the chosen hand cosmetic is one of the locked ids, it is replaced with null, so
        /// callers get no cosmetic.
        /// </summary>
        [HarmonyPatch(typeof(CL_CosmeticManager), "GetCosmeticInHand")]
        static class ChoicePatch
        { static void Postfix(ref Cosmetic_HandItem __result)
            { try { if (__result != null && __result.cosmeticInfo != null && Locked.Contains(__result.cosmeticInfo.id)) __result = null; }
              catch (Exception e) { Plugin.Log.LogWarning("[hands] choice: " + e.Message); } } }
    }
}
