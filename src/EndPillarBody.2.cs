/*
 * Turns the local player who has the End Pillar perk into a two-part body: up to 6 stone points
 * plus 2 points for each endermite heart counted by EndRot, all kept in the game's single health
 * value, with 22 points filling maxHealth. Tick drives EndRot, Sync, EndermiteLife and the idle
 * voice lines. Sync and the Damage patch rebuild health from the shared synced heart count, so a
 * blow bursts whole endermite hearts before it takes stone. Harmony patches slow climbing and
 * refuse food. DrawHud draws an eleven-heart row and animates it by comparing the current counts
 * with the previous call's.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{

internal static class EndPillarBody
{
    /// <summary>
    /// Besides the heavier pull, DrawHud reuses this as the window in seconds after EndRot.LostAt
    /// in which lost endermite hearts are drawn as bursting.
    /// </summary>
    internal const float Gravity = 0.3f;
    /// <summary>
    /// Share of each climbing step that ClimbPatch keeps, applied both to the velocity change and
    /// to Hang's return value.
    /// </summary>
    internal const float Climb = 0.7f;
    internal static readonly MCEffect Heavy = new MCEffect
    {
        id = "endpillar_heavy", name = "Heavy Stone",
        about = new[] { "The world pulls it down harder.", "It climbs slowly." },
        iconFile = Path.Combine("..", "hnr", "characters", "endpillar", "effect_heavy.png"),
        harmful = true
    };
    internal static readonly MCEffect Rot = new MCEffect
    {
        id = "endpillar_rot", name = "End Rot",
        about = new[] { "A nest of endermites grows inside it.", "They hold it together.", "Crushed, one takes it where it looks." },
        iconFile = Path.Combine("..", "hnr", "characters", "endpillar", "effect_end_rot.png"),
        harmful = false
    };
    internal static readonly MCEffect Bestial = new MCEffect
    {
        id = "endpillar_bestial", name = "Bestial",
        about = new[] { "Tools wear out far faster in its grip.", "Its blows with them land weakly." },
        iconFile = Path.Combine("..", "hnr", "characters", "endpillar", "effect_bestial.png"),
        harmful = true
    };
    internal const float BestialWear = 2.25f;
    /// <summary>
    /// Multiplier BestialMelee returns for tool blows; every other blow gets 1.
    /// </summary>
    internal const float BestialHit = 0.25f;

    /// <summary>
    /// Stays null until Load finishes. An empty array means no clip was found, so nothing is ever
    /// played and nothing is reloaded.
    /// </summary>
    static AudioClip[] idles;
    static bool loadingIdles;
    static float idleIn = 20f;

    /// <summary>
    /// Three stone hearts hold StoneMax (6) points, and eight endermite hearts hold 2 points each,
    /// giving the 22 of MaxPoints.
    /// </summary>
    internal const int StoneHearts = 3;
    internal const float MaxPoints = 22f;
    const float StoneMax = 6f;

    /// <summary>
    /// Endermite hearts last folded into health. A value of -1 makes the next Sync derive stone
    /// from health and the live count instead of from a stored count.
    /// </summary>
    static int synced = -1;
    static readonly AccessTools.FieldRef<ENT_Player, float> HealTimer =
        AccessTools.FieldRefAccess<ENT_Player, float>("healTimer");
    static float refusedAt = -9f;


    const int Boil = 4;
    static readonly string[] txNames =
    {
        "heart_stone_full", "heart_stone_half", "heart_stone_full_blink", "heart_stone_half_blink",
        "heart_mite_blink", "heart_mite_empty", "heart_goo",
        "heart_mite_0", "heart_mite_1", "heart_mite_2", "heart_mite_3"
    };
    static readonly Texture2D[] tx = new Texture2D[txNames.Length];
    static int lastStone = -1;
    static int lastMites = -1;
    static int shownStone;
    static float stoneBlinkUntil;
    static float stoneShownAt;
    static float panicUntil;
    /// <summary>
    /// Indices into txNames. M0 is the first of the four boil frames, heart_mite_0 to heart_mite_3.
    /// </summary>
    const int SFull = 0, SHalf = 1, SFullB = 2, SHalfB = 3, MBlink = 4, MEmpty = 5, Goo = 6, M0 = 7;
    /// <summary>
    /// Per endermite slot, these hold the pop-in start time, the loss time, and whether the loss
    /// was a burst. They have eight slots because DrawHud clamps mites to 8.
    /// </summary>
    static readonly float[] gainedAt = new float[8];
    static readonly float[] lostAt = new float[8];
    static readonly bool[] burst = new bool[8];
    struct Speck { public Vector2 at, vel; public float t0, life; }
    static readonly List<Speck> specks = new List<Speck>();

    internal static bool Is(ENT_Player pl)
    {
        // Only the local player object counts, so patches called for any other ENT_Player leave it
        // alone.
        return pl != null && pl == ENT_Player.playerObject && pl.HasPerk("Perk_Character_EndPillar");
    }

    internal static float BestialMelee(ENT_Player pl, Item weapon)
    {
        // Fist strikes from EndPillarFists keep full damage even when a tool is held.
        return weapon != null && !EndPillarFists.Striking && Is(pl) && Tool(weapon) ? BestialHit : 1f;
    }

    static bool Tool(Item it)
    {
        return MinerPickaxe.TierOf(it) != null ||
               it.handItemAsset is HandItem_Melee ||
               MCData.Def(MCItems.IdOf(it))?.IsTool == true;
    }


    /// <summary>
    /// Does nothing while dead or when dt is not positive, so the rot and the endermites pause with
    /// the player.
    /// </summary>
    internal static void Tick(float dt)
    {
        ENT_Player pl = ENT_Player.playerObject;
        if (!Is(pl) || pl.dead || dt <= 0f) return;

        EndRot.Tick(dt);
        Sync(pl);
        EndermiteLife.Tick(dt);

        idleIn -= dt;
        if (idleIn > 0f) return;
        idleIn = Random.Range(25f, 55f);
        // The first time the timer runs out, the clips are only started loading. The first voice
        // line plays on a later expiry, 25 to 55 seconds afterwards.
        if (idles == null)
        {
            LoadIdles();
            return;
        }
        if (idles.Length > 0)
            HerobrineFX.Play2D(new[] { idles[Random.Range(0, idles.Length)] }, 0.45f * HNRSettings.VoiceVolume);
    }

    static void LoadIdles()
    {
        if (loadingIdles || Plugin.Instance == null) return;
        loadingIdles = true;
        Plugin.Instance.StartCoroutine(Load());
    }

    /// <summary>
    /// Tries idle1.ogg to idle5.ogg and skips missing or failed files. loadingIdles is never
    /// cleared, so this runs at most once.
    /// </summary>
    static IEnumerator Load()
    {
        List<AudioClip> l = new List<AudioClip>();
        string dir = Path.Combine(Plugin.AssetDir, "miner", "voice_endpillar");
        for (int i = 1; i <= 5; i++)
        {
            string path = Path.Combine(dir, $"idle{i}.ogg");
            if (!File.Exists(path)) continue;
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) l.Add(HnrClip.Named(req));
            }
        }
        idles = l.ToArray();
    }


    internal static void Unsync()
    {
        synced = -1;
    }

    static float Point(ENT_Player pl)
    {
        // A vanilla health point, with maxHealth split into 20.
        return pl.maxHealth / 20f;
    }

    static float Own(ENT_Player pl)
    {
        // One of this body's own points, with maxHealth split into 22.
        return pl.maxHealth / MaxPoints;
    }

    /// <summary>
    /// Example: maxHealth 110 makes Own 5. With health 55, synced 3 and EndRot.Count 4, stone is 11
    /// - 6 = 5, and health becomes (5 + 8) × 5 = 65, so a newly grown heart adds its 2 points at
    /// once.
    /// </summary>
    internal static void Sync(ENT_Player pl)
    {
        if (!Is(pl) || pl.dead || pl.maxHealth <= 0f) return;

        EndRot.EnsureLoaded();
        int own = EndRot.Count;
        float pts = pl.health / Own(pl);
        float stone = synced < 0
            ? Mathf.Clamp(pts - own * 2f, 1f, StoneMax)
            : Mathf.Clamp(pts - synced * 2f, 0f, StoneMax);

        if (synced != own && synced >= 0)
            Plugin.Log.LogInfo($"[endpillar] its chamber: {synced} -> {own} endermite heart(s), {stone:0.#} stone point(s)");
        synced = own;

        // The lower bound keeps a body of only endermite hearts with no stone from being set to
        // zero health.
        float want = Mathf.Clamp((stone + own * 2f) * Own(pl), 0.0001f * Own(pl), pl.maxHealth);
        if (Mathf.Abs(pl.health - want) > 0.0001f) pl.health = want;
    }

    internal static float StonePoints(ENT_Player pl)
    {
        // Counts a negative synced as zero hearts, so before the first Sync all of health is read
        // as stone, capped at 6.
        return Mathf.Clamp(pl.health / Own(pl) - Mathf.Max(0, synced) * 2f, 0f, StoneMax);
    }

    /// <summary>
    /// Takes points from stone alone, leaving endermite hearts untouched, and returns the stone
    /// points that remain.
    /// </summary>
    internal static float ChipStone(ENT_Player pl, float points)
    {
        if (!Is(pl) || pl.dead || pl.maxHealth <= 0f) return 0f;
        Sync(pl);
        float own = Own(pl);
        float after = Mathf.Max(0f, StonePoints(pl) - points);
        pl.health = Mathf.Max(0.0001f, after + Mathf.Max(0, synced) * 2f) * own;
        // Restarting the heal timer at healDelay delays regeneration after the chip. Errors are
        // swallowed so a missing field cannot break the call.
        try { HealTimer(pl) = pl.healDelay; } catch { }
        return after;
    }


    static bool Food(Item item, HandItem hi)
    {
        // Endermites are never counted as food, so eating them is not refused.
        return !Endermite.Is(item ?? hi?.item) && MinerItems.Ingested(item, hi);
    }

    static void Refuse()
    {
        // Throttles the refusal sound to once every half second, since Use may fire on consecutive
        // frames.
        if (Time.time - refusedAt < 0.5f) return;
        refusedAt = Time.time;
        EndRot.Play("say", 4, 0.4f, 0.62f, 0.72f);
    }

    [HarmonyPatch(typeof(ENT_Player), "Hang")]
    static class ClimbPatch
    {
        static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel =
            AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");

        /// <summary>
        /// Saves the velocity before Hang, so Postfix can scale only the change Hang made.
        /// </summary>
        static void Prefix(ENT_Player __instance, out Vector3 __state)
        {
            __state = Vel(__instance);
        }

        static void Postfix(ENT_Player __instance, Vector3 __state, ref Vector3 __result)
        {
            if (!Is(__instance)) return;
            Vel(__instance) = __state + (Vel(__instance) - __state) * Climb;
            __result = __result * Climb;
        }
    }

    [HarmonyPatch(typeof(Item), "Use")]
    [HarmonyPriority(Priority.First)]
    static class NoTaking
    {
        /// <summary>
        /// Runs first among Item.Use prefixes and leaves items alone while any inventory UI is
        /// open.
        /// </summary>
        static bool Prefix(Item __instance)
        {
            ENT_Player pl = ENT_Player.playerObject;
            if (__instance == null || !Is(pl) || pl.dead || MinerInvUI.AnyOpen) return true;
            if (!Food(__instance, __instance.GetHandItem())) return true;
            Refuse();
            return false;
        }
    }

    [HarmonyPatch(typeof(HandItem_Food), "Use")]
    static class NoFood
    {
        static bool Prefix()
        {
            // Blocks every HandItem_Food use, whereas NoBuff blocks only buffs that Food accepts.
            return !Is(ENT_Player.playerObject) || Refused();
        }
    }

    [HarmonyPatch(typeof(HandItem_Buff), "Use")]
    static class NoBuff
    {
        static bool Prefix(HandItem_Buff __instance)
        {
            return !Is(ENT_Player.playerObject) || !Food(null, __instance) || Refused();
        }
    }

    static bool Refused()
    {
        Refuse();
        return false;
    }


    static Texture2D Tx(int i)
    {
        // Cached by index. A failed load stays null and is tried again on the next call.
        if (tx[i] == null)
            tx[i] = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", "endpillar", txNames[i] + ".png"));
        return tx[i];
    }

    static int BoilFrame(int j, float now, float fps)
    {
        // Example: now 1, fps 6, j 0 gives 6 % 4 = 2, which is heart_mite_2. The j × 2.37 offset
        // keeps neighbouring hearts out of step.
        return M0 + (int)(now * fps + j * 2.37f) % 4;
    }


    [HarmonyPatch(typeof(ENT_Player), "Damage")]
    [HarmonyPriority(Priority.Last)]
    static class BlowPatch
    {
        /// <summary>
        /// Syncs before the hit so the health saved in __state matches the current heart count. A
        /// __state of -1 tells Postfix to skip.
        /// </summary>
        static void Prefix(ENT_Player __instance, out float __state)
        {
            __state = -1f;
            if (!Is(__instance) || __instance.dead) return;
            Sync(__instance);
            __state = __instance.health;
        }

        static void Postfix(ENT_Player __instance, float __state)
        {
            try
            {
                if (__state < 0f || !Is(__instance) || __instance.dead || __instance.maxHealth <= 0f) return;
                // A hit the shield blocked this frame leaves the rewritten health alone.
                if (MCShield.BlockedFrame == Time.frameCount) return;

                float point = Point(__instance);
                float own = Own(__instance);
                // Measured in vanilla points (maxHealth/20), while stone and hearts are in own
                // points (maxHealth/22).
                float dealt = (__state - __instance.health) / point;
                if (dealt <= 0.0001f) return;

                int own0 = Mathf.Max(0, synced);
                float stone = __state / own - own0 * 2f;

                // Any hit bursts at least one heart while hearts remain. Example: 5 dealt with 2
                // hearts gives floor(3) = 3, clamped to 2, leaving 5 - 4 = 1 for stone. 1 dealt
                // with 3 hearts bursts 1 heart and takes no stone.
                int burstHearts = own0 > 0 ? Mathf.Clamp(Mathf.FloorToInt(dealt / 2f + 0.5f), 1, own0) : 0;
                stone -= Mathf.Max(0f, dealt - burstHearts * 2f);

                if (burstHearts > 0) EndRot.Lose(burstHearts);
                synced = own0 - burstHearts;
                Plugin.Log.LogInfo($"[endpillar] a blow of {dealt:0.#} points: {burstHearts} endermite heart(s) burst, {Mathf.Max(0f, stone):0.#} stone point(s) left");
                __instance.health = Mathf.Max(0.0001f, stone + synced * 2f) * own;
            }
            catch (Exception e) { Plugin.Log.LogError("[endpillar] blow: " + e); }
        }
    }


    internal static void DrawHud(ENT_Player pl, float cx, float y0)
    {
        float now = Time.unscaledTime;
        int mites = Mathf.Clamp(EndRot.Count, 0, 8);
        // Counts half-hearts of stone, from 0 to 6. The 0.001 keeps float noise just above a whole
        // point from showing an extra half.
        int full = pl.dead ? 0 : Mathf.Clamp(Mathf.CeilToInt(StonePoints(pl) - 0.001f), 0, 6);

        if (lastStone < 0)
        {
            lastStone = shownStone = full;
            lastMites = mites;
            for (int j = 0; j < 8; j++) gainedAt[j] = lostAt[j] = -9f;
        }
        // When stone drops, the row blinks for a second and shownStone keeps the old amount so the
        // lost halves flash before vanishing. A gain blinks for half a second.
        if (full < lastStone)
        {
            stoneBlinkUntil = now + 1f;
            stoneShownAt = now;
            shownStone = lastStone;
        }
        else if (full > lastStone)
        {
            stoneBlinkUntil = now + 0.5f;
        }
        if (now - stoneShownAt > 1f) shownStone = full;
        lastStone = full;

        if (mites > lastMites)
        {
            for (int j = lastMites; j < mites; j++)
            {
                // Staggers new hearts by 0.07 s each, so several gained at once pop in left to
                // right.
                gainedAt[j] = now + (j - lastMites) * 0.07f;
                lostAt[j] = -9f;
            }
        }
        else if (mites < lastMites)
        {
            // A loss right after EndRot.LostAt is drawn as a burst with goo specks. Any other loss
            // floats upward and fades.
            bool panic = now - EndRot.LostAt < Gravity;
            if (panic) panicUntil = now + 0.9f;
            for (int j = mites; j < lastMites; j++)
            {
                lostAt[j] = now;
                burst[j] = panic;
                if (panic)
                    for (int k = 0; k < 6; k++)
                    {
                        float a = Random.Range(0f, Mathf.PI * 2f);
                        specks.Add(new Speck
                        {
                            at = new Vector2((3 + j) * 8f + 4.5f, 4.5f),
                            vel = new Vector2(Mathf.Cos(a) * Random.Range(10f, 26f), Mathf.Sin(a) * 14f - Random.Range(14f, 26f)),
                            t0 = now + 0.12f, life = Random.Range(0.35f, 0.55f)
                        });
                    }
            }
        }
        lastMites = mites;

        // Eleven slots of 8 px make 88 px, so this centres the row on cx.
        float x0 = cx - 44f;
        bool blinking = stoneBlinkUntil > now && (int)((stoneBlinkUntil - now) / 0.15f) % 2 == 1;
        // The seed changes twenty times a second, so the low-health and panic shake holds steady
        // between those steps instead of flickering every frame.
        System.Random rng = new System.Random(Mathf.FloorToInt(now * 20f) * 312871);
        bool low = pl.health / Own(pl) <= 4f;

        const float size = 9f;
        bool panicking = panicUntil > now;
        float kickT = now % 3.2f;
        // Every 3.2 s a one-pixel hop runs across the eight endermite slots, 0.07 s per slot.
        // Otherwise one is -1 and no slot hops.
        int one = (kickT < 0.56f) ? (int)(kickT / 0.07f) : -1;

        for (int i = 10; i >= 0; i--)
        {
            float x = x0 + i * 8f;
            float y = y0;
            if (low) y += rng.Next(2);

            if (i < StoneHearts)
            {
                MCAssets.Blit(MCSurvival.T(blinking ? "hud_heart_container_blinking" : "hud_heart_container"),
                              x, y, size, size);
                // Example: full 5 draws full stone in slots 0 and 1, and a half in slot 2 because
                // 4 + 1 equals 5.
                int p = i * 2;
                if (blinking && p < shownStone)
                    Draw(Tx(p + 1 == shownStone ? SHalfB : SFullB), x, y, 1f, Vector2.zero);
                if (p < full)
                    Draw(Tx(p + 1 == full ? SHalf : SFull), x, y, 1f, Vector2.zero);
                continue;
            }
            int j = i - StoneHearts;
            Draw(Tx(MEmpty), x, y, 1f, Vector2.zero);
            if (j < mites)
            {
                float a = now - gainedAt[j];
                if (a < 0f) continue;
                // Damped overshoot over 0.45 s: the scale rises past 1, wobbles and settles at 1.
                float s = a < 0.45f ? 1f - Mathf.Exp(-a * 12f) * Mathf.Cos(a * 22f) : 1f;
                if (j == one && !panicking) y -= 1f;
                if (panicking) y += rng.Next(2);
                Draw(Tx(BoilFrame(j, now, panicking ? 16f : 6f)), x, y, s, Vector2.zero);
                if (a < 0.12f) Draw(Tx(MBlink), x, y, s, Vector2.zero, 1f - a / 0.12f);
                continue;
            }
            float b = now - lostAt[j];
            if (burst[j] && b < 0.3f)
            {
                if (b < 0.12f) Draw(Tx(MBlink), x, y, 1f + 0.25f * Mathf.Sin(b / 0.12f * Mathf.PI), Vector2.zero);
                else Draw(Tx(MBlink), x, y, 1.15f + (b - 0.12f) * 2.5f, Vector2.zero, 1f - (b - 0.12f) / 0.18f);
            }
            else if (!burst[j] && b < 0.4f)
            {
                float f = b / 0.4f;
                Draw(Tx(BoilFrame(j, now, 20f)), x, y, 1f,
                    new Vector2(Mathf.Sin(b * 60f) * 0.6f, -12f * f * f), 1f - f);
            }
            else if (j == mites && !EndRot.Full)
            {
                float t = EndRot.Progress;
                float jitter = 0.4f * t * t + (t > 0.85f ? 0.12f * Mathf.Sin(now * 14f) : 0f);
                Draw(Tx(BoilFrame(j, now, 3f)), x, y, 1f, Vector2.zero, Mathf.Clamp01(jitter));
            }
        }

        for (int k = specks.Count - 1; k >= 0; k--)
        {
            Speck p = specks[k];
            float a = now - p.t0;
            if (a >= p.life) { specks.RemoveAt(k); continue; }
            if (a < 0f) continue;
            // Launch velocity plus a constant downward pull of 90 px/s² gives each speck an arc.
            // Each speck is a 2 px goo texture that fades out over its life.
            Vector2 off = p.at + p.vel * a + new Vector2(0f, 90f * a * a);
            Draw(Tx(6), x0 + off.x - 1f, y0 + off.y - 1f, 1f, Vector2.zero, 1f - a / p.life, 2f);
        }
    }

    static void Draw(Texture2D tex, float x, float y, float s, Vector2 off, float alpha = 1f, float size = 9f)
    {
        // Scales about the centre of a size-by-size box, multiplies alpha into GUI.color, and
        // restores the colour afterwards so later HUD draws are not tinted.
        if (tex == null || s <= 0.01f || alpha <= 0.01f) return;
        float d = size * s;
        Color keep = GUI.color;
        if (alpha < 1f) GUI.color = new Color(keep.r, keep.g, keep.b, keep.a * alpha);
        MCAssets.Blit(tex, x + size / 2f - d / 2f + off.x, y + size / 2f - d / 2f + off.y, d, d);
        GUI.color = keep;
    }
}

}
