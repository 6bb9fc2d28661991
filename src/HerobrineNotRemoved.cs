/*
 * A game mod that, on demand, lays a timed haunting over the screen and the game's audio, and
 * removes certain perks from two perk screens with Harmony postfixes. HerobrineHaunt.Trigger keeps
 * one persistent object. It copies the rendered screen into a texture and redraws it with
 * ghosting, a red offset, torn rows, a dark wash and one brief black frame with two pale
 * rectangles, all scaled by a sine curve over the episode. It also puts HerobrineHauntAudio on the
 * scene's AudioListener, which alters mix buffers until a DSP-time deadline, and SceneClock pause
 * changes hold and resume that deadline. HiddenBindings matches perk ids against a fixed set and
 * destroys matching icons after each screen builds them.
 */
using System;
using System.Collections;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    public class HerobrineHaunt : MonoBehaviour
    {
        /// <summary>
        /// The one shared haunt, created by the first Trigger and reused by every later one.
        /// </summary>
        static HerobrineHaunt instance;
        float until = -1f, started;
        float length;
        Texture2D grab, white;
        int frame;
        float eyesAt;                 // one moment mid-episode where they are right there
        float frozenUntil;
        readonly System.Random rng = new System.Random();

        /// <summary>
        /// Only the first call creates the object, keeps it across scene loads and subscribes to
        /// SceneClock.Changed; later calls just restart the episode.
        /// </summary>
        internal static void Trigger(float seconds)
        {
            if (instance == null)
            {
                var go = new GameObject("HerobrineHaunt");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<HerobrineHaunt>();
                SceneClock.Changed += instance.PauseChanged;
            }
            instance.Begin(seconds);
        }

        void PauseChanged(bool paused)
        {
            // Unity's == reports a destroyed component as null, so a call that reaches a destroyed
            // instance does nothing.
            if (this == null) return;
            var al = FindAnyObjectByType<AudioListener>();
            var audio = al != null ? al.GetComponent<HerobrineHauntAudio>() : null;
            if (audio == null) return;
            if (paused) audio.Hold(); else audio.Go();
        }

        void OnDestroy() { SceneClock.Changed -= PauseChanged; }

        void Begin(float seconds)
        {
            started = SceneClock.Now;
            length = seconds;
            until = started + seconds;
            // The face moment lands between 35% and 65% of the episode; for 10 s with NextDouble
            // 0.5 it comes 5 s in.
            eyesAt = started + seconds * (float)(rng.NextDouble() * 0.3 + 0.35);
            if (white == null)
            {
                white = new Texture2D(1, 1);
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
            // Stops any earlier Grab loop, so a re-trigger never has two loops sharing grab and
            // frame.
            StopAllCoroutines();
            StartCoroutine(Grab());
            var al = FindAnyObjectByType<AudioListener>();
            if (al == null) return;
            // Reuses a filter already on the listener, so repeated triggers do not stack filters.
            var audio = al.GetComponent<HerobrineHauntAudio>() ?? al.gameObject.AddComponent<HerobrineHauntAudio>();
            audio.Begin(seconds);
        }

        IEnumerator Grab()
        {
            while (SceneClock.Now < until)
            {
                // ReadPixels reads what has been rendered, so the copy waits until the frame is
                // finished.
                yield return new WaitForEndOfFrame();
                if (SceneClock.Paused) continue;                // held while paused
                // After the first copy, only every third unpaused frame is captured.
                if (frame++ % 3 != 0 && grab != null) continue;
                if (SceneClock.Now < frozenUntil) continue;
                int w = Screen.width, h = Screen.height;
                // The texture is rebuilt when the screen size changes, because the read always
                // covers the full screen.
                if (grab == null || grab.width != w || grab.height != h)
                {
                    DropGrab();
                    grab = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
                }
                try { grab.ReadPixels(new Rect(0, 0, w, h), 0, 0, false); grab.Apply(false); }
                catch (Exception e) { Plugin.Log.LogWarning("[haunt] grab: " + e.Message); }
                // the odd dropped frame, the world hanging for a breath
                if (rng.NextDouble() < 0.12) frozenUntil = SceneClock.Now + 0.08f;
            }
            // Once the episode ends, the capture texture is released.
            DropGrab();
        }

        void DropGrab()
        {
            if (grab != null) Destroy(grab);
            grab = null;
        }

        void OnGUI()
        {
            // A lower GUI.depth draws above GUI with higher depths.
            GUI.depth = -2999;
            if (SceneClock.Paused) return;                      // madness on hold until you resume
            if (SceneClock.Now >= until) return;
            // OnGUI runs for several event types; only Repaint draws, and nothing is drawn before
            // the first capture exists.
            if (Event.current.type != EventType.Repaint || grab == null) return;
            // Saved here and restored in finally, so other GUI code keeps its own matrix and tint.
            var matrix = GUI.matrix; var color = GUI.color;
            GUI.matrix = Matrix4x4.identity;
            float w = Screen.width, h = Screen.height;
            // k rises from 0 to 1 at mid-episode (sin π/2) and falls back to 0; the Max keeps a
            // zero length from dividing by zero.
            float k = Mathf.Sin((SceneClock.Now - started) / Mathf.Max(length, 0.01f) * Mathf.PI);
            try
            {
                // the face, and only the face, for an instant
                if (SceneClock.Now >= eyesAt && SceneClock.Now < eyesAt + 0.07f)
                {
                    GUI.color = Color.black;
                    GUI.DrawTexture(new Rect(0f, 0f, w, h), white);
                    // At 1080 px height s is 27, so each rectangle is about 43×22 px at 45% of the
                    // height.
                    float s = h / 40f;
                    GUI.color = new Color(1f, 1f, 1f, 0.85f);
                    GUI.DrawTexture(new Rect(w / 2f - s * 2.6f, h * 0.45f, s * 1.6f, s * 0.8f), white);
                    GUI.DrawTexture(new Rect(w / 2f + s * 1.0f, h * 0.45f, s * 1.6f, s * 0.8f), white);
                    return;
                }
                // the world, as it was a moment ago
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(0f, 0f, w, h), grab);
                // a faint, larger copy drifting around it
                float jitter = 10f + (float)rng.NextDouble() * 14f * k;
                GUI.color = new Color(1f, 1f, 1f, 0.22f * k);
                GUI.DrawTexture(new Rect(-jitter, -jitter * 0.4f, w + jitter * 2f, h + jitter * 0.8f), grab);
                // red was received a fraction of a second late
                float off = 4f + 6f * k;
                GUI.color = new Color(0.8f, 0.1f, 0.1f, 0.25f * k);
                GUI.DrawTexture(new Rect(off, 0f, w, h), grab);
                // tears: rows of the grab torn sideways
                GUI.color = Color.white;
                for (int i = 0; i < 6; i++)
                {
                    // Each of the six rows is drawn with chance 0.6k + 0.1, which is 10% at the
                    // edges and 70% at the peak.
                    if (rng.NextDouble() > 0.6 * k + 0.1) continue;
                    float y = (float)rng.NextDouble() * h;
                    float bh = (float)(rng.NextDouble() * 18.0 + 2.0);
                    // GUI rects count down from the top while texture coordinates count up from
                    // the bottom, hence 1 - (y + bh) / h; the row shifts up to ±35k px.
                    GUI.DrawTextureWithTexCoords(new Rect((float)(rng.NextDouble() - 0.5) * 70f * k, y, w, bh),
                        grab, new Rect(0f, 1f - (y + bh) / h, 1f, bh / h));
                }
                // a dark red wash over it all
                GUI.color = new Color(0.08f, 0f, 0f, 0.45f * k);
                GUI.DrawTexture(new Rect(0f, 0f, w, h), white);
            }
            finally { GUI.color = color; GUI.matrix = matrix; }
        }
    }

    // Tampers with the game's own mix while the haunt runs: a buffer held too long,
    // a drop of an octave, a sudden pull back in volume.
    public class HerobrineHauntAudio : MonoBehaviour
    {
        /// <summary>
        /// volatile because Begin, Hold and Go set it on the main thread while the audio thread
        /// reads it.
        /// </summary>
        volatile bool on;
        double endDsp;
        /// <summary>
        /// A copy of the last buffer; a buffer longer than this is never kept, and then repeats
        /// never happen.
        /// </summary>
        readonly float[] keep = new float[16384];
        int keepLen, held;
        readonly System.Random rng = new System.Random();

        internal void Begin(float seconds)
        {
            endDsp = AudioSettings.dspTime + seconds;
            held = 0;
            on = true;
        }

        double heldLeft = -1;                               // remaining time while paused
        /// <summary>
        /// Hold saves the time left; Go restarts from now with that time. Go does nothing if
        /// nothing was held or the time had already run out.
        /// </summary>
        internal void Hold() { if (on) { heldLeft = endDsp - AudioSettings.dspTime; on = false; } }
        internal void Go() { if (heldLeft > 0) { endDsp = AudioSettings.dspTime + heldLeft; heldLeft = -1; on = true; } }

        // Runs on the audio thread. Keep it away from Unity types and allocations.
        void OnAudioFilterRead(float[] data, int channels)
        {
            if (!on) return;
            // The episode ends on DSP time, not on SceneClock.
            if (AudioSettings.dspTime > endDsp) { on = false; return; }
            int n = data.Length;
            if (held > 0 && keepLen >= n)                   // the last buffer, held too long
            {
                for (int i = 0; i < n; i++) data[i] = keep[i] * 0.7f;
                held--;
                return;
            }
            double r = rng.NextDouble();
            // 12% of buffers schedule one or two repeats (the upper bound of Next is exclusive)
            // and pass through unchanged; the rest are cut an octave (28%), turned down (15%) or
            // left alone.
            if (r < 0.12 && keepLen >= n) { held = rng.Next(1, 3); }
            else if (r < 0.4)
            {
                // Frames are rewritten from last to first, so frame f copies frame f/2 before it
                // is overwritten. In stereo with 4 frames, frame 3 takes frame 1, so the first
                // half of the buffer is stretched across all of it.
                for (int i = n - channels; i >= 0; i -= channels)   // an octave low
                    for (int c = 0; c < channels; c++)
                        data[i + c] = data[(i / channels / 2) * channels + c];
            }
            else if (r < 0.55)
                for (int i = 0; i < n; i++) data[i] *= 0.35f;       // the mix pulls back a second
            // Each buffer that reaches here is kept after any change, ready for a later repeat.
            if (n <= keep.Length) { Array.Copy(data, keep, n); keepLen = n; }
        }
    }

    // Hides the binding and character perks from the perk list and the perk machine.
    internal static class HiddenBindings
    {
        static readonly System.Collections.Generic.HashSet<string> Ids = new System.Collections.Generic.HashSet<string>
        {
            "Perk_Binding_Miner",
            "Perk_Character_Admin", "Perk_Character_Alex", "Perk_Character_Knight", "Perk_Character_Jesse",
            "Perk_Character_Drowned", "Perk_Character_Derek", "Perk_Character_Popbob", "Perk_Character_Archie",
            "Perk_Character_Cuprum", "Perk_Character_WBones", "Perk_Character_Unit", "Perk_Character_EndPillar",
            "Perk_Character_Eleanor", "Perk_Character_Witheromeo", "Perk_Character_Thing"
        };

        /// <summary>
        /// The private perk field is read through a Harmony field reference that is built once.
        /// </summary>
        static readonly AccessTools.FieldRef<UI_Perk_Icon, Perk> IconPerk =
            AccessTools.FieldRefAccess<UI_Perk_Icon, Perk>("perk");

        internal static bool Hidden(Perk p) { return p != null && Ids.Contains(p.id); }

        [HarmonyPatch(typeof(UI_Perk_List), "OnEnable")]
        static class ListPatch
        {
            static void Postfix(UI_Perk_List __instance)
            {
                try
                {
                    // The true argument includes inactive icons; Destroy takes effect after this
                    // frame's update.
                    foreach (var icon in __instance.GetComponentsInChildren<UI_Perk_Icon>(true))
                        if (Hidden(IconPerk(icon))) UnityEngine.Object.Destroy(icon.gameObject);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[bindings] perk list: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(App_PerkPage), "GenerateIcons")]
        static class MachinePatch
        {
            static void Postfix(App_PerkPage __instance)
            {
                try
                {
                    var perks = CL_GameManager.gMan?.localPlayer?.perks;
                    var parent = __instance.iconParent;
                    if (perks == null || parent == null) return;
                    // it appends, one icon at a time, in list order
                    int first = parent.childCount - perks.Count;
                    for (int i = 0; i < perks.Count; i++)
                        if (Hidden(perks[i]) && first + i >= 0)
                            UnityEngine.Object.Destroy(parent.GetChild(first + i).gameObject);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[bindings] perk machine: " + e.Message); }
            }
        }
    }
}
