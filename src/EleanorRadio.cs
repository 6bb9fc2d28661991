using System;
using System.Collections;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Let there be some music
    /// </summary>
    internal class EleanorRadio : MonoBehaviour
    {
        // ---- its sound ------------------------------------------------------

        private const float Chance = 0.01f;
        /// <summary>
        /// Distance in world units between the player and the radio, checked only once the song has
        /// run out.
        /// </summary>
        private const float Near = 5f;

        private static AudioClip song;                 // her song, heard in full
        private static AudioClip chime;                // the reward for hearing it out
        private static bool loading;
        /// <summary>
        /// Set by the hnr-radio console command; it skips the chance roll once and is cleared by
        /// the next radio handed her song.
        /// </summary>
        private static bool forceNext;          // the next radio switched on will have her

        private static Texture2D blueMain;
        private static Texture2D blueGlow;
        private static readonly Color ShimmerBlue = new Color(0.18f, 0.45f, 1f, 1f);

        private ENV_Radio radio;
        private CL_Prop prop;
        /// <summary>
        /// Unity reports time as zero once a non-looping clip stops by itself, so the last time
        /// seen while playing is what tells a finished song from one cut short.
        /// </summary>
        private float last;       // how far it had got when Unity stopped it
        /// <summary>
        /// Set before Blue(false) and Destroy, so Update, OnDisable and the damage hook never undo
        /// the radio twice.
        /// </summary>
        private bool ending;      // her song ran out, or the radio did

        private Renderer body;    // the radio's own mesh
        private Material[] was;   // its materials before it turned blue
        /// <summary>
        /// Copies made in Blue(true) and destroyed in Blue(false); the radio's own materials in was
        /// are never destroyed.
        /// </summary>
        private Material[] blued; // the blue copies, ours to destroy

        private static string Dir
        {
            get { return Path.Combine(HNRMenu.Dir, "characters", "eleanor"); }
        }

        internal static AudioClip Chime
        {
            get { return chime; }
        }

        private static IEnumerator Load()
        {
            // True marks the song and false the chime; a missing file is skipped, so either clip
            // can stay null.
            var files = new[] { ("radio_song.ogg", true), ("special_unlock.ogg", false) };
            foreach (var (file, isSong) in files)
            {
                string path = Path.Combine(Dir, file);
                if (!File.Exists(path)) continue;
                using (var www = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                {
                    ((DownloadHandlerAudioClip)www.downloadHandler).compressed = true;
                    // The loop below waits on this request, so the song is set some frames after
                    // Preload is called.
                    yield return www.SendWebRequest();
                    if (www.result != UnityWebRequest.Result.Success) continue;
                    AudioClip clip = HnrClip.Named(www);
                    clip.name = "eleanor_" + Path.GetFileNameWithoutExtension(file);
                    if (isSong) song = clip;
                    else chime = clip;
                }
            }
            Plugin.Log.LogInfo(string.Format("[eleanor] radio: song {0}, chime {1}", song != null, chime != null));
        }

        /// <summary>Start loading her song well before a radio wants it.</summary>
        internal static void Preload()
        {
            // Loading only ever starts once, even if it fails; a failed load leaves song null and
            // TurnedOn then does nothing.
            if (loading || Plugin.Instance == null) return;
            loading = true;
            Plugin.Instance.StartCoroutine(Load());
        }

        /// <summary>Maybe hand her to the radio that is about to play something ordinary.</summary>
        private static void TurnedOn(ENV_Radio r)
        {
            if (song == null || r == null || r.aud == null || !ModToggle.On) return;
            // A radio already playing her song is never handed a second component.
            if (r.GetComponent<EleanorRadio>() != null) return;
            // With Chance at 0.01, about one switch-on in a hundred hands the radio her song,
            // unless forceNext is set.
            if (!forceNext && UnityEngine.Random.value >= Chance) return;
            forceNext = false;
            r.gameObject.AddComponent<EleanorRadio>().Begin(r);
        }

        // ---- the song itself ------------------------------------------------

        private void Begin(ENV_Radio r)
        {
            radio = r;
            prop = GetComponent<CL_Prop>();

            // swap what it is playing for hers, and play it all the way through
            radio.aud.Stop();
            radio.aud.clip = song;
            // Looping is switched off so isPlaying goes false at the end, which is how Update
            // detects the finish.
            radio.aud.loop = false;
            radio.aud.time = 0f;
            radio.aud.Play();
            Blue(true);

            Plugin.Log.LogInfo(@"[eleanor] a radio found her");
        }

        private void Update()
        {
            if (radio == null || radio.aud == null || ending) return;
            var aud = radio.aud;

            // somebody retuned it, or flipped it off by hand
            if (aud.clip != song) { Stop(); return; }

            // While the song plays, only last is kept up to date; the end checks below run on the
            // first frame after it stops.
            if (aud.isPlaying) { last = aud.time; return; }

            // isPlaying turns false once a non-looping clip has reached its end.
            if (last >= song.length - 0.5f)
            {
                var player = ENT_Player.playerObject;
                bool near = player != null && !player.dead
                            && Vector3.Distance(player.transform.position, transform.position) <= Near;
                Plugin.Log.LogInfo("[eleanor] her song is over; " +
                                   (near ? "heard to the end" : "nobody by the radio"));
                if (near) Achievements.Grant("rain_or_shine");
                // Break sets ending before it damages the prop, so the damage hook below sees
                // ending and does not call Stop.
                Break();
            }
        }

        /// <summary>Her song is over, so the radio breaks.</summary>
        private void Break()
        {
            ending = true;
            Blue(false);
            if (prop != null)
                prop.Damage(new Damageable.DamageInfo { amount = 1f, type = "hnr_song_end" });
            Destroy(this);
        }

        /// <summary>The radio was broken, whole, under her, or meddled with.</summary>
        private void Stop()
        {
            if (ending) return;
            ending = true;
            Blue(false);
            Destroy(this);
        }

        /// <summary>
        /// Destroy(this) also disables the component; the ending flag in Stop keeps that second
        /// call from doing anything.
        /// </summary>
        private void OnDisable() { Stop(); }

        // ---- its look ------------------------------------------------------

        /// <summary>Turn the radio blue while it plays her song, and back again after.</summary>
        private void Blue(bool on)
        {
            if (!on)
            {
                if (body != null && was != null) body.sharedMaterials = was;
                was = null;
                if (blued != null)
                    foreach (var m in blued)
                        if (m != null) Destroy(m);
                blued = null;
                return;
            }

            if (body == null)
            {
                var model = transform.Find("Prop_Radio");
                body = model != null ? model.GetComponent<Renderer>() : null;
            }
            // A non-null was means the radio is blue already, so calling this twice never saves
            // the blue copies as the originals.
            if (body == null || was != null) return;

            if (blueMain == null) blueMain = Tex("radio_blue.png");
            if (blueGlow == null) blueGlow = Tex("radio_blue_glow.png");
            // If either texture is missing the radio keeps its own look, but the song still plays.
            if (blueMain == null || blueGlow == null) return;

            was = body.sharedMaterials;
            var mats = new Material[was.Length];
            for (int i = 0; i < was.Length; i++)
            {
                // A null slot stays null, so the material array keeps the same length and order as
                // the renderer's.
                var m = mats[i] = was[i] != null ? new Material(was[i]) : null;
                if (m == null) continue;
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", blueMain);
                if (m.HasProperty("_Emission")) m.SetTexture("_Emission", blueGlow);
                if (m.HasProperty("_ShimmerColor")) m.SetColor("_ShimmerColor", ShimmerBlue);
            }
            body.sharedMaterials = mats;
            blued = mats;
        }

        private static Texture2D Tex(string file)
        {
            var tex = MinerPickaxe.Load(Path.Combine(Dir, file));
            if (tex != null) tex.wrapMode = TextureWrapMode.Repeat;
            return tex;
        }

        // ---- hooks ---------------------------------------------------------

        /// <summary>
        /// A radio playing her song can't be toggled; one that goes from silent to
        /// playing may be handed to her.
        /// </summary>
        [HarmonyPatch(typeof(ENV_Radio), "Toggle")]
        private static class TogglePatch
        {
            private static bool Prefix(ENV_Radio __instance, out bool __state)
            {
                // __state records whether the radio was already playing before Toggle ran, so the
                // postfix can spot a switch from silent to playing.
                __state = __instance != null &&
                          __instance.aud != null && __instance.aud.isPlaying;
                try
                {
                    // Returning false skips the original Toggle, so a radio playing her song can't
                    // be switched off or retuned.
                    return __instance == null ||
                           __instance.GetComponent<EleanorRadio>() == null;
                }
                catch { return true; }
            }

            private static void Postfix(ENV_Radio __instance, bool __state)
            {
                try
                {
                    // Only a silent-to-playing switch counts; switching a playing radio off never
                    // calls TurnedOn.
                    if (!__state && __instance != null &&
                        __instance.aud != null && __instance.aud.isPlaying)
                        TurnedOn(__instance);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[eleanor] radio: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Debug: the next radio switched on plays her song.
        /// </summary>
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Command
        {
            private static void Postfix()
            {
                try
                {
                    CommandConsole.AddCommand("hnr-radio", delegate(string[] args) {
                        forceNext = true;
                        // Preload is called in case the song is not loaded yet; TurnedOn does
                        // nothing until song is set.
                        Preload();
                        CommandConsole.Log("The next radio switched on finds her.");
                    }, true);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[eleanor] radio console: " + ex.Message);
                }
            }
        }

        /// <summary>The radio going out (knocked off the wall, or smashed) stops everything.</summary>
        [HarmonyPatch(typeof(CL_Prop), "Damage")]
        private static class BreakPatch
        {
            private static void Postfix(CL_Prop __instance)
            {
                try
                {
                    var h = __instance != null ? __instance.GetComponent<EleanorRadio>() : null;
                    // Skipped when ending is set, so the damage from Break itself does not run
                    // Stop a second time.
                    if (h != null && !h.ending)
                    {
                        Plugin.Log.LogInfo("[eleanor] the radio broke before her song was done");
                        h.Stop();
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[eleanor] radio break: " + ex.Message);
                }
            }
        }
    }
}
