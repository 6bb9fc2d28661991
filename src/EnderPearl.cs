using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    // the red ender pearl: a copy of the Blink Eye that keeps count of the uses it has left.
    // It starts with three, and its model and icon show how many remain. A leap that moves
    // the player bursts portal particles at both ends and flashes the portal over the screen.
    internal static class EnderPearl
    {
        private static UnityEngine.AudioClip[] glass = new UnityEngine.AudioClip[0];
        private static UnityEngine.AudioClip[] enderman = new UnityEngine.AudioClip[0];
        internal static readonly UnityEngine.Color Red = new UnityEngine.Color(1f, 0.22f, 0.24f);

        // one model per remaining use, so what is in hand always shows how many are left
        private static readonly UnityEngine.Texture2D[] icons = new UnityEngine.Texture2D[4];
        private static readonly UnityEngine.Texture2D[] flats = new UnityEngine.Texture2D[4];
        private static readonly UnityEngine.Mesh[] meshes = new UnityEngine.Mesh[4];
        private static readonly UnityEngine.Material[] mats = new UnityEngine.Material[4];
        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "ender_pearl");
        internal const string Prefab = "Item_HNR_EnderPearl";
        internal const string Id = "wk:" + Prefab;
        internal const string Title = "Ender Pearl";
        internal const int Uses = 3;
        internal static Item_Object Obj;
        internal static UnityEngine.AudioClip Charge;
        private static UnityEngine.AudioClip wither, travel;
        private static HandItem_BlinkEye hand;
        internal static UnityEngine.Material HandMat;

        // the hand's sound sets that get the pearl's own clips
        private static readonly (string set, string[] files, float volume, float pitchLo, float pitchHi)[] Sets =
        {
            ("squish", new[] { "portal1", "portal2" }, 0.35f, 1.5f, 1.7f),
            ("warp", new[] { "travel" }, 0.45f, 0.97f, 1.03f),

            // hit the ground like a bauble
            ("crush", new[] { "throw" }, 0.6f, 0.4f, 0.5f),
        };

        // --- detection ----------------------------------------------------

        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;

        private static bool Ours(HandItem h) => h != null && Is(h.item);

        // the uses still left, which the item's data carries from one use to the next.
        // A pearl that carries none counts as having none.
        internal static int UsesOf(Item it)
        {
            int uses;
            // Anything missing, unparsable or out of range lands in 0..Uses, so a pearl whose data
            // says "uses:7" counts as 3 and one with "uses:x" counts as 0.
            return Mathf.Clamp(int.TryParse(it?.GetFirstDataStringByType("uses", false), out uses) ? uses : 0, 0, Uses);
        }

        // --- appearance ---------------------------------------------------

        internal static Texture2D IconFor(Item it)
        {
            // An empty pearl still shows the one-use model and icon, since slot 0 of each array is
            // never filled.
            int uses = Mathf.Max(1, UsesOf(it));
            // Icons are loaded once per use count and kept; a failed load stays null and is tried
            // again on the next call.
            if (icons[uses] == null)
            {
                // the full pearl keeps the plain item icon; the others have one per use count
                icons[uses] = MinerPickaxe.Load(uses == Uses
                    ? Path.Combine(Plugin.AssetDir, "miner", "icons", Prefab + ".png")
                    : Path.Combine(Dir, $"icon_{uses}.png"));
            }
            return icons[uses];
        }

        // swaps the pearl's model for the one that matches its remaining uses
        internal static void Dress(Item_Object io)
        {
            // Only a pearl built by Register has this child, so any other item is left alone.
            Transform body = io != null ? io.transform.Find("RedPearlBody") : null;
            if (body == null) return;
            int uses = Mathf.Max(1, UsesOf(io.itemData));
            if (flats[uses] == null)
            {
                flats[uses] = MinerPickaxe.Load(Path.Combine(Dir, $"pearl_{uses}.png"));
                // A missing texture leaves the current model in place and is retried the next time
                // a pearl is dressed.
                if (flats[uses] == null) return;
                meshes[uses] = MinerPickaxe.BuildVoxelMesh(flats[uses], 0);
                mats[uses] = MCItems.TexturedMat(flats[uses], false);
            }
            // The mesh and material are shared between every pearl with the same count, so they
            // must not be edited per object.
            body.GetComponent<MeshFilter>().sharedMesh = meshes[uses];
            body.GetComponent<MeshRenderer>().sharedMaterial = mats[uses];
        }

        // --- registration -------------------------------------------------

        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            // The Blink Eye and the pearl's texture must both load before anything is cloned;
            // without them no pearl is registered at all.
            GameObject source = MinerPickaxe.FindItem(holders, "Item_BlinkEye");
            Texture2D tex = MinerPickaxe.Load(Path.Combine(Dir, "pearl.png"));
            Texture2D icon = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "icons", Prefab + ".png"));
            HandItem_BlinkEye srcHand = source != null ? source.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_BlinkEye : null;
            if (source == null || srcHand == null || tex == null)
            {
                Plugin.Log.LogWarning($"[pearl] no red pearl: eye {source != null}, its hand {srcHand != null}, its texture {tex != null}");
                return;
            }

            // Instantiate first, then turn the copy into the pearl.
            GameObject go = UnityEngine.Object.Instantiate(source, container);
            go.name = Prefab;
            Item_Object io = go.GetComponent<Item_Object>();
            Item data = io.itemData;
            data.prefabName = Prefab;
            data.itemAsset = io;
            data.allowCosmetics = false;
            data.itemName = Title;
            // The lists are copied so that changes to the clone's tags and data never reach the
            // Blink Eye it came from.
            data.itemTags = new List<string>(data.itemTags ?? new List<string>());
            data.data = new List<string>(data.data ?? new List<string>());

            // a pearl never thrown has all of its uses. The clone brings the source's own
            // "uses" with it, so that goes first.
            data.data.RemoveAll(d => d != null && d.StartsWith("uses:"));
            data.data.Add("uses:" + Uses);

            if (icon != null)
            {
                // Four times the width as pixels per unit makes the sprite a quarter of a unit
                // across, whatever size the icon is.
                data.normalSprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), icon.width * 4f);
            }

            // the source's own model and colliders, all of it.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // DestroyImmediate makes the colliders gone at once, before the new box collider is
            // added below.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            GameObject body = new GameObject("RedPearlBody");
            body.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(tex, 0);
            body.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(tex, false);
            // SetParent keeps this local scale because worldPositionStays is false.
            body.transform.localScale = Vector3.one * 0.5f;
            body.transform.SetParent(go.transform, false);
            body.layer = go.layer;
            go.AddComponent<PearlBody>();
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.125f);

            // and its light, or it glows white while everything around it is red
            foreach (CL_Lamp lamp in go.GetComponentsInChildren<CL_Lamp>(true))
                lamp.startColor = lamp.color = Red;

            // the hand it is held in is a copy of the Blink Eye's
            GameObject handGo = UnityEngine.Object.Instantiate(srcHand.gameObject, container);
            handGo.name = "Item_Hands_RedEnderPearl";
            handGo.AddComponent<PearlHand>();
            hand = handGo.GetComponent<HandItem_BlinkEye>();

            // the material of the hand's own sprites, or failing that the eye's
            foreach (SpriteRenderer r in handGo.GetComponentsInChildren<SpriteRenderer>(true))
                if (r.sprite != null && r.sprite.name.StartsWith("HND_") && r.sharedMaterial != null)
                { HandMat = r.sharedMaterial; break; }
            // HandMat stays null if neither the hand's sprites nor the eye sprite give a material.
            if (HandMat == null && hand.eyeSprite != null) HandMat = hand.eyeSprite.sharedMaterial;

            // The hand's own Crush is blocked by CrushPatch, so this flag only decides whether the
            // hand reaches that call.
            hand.crushOnLastUse = true;
            hand.squeezeAudioVolume = 0.35f;
            if (hand.squeezeAudioSource != null) hand.squeezeAudioSource.clip = null;

            // its eye glow and its lights are the eye's, and this is a different colour
            foreach (ParticleSystemRenderer r in handGo.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.enabled = false;
            // The hand's lamps are zeroed rather than tinted, so the pearl in hand gives off no
            // light at all.
            foreach (CL_Lamp lamp in handGo.GetComponentsInChildren<CL_Lamp>(true)) { lamp.intensity = 0; lamp.range = 0; }

            data.handItemAsset = hand;

            // The database dictionary is rebuilt after the add so the new prefab can be looked up
            // by name.
            target.database.itemPrefabs.Add(go);
            target.RefreshDictionary();
            MCItems.AddOwn(Id, io);
            Obj = io;
            // Sounds load in the background, so for the first moments after registration the pearl
            // plays the eye's clips or none.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSounds());
            Plugin.Log.LogInfo("[pearl] red ender pearl registered");
        }

        // --- the sounds ---------------------------------------------------

        private static IEnumerator LoadSounds()
        {
            string[] files = { "portal1", "portal2", "throw", "charge", "travel", "glass1", "glass2", "glass3" };
            Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
            foreach (string name in files)
            {
                string path = Path.Combine(Dir, name + ".ogg");
                // Any file that is missing or fails to load is skipped, and the sets and one-off
                // sounds that need it simply do without.
                if (!File.Exists(path)) continue;
                using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                {
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success) continue;
                    AudioClip clip = HnrClip.Named(request);
                    clip.name = "pearl_" + name;
                    clips[name] = clip;
                }
            }

            // the clips go into the hand's own sound sets
            if (hand == null) yield break;
            var h = hand.GetComponent<UT_AudioClipHandler>();
            int total = 0;
            if (h?.groups != null)
                foreach (var group in h.groups)
                    foreach (var set in group.audioSets ?? new List<UT_AudioClipHandler.AudioSet>())
                        foreach (var want in Sets)
                            if (set.name != want.set) continue;
                            else
                            {
                                List<AudioClip> v = new List<AudioClip>();
                                foreach (string f in want.files) if (clips.TryGetValue(f, out AudioClip a)) v.Add(a);
                                // a set the hand has has no business going silent because we
                                // could not find one of its files
                                if (v.Count == 0) continue;
                                set.clips = v;
                                // Each set plays at a fixed volume, with only its pitch left to
                                // vary between the two bounds.
                                set.minVolume = set.maxVolume = want.volume;
                                set.minPitch = want.pitchLo; set.maxPitch = want.pitchHi;
                                total++;
                            }

            // the clips played outside the hand
            Charge = clips.TryGetValue("charge", out AudioClip c) ? c : null;
            travel = clips.TryGetValue("travel", out AudioClip t) ? t : null;
            List<AudioClip> shatters = new List<AudioClip>(), warps = new List<AudioClip>();
            foreach (var kv in clips)
            {
                // Every clip named glass* is a shatter and every portal* one is a warp sound, so
                // portal1 and portal2 serve both the squish set and the leap.
                if (kv.Key.StartsWith("glass")) shatters.Add(kv.Value);
                else if (kv.Key.StartsWith("portal")) warps.Add(kv.Value);
            }
            glass = shatters.ToArray();
            enderman = warps.ToArray();

            // This clip comes from the End dimension's folder, not the pearl's own.
            string wpath = Path.Combine(EndDimension.Dir, "wither_spawn.ogg");
            if (File.Exists(wpath))
            {
                using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + wpath, AudioType.OGGVORBIS))
                {
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                        wither = HnrClip.Named(request);
                }
            }
            Plugin.Log.LogInfo($"[pearl] sounds: {clips.Count} loaded, {total} sets");
        }

        // a throwaway source for a one-off sound that is not tied to the pearl
        private static void Play2D(AudioClip c, float vol, float pitch)
        {
            if (c == null) return;
            GameObject go = new GameObject("PearlSound");
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            // the mixer group, or the volume it is given is thrown away
            if (AudioManager.instance != null) s.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            s.pitch = pitch;
            s.clip = c;
            s.volume = vol;
            s.Play();
            // The length is divided by the pitch because a lower pitch plays longer: a 2 s clip at
            // pitch 0.5 lives 4.1 s. The 0.1 floor keeps a tiny pitch from keeping it alive for
            // ages.
            UnityEngine.Object.Destroy(go, c.length / Mathf.Max(0.1f, pitch) + 0.1f);
        }

        internal static void Shatter()
        {
            if (glass.Length > 0) Play2D(glass[UnityEngine.Random.Range(0, glass.Length)], 0.9f, UnityEngine.Random.Range(0.9f, 1.05f));
            // Play2D does nothing while the wither clip is unloaded, so the shatter may play
            // alone.
            Play2D(wither, 0.75f, 1f);
        }

        internal static void Warp()
        {
            Play2D(travel, 0.45f, UnityEngine.Random.Range(0.97f, 1.03f));
            if (enderman.Length > 0)
                Play2D(enderman[UnityEngine.Random.Range(0, enderman.Length)], 0.8f, UnityEngine.Random.Range(0.62f, 0.7f));
        }

        // --- shared bits --------------------------------------------------

        private static void Burst(Vector3 at, int n)
        {
            var sprites = HerobrineFX.GenericFrames;
            if (sprites == null || sprites.Length == 0) return;

            float travel = 1.25f;
            for (int i = 0; i < n; i++)
            {
                // The spread is wider vertically (±0.6) than sideways (±0.4), each scaled by 1.25,
                // so particles drift out up to 0.75 units up or down.
                Vector3 dir = new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(-0.4f, 0.4f)) * travel;
                MCParticles.Portal(sprites[UnityEngine.Random.Range(0, sprites.Length)], at, dir, Red);
            }
        }

        // --- patches ------------------------------------------------------

        // after a use: counts it down on the hand, and when the player was moved, bursts at
        // both ends, flashes the portal and plays the warp
        [HarmonyPatch(typeof(HandItem_BlinkEye), "StopUse")]
        private static class LeapPatch
        {
            private static void Prefix(HandItem_BlinkEye __instance, out Vector3 __state)
            {
                // The position before the use is carried to the postfix to tell whether the player
                // actually moved.
                __state = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position : Vector3.zero;
            }

            private static void Postfix(HandItem_BlinkEye __instance, Vector3 __state)
            {
                try
                {
                    if (!Ours(__instance)) return;
                    int uses = UsesOf(__instance.item);
                    PearlHand ph = __instance.GetComponent<PearlHand>();
                    // The uses are read after the hand has run, so 0 here means this was the last
                    // one.
                    if (uses == 0) ph?.Pop();
                    else ph?.Used(uses);

                    ENT_Player player = ENT_Player.playerObject;
                    // A move under half a unit (0.25 squared) is treated as no leap, with no
                    // burst, flash or sound.
                    if (player == null || (player.transform.position - __state).sqrMagnitude < 0.25f) return;
                    Burst(__state, 24);
                    Burst(player.transform.position, 32);
                    PortalExit.Show();
                    if (enderman.Length > 0)
                        Play2D(enderman[UnityEngine.Random.Range(0, enderman.Length)], 0.8f, UnityEngine.Random.Range(0.62f, 0.7f));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[pearl] leap: " + e.Message);
                }
            }
        }

        // the pearl is never crushed in the hand
        [HarmonyPatch(typeof(HandItem_BlinkEye), "Crush")]
        private static class CrushPatch
        {
            /// <summary>
            /// Returning false skips the original Crush for the pearl only; every other Blink Eye
            /// still runs it.
            /// </summary>
            private static bool Prefix(HandItem_BlinkEye __instance) => !Ours(__instance);
        }
    }
}
