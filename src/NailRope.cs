/*
 * Builds a hidden, silent copy of the rope that the rope rebar's projectile places on hit.
 * Alongside it, this code loads end rod sprite frames and, in a coroutine, the rope sounds. Mote
 * spawns particles from those frames. A Harmony prefix skips ENV_Rope.SetCollision for any rope
 * that has an AidingRope above it in the hierarchy.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The Aiding Runes: a hidden, silent copy of the rope rebar's rope, the end rod sprites and the rope sounds.
    /// </summary>
    internal static class AidingRunes
    {
        /// <summary>
        /// Null until Register finds the rope; the log warns and it stays null otherwise.
        /// </summary>
        internal static GameObject RopeTemplate;
        /// <summary>Builds the rope template from the rope rebar the game already carries.</summary>
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, Transform container)
        {
            GameObject rebar = MinerPickaxe.FindItem(holders, "Item_RebarRope");
            HandItem_Shoot shoot = rebar != null ? rebar.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Shoot : null;
            Projectile proj = shoot != null && shoot.projectile != null ? shoot.projectile.GetComponent<Projectile>() : null;
            // Walks from the rebar item to its shoot hand item, its projectile, then the hit
            // effect's "Item_Rope_Placement" child; any missing link leaves this null.
            Transform placed = proj != null && proj.hitEffect != null ? proj.hitEffect.transform.Find("Item_Rope_Placement") : null;
            if (placed == null || placed.GetComponent<ENV_Rope>() == null)
            { Plugin.Log.LogWarning("[runes] the rope rebar's rope was not found: no Aiding Runes rope"); return; }
            RopeTemplate = Object.Instantiate(placed.gameObject, container);
            RopeTemplate.name = "AidingRunes_Rope";
            // The copy's local pose is reset so it sits at the container's origin.
            RopeTemplate.transform.localPosition = Vector3.zero;
            RopeTemplate.transform.localRotation = Quaternion.identity;
            ENV_Rope rope;
            {
                // Renderers are disabled, swing clips cleared and audio sources destroyed at once,
                // so the template is neither seen nor heard.
                foreach (Renderer r in RopeTemplate.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                rope = RopeTemplate.GetComponent<ENV_Rope>();
                rope.swingAudio01 = null; rope.swingAudio02 = null;
                foreach (AudioSource a in RopeTemplate.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(a);
            }
            List<Sprite> sprites = new List<Sprite>();
            // Reads endrod_0 through endrod_7; missing files are skipped, so there can be fewer
            // than eight frames.
            for (int i = 0; i < 8; i++)
            {
                Texture2D tex = MinerPickaxe.Load(Path.Combine(Enchants.Dir, $"endrod_{i}.png"));
                if (tex != null)
                    sprites.Add(Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                        tex.width / 1f));
            }
            EndRod = sprites.ToArray();
            // Sound loading is asynchronous; the clip arrays stay empty until it finishes.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSounds());
            Plugin.Log.LogInfo($"[runes] rope ready ({rope.nodeDistance} m a node, {rope.meshRoot.transform.childCount} holds), {EndRod.Length} end rod frames");
        }
        static IEnumerator LoadSounds()
        {
            // A count of 0 means one file, so this reads rope_up1–3, rope_hum1–4, rope_drain1–2
            // and rope_gone.ogg, one request at a time.
            foreach (var (name, n, set) in new[] {
                ("rope_up", 3, (Action<AudioClip[]>)(c => Up = c)),
                ("rope_hum", 4, c => Hum = c),
                ("rope_drain", 2, c => Drain = c),
                ("rope_gone", 0, c => Gone = c) })
            {
                List<AudioClip> got = new List<AudioClip>();
                for (int i = n == 0 ? 0 : 1; i <= n; i++)
                {
                    string p = Path.Combine(Enchants.Dir, n == 0 ? name + ".ogg" : name + i + ".ogg");
                    // Missing files and failed requests are skipped, so each array can be shorter
                    // than its count.
                    if (!File.Exists(p)) continue;
                    using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
                    { yield return www.SendWebRequest(); if (www.result == UnityWebRequest.Result.Success) got.Add(HnrClip.Named(www)); }
                }
                set(got.ToArray());
            }
        }
        /// <summary>
        /// Empty arrays, not null, so Length checks work before loading.
        /// </summary>
        internal static Sprite[] EndRod = new Sprite[0];
        internal static AudioClip[] Up = new AudioClip[0], Hum = new AudioClip[0], Drain = new AudioClip[0], Gone = new AudioClip[0];
        /// <summary>
        /// Does nothing when no end rod frames loaded; otherwise each mote uses all loaded frames
        /// with a near-white tint.
        /// </summary>
        internal static void Mote(Vector3 at, Vector3 drift, int life)
        { if (EndRod.Length > 0) MCParticles.Sprite(EndRod, at, drift, 0f, 0.91f, life, 0.045f, new Color(1f, 1f, 0.96f)); }
    }

    /// <summary>A rope under an Aiding Rope gets no collision.</summary>
    [HarmonyPatch(typeof(ENV_Rope), "SetCollision")]
    internal static class AidingRopeNoCollision
    { static bool Prefix(ENV_Rope __instance) => __instance == null || __instance.GetComponentInParent<AidingRope>() == null; }
}
