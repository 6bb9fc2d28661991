/*
 * Runs the wither curse: a per-run WitherSickness component fills a clock and, each time it fills,
 * damages the player, while static WitherCurse state drives the effects drawn over the heart row.
 * A postfix on ENT_Player.Awake calls Refresh, which reads whether the curse is chosen and spawns
 * the component; the component destroys itself once On goes false. Each frame Update passes the
 * clock's fill fraction to SetRim, and a bite stamps bitAt through Bitten, from which the flash,
 * jolt, soot wash and wisps all measure their age. Callers of Outline must call it for each heart
 * every frame, because those calls record the heart positions that Bitten and the wave delay rely
 * on. Rim and body masks are derived once per container texture and cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>
/// Wither Sickness: a curse. Half a heart every so often, betrayed by a
/// dark-purple frame around your hearts. A Cuprum body or an End Pillar
/// body slows it.
/// </summary>
internal static class WitherCurse
{
    /// <summary>
    /// Doubles as the key passed to Curses.Has and as the asset folder name for the effect and icon
    /// images.
    /// </summary>
    internal const string Id = "wither";
    /// <summary>
    /// Attached to every bite's DamageInfo, so other code can tell these hits apart from ordinary
    /// damage.
    /// </summary>
    internal const string Tag = "hnr_wither_sickness";
    /// <summary>
    /// Written only by Refresh; every drawing entry point returns early while it is false, and the
    /// running WitherSickness destroys itself on its next Update.
    /// </summary>
    internal static bool On;
    /// <summary>
    /// Base period in seconds; the hnr-wither command can change it, with a floor of 1. The two
    /// body periods below are constants and ignore that command.
    /// </summary>
    internal static float Period = 15f;
    internal const float CuprumPeriod = 31f;
    internal const float EndPillarPeriod = 30f;

    /// <summary>
    /// Cuprum is tested first, so a player who matches both bodies gets 31 s rather than 30 s. A
    /// null player falls back to the base period.
    /// </summary>
    internal static float PeriodFor(ENT_Player pl)
    {
        if (pl == null)
        {
            return Period;
        }

        return CuprumBody.Is(pl) ? CuprumPeriod : EndPillarBody.Is(pl) ? EndPillarPeriod : Period;
    }

    /// <summary>
    /// Kit pieces that stand the curse off.
    /// </summary>
    internal static bool Spares(ENT_Player pl)
    {
        // While this holds, Update zeroes the clock and the rim every frame, so no bite can build
        // up.
        return WBonesKit.Is(pl);
    }

    /// <summary>
    /// Runs on every ENT_Player.Awake, so On is re-read at each run start.
    /// </summary>
    internal static void Refresh()
    {
        On = Curses.Has(Id);
        Start();
    }

    /// <summary>
    /// The curse doesn't exist outside a run: no singleton without a player.
    /// </summary>
    internal static void Start()
    {
        // Cleared even when no component gets created, so a rim left over from the previous run
        // never shows.
        Rim = 0f;
        // The Instance check keeps a repeated Refresh from spawning a second component; the new
        // one registers itself as Instance in its Awake.
        if (On && ENT_Player.playerObject != null && WitherSickness.Instance == null)
        {
            new GameObject("HNR_WitherSickness").AddComponent<WitherSickness>();
        }
    }

    // ------------------------------------------------------------------
    // The effect cards, and the icon.
    // ------------------------------------------------------------------

    internal static readonly MCEffect Effect = new MCEffect
    {
        id = "wither_sickness",
        name = "Wither Sickness",
        about = new[] { "The wither gnaws at you now and then." },
        iconFile = Path.Combine("..", "hnr", Id, "effect.png"),
        harmful = true
    };
    /// <summary>
    /// Shares the id and icon of Effect and differs only in its text line.
    /// </summary>
    internal static readonly MCEffect Immune = new MCEffect
    {
        id = "wither_sickness",
        name = "Wither Sickness",
        about = new[] { "He's already withered!" },
        iconFile = Path.Combine("..", "hnr", Id, "effect.png"),
        harmful = true
    };
    /// <summary>
    /// Cached after the first successful load; a failed load leaves it null, so the next call tries
    /// again.
    /// </summary>
    private static Texture2D icon;

    internal static Texture2D Icon()
    {
        if (icon == null)
        {
            icon = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, Id, "icon.png"));
        }

        return icon;
    }

    // ------------------------------------------------------------------
    // Held: the curse's own clock stops when there's no game to hurt.
    // ------------------------------------------------------------------

    internal static bool Held(ENT_Player pl)
    {
        // Any one of these stops the clock. The rim is still drawn from the frozen fill, because
        // Update calls SetRim either way.
        return pl == null || pl.dead || !ModToggle.On || Dungeon.Busy || Maze.Inside || John.InScene() || RhoScene.Frozen || JohnGrab.Live != null;
    }

    /// <summary>How strong the soot wash of the last bite is now, 0-1.</summary>
    internal static float Washed()
    {
        // Measured from bitAt alone, not per heart, so this follows the rightmost heart's timing,
        // unlike the per-heart wash in Outline.
        float s = Time.unscaledTime - bitAt;
        if (!On || s < 0f || s >= WashFor)
        {
            return 0f;
        }

        // Rises linearly for 0.08 s, then eases down over the remaining 1.42 s, ending exactly at
        // WashFor. At s = 0.04 it returns 0.5; at s = 0.79 it returns 0.5 as well.
        return s < 0.08f ? s / 0.08f : 1f - Smooth01((s - 0.08f) / 1.42f);
    }

    internal static float FlashNow
    {
        get
        {
            // Like Washed, it is measured from bitAt, so the flash hits every heart at the same
            // moment instead of travelling along the row.
            return On ? Flash() : 0f;
        }
    }

    // ------------------------------------------------------------------
    // The tells: the rim's brightening, and the washes.
    // ------------------------------------------------------------------
    internal static float Rim;
    /// <summary>
    /// Set together with Rim by SetRim; Outline multiplies its alpha by Rim.
    /// </summary>
    internal static Color RimColor;
    private static readonly Color Purple = new Color(0.56f, 0.16f, 0.86f);
    private static readonly Color PurpleHot = new Color(0.82f, 0.46f, 1f);
    /// <summary>
    /// Cache of rim masks, keyed by container texture; the null left by a failed build is kept too,
    /// so a texture that fails is never retried.
    /// </summary>
    private static readonly Dictionary<Texture2D, Texture2D> rims = new Dictionary<Texture2D, Texture2D>();

    /// <summary>
    /// How hard the purple frame beats in the last stretch of the clock.
    /// </summary>
    internal static float Throb;
    /// <summary>
    /// Seconds of delay per heart step, with a step taken as 8 px of x. A heart 24 px left of the
    /// rightmost one is reached 3 × 0.035 = 0.105 s after the bite.
    /// </summary>
    private const float WaveStep = 0.035f;
    private const float FlashFor = 0.4f;
    private const float WashFor = 1.5f;
    private static readonly Color WashColor = new Color(0.09f, 0.02f, 0.12f);
    /// <summary>
    /// Starts far in the past, so Flash, Washed, Jolt and DrawWisps all read as idle before the
    /// first bite.
    /// </summary>
    private static float bitAt = -99f;
    /// <summary>
    /// Frame stamp for Note's double buffer: heartAt and heartsNow fill up during the current
    /// frame, and the first Note of a new frame copies them into heartLast and heartsLast for
    /// Bitten to read.
    /// </summary>
    private static int heartFrame = -1;
    private static int heartsNow;
    private static int heartsLast;
    /// <summary>
    /// Room for 32 hearts. Hearts past that get no wisps, but they still widen the row through
    /// rowMaxNow.
    /// </summary>
    private static readonly Vector2[] heartAt = new Vector2[32];
    private static readonly Vector2[] heartLast = new Vector2[32];
    private static float rowMax;
    private static float rowMaxNow;

    internal static void SetRim(float p, float time)
    {
        // The exponent keeps the frame faint for most of the clock: at half fill Rim ≈ 0.38, at
        // 0.9 fill ≈ 0.86.
        Rim = p <= 0f ? 0f : Mathf.Pow(p, 1.4f);
        // Zero until the clock is 82% full, then rises to 1 at 100%. At p = 0.91, ready = 0.5, so
        // Throb swings between 0 and 0.5 at 17 rad/s.
        float ready = Mathf.Clamp01((p - 0.82f) / 0.18f);
        // Runs on Time.time, so the beat stops while the game's time scale is zero.
        Throb = ready * (0.5f + 0.5f * Mathf.Sin(time * (10f + 14f * ready)));
        RimColor = Color.Lerp(Purple, PurpleHot, Throb);
        // For 0.4 s after a bite the flash can raise the rim and push its colour toward the hot
        // purple, even though the clock has just reset to zero.
        float flash = Flash();
        if (flash > 0f)
        {
            Rim = Mathf.Max(Rim, flash);
            RimColor = Color.Lerp(RimColor, PurpleHot, flash);
        }
    }

    internal static void Bitten()
    {
        // Every bite visual measures its age from this one timestamp, in unscaled time, so the
        // effects still play out while the game is paused.
        bitAt = Time.unscaledTime;
        for (int i = 0; i < heartsLast; i++)
        {
            // The integer overload of Range excludes its upper bound, so each heart gets 2 or 3
            // specks.
            int n = 2 + UnityEngine.Random.Range(0, 2);
            for (int k = 0; k < n; k++)
            {
                // Each speck's start is delayed by that heart's wave delay, so the soot rises as
                // the front passes instead of all at once.
                Speck(heartLast[i] + new Vector2(UnityEngine.Random.Range(WashFor, 7.5f), UnityEngine.Random.Range(WashFor, 6.5f)), (rowMax - heartLast[i].x) / 8f * WaveStep);
            }
        }
    }

    /// <summary>
    /// Seconds since the bite reached this heart. The front travels the row
    /// from its right end, WaveStep per heart.
    /// </summary>
    private static float Since(float x)
    {
        // Hearts to the right of rowMax are clamped to zero delay, so no heart is reached before
        // the bite itself.
        return Time.unscaledTime - bitAt - Mathf.Max(0f, rowMax - x) / 8f * WaveStep;
    }

    private static float Flash()
    {
        float s = Time.unscaledTime - bitAt;
        // Falls linearly from 1 at the bite to 0 at 0.4 s.
        return s >= 0f && s <= FlashFor ? Mathf.Clamp01(1f - s / FlashFor) : 0f;
    }

    /// <summary>
    /// How far a heart is knocked right now, in pixels: up, quite hard,
    /// then taper with a wobble.
    /// </summary>
    internal static int Jolt(float x)
    {
        if (!On)
        {
            return 0;
        }

        float s = Since(x);
        // A damped cosine in pixels. At s = 0 it rounds 2.4 to 2; by s = 0.1 it is about 2.4 ×
        // 0.50 × −0.74 ≈ −1; beyond 0.6 s it is forced to 0.
        return s >= 0f && s <= 0.6f ? Mathf.RoundToInt(2.4f * Mathf.Exp((0f - s) * 7f) * Mathf.Cos(s * 24f)) : 0;
    }

    /// <summary>
    /// Over each heart: a soot-dark wash while the bite passes, then the
    /// purple frame with the clock. The mask of the real container.
    /// </summary>
    internal static void Outline(Texture2D container, float x, float y, float size = 9f)
    {
        if (!On || container == null)
        {
            return;
        }

        // Runs before the On-gated drawing below, so this heart's position is recorded for the
        // next frame even when nothing gets drawn.
        Note(x, y);
        Color c = GUI.color;
        // A negative value means the front has not reached this heart yet, so its wash waits.
        float s = Since(x);
        if (s >= 0f && s < WashFor)
        {
            Texture2D body = BodyOf(container);
            // Same 0.08 s rise and 1.42 s fall as Washed, but timed per heart through Since.
            float a = s < 0.08f ? s / 0.08f : 1f - Smooth01((s - 0.08f) / 1.42f);
            if (body != null && a > 0f)
            {
                GUI.color = new Color(WashColor.r, WashColor.g, WashColor.b, c.a * 0.8f * a);
                GUI.DrawTexture(new Rect(x, y, size, size), body);
            }
        }

        // Skips the texture lookup and draw while the rim would be all but invisible.
        if (Rim > 0.003f)
        {
            Texture2D rim = RimOf(container);
            if (rim != null)
            {
                GUI.color = new Color(RimColor.r, RimColor.g, RimColor.b, c.a * Rim);
                GUI.DrawTexture(new Rect(x, y, size, size), rim);
            }
        }

        // GUI.color is shared IMGUI state, so the caller's tint is put back before returning.
        GUI.color = c;
    }

    /// <summary>Where the hearts are drawn, per frame; the rightmost is the row's extent.</summary>
    internal static void Note(float x, float y)
    {
        if (!On)
        {
            return;
        }

        // The first call in each frame rolls the buffers over. rowMax then holds the previous
        // frame's rightmost x; on the very first call, with nothing recorded yet, it takes this x.
        if (heartFrame != Time.frameCount)
        {
            heartFrame = Time.frameCount;
            heartsLast = heartsNow;
            for (int i = 0; i < heartsNow; i++)
            {
                heartLast[i] = heartAt[i];
            }

            rowMax = heartsNow > 0 ? rowMaxNow : x;
            heartsNow = 0;
            rowMaxNow = x;
        }

        // Entries past the array are dropped, yet they still update rowMaxNow below.
        if (heartsNow < heartAt.Length)
        {
            heartAt[heartsNow++] = new Vector2(x, y);
        }

        rowMaxNow = Mathf.Max(rowMaxNow, x);
    }

    /// <summary>
    /// Smoothstep: clamps to 0–1, then 3x² − 2x³, so 0.5 gives 0.5 and the ends have zero slope.
    /// </summary>
    private static float Smooth01(float x)
    {
        x = Mathf.Clamp01(x);
        return x * x * (3f - 2f * x);
    }

    // ------------------------------------------------------------------
    // The wisps: soot pixels drifting up off the hearts, while the bite
    // passes.
    // ------------------------------------------------------------------
    private struct Wisp { public Vector2 at, vel; public float t0, life, size; public Color c; }
    /// <summary>
    /// A ring of 128 specks: Speck overwrites the oldest slot once all of them are in use.
    /// </summary>
    private static readonly Wisp[] wisps = new Wisp[128];
    private static int wispNext;
    private static readonly Color[] WispColors =
    {
        new Color(0.05f, 0.03f, 0.07f), new Color(0.16f, 0.07f, 0.22f),
        new Color(0.3f, 0.12f, 0.42f), new Color(0.1f, 0.1f, 0.1f)
    };

    private static void Speck(Vector2 at, float delay)
    {
        ref Wisp w = ref wisps[wispNext];
        wispNext = (wispNext + 1) % wisps.Length;
        w.at = at;
        // Negative y moves a speck up the screen, because IMGUI's y axis points down.
        w.vel = new Vector2(UnityEngine.Random.Range(-3f, 3f), -UnityEngine.Random.Range(7f, 16f));
        w.t0 = Time.unscaledTime + delay;
        w.life = UnityEngine.Random.Range(0.6f, 1.15f);
        w.size = UnityEngine.Random.value < 0.3f ? 2f : 1f;
        w.c = WispColors[UnityEngine.Random.Range(0, WispColors.Length)];
    }

    internal static void DrawWisps()
    {
        // Every speck lives at most 1.15 s plus its wave delay, so after 2 s the whole pool is
        // skipped.
        if (!On || Time.unscaledTime - bitAt > 2f)
        {
            return;
        }

        float now = Time.unscaledTime;
        Color caller = GUI.color;
        for (int i = 0; i < wisps.Length; i++)
        {
            ref Wisp w = ref wisps[i];
            float age = now - w.t0;
            // A zero life marks a slot that has never been filled; a negative age marks a speck
            // still waiting out its delay.
            if (w.life <= 0f || age < 0f || age >= w.life)
            {
                continue;
            }

            float frac = age / w.life;
            // The (1 − 0.35·frac) factor slows the drift toward the end of the speck's life; the
            // sine adds a sideways sway of up to 0.8 px, phased by slot index.
            Vector2 at = w.at + w.vel * (age * (1f - 0.35f * frac)) + new Vector2(Mathf.Sin(age * 9f + i) * 0.8f, 0f);
            // Alpha falls as 1 − frac², so a speck stays nearly opaque early on and fades quickly
            // near the end.
            GUI.color = new Color(w.c.r, w.c.g, w.c.b, caller.a * (1f - frac * frac) * 0.9f);
            GUI.DrawTexture(new Rect(Mathf.Round(at.x), Mathf.Round(at.y), w.size, w.size), MCAssets.White);
        }

        GUI.color = caller;
    }

    private static Texture2D RimOf(Texture2D c)
    {
        return Masks(c, rims, true);
    }

    private static Texture2D BodyOf(Texture2D c)
    {
        return Masks(c, bodies, false);
    }

    private static readonly Dictionary<Texture2D, Texture2D> bodies = new Dictionary<Texture2D, Texture2D>();

    /// <summary>
    /// The body (the inner painted pixels, for the soot wash) and the rim
    /// (only the dark outline pixels), from the container's own mask,
    /// cached per texture.
    /// </summary>
    private static Texture2D Masks(Texture2D c, Dictionary<Texture2D, Texture2D> into, bool rim)
    {
        // A cached null also counts as a hit, so a texture whose build failed returns null from
        // then on without another attempt.
        if (into.TryGetValue(c, out Texture2D tex))
        {
            return tex;
        }

        try
        {
            int w = c.width;
            int h = c.height;
            // Throws if the container texture is not CPU-readable; the catch below turns that into
            // a cached null.
            Color32[] src = c.GetPixels32();
            Color32[] o = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color32 px = src[y * w + x];
                    // Pixels below half alpha count as empty, both here and in Clear.
                    if (px.a < 128)
                    {
                        continue;
                    }

                    bool edge = Clear(src, w, h, x - 1, y) || Clear(src, w, h, x + 1, y) || Clear(src, w, h, x, y - 1) || Clear(src, w, h, x, y + 1);
                    // The rim keeps edge pixels whose r + g + b is at most 300, the dark outline;
                    // the body keeps every opaque pixel that is not an edge. Pixels kept are
                    // white, so GUI.color alone sets the tint.
                    if (rim ? edge && px.r + px.g + px.b <= 300 : !edge)
                    {
                        o[y * w + x] = new Color32(255, 255, 255, 255);
                    }
                }
            }

            tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = c.name + (rim ? "_rim" : "_body");
            tex.SetPixels32(o);
            // The second argument drops the CPU copy of the new mask, since it is only ever drawn.
            tex.Apply(false, true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[wither] masks of " + c.name + ": " + e.Message);
            tex = null;
        }

        into[c] = tex;
        return tex;
    }

    private static bool Clear(Color32[] s, int w, int h, int x, int y)
    {
        // Anything outside the texture counts as clear, so opaque pixels on the border are always
        // edges.
        return x < 0 || y < 0 || x >= w || y >= h || s[y * w + x].a < 128;
    }

    [HarmonyPatch(typeof(ENT_Player), "Awake")]
    private static class RunStart
    {
        private static void Postfix()
        {
            Refresh();
        }
    }

    // ------------------------------------------------------------------
    // hnr-wither: period in seconds, or "now" for a bite soon; always
    // prints the status.
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
    private static class Commands
    {
        private static void Postfix()
        {
            try
            {
                CommandConsole.AddCommand("hnr-wither", delegate (string[] args)
                {
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    if (args != null && args.Length > 0 && args[0] == "now")
                    {
                        // Moves the clock forward only; if a bite is already less than 1.5 s away,
                        // nothing changes.
                        WitherSickness.Soon();
                    }
                    else if (args != null && args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, inv, out float p))
                    {
                        // Any number below 1 becomes 1 s. A word other than "now" that does not
                        // parse leaves the period as it was.
                        Period = Mathf.Max(1f, p);
                    }

                    CommandConsole.Log("Wither Sickness: half a heart every " + Period.ToString("0.#", inv) + " s (" + (On ? "on this run" : "not on this run") + "). hnr-wither [seconds] | hnr-wither now");
                }, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[wither] console: " + e.Message);
            }
        }
    }
}

/// <summary>
/// The bites. One singleton for the run; it removes itself when the curse
/// is off.
/// </summary>
internal sealed class WitherSickness : MonoBehaviour
{
    /// <summary>
    /// Written by Awake and cleared by OnDestroy only when it still points to this component;
    /// WitherCurse.Start checks it so that only one exists.
    /// </summary>
    internal static WitherSickness Instance;
    /// <summary>
    /// Seconds of unheld time since the last bite, compared against PeriodFor each frame.
    /// </summary>
    private float clock;
    /// <summary>
    /// Last held state logged, so the log gets a line only when the state changes, not every frame.
    /// </summary>
    private bool saidHeld;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }

        // Without this the purple frame would stay frozen at its last strength after the component
        // is gone.
        WitherCurse.Rim = 0f;
    }

    /// <summary>
    /// hnr-wither now: the next bite comes a second and a half later.
    /// </summary>
    internal static void Soon()
    {
        if (Instance != null)
        {
            // With a 15 s period this raises the clock to at least 13.5, so the bite comes after
            // 1.5 s of unheld time.
            Instance.clock = Mathf.Max(Instance.clock, WitherCurse.PeriodFor(ENT_Player.playerObject) - 1.5f);
        }
    }

    private void Update()
    {
        if (!WitherCurse.On)
        {
            // Refresh can switch the curse off mid-run; the component removes itself instead of
            // waiting to be destroyed.
            Destroy(gameObject);
            return;
        }

        ENT_Player pl = ENT_Player.playerObject;
        if (WitherCurse.Spares(pl))
        {
            clock = 0f;
            WitherCurse.Rim = 0f;
            return;
        }

        bool held = WitherCurse.Held(pl);
        if (held != saidHeld)
        {
            saidHeld = held;
            Plugin.Log.LogInfo(held ? "[wither] its clock held" : "[wither] its clock runs");
        }

        if (!held)
        {
            clock += Time.deltaTime;
            // The period is read again every frame, so putting on or taking off a Cuprum or End
            // Pillar body changes how soon the next bite comes.
            if (clock >= WitherCurse.PeriodFor(pl))
            {
                clock = 0f;
                Bite(pl);
            }
        }

        // Runs even while the clock is held, so the frame keeps beating at its current fill.
        WitherCurse.SetRim(clock / WitherCurse.PeriodFor(pl), Time.time);
    }

    private static void Bite(ENT_Player pl)
    {
        try
        {
            // The amount scales with maxHealth: 20 max health gives 1 point per bite.
            pl.Damage(new Damageable.DamageInfo
            {
                amount = pl.maxHealth / 20f,
                type = "hnr_wither",
                tags = new List<string> { WitherCurse.Tag },
                position = Vector3.zero,
                direction = Vector3.zero,
                intensity = 0f
            });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[wither] bite: " + e.Message);
        }

        // Called even if Damage threw, so the visuals always mark the attempt.
        WitherCurse.Bitten();
        try
        {
            // Inside an active dungeon its own world shakes; otherwise the camera shakes at the
            // player's view, or at the body when no camera is set. Failures here are swallowed.
            if (Dungeon.Active && Dungeon.World != null)
            {
                Dungeon.World.Shake(0.03f);
            }
            else
            {
                Transform frame = pl.cam != null ? pl.cam.transform : pl.transform;
                CL_CameraControl.ShakeAtPosition(frame.position, 0.05f, 12f);
            }
        }
        catch
        {
        }

        Plugin.Log.LogInfo("[wither] a bite");
    }
}
