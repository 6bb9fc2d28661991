using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// <summary>The drowned character: two charges that recharge a little at a time, a breath bar that never
    /// empties, an occasional ambient voice line, and a trident that is handed back whenever it goes missing.</summary>
    internal static class Drowned
    {
        internal const string Id = "drowned";
        internal const float MaxCharges = 2f;
        internal const float RechargeSeconds = 10f;     // the time to refill every charge from empty.
        internal const float HoldTime = 0.3f;
        internal const bool ManaEnabled = false;

        internal static float Charges = MaxCharges;
        internal static Texture2D SlotTex, LeftSlotTex, ShellTex, RiptideTex;
        internal static Sprite[] Splash = new Sprite[0];    // splash_0..3.png, where present.
        internal static AudioClip[] RiptideSound = new AudioClip[0];
        internal static AudioClip[] SplashSound = new AudioClip[0];
        internal static AudioClip[] Ambient = new AudioClip[0];
        static float nextAmbient = -1f;
        static float missingSince = -1f;
        static float bumpAt = -10f;
        static readonly AccessTools.FieldRef<ENT_Player, float> Breath = AccessTools.FieldRefAccess<ENT_Player, float>("curBreathAmount");
        internal static bool Ready => true;

        static bool loaded;

        internal static bool Is(ENT_Player pl) => pl != null && pl == ENT_Player.playerObject && HNRCharacters.IdOf(pl) == Id;

        internal static void LoadNow() => Load();

        static void Load()
        {
            if (loaded || Plugin.Instance == null) return;
            // This is set before any loading, so missing files or failed clips are never tried
            // again.
            loaded = true;

            string dir = Path.Combine(Plugin.AssetDir, "miner", "trident");
            SlotTex     = MinerPickaxe.Load(Path.Combine(dir, "hotbar_offhand_right.png"));
            LeftSlotTex = MCAssets.Load("hotbar_offhand_left.png");
            ShellTex    = MinerPickaxe.Load(Path.Combine(dir, "nautilus_shell.png"));
            var rip = MinerPickaxe.Load(Path.Combine(dir, "riptide.png"));
            // Only a 64x64 riptide image is cut. With any other size RiptideTex stays null.
            if (rip != null && rip.width == 64 && rip.height == 64)
            {
                var band = new Texture2D(64, 32, TextureFormat.RGBA32, false);
                band.filterMode = FilterMode.Point; band.wrapMode = TextureWrapMode.Repeat; band.name = "riptide_band";
                RiptideTex = band;
                // GetPixels(0, 16, 64, 32) reads rows 16 to 47, which is the central 64x32 strip.
                RiptideTex.SetPixels(rip.GetPixels(0, 16, 64, 32));   // the middle band.
                RiptideTex.Apply(false);
            }
            var sp = new List<Sprite>();
            for (int i = 0; i < 4; i++)
            {
                var t = MinerPickaxe.Load(Path.Combine(dir, "splash_" + i + ".png"));
                if (t != null) sp.Add(Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), t.width));
            }
            Splash = sp.ToArray();
            Plugin.Instance.StartCoroutine(Clips(dir, "riptide", 3, c => RiptideSound = c));
            Plugin.Instance.StartCoroutine(Clips(dir, "splash", 1, c => SplashSound = c));
            Plugin.Instance.StartCoroutine(Clips(Path.Combine(Plugin.AssetDir, "miner", "voice_drowned"), "ambient", 5, c => Ambient = c));
        }

        internal static IEnumerator Clips(string dir, string name, int n, System.Action<AudioClip[]> set)
        {
            var list = new List<AudioClip>();
            for (int i = 1; i <= n; i++)
            {
                string p = Path.Combine(dir, name + i + ".ogg");
                // Missing numbered files are skipped, so the array holds only the clips that
                // loaded, and it may be empty. The setter runs once, after every request has
                // finished.
                if (!File.Exists(p)) continue;
                using (var r = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
                {
                    yield return r.SendWebRequest();
                    if (r.result == UnityWebRequest.Result.Success) list.Add(HnrClip.Named(r));
                }
            }
            set(list.ToArray());
        }

        static ENT_Player lastPlayer;
        static bool seen;
        static float nextWatch;

        internal static void Tick()
        {
            Load();
            var pl = ENT_Player.playerObject;
            // A new or replaced player object starts over with full charges and an unseen trident.
            // This keeps the two-second give-back from firing for a trident the new player never
            // had.
            if (pl != lastPlayer) { lastPlayer = pl; seen = false; missingSince = -1f; Charges = MaxCharges; }
            if (!Is(pl) || pl.dead) return;
            Load();

            // Two charges, recharged a little at a time; none while a riptide run is on.
            if (RiptideRun.Active == null && Charges < MaxCharges)
            {
                int before = Mathf.FloorToInt(Charges);
                // Each second adds MaxCharges / RechargeSeconds = 0.2 charge, so going from 0 to 2
                // takes 10 seconds and one charge takes 5. The Min clamp keeps a long frame from
                // pushing Charges past 2.
                Charges = Mathf.Min(MaxCharges, Charges + Time.deltaTime * MaxCharges / Drowned.RechargeSeconds);
                // A bubble plays only when the whole-number part goes up, for example 0.98 to
                // 1.02, so each refilled charge sounds once rather than every frame.
                if (Mathf.FloorToInt(Charges) > before)
                {
                    bumpAt = Time.unscaledTime;
                    if (Trident.Bubble.Length > 0) Trident.Play(Trident.Bubble, pl.transform.position + Vector3.up, 0.35f, 1.4f);
                }
            }

            // No air: a full breath bar every frame.
            try { Breath(pl) = pl.breathMax; } catch { }

            // The character has a voice - an ambient line every so often.
            if (nextAmbient < 0f) nextAmbient = IdleClock.Now + UnityEngine.Random.Range(Drowned.RechargeSeconds, 25f);
            else if (IdleClock.Now >= nextAmbient && Ambient.Length > 0)
            {
                nextAmbient = IdleClock.Now + UnityEngine.Random.Range(15f, 35f);
                HerobrineFX.Play2D(Ambient, 0.45f * HNRSettings.VoiceVolume);
            }

            if (Time.time < nextWatch) return;
            nextWatch = Time.time + 0.5f;
            Watch(pl);
        }

        /// <summary>Thrown, dropped or taken - the trident is the player's all the same: if it is neither in hand
        /// nor somewhere in the world, it is handed straight back. Two seconds of grace, so the throw that just
        /// flew away - and the catch that is about to come back - are never doubled.</summary>
        static void Watch(ENT_Player pl)
        {
            bool have;
            // If Trident.Exists throws, the check is skipped and missingSince stays as it was, so
            // a failed check neither starts nor clears the countdown.
            try { have = Trident.Exists(pl); } catch { return; }
            if (have) { seen = true; missingSince = -1f; return; }
            // The trident is handed back only after it has been seen at least once, so a player
            // who never held it gets none. A paused game stops the countdown.
            if (!seen || CL_GameManager.gMan == null || CL_GameManager.gMan.isPaused) return;
            // The first missing check only starts the clock. Since Watch runs every half second,
            // the give-back comes after about 2 to 2.5 seconds of absence.
            if (missingSince < 0f) { missingSince = UnityEngine.Time.time; return; }
            if (UnityEngine.Time.time - missingSince < 2f) return;
            // Clearing the timer first means one absence gives back only one trident. A later
            // absence needs another full two seconds.
            missingSince = -1f;
            Trident.GiveBack("it was nowhere");
        }

        internal static bool Spend()  // one charge; false with none left.
        {
            // Only whole charges can be spent, so 1.9 allows one spend and leaves 0.9.
            if (Charges < 1f) return false;
            Charges -= 1f;
            return true;
        }

        internal static void DrawSlot(float cx, float h)
        {
            var pl = ENT_Player.playerObject;
        }
    }
}
