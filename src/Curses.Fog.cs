/*
 * Adds a "fog" curse that thickens and greys the game's own fog and fills the view with drifting,
 * camera-facing mist sheets and a stack of faint veil quads. When the player spawns, Refresh reads
 * whether the curse is active and creates the single FogWisps object. Each FXRender, the prefix
 * edits the current FX data once per data instance and records the resulting fog colour. FogWisps
 * reads that colour every frame to tint its sheets and veil. The postfix then writes _NOFOG from
 * WorldShare, which depends on how opaque the veil already is. A console command tunes Density,
 * Mix, Cap and the live material values, and GameCompat exposes a few private game fields through
 * Harmony field references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    internal static class FogCurse
    {
        internal const string Id = "fog";
        /// <summary>
        /// Mirrors whether the active curse set contains Id; Refresh updates it and every other
        /// member here checks it.
        /// </summary>
        internal static bool On;
        /// <summary>
        /// The FX data instance already adjusted, so the edits are applied once per instance rather
        /// than stacked every frame; setting it to null makes the next render adjust the current
        /// data again.
        /// </summary>
        private static FXManager.FXData touched;
        private static Texture2D icon;

        /// <summary>
        /// Share of the world's fog to keep so that, with the veil in front, no more than Cap is
        /// hidden: unclamped, (1 - veil) * (1 - share) equals 1 - Cap. With Cap 0.99 and no veil
        /// this gives 0.99; with a veil of 0.5 it gives 1 - 0.01 / 0.5 = 0.98.
        /// </summary>
        internal static float WorldShare
        {
            get
            {
                float veil = FogWisps.VeilTotal;
                // Max(0.01) avoids dividing by zero when the veil is fully opaque, and the 0.05
                // floor stops the share reaching zero when the veil nearly reaches Cap.
                return Mathf.Clamp(1f - (1f - Cap) / Mathf.Max(0.01f, 1f - veil), 0.05f, 1f);
            }
        }

        /// <summary>
        /// Reads the curse state first, because Wisps only creates the effect when On is true.
        /// </summary>
        internal static void Refresh()
        {
            On = Curses.Has(Id);
            Wisps();
        }

        /// <summary>
        /// Creates the effect only once a player exists, and at most once while an instance is
        /// alive; FogWisps.Awake registers itself as Instance.
        /// </summary>
        internal static void Wisps()
        {
            if (On && ENT_Player.playerObject != null && FogWisps.Instance == null)
            {
                new GameObject("HNR_FogWisps").AddComponent<FogWisps>();
            }
        }

        /// <summary>
        /// Loads and caches the icon on first use; if the load yields null, the next call tries
        /// again.
        /// </summary>
        internal static Texture2D Icon()
        {
            if (icon == null)
            {
                icon = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, Id, "icon.png"));
            }
            return icon;
        }

        [HarmonyPatch(typeof(FXManager), "FXRender")]
        private static class Thicken
        {
            /// <summary>
            /// Also carries the snow curse's haze, so it runs when either curse is on, but never
            /// inside a dungeon.
            /// </summary>
            private static void Prefix()
            {
                if (!FogCurse.On && !SnowCurse.On || ENT_Player.playerObject == null || Dungeon.Active)
                {
                    return;
                }
                FXManager.FXData data = FXManager.fxData;
                if (data == null || data == FogCurse.touched)
                {
                    return;
                }
                FogCurse.touched = data;
                if (FogCurse.On)
                {
                    Fog(data);
                }
                if (SnowCurse.On)
                {
                    SnowCurse.Haze(data, FogCurse.On);
                }
                // The fog colour after both adjustments is what FogWisps tints its sheets and veil
                // with.
                FogCurse.FogColour = data.fog;
            }

            private static void Fog(FXManager.FXData d)
            {
                // Dividing by the square root of the share thickens the fog as the share drops
                // (0.135 / sqrt(0.99) ≈ 0.1357), and Max never thins fog the scene already made
                // thicker.
                d.fogMultiplier = Mathf.Max(d.fogMultiplier, FogCurse.Density / Mathf.Sqrt(FogCurse.WorldShare));
                Color day = d.fog;
                // Weighted grey of the day fog, which the mist colour is built from with a slight
                // blue lift; a grey of 0.5 becomes about (0.54, 0.557, 0.598).
                float luma = day.r * 0.3f + day.g * 0.59f + day.b * 0.11f;
                Color mist = new Color(luma * 1.04f + 0.02f, luma * 1.07f + 0.022f, luma * 1.14f + 0.028f, day.a);
                // Mix sets how far the fog moves toward the mist: 0 leaves it, 1 replaces it.
                d.fog = Color.Lerp(day, mist, FogCurse.Mix);
                // Brighter top colour from the greyed fog, 1.55 times plus a small lift, clamped
                // to 1 so light fogs don't overflow.
                Color sky = new Color(
                    Mathf.Min(1f, d.fog.r * 1.55f + 0.02f),
                    Mathf.Min(1f, d.fog.g * 1.55f + 0.02f),
                    Mathf.Min(1f, d.fog.b * 1.55f + 0.025f),
                    day.a);
                d.fogTop = Color.Lerp(d.fogTop, sky, 0.75f);
                // Forces a strong two-tone blend and a usable split distance, and raises dither
                // levels while capping dither strength, to keep gradients in thick fog smooth.
                d.fogTwoToneBlend = Mathf.Max(d.fogTwoToneBlend, 0.8f);
                if (d.fogTwoToneDist < 0.8f)
                {
                    d.fogTwoToneDist = 1.2f;
                }
                d.fogDitherLevels = Mathf.Max(d.fogDitherLevels, 24);
                d.fogDitherAmount = Mathf.Min(d.fogDitherAmount, 0.12f);
            }

            /// <summary>
            /// Runs after the game's own render setup so the global _NOFOG value written here is
            /// the one left in place.
            /// </summary>
            private static void Postfix()
            {
                if (ENT_Player.playerObject == null)
                {
                    return;
                }
                // Inside a dungeon, either curse sets _NOFOG to 1 and nothing else is changed.
                if (Dungeon.Active)
                {
                    if (FogCurse.On || SnowCurse.On)
                    {
                        Shader.SetGlobalFloat(FogCurse.NoFog, 1f);
                    }
                    return;
                }
                // A value above 0.5 already present is left alone; only lower values are replaced.
                if (!FogCurse.On || Shader.GetGlobalFloat(FogCurse.NoFog) > 0.5f)
                {
                    return;
                }
                // With Cap 0.99 and no veil this writes 0.01.
                Shader.SetGlobalFloat(FogCurse.NoFog, 1f - FogCurse.WorldShare);
            }
        }

        [HarmonyPatch(typeof(ENT_Player), "Awake")]
        private static class RunStart
        {
            private static void Postfix()
            {
                FogCurse.Refresh();
            }
        }

        /// <summary>
        /// Registers the console command after the game has set up its own commands.
        /// </summary>
        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Commands
        {
            private static void Postfix()
            {
                try
                {
                    CommandConsole.AddCommand("hnr-fog", delegate (string[] args)
                    {
                        // Invariant culture makes "0.5" parse and print the same on any system
                        // locale.
                        System.Globalization.CultureInfo en = System.Globalization.CultureInfo.InvariantCulture;
                        // Three arguments with "sheet" or "veil" first set one float property on
                        // that material through FogWisps.Set.
                        if (args != null && args.Length == 3 && (args[0] == "sheet" || args[0] == "veil"))
                        {
                            float v;
                            if (!float.TryParse(args[2], System.Globalization.NumberStyles.Float, en, out v))
                            {
                                CommandConsole.Log("hnr-fog sheet|veil <_Prop> <value>");
                                return;
                            }
                            CommandConsole.Log(FogWisps.Set(args[0] == "veil", args[1], v));
                            return;
                        }
                        float cap;
                        // "cap" with a number sets the hidden-fraction limit, clamped to 0..1, and
                        // clears touched so the next render applies it.
                        if (args != null && args.Length == 2 && args[0] == "cap" && float.TryParse(args[1], System.Globalization.NumberStyles.Float, en, out cap))
                        {
                            FogCurse.Cap = Mathf.Clamp01(cap);
                            FogCurse.touched = null;
                            CommandConsole.Log("The Fog hides at most " + (FogCurse.Cap * 100f).ToString("0", en) + "% (the world's own fog x" + FogCurse.WorldShare.ToString("0.###", en) + ").");
                            return;
                        }
                        float d;
                        // Otherwise the first number is density and the second is mist; either may
                        // be left out, and an unparsable one leaves its value unchanged, so the
                        // bare command only prints the current state.
                        if (args != null && args.Length >= 1 && float.TryParse(args[0], System.Globalization.NumberStyles.Float, en, out d))
                        {
                            FogCurse.Density = Mathf.Clamp01(d);
                        }
                        float m;
                        if (args != null && args.Length > 1 && float.TryParse(args[1], System.Globalization.NumberStyles.Float, en, out m))
                        {
                            FogCurse.Mix = Mathf.Clamp01(m);
                        }
                        FogCurse.touched = null;
                        // The reported wall distance is 1 / density, e.g. 0.135 gives about 7.4 m;
                        // the 0.001 floor avoids dividing by zero.
                        CommandConsole.Log("The Fog: density " + FogCurse.Density.ToString("0.###", en) + " (a wall at " + (1f / Mathf.Max(FogCurse.Density, 0.001f)).ToString("0.#", en) + " m), mist " + FogCurse.Mix.ToString("0.##", en) + " (" + (FogCurse.On ? "on this run" : "not on this run") + "). " + FogWisps.Describe() + "  hnr-fog [density] [mist] | hnr-fog cap <0..1> | hnr-fog sheet|veil <_Prop> <value>");
                    }, true);
                }
                catch (Exception error)
                {
                    // A failure while registering only logs a warning, so the rest of the game's
                    // command setup still runs.
                    Plugin.Log.LogWarning("[fog] console: " + error.Message);
                }
            }
        }

        /// <summary>
        /// Tuning values the console command changes at runtime; FogColour holds a default until
        /// the first adjusted render.
        /// </summary>
        internal static float Density = 0.135f;
        internal static float Mix = 0.35f;
        internal static float Cap = 0.99f;
        internal static Color FogColour = new Color(0.2f, 0.2f, 0.22f, 1f);
        /// <summary>
        /// Shader property ID looked up once and reused by the postfix.
        /// </summary>
        private static readonly int NoFog = Shader.PropertyToID("_NOFOG");
    }

    /// <summary>
    /// Draws the curse's mist: one mesh of billboard sheets that wander around the camera, and,
    /// when the soft shader is available, a second mesh of screen-filling veil slices at growing
    /// depths.
    /// </summary>
    internal sealed class FogWisps : MonoBehaviour
    {
        internal static FogWisps Instance;
        /// <summary>
        /// Count is the number of wisp sheets and Slices the number of veil quads; each becomes one
        /// quad in its Part.
        /// </summary>
        private const int Count = 56;
        private const int Slices = 24;
        /// <summary>
        /// Sheets closer than Near are faded out on the sprite path, and any sheet farther than Far
        /// is respawned.
        /// </summary>
        private const float Near = 2.5f;
        private const float Far = 20f;
        private const float SheetAlpha = 0.5f;
        private const float VeilNear = 0.5f;
        private const float VeilFar = 7f;
        /// <summary>
        /// Strongest single-slice veil alpha as a fraction of 255.
        /// </summary>
        private const float VeilMost = 0.076f;
        private Part sheets;
        private Part veil;
        private bool seeded;
        private bool soft;
        private static Texture2D wispTex;
        private static Texture2D maskTex;

        /// <summary>
        /// Builds one alpha byte per slice, ramping from 15% of VeilMost at the nearest slice to
        /// all of it at the farthest: 0.076 * 0.15 * 255 rounds to 3 and 0.076 * 255 rounds to 19;
        /// the floor of 1 keeps every slice slightly visible.
        /// </summary>
        private static byte[] MakeVeil()
        {
            byte[] v = new byte[Slices];
            for (int i = 0; i < Slices; i++)
            {
                float f = i / (float)(Slices - 1);
                v[i] = (byte)Mathf.Max(1, Mathf.RoundToInt(VeilMost * (0.15f + 0.85f * f) * 255f));
            }
            return v;
        }

        private static readonly byte[] VeilA = MakeVeil();

        /// <summary>
        /// Combined opacity of the stacked slices: each lets 1 - alpha through, so two slices of
        /// 0.5 hide 0.75. It reads the live _AlphaMult so console changes feed WorldShare, and is 0
        /// when there is no veil.
        /// </summary>
        internal static float VeilTotal
        {
            get
            {
                if (Instance == null || Instance.veil == null)
                {
                    return 0f;
                }
                float mult = Instance.veil.mat.GetFloat("_AlphaMult");
                float keep = 1f;
                for (int i = 0; i < Slices; i++)
                {
                    keep *= 1f - Mathf.Clamp01(VeilA[i] / 255f * mult);
                }
                return 1f - keep;
            }
        }

        /// <summary>
        /// Registers the instance, loads the shared textures once, then builds the sheet material
        /// and, on the soft path, a veil material cloned from it.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            if (wispTex == null)
            {
                wispTex = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, FogCurse.Id, "wisp.png"));
                if (wispTex != null)
                {
                    wispTex.filterMode = FilterMode.Bilinear;
                }
            }
            if (maskTex == null)
            {
                maskTex = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, FogCurse.Id, "sheetmask.png"));
                if (maskTex != null)
                {
                    maskTex.filterMode = FilterMode.Bilinear;
                    maskTex.wrapMode = TextureWrapMode.Repeat;
                }
            }
            Material planes = null;
            // Searches every loaded material for the game's fog-plane material so its shader and
            // settings can be reused; if it is absent, the soft shader is looked up by name.
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m != null && m.name == "MAT_FogPlanes_White")
                {
                    planes = m;
                    break;
                }
            }
            Shader soft3 = planes != null ? planes.shader : Shader.Find("Dark Machine/SHDR_SoftEffect");
            soft = soft3 != null;
            Material veilMat = null;
            Material u;
            if (soft)
            {
                u = planes != null ? new Material(planes) : new Material(soft3);
                // The wisp texture fills in when there is no copied material or the copy has no
                // main texture; the sheet mask then replaces the mask whenever it loaded.
                if (planes == null || u.GetTexture("_MainTex") == null)
                {
                    u.SetTexture("_MainTex", wispTex);
                    u.SetTexture("_Mask", wispTex);
                }
                u.name = "HNR_FogSheet";
                if (maskTex != null)
                {
                    u.SetTexture("_Mask", maskTex);
                    u.SetTextureScale("_Mask", new Vector2(0.5f, 0.5f));
                    u.SetTextureOffset("_Mask", Vector2.zero);
                }
                u.SetTextureScale("_MainTex", new Vector2(0.37f, 0.37f));
                u.SetFloat("_Depth", 2f);
                u.SetFloat("_Fade", 100f);
                u.SetFloat("_EdgeFade", -30f);
                u.SetFloat("_ScrollX", 0.035f);
                u.SetFloat("_ScrollY", 0.012f);
                u.SetFloat("_Bright", 1.5f);
                u.SetFloat("_FogMult", 1f);
                u.SetFloat("_AlphaMult", 1f);
                u.SetFloat("_DitherAmount", 0.2f);
                // Sheets draw at 3001 and the veil at 3002, so the veil is rendered after the
                // sheets.
                u.renderQueue = 3001;
                // The veil starts as a copy of the sheet settings, then uses flat white textures
                // with no scrolling, so its look comes only from its colour and per-vertex alpha.
                veilMat = new Material(u);
                veilMat.name = "HNR_FogVeil";
                veilMat.SetTexture("_MainTex", Texture2D.whiteTexture);
                veilMat.SetTexture("_Mask", Texture2D.whiteTexture);
                veilMat.SetTextureScale("_MainTex", Vector2.one);
                veilMat.SetTextureScale("_Mask", Vector2.one);
                veilMat.SetFloat("_Fade", 1f);
                veilMat.SetFloat("_Depth", 0.6f);
                veilMat.SetFloat("_Bright", 1f);
                veilMat.SetFloat("_ScrollX", 0f);
                veilMat.SetFloat("_ScrollY", 0f);
                veilMat.renderQueue = 3002;
            }
            else
            {
                // Without the soft shader the sheets fall back to plain sprites and no veil is
                // created, so VeilTotal stays 0.
                u = new Material(Shader.Find("Sprites/Default"));
                u.name = "HNR_FogSheet";
                u.mainTexture = wispTex;
                u.renderQueue = 3100;
            }
            Plugin.Log.LogInfo("[fog] sheets: " + (soft ? "the game's soft effect" : "plain sprites") + ", planes " + (planes != null ? "found" : "not loaded"));
            sheets = new Part(transform, "HNR_FogSheets", Count, u);
            if (veilMat != null)
            {
                veil = new Part(transform, "HNR_FogVeil", Slices, veilMat);
            }
        }

        /// <summary>
        /// Clears Instance only if it still points here, then releases the meshes and materials
        /// each Part owns.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            if (sheets != null)
            {
                sheets.Destroy();
            }
            if (veil != null)
            {
                veil.Destroy();
            }
        }

        /// <summary>
        /// Returns a message for the console instead of throwing when the curse is off, the veil is
        /// absent or the property is unknown.
        /// </summary>
        internal static string Set(bool toVeil, string prop, float v)
        {
            FogWisps w = Instance;
            Material m = w == null ? null : (toVeil ? (w.veil == null ? null : w.veil.mat) : w.sheets.mat);
            if (m == null)
            {
                return "The Fog is not on this run.";
            }
            if (!m.HasProperty(prop))
            {
                return m.name + " has no " + prop + ".";
            }
            m.SetFloat(prop, v);
            return m.name + ": " + prop + " = " + v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string Describe()
        {
            FogWisps w = Instance;
            return w == null ? "(no sheets)" : "(sheets: " + (w.soft ? "soft effect" : "sprites") + ")";
        }

        private readonly Wisp[] w = new Wisp[Count];

        /// <summary>
        /// Places a wisp at a random direction biased forward and flattened vertically, at 4 to 19
        /// m when seeding and 11 to 19 m when respawning. Seeded wisps get a birth time 10 s back
        /// so they start fully faded in; respawned ones fade in over 3 s.
        /// </summary>
        private void Born(ref Wisp s, int i, Vector3 c, Vector3 fwd, float now, bool anywhere)
        {
            Vector3 dir = UnityEngine.Random.onUnitSphere + fwd * 0.5f;
            dir.y *= 0.85f;
            dir.Normalize();
            s.p = c + dir * UnityEngine.Random.Range(anywhere ? 4f : 11f, 19f);
            s.size = UnityEngine.Random.Range(3f, 6.5f);
            s.phase = UnityEngine.Random.value * 100f;
            s.roll = UnityEngine.Random.value * 360f;
            s.born = anywhere ? now - 10f : now;
            // Random flips and whole-number offsets from 0 to 39 vary each sheet's texture
            // coordinates; the change is uploaded on the next Push.
            sheets.SetUV(i, UnityEngine.Random.value < 0.5f, UnityEngine.Random.value < 0.5f, UnityEngine.Random.Range(0, 40), UnityEngine.Random.Range(0, 40));
        }

        /// <summary>
        /// Runs after other updates so the sheets follow the camera's final position for the frame.
        /// </summary>
        private void LateUpdate()
        {
            Camera cam = Camera.main;
            // Hides both meshes rather than destroying them, so the effect resumes when the curse
            // is on again or the player leaves the dungeon.
            if (!FogCurse.On || cam == null || ENT_Player.playerObject == null || Dungeon.Active)
            {
                sheets.mr.enabled = false;
                if (veil != null)
                {
                    veil.mr.enabled = false;
                }
                return;
            }
            sheets.mr.enabled = true;
            if (veil != null)
            {
                veil.mr.enabled = true;
            }
            float now = Time.time;
            float dt = Time.deltaTime;
            Transform camT = cam.transform;
            Vector3 c = camT.position;
            Vector3 right = camT.right;
            Vector3 up = camT.up;
            Vector3 fwd = camT.forward;
            Vector3 face = -fwd;
            // Seeds every wisp around the camera on the first active frame only; after that wisps
            // are only respawned once too far away.
            if (!seeded)
            {
                seeded = true;
                for (int i = 0; i < Count; i++)
                {
                    Born(ref w[i], i, c, fwd, now, true);
                }
            }

            Color day = FogCurse.FogColour;
            // On the soft path the tint goes into the material colour and vertices stay white; on
            // the sprite path the tint goes into the vertex colours.
            if (soft)
            {
                Color sc = new Color(
                    Mathf.Min(1f, day.r * 1.45f + 0.035f),
                    Mathf.Min(1f, day.g * 1.45f + 0.035f),
                    Mathf.Min(1f, day.b * 1.45f + 0.04f),
                    SheetAlpha);
                sheets.mat.SetColor("_Color", sc);
            }

            Color32 white = new Color32(255, 255, 255, 255);
            Color32 day32 = soft ? white : (Color32)new Color(
                Mathf.Clamp01(day.r * 1.35f + 0.03f),
                Mathf.Clamp01(day.g * 1.35f + 0.03f),
                Mathf.Clamp01(day.b * 1.35f + 0.035f), 1f);
            // Perlin noise over slow time gives a wind angle between 0 and 4π that wanders
            // smoothly; all wisps drift together at 0.35 m/s in that direction, plus a small
            // per-wisp wobble.
            float dir = Mathf.PerlinNoise(now * 0.03f, 3.7f) * Mathf.PI * 4f;
            Vector3 drift = new Vector3(Mathf.Cos(dir), 0f, Mathf.Sin(dir)) * 0.35f;
            for (int i = 0; i < Count; i++)
            {
                ref Wisp s = ref w[i];
                Vector3 wob = new Vector3(
                    Mathf.Sin(now * 0.21f + s.phase),
                    Mathf.Sin(now * 0.17f + s.phase * 1.3f) * 0.3f,
                    Mathf.Cos(now * 0.19f + s.phase)) * 0.12f;
                s.p += (drift + wob) * dt;
                Vector3 rel = s.p - c;
                float d = rel.magnitude;
                // The respawn happens in the same frame, and the distance is recomputed so the
                // fades below use the new position.
                if (d > Far)
                {
                    Born(ref s, i, c, fwd, now, false);
                    d = (s.p - c).magnitude;
                }
                // Full strength up to 13 m, fading to zero at 20 m; at 16.5 m behind is 0.5 and
                // its square 0.25.
                float behind = 1f - Mathf.Clamp01((d - (Far - 7f)) / 7f);
                float fade = Mathf.Clamp01((now - s.born) / 3f);
                float alpha = behind * behind * fade;
                if (!soft)
                {
                    // Sprite sheets also fade in between 2.5 and 5.5 m and are scaled to a fifth;
                    // at 4 m the extra factor is 0.5² * 0.2 = 0.05.
                    float arrive = Mathf.Clamp01((d - Near) / 3f);
                    alpha *= arrive * arrive * 0.2f;
                }
                // Each sheet sways up to 12 degrees around its own roll angle; r and u are half
                // extents in the camera plane, making a quad 2 * size wide and 1.5 * size tall
                // that faces the camera.
                float a = (s.roll + Mathf.Sin(now * 0.05f + s.phase) * 12f) * Mathf.Deg2Rad;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                Vector3 r = (right * ca + up * sa) * s.size;
                Vector3 u = (up * ca - right * sa) * (s.size * 0.75f);
                Color32 px = day32;
                px.a = (byte)(Mathf.Clamp01(alpha) * 255f);
                sheets.Quad(i, s.p, r, u, face, px);
            }
            // Bounds are reset each frame to a 50 m cube around the camera because the vertices
            // move every frame.
            sheets.Push(c, Far * 2f + 10f);
            if (veil != null)
            {
                veil.mat.SetColor("_Color", new Color(
                    Mathf.Min(1f, day.r * 1.35f + 0.03f),
                    Mathf.Min(1f, day.g * 1.35f + 0.03f),
                    Mathf.Min(1f, day.b * 1.35f + 0.035f), 1f));
                // Half the view height per metre of depth, with a 15% margin, so each slice
                // overfills the screen; at a 60° field of view this is about 0.664.
                float th = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.15f;
                float asp = cam.aspect;
                for (int i = 0; i < Slices; i++)
                {
                    float f = i / (float)(Slices - 1);
                    // Slices are spaced geometrically from 0.5 m (f = 0) to 7 m (f = 1), closer
                    // together near the camera.
                    float d = 0.5f * Mathf.Pow(14f, f);
                    float h = d * th;
                    veil.Quad(i, c + fwd * d, right * (h * asp), up * h, face, new Color32(255, 255, 255, VeilA[i]));
                }
                veil.Push(c, 28f);
            }
        }

        /// <summary>
        /// Per-wisp state: world position, half width, phase for wobble and sway, base roll in
        /// degrees, and birth time for the fade-in.
        /// </summary>
        private struct Wisp
        {
            internal Vector3 p;
            internal float size;
            internal float phase;
            internal float roll;
            internal float born;
        }

        /// <summary>
        /// Owns one dynamic mesh of n independent quads plus the arrays it is rebuilt from, and its
        /// material, which Destroy releases.
        /// </summary>
        private sealed class Part
        {
            internal Mesh mesh;
            internal Material mat;
            internal MeshRenderer mr;
            internal Vector3[] verts;
            internal Vector3[] normals;
            internal Vector2[] uv;
            internal Color32[] cols;
            internal bool uvDirty;

            internal Part(Transform parent, string name, int n, Material m)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(parent, false);
                mat = m;
                verts = new Vector3[n * 4];
                normals = new Vector3[n * 4];
                uv = new Vector2[n * 4];
                cols = new Color32[n * 4];
                int[] tris = new int[n * 6];
                for (int i = 0; i < n; i++)
                {
                    SetUV(i, false, false);
                    // Each quad uses four vertices and six indices; the order (0, 2, 1) and (0, 3,
                    // 2) is clockwise when r points right and u up on screen, which Unity draws as
                    // the front face.
                    int v = i * 4, t = i * 6;
                    tris[t] = v;
                    tris[t + 1] = v + 2;
                    tris[t + 2] = v + 1;
                    tris[t + 3] = v;
                    tris[t + 4] = v + 3;
                    tris[t + 5] = v + 2;
                }
                mesh = new Mesh();
                mesh.name = name;
                mesh.MarkDynamic();
                mesh.vertices = verts;
                mesh.normals = normals;
                mesh.uv = uv;
                mesh.colors32 = cols;
                mesh.triangles = tris;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }

            /// <summary>
            /// Flipping swaps the 0 and 1 edges; kx and ky shift all four coordinates by whole
            /// units.
            /// </summary>
            internal void SetUV(int i, bool fx, bool fy, int kx = 0, int ky = 0)
            {
                float u0 = fx ? 1f : 0f, u1 = 1f - u0;
                float v0 = fy ? 1f : 0f, v1 = 1f - v0;
                u0 += kx; u1 += kx;
                v0 += ky; v1 += ky;
                int v = i * 4;
                uv[v] = new Vector2(u0, v0);
                uv[v + 1] = new Vector2(u1, v0);
                uv[v + 2] = new Vector2(u1, v1);
                uv[v + 3] = new Vector2(u0, v1);
                uvDirty = true;
            }

            /// <summary>
            /// Corners are p minus or plus the half extents r and u, in the order the triangle
            /// indices expect; all four share one normal and colour.
            /// </summary>
            internal void Quad(int i, Vector3 p, Vector3 r, Vector3 u, Vector3 n, Color32 c)
            {
                int v = i * 4;
                verts[v] = p - r - u;
                verts[v + 1] = p + r - u;
                verts[v + 2] = p + r + u;
                verts[v + 3] = p - r + u;
                normals[v] = normals[v + 1] = normals[v + 2] = normals[v + 3] = n;
                cols[v] = cols[v + 1] = cols[v + 2] = cols[v + 3] = c;
            }

            /// <summary>
            /// Makes a quad transparent and collapses it onto the first vertex, so it has no area.
            /// </summary>
            internal void Hide(int i)
            {
                int v = i * 4;
                cols[v] = cols[v + 1] = cols[v + 2] = cols[v + 3] = default(Color32);
                verts[v] = verts[v + 1] = verts[v + 2] = verts[v + 3] = verts[0];
            }

            /// <summary>
            /// Vertex, normal and colour arrays are uploaded every call, but UVs only after SetUV
            /// changed them.
            /// </summary>
            internal void Push(Vector3 centre, float reach)
            {
                mesh.vertices = verts;
                mesh.normals = normals;
                mesh.colors32 = cols;
                if (uvDirty)
                {
                    mesh.uv = uv;
                    uvDirty = false;
                }
                mesh.bounds = new Bounds(centre, Vector3.one * reach);
            }

            internal void Destroy()
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
                if (mat != null)
                {
                    UnityEngine.Object.Destroy(mat);
                }
            }
        }
    }

    /// <summary>
    /// Harmony field references to private game fields, built once when the class is first used.
    /// </summary>
    internal static class GameCompat
    {
        private static readonly AccessTools.FieldRef<List<CL_AssetManager.WKDatabaseHolder>> DatabasesRef =
            AccessTools.StaticFieldRefAccess<List<CL_AssetManager.WKDatabaseHolder>>(AccessTools.Field(typeof(CL_AssetManager), "databases"));
        private static readonly AccessTools.FieldRef<HandItem_Shoot, bool> PrimedRef = AccessTools.FieldRefAccess<HandItem_Shoot, bool>("primed");
        private static readonly AccessTools.FieldRef<Item, bool> CosmeticRef = AccessTools.FieldRefAccess<Item, bool>("isCosmetic");

        /// <summary>
        /// Returns the game's own list object, so changes to it affect the game.
        /// </summary>
        internal static List<CL_AssetManager.WKDatabaseHolder> Databases
        {
            get { return DatabasesRef(); }
        }

        /// <summary>
        /// Null items read as not primed, and SetPrimed ignores null, so callers need no null
        /// checks.
        /// </summary>
        internal static bool GetPrimed(HandItem_Shoot h)
        {
            return h != null && PrimedRef(h);
        }

        internal static void SetPrimed(HandItem_Shoot h, bool value)
        {
            if (h != null)
            {
                PrimedRef(h) = value;
            }
        }

        internal static bool IsCosmetic(Item i)
        {
            return i != null && CosmeticRef(i);
        }
    }
}
