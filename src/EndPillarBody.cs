using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace HerobrineNotRemoved
{
    // The End Pillar. Its health is stone and a nest of endermite hearts inside it.
    //
    //   A blow bursts endermites first, two points each, and chips the stone with what is left.
    //   Wither Sickness spares the endermites and chips only the stone.
    //   It does not eat.
    internal static class EndPillarBody 
    {
        internal const float Gravity = 0.3f;
        internal const float Climb = 0.7f;      // climbing travel is scaled by this
        internal static readonly MCEffect Heavy = new MCEffect
        {
            id = "endpillar_heavy",
            name = "Heavy Stone",
            about = new[] { "The world pulls it down harder.", "It climbs slowly." },
            iconFile = Path.Combine("..", "hnr", "characters", "endpillar", "effect_heavy.png"), harmful = true
        };
        internal static readonly MCEffect Rot = new MCEffect
        {
            id = "endpillar_rot", name = "End Rot", harmful = false,
            about = new[] { "A nest of endermites grows inside it.", "They hold it together.", "Crushed, one takes it where it looks." },
            iconFile = Path.Combine("..", "hnr", "characters", "endpillar", "effect_end_rot.png")
        };
        internal static readonly MCEffect Bestial = new MCEffect
        {
            id = "endpillar_bestial", name = "Bestial", harmful = true,
            about = new[] { "Tools wear out far faster in its grip.", "Its blows with them land weakly." },
            iconFile = Path.Combine("..", "hnr", "characters", "endpillar", "effect_bestial.png")
        };
        internal const float BestialWear = 2.25f;   // a tool spends two and a quarter times its toll
        internal const float BestialHit = 0.25f;    // and deals only a quarter of its damage
        // Its idle cries.
        static AudioClip[] idles;
        static bool loadingIdles;
        static float idleIn = 20f;

        // Three heart containers of stone hold up to six points between them.
        // The rest of the bar is the nest, two points for each endermite.
        internal const int StoneHearts = 3;
        /// <summary>
        /// This is six stone points plus eight endermites at two points each, and the bar has room
        /// for eight.
        /// </summary>
        internal const float MaxPoints = 22f;
        const float StoneMax = 6f;

        /// <summary>
        /// A negative value means it has not synced yet.
        /// </summary>
        static int synced = -1;
        static readonly AccessTools.FieldRef<ENT_Player, float> HealTimer =
            AccessTools.FieldRefAccess<ENT_Player, float>("healTimer");
        static float refusedAt = -9f;

        /// <summary>
        /// Only the local player counts.
        /// </summary>
        internal static bool Is(ENT_Player pl) =>
            pl != null && pl == ENT_Player.playerObject && pl.HasPerk("Perk_Character_EndPillar");
        
        // A blow with its tools lands a quarter as hard.
        internal static float BestialMelee(ENT_Player pl, Item weapon)
        {
            // Without a weapon, with bare fists, or for anyone else, the damage is left as is.
            if (weapon == null || EndPillarFists.Striking || !Is(pl) || !Tool(weapon)) return 1f;
            return BestialHit;
        }

        // A tool is read straight off its hand
        static bool Tool(Item it) => MinerPickaxe.TierOf(it) != null
            || it.handItemAsset is HandItem_Melee || (MCData.Def(MCItems.IdOf(it))?.IsTool ?? false);
        
        internal static void Tick(float dt)
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (!Is(pl) || pl.dead || dt <= 0f) return;
            // The count is updated before Sync, so the health follows it in the same tick.
            EndRot.Tick(dt);
            Sync(pl);
            EndermiteLife.Tick(dt);
            idleIn -= dt;
            if (idleIn > 0f) return;
            idleIn = UnityEngine.Random.Range(25f, 55f);
            // The first cry that comes due starts loading and goes unheard.
            if (idles == null) { LoadIdles(); return; }
            if (idles.Length == 0) return;
            HerobrineFX.Play2D(new[] { idles[UnityEngine.Random.Range(0, idles.Length)] },
                0.45f * HNRSettings.VoiceVolume);
        }

        static void LoadIdles()
        {
            // This guard keeps the loader from starting twice.
            if (loadingIdles || Plugin.Instance == null) return;
            loadingIdles = true;
            Plugin.Instance.StartCoroutine(Load());
        }

        static IEnumerator Load()
        {
            List<AudioClip> l = new List<AudioClip>();
            string dir = Path.Combine(Plugin.AssetDir, "miner", "voice_endpillar");
            // The files idle1 to idle5 are optional, and missing ones are skipped.
            for (int i = 1; i <= 5; i++)
            {
                string f = Path.Combine(dir, $"idle{i}.ogg");
                if (File.Exists(f)) using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + f, AudioType.OGGVORBIS))
                {
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success) l.Add(HnrClip.Named(req));
                }
            }
            // If no files load, the array is empty and the cries stay silent without another
            // attempt.
            idles = l.ToArray();
        }
        
        /// <summary>
        /// The next Sync treats the health as new and keeps at least one stone point.
        /// </summary>
        internal static void Unsync() => synced = -1;

        static float Point(ENT_Player pl) => pl.maxHealth / 20f;               // one game health: half a heart
        static float Own(ENT_Player pl)   => pl.maxHealth / MaxPoints;        // one of its own points in health

        // The health tracks what its chamber currently holds.
        internal static void Sync(ENT_Player pl)
        {
            if (!Is(pl) || pl.dead || pl.maxHealth <= 0f) return;
            EndRot.EnsureLoaded();
            int mites = EndRot.Count;
            float point = Own(pl);
            float own = pl.health / point;                    // its total, stone and mites
            // On the first sync after a reset the stone is kept at one point or more. After that
            // it is reckoned against the previous count, so endermites gained or lost since then
            // leave the stone alone. With maxHealth 100 and health 50 its total is 11, and three
            // endermites leave 5 stone.
            float stone = synced < 0 ? Mathf.Clamp(own - 2f * mites, 1f, 6f) : Mathf.Clamp(own - 2f * synced, 0f, 6f);
            if (synced >= 0 && synced != mites)
                Plugin.Log.LogInfo($"[endpillar] its chamber: {synced} -> {mites} endermite heart(s), {stone:0.#} stone point(s)");
            synced = mites;

            // It is never healed past what it holds, and never lets go of a point it holds.
            float want = Mathf.Clamp((stone + 2f * mites) * point, 0.0001f * point, pl.maxHealth);
            if (Mathf.Abs(pl.health - want) > 0.0001f) pl.health = want;
        }

        internal static void HealHalf(ENT_Player pl)
        {
            float point = Own(pl);
            int mites = Mathf.Max(0, synced);
            // This aims at half of the 22 points but never lowers the stone it has. Two endermites
            // give 7, capped to 6, so the total is 10. Five endermites give 1, raised to its
            // current stone.
            float stone = Mathf.Clamp(11f - 2f * mites, StonePoints(pl), 6f);
            pl.health = Mathf.Max(0.0001f, stone + 2f * mites) * point;
        }

        // The stone points it has, above what its endermites hold.
        internal static float StonePoints(ENT_Player pl) =>
            Mathf.Clamp(pl.health / Own(pl) - 2f * Mathf.Max(0, synced), 0f, 6f);

        // Takes points from the stone only, and returns the stone left.
        internal static float ChipStone(ENT_Player pl, float points)
        {
            if (!Is(pl) || pl.dead || pl.maxHealth <= 0f) return 0f;
            Sync(pl);                     // its worth is always its chamber's, first
            float point = Own(pl);
            float stone = Mathf.Max(0f, StonePoints(pl) - points);
            // The floor keeps a chip from taking the health to zero by itself.
            pl.health = Mathf.Max(0.0001f, stone + 2f * Mathf.Max(0, synced)) * point;
            // Taking stone resets the heal delay. A failure to write it is ignored.
            try { HealTimer.Invoke(pl) = pl.healDelay; } catch { }
            return stone;
        }

        // Anything it would eat, bar an endermite.
        static bool Food(Item item, HandItem hi) => !Endermite.Is(item ?? hi?.item) && MinerItems.Ingested(item, hi);

        static void Refuse()
        {
            // Several patches can refuse the same use, so the cry plays at most once every half
            // second.
            if (Time.time - refusedAt < 0.5f) return;
            refusedAt = Time.time;
            EndRot.Play("say", 4, 0.4f, 0.62f, 0.72f);
        }

        /// <summary>
        /// It returns false, so the original Use is skipped only for this character.
        /// </summary>
        static bool Refused() { Refuse(); return false; }

        const int Boil = 4;
        static readonly string[] txNames =
        {
            "heart_stone_full", "heart_stone_half", "heart_stone_full_blink", "heart_stone_half_blink",
            "heart_mite_blink", "heart_mite_empty", "heart_goo", "heart_mite_0", "heart_mite_1",
            "heart_mite_2", "heart_mite_3", "heart_stone_full_hardcore", "heart_stone_half_hardcore",
            "heart_stone_full_blink_hardcore", "heart_stone_half_blink_hardcore"
        };
        static readonly Texture2D[] tx = new Texture2D[15];
        const int SFull = 0, SHalf = 1, SFullB = 2, SHalfB = 3, MBlink = 4, MEmpty = 5, Goo = 6, M0 = 7;
        const int HardStone = 11;
        static Texture2D Tx(int i) => tx[i] == null
            ? tx[i] = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", "endpillar", txNames[i] + ".png")) : tx[i];
        
        // The endermites writhe through four frames, each out of step with the next.
        static int BoilFrame(int j, float now, float fps) => 7 + (int)(now * fps + j * 2.37f) % 4;

        static int lastStone = -1, shownStone, lastMites = -1;
        static readonly float[] gainedAt = new float[8], lostAt = new float[8];
        static readonly bool[] burst = new bool[8];
        static float stoneBlinkUntil, stoneShownAt, panicUntil;
        internal static void DrawHud(ENT_Player pl, float cx, float y0)
        {
            float now = Time.unscaledTime;
            int mites = Mathf.Clamp(EndRot.Count, 0, 8);
            // The small offset keeps float noise from showing an extra half heart, and the
            // 0.0001-point health floor shows as empty.
            int stone = pl.dead ? 0 : Mathf.Clamp(Mathf.CeilToInt(StonePoints(pl) - 0.001f), 0, 6);
            // The first draw only takes note of the counts, and the timestamps start long past, so
            // nothing animates.
            if (lastStone < 0) { lastStone = shownStone = stone; lastMites = mites; for (int i = 0; i < 8; i++) gainedAt[i] = lostAt[i] = -9f; }

            // The stone blinks first and drops second, only where a heart is visibly lost.
            if (stone < lastStone) { stoneBlinkUntil = now + 1f; stoneShownAt = now; shownStone = lastStone; }
            else if (stone > lastStone) stoneBlinkUntil = now + .5f;
            if (now - stoneShownAt > 1f) shownStone = stone;
            lastStone = stone;

            // A mite that appears pops in; one that is lost either bursts or floats away.
            if (mites > lastMites)
            {
                // New endermites arrive 70ms apart. Until its time comes, gainedAt lies in the
                // future and the slot stays empty.
                for (int i = lastMites; i < mites; i++) { gainedAt[i] = now + (i - lastMites) * 0.07f; lostAt[i] = -9f; }
            }
            else if (mites < lastMites)
            {
                // Mites lost right after a blow burst; all else is ordinary.
                bool instant = now - EndRot.LostAt < Gravity;
                if (instant) panicUntil = now + 0.9f;
                for (int i = mites; i < lastMites; i++)
                {
                    lostAt[i] = now; burst[i] = instant;
                    if (instant) for (int s = 0; s < 6; s++)   // a burst scatters specks of goo
                    {
                        float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                        specks.Add(new Speck
                        {
                            at = new Vector2((3 + i) * 8f + 4.5f, 4.5f),
                            vel = new Vector2(Mathf.Cos(a) * UnityEngine.Random.Range(10f, 26f), Mathf.Sin(a) * 14f - UnityEngine.Random.Range(14f, 26f)),
                            t0 = now + 0.12f, life = UnityEngine.Random.Range(0.35f, 0.55f)
                        });
                    }
                }
            }
            lastMites = mites;

            // Eleven slots of 8 pixels are centred on cx.
            float left = cx - 8f * 5.5f;

            // The blinking stone flips every 150ms.
            bool blinking = stoneBlinkUntil > now && (int)((stoneBlinkUntil - now) / 0.15f) % 2 == 1;

            // Jitter that changes twenty times a second.
            System.Random dm = new System.Random(Mathf.FloorToInt(now * 20f) * 312871);

            // The whole bar trembles when it is low.
            bool tremble = pl.health / Own(pl) <= 4f;
            bool panic = panicUntil > now;

            // One mite at a time lifts by a pixel, in a wave every 3.2 seconds.
            float per = now % 3.2f;
            // The wave passes eight slots in .56s, 70ms each, and then rests until the 3.2s period
            // is over.
            int risingFrom = per < .56f ? (int)(per / .07f) : -1;

            // Slots 0 to 2 are stone and 3 to 10 are endermites, with j counting from zero.
            for (int i = 10; i >= 0; i--)
            {
                float x = left + i * 8f;
                float y = y0 + (i < 3 ? WitherCurse.Jolt(x) : 0f);
                if (tremble) y += dm.Next(2);
                // The stone heights are kept for the outline pass after the loop.
                if (i < rimY.Length) rimY[i] = y;
                if (i < 3)
                {
                    MCAssets.Blit(MCSurvival.T(blinking ? "hud_heart_container_blinking" : "hud_heart_container"), x, y, 9f, 9f);
                    // Heart i holds points 2i+1 and 2i+2. With 3 stone, heart 0 is full, heart 1
                    // is half and heart 2 is empty.
                    int which = 2 * i;
                    // The hardcore textures start at index 11.
                    int sMax = RunMode.Hard ? HardStone : 0;
                    // For one second the old count blinks beneath the new one, so the hearts that
                    // were lost flash before they drop.
                    if (blinking && which < shownStone) Draw(Tx(sMax + (which + 1 == shownStone ? SHalfB : SFullB)), x, y, 1f, Vector2.zero, 1f);
                    if (which < stone) Draw(Tx(sMax + (which + 1 == stone ? SHalf : SFull)), x, y, 1f, Vector2.zero, 1f);
                    continue;
                }
                int j = i - 3;
                Draw(Tx(MEmpty), x, y, 1f, Vector2.zero, 1f);
                if (j < mites)
                {
                    float t = now - gainedAt[j];
                    if (t < 0f) continue;
                    // pops in with a single overshoot
                    float s = t < .45f ? 1f - Mathf.Exp(-t * 12f) * Mathf.Cos(t * 22f) : 1f;
                    if (j == risingFrom && !panic) y--;
                    if (panic) y += dm.Next(2);
                    Draw(Tx(BoilFrame(j, now, panic ? 16f : 6f)), x, y, s, Vector2.zero, 1f);
                    if (t < .12f) Draw(Tx(MBlink), x, y, s, Vector2.zero, 1f - t / .12f);   // a flash arrives with it
                    continue;
                }

                float burned = now - lostAt[j];
                if (burst[j] && burned < Gravity)
                {
                    // The flash swells, then grows and fades.
                    if (burned < .12f) Draw(Tx(MBlink), x, y, 1f + BestialHit * Mathf.Sin(burned / .12f * Mathf.PI), Vector2.zero, 1f);
                    else Draw(Tx(MBlink), x, y, 1.15f + (burned - .12f) * 2.5f, Vector2.zero, 1f - (burned - .12f) / .18f);
                }
                else if (!burst[j] && burned < .4f)
                {
                    // An ordinary loss wiggles upward and fades over .4s.
                    float t = burned / .4f;
                    Draw(Tx(BoilFrame(j, now, 20f)), x, y, 1f, new Vector2(Mathf.Sin(burned * 60f) * .6f, -12f * t * t), 1f - t);
                }
                else if (j == mites && !EndRot.Full)
                {
                    // The next mite shows faintly as the nest grows towards it.
                    float g = EndRot.Progress;
                    float flicker = .4f * g * g;
                    if (g > .85f) flicker += .12f * Mathf.Sin(now * 14f);
                    Draw(Tx(BoilFrame(j, now, 3f)), x, y, 1f, Vector2.zero, Mathf.Clamp01(flicker));
                }
            }

            // The Wither's rim outlines the stone hearts.
            if (WitherCurse.Rim > 0f)
                for (int i = Mathf.Min(StoneHearts, rimY.Length) - 1; i >= 0; i--)
                    WitherCurse.Outline(MCSurvival.T("hud_heart_container"), left + i * 8f, rimY[i], 9f);

            // The specks of a burst fly out, fall and fade.
            for (int i = specks.Count - 1; i >= 0; i--)
            {
                Speck s = specks[i];
                float t = now - s.t0;
                if (t >= s.life) { specks.RemoveAt(i); continue; }
                if (t < 0f) continue;
                // Specks fall at 90 px/s² in screen space, where y grows downward.
                Vector2 at = s.at + s.vel * t + new Vector2(0f, 90f * t * t);
                // Specks are 2 pixels square and are placed relative to the bar, like the slot
                // centres where they start.
                Draw(Tx(Goo), left + at.x - 1f, y0 + at.y - 1f, 1f, Vector2.zero, 1f - t / s.life, 2f);
            }
        }
        static readonly float[] rimY = new float[32];
        static readonly List<Speck> specks = new List<Speck>();
        struct Speck { public Vector2 at, vel; public float t0, life; }

        static void Draw(Texture2D tex, float x, float y, float s, Vector2 off, float alpha, float size = 9f)
        {
            if (tex == null || s <= 0.01f || alpha <= 0.01f) return;
            float d = size * s;
            Color col = GUI.color;
            if (alpha < 1f) GUI.color = new Color(col.r, col.g, col.b, col.a * alpha);
            // The texture is scaled about the slot centre, and GUI.color is put back afterwards.
            MCAssets.Blit(tex, x + size / 2f - d / 2f + off.x, y + size / 2f - d / 2f + off.y, d, d);
            GUI.color = col;
        }
        [HarmonyPatch(typeof(ENT_Player), "Hang")]
        static class ClimbPatch
        {
            // Hang sets the velocity and returns the travel; both are scaled down while it climbs.
            static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");
            static void Prefix(ENT_Player __instance, out Vector3 __state) => __state = Vel(__instance);
            static void Postfix(ENT_Player __instance, Vector3 __state, ref Vector3 __result)
            {
                if (!Is(__instance)) return;
                // Only the change Hang made to the velocity is scaled. If it sets 5 from 0, 3.5
                // remains.
                Vel(__instance) = __state + (Vel(__instance) - __state) * Climb;
                __result *= Climb;
            }
        }

        // It refuses to eat.
        [HarmonyPatch(typeof(Item), "Use")]
        [HarmonyPriority(800)]
        static class NoTaking
        {
            static bool Prefix(Item __instance)
            {
                ENT_Player pl = ENT_Player.playerObject;
                // With an inventory open, Use goes through untouched.
                if (__instance == null || !Is(pl) || pl.dead || MinerInvUI.AnyOpen) return true;
                if (!Food(__instance, __instance.GetHandItem())) return true;
                Refuse(); return false;
            }
        }

        [HarmonyPatch(typeof(HandItem_Food), "Use")]
        static class NoFood
        {
            static bool Prefix() => !Is(ENT_Player.playerObject) || Refused();
        }

        // A cure taken by mouth is food all the same
        [HarmonyPatch(typeof(HandItem_Buff), "Use")]
        static class NoBuff
        {
            static bool Prefix(HandItem_Buff __instance) =>
                !Is(ENT_Player.playerObject) || !Food(null, __instance) || Refused();
        }

        // One blow bursts endermites first, then chips the stone
        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        [HarmonyPriority(0)]
        static class BlowPatch
        {
            private static void Prefix(ENT_Player __instance, out float __state)
            {
                // -1 tells the Postfix that this blow was not its own, or that it was already
                // dead.
                __state = -1f;
                if (!Is(__instance) || __instance.dead) return;
                Sync(__instance);
                __state = __instance.health;
            }

            private static void Postfix(ENT_Player __instance, Damageable.DamageInfo info, float __state)
            {
                try
                {
                    if (__state < 0f || !Is(__instance) || __instance.dead || __instance.maxHealth <= 0f)
                        return;

                    // A Totem of Undying saved it this frame.
                    if (Totem.SavedFrame == Time.frameCount) return;

                    // The shield blocked the blow this frame, so the stone is spared.
                    if (MCShield.BlockedFrame == Time.frameCount) return;

                    float point = Point(__instance);
                    float unit = Own(__instance);
                    // The damage is measured on the game's scale of 20 but spent on its own scale
                    // of 22. With maxHealth 100, a loss of 10 health is 2 points, which is one
                    // endermite.
                    float landed = (__state - __instance.health) / point;     // exactly what the damage did
                    if (landed <= 0.0001f) return;

                    int mites = Mathf.Max(0, synced);
                    // The stone is read from the health before the blow, which the Prefix synced,
                    // so the engine's own cut is thrown away and the health is rewritten below.
                    float stone = __state / unit - 2f * mites;

                    // Wither Sickness spares the endermites.
                    if (info != null && info.tags != null && info.tags.Contains("hnr_wither_sickness"))
                    {
                        stone = Mathf.Max(0f, stone - landed);
                        synced = mites;
                        try { HealTimer.Invoke(__instance) = __instance.healDelay; } catch { }
                        Plugin.Log.LogInfo($"[endpillar] Wither Sickness: {Mathf.Max(0f, stone):0.#} stone point(s) left, the chamber spared");
                        __instance.health = Mathf.Max(0.0001f, stone + 2f * synced) * unit;
                        return;
                    }

                    // A blow that lands at all bursts at least one endermite, and otherwise one
                    // per two points, rounded half up. A blow of 1 bursts one and spares the
                    // stone, 5 against three endermites bursts three with nothing left over, and 5
                    // against one bursts it and chips 3 off the stone.
                    int owned = mites > 0 ? Mathf.Clamp(Mathf.FloorToInt(landed / 2f + .5f), 1, mites) : 0;
                    stone -= Mathf.Max(0f, landed - 2f * owned);
                    if (owned > 0) EndRot.Lose(owned);
                    synced = mites - owned;

                    Plugin.Log.LogInfo($"[endpillar] a blow of {landed:0.#} points: {owned} endermite heart(s) burst, {Mathf.Max(0f, stone):0.#} stone point(s) left");
                    __instance.health = Mathf.Max(0.0001f, stone + 2f * synced) * unit;
                }
                catch (Exception e) { Plugin.Log.LogError($"[endpillar] blow: {e}"); }
            }
        }
    }
}
