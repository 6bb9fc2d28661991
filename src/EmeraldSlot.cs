/*
 * Builds a clickable emerald slot for the bazaar counter and plays a random insert sound when the
 * slot is fed. Make first reads FaceMat, whose getter runs Load once: Load builds the face
 * material and starts LoadSounds as a coroutine on the plugin instance. Make then copies the
 * emerald's deposit interaction tag onto a new object that gets a collider, a tagger and a
 * vending-machine slot whose amount event calls Fed. Fed picks from insertSounds, which stays
 * empty until the coroutine finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    /// <summary>The counter's emerald slot: a vending machine slot carrying the tag of the emerald's
    /// deposit module, that plays an insert sound and logs what it was fed.</summary>
    public class EmeraldSlot : MonoBehaviour
    {
        /// <summary>
        /// Scale applied to the slot's position, its collider and its sound point; the collider
        /// centre (0.25, 0.5, -0.02) becomes (0.3125, 0.625, -0.025) and its size becomes (0.625,
        /// 1.25, 0.05).
        /// </summary>
        private const float C = 1.25f;

        private static Material faceMat;
        private static bool loaded;

        internal static Material FaceMat { get { Load(); return faceMat; } }

        private static void Load()
        {
            if (loaded) return;
            // The flag is set before any loading happens, so a missing face picture, or a plugin
            // instance that doesn't exist yet, is not retried on later calls.
            loaded = true;
            var face = MinerPickaxe.Load(Path.Combine(HnrBazaar.Dir, "counter_face.png"));
            if (face != null) faceMat = MCItems.TexturedMat(face);
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSounds());
        }

        /// <summary>
        /// Starts as an empty array, not null, so Fed can test Length before any clip has loaded.
        /// </summary>
        private static AudioClip[] insertSounds = new AudioClip[0];
        private static IEnumerator LoadSounds()
        {
            var got = new List<AudioClip>();
            // Looks for counter_insert1.ogg through counter_insert4.ogg; a missing file or a
            // failed request is skipped, so fewer than four clips is an expected result.
            for (var i = 1; i <= 4; i++)
            {
                var path = Path.Combine(HnrBazaar.Dir, $"counter_insert{i}.ogg");
                if (File.Exists(path))
                    using (var w = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                    {
                        yield return w.SendWebRequest();
                        if (w.result == UnityWebRequest.Result.Success) got.Add(HnrClip.Named(w));
                    }
            }

            // Assigned once, after every request has finished, so Fed never sees a partly filled
            // set.
            insertSounds = got.ToArray();
        }

        internal static EmeraldSlot Make(Transform parent, Vector3 corner)
        {
            var tag = DepositTag();
            // Reading FaceMat here triggers Load; if either the art or the tag is missing, no
            // object is created and the caller gets null.
            if (FaceMat == null || tag == null)
            {
                Plugin.Log.LogWarning($"[bazaar] no emerald slot (art {faceMat != null}, the deposit's tag {tag ?? "none"})");
                return null;
            }

            var go = new GameObject("Emerald_Slot") { layer = HnrBazaar.buttonLayer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = corner * C;
            var slot = go.AddComponent<EmeraldSlot>();
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0.25f, 0.5f, -0.02f) * C;
            box.size = new Vector3(0.5f, 1f, 0.04f) * C;
            // The slot accepts only items whose deposit module carries this tag, which ties it to
            // emeralds.
            go.AddComponent<ObjectTagger>().tags = new List<string> { tag };
            var vm = go.AddComponent<ENV_VendingMachine_Slot>();
            vm.active = true;
            vm.vendingMachine = null;
            vm.activeEvent = new UnityEvent();
            vm.activeEventWithAmount = new UnityEvent<float>();
            // Only the amount event reaches Fed; activeEvent gets a fresh event with no listeners.
            vm.activeEventWithAmount.AddListener(slot.Fed);
            return slot;
        }

        // The interaction tag of the deposit module the emerald carries (copied from the roach deposit).
        private static string DepositTag()
        {
            // Any missing link in the chain gives null instead of throwing, and the first Deposit
            // module found supplies the tag.
            var mods = Emeralds.Emerald?.itemData?.handItemAsset?.interactionModules;
            if (mods != null)
                foreach (var m in mods)
                    if (m != null && m.interactionType == Item_InteractionModule.InteractionType.Deposit)
                        return m.interactionTag;
            return null;
        }

        private void Fed(float worth)
        {
            // Random.Range with int bounds excludes the upper bound, so every index is valid; the
            // pitch varies between 0.95 and 1.15.
            if (insertSounds.Length > 0)
                AudioManager.PlaySound(insertSounds[UnityEngine.Random.Range(0, insertSounds.Length)],
                    transform.TransformPoint(new Vector3(0.25f, 0.3f, 0f) * C), 0.9f,
                    UnityEngine.Random.Range(0.95f, 1.15f), 1f);
            Plugin.Log.LogInfo($"[bazaar] {worth} emeralds into the counter (the run's: {Emeralds.Run})");
        }
    }
}
