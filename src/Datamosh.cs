using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved;

/// <summary>
/// The glitch beat at the end of a run: for a few seconds the picture is
/// torn up, time stutters, the camera punches and a message is drawn over
/// all of it.
/// </summary>
public class Datamosh : MonoBehaviour
{
    /// <summary>
    /// One shared object for the whole game; it survives scene loads.
    /// </summary>
    private static Datamosh instance;

    private float started;
    private float until = -1f;
    private float length = 1f;

    private Texture2D grab;         // latest grabbed frame
    private Texture2D stale;        // and an older one, to resample from
    private Texture2D frozen;
    private int frame;
    private DatamoshAudio audioFx;
    private float frozenUntil;
    private float flashColourUntil;
    private float nextTimeKick;
    private Color flashColour;
    private bool touchedTime;
    private readonly System.Random rng = new();
    private MoshBlock[] blocks = new MoshBlock[0];
    private float savedTimeScale = 1f;
    private float savedFov = -1f;
    private Texture2D white;
    private Camera cam;

    internal const float BlackOut = 0.2f;
    /// <summary>
    /// Measured on SceneClock, so the effect's window is kept on that clock rather than on Time.
    /// </summary>
    internal static bool Active => instance != null && SceneClock.Now < instance.until;

    /// <summary>
    /// A repeat call reuses the object and restarts the effect with the new length and message.
    /// </summary>
    internal static void Trigger(float seconds, string message = null)
    {
        if (instance == null)
        {
            var go = new GameObject("Datamosh");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Datamosh>();
            // Subscribed only once, when the object is created; OnDestroy unsubscribes.
            SceneClock.Changed += instance.PauseChanged;
        }
        instance.message = message;
        instance.Begin(seconds);
    }

    private void Begin(float seconds)
    {
        started = SceneClock.Now;
        length = seconds;
        until = started + seconds;

        // Blocks are rebuilt on each Begin, so they fit the current screen size.
        blocks = new MoshBlock[120];
        for (int i = 0; i < blocks.Length; i++) blocks[i] = NewBlock();

        if (white == null)
        {
            white = new Texture2D(1, 1);
            white.SetPixel(0, 0, Color.white);
            white.Apply();
        }

        // Saves the time scale only once, and never while it is 0. touchedTime gates every later
        // write to Time.timeScale.
        if (!touchedTime && Time.timeScale > 0f) { savedTimeScale = Time.timeScale; touchedTime = true; }
        cam = Camera.main;
        // savedFov below 0 means nothing is saved yet. Restore resets it, so a retrigger keeps the
        // first value.
        if (cam != null && savedFov < 0f) savedFov = cam.fieldOfView;

        // Stops the previous Grab and Restore so a retrigger doesn't run two of each.
        StopAllCoroutines();
        StartCoroutine(Grab());
        StartCoroutine(Restore());

        var l = FindAnyObjectByType<AudioListener>();
        if (l != null)
        {
            audioFx = l.GetComponent<DatamoshAudio>() ?? l.gameObject.AddComponent<DatamoshAudio>();
            audioFx.Begin(seconds, BlackOut);
        }
    }

    private void PauseChanged(bool paused)
    {
        // this == null is Unity's check for a destroyed object, needed because the static event
        // can still call in.
        if (this == null || audioFx == null) return;
        if (paused) audioFx.Hold(); else audioFx.Go();
    }

    private void OnDestroy() => SceneClock.Changed -= PauseChanged;

    private MoshBlock NewBlock()
    {
        float w = Screen.width, h = Screen.height;
        // Width is 3% to 48% of the screen and height 2% to 32%. On 1920 px, bw runs from 57.6 to
        // 921.6. The position below keeps the block fully on screen.
        float bw = (float)(rng.NextDouble() * 0.45 + 0.03) * w;
        float bh = (float)(rng.NextDouble() * 0.3 + 0.02) * h;
        return new MoshBlock
        {
            dest = new Rect((float)rng.NextDouble() * (w - bw), (float)rng.NextDouble() * (h - bh), bw, bh),
            vel = new Vector2((float)(rng.NextDouble() - 0.5) * 2400f,
                              (float)(rng.NextDouble() - 0.5) * 900f),
            kind = rng.Next(5),
            tint = new[] { new Color(1f, 0f, 1f), new Color(0f, 1f, 0.2f), new Color(0.1f, 0.3f, 1f),
                           new Color(1f, 0.1f, 0.1f), new Color(1f, 1f, 0f) }[rng.Next(5)],
        };
    }

    private struct MoshBlock { internal Rect dest; internal Vector2 drift; internal Vector2 vel; internal int kind; internal Color tint; }

    /// <summary>
    /// Progress from 0 to 1. The 0.01 floor keeps a zero length from dividing by zero.
    /// </summary>
    private float T => (SceneClock.Now - started) / Mathf.Max(length, 0.01f);
    /// <summary>
    /// The last BlackOut seconds (0.2) are drawn solid black.
    /// </summary>
    private bool InBlackOut => SceneClock.Now >= until - BlackOut;

    private IEnumerator Grab()
    {
        while (SceneClock.Now < until)
        {
            // ReadPixels needs the finished frame, which exists only at end of frame.
            yield return new WaitForEndOfFrame();
            if (SceneClock.Paused) continue;
            frame++;
            // Reading the screen back is costly; every 2nd frame is enough.
            if (frame % 2 != 0 && grab != null) continue;
            int w = Screen.width, h = Screen.height;
            // A resolution change reallocates all three frames at the new size.
            if (grab == null || grab.width != w || grab.height != h)
            {
                DropFrames();
                grab = new Texture2D(w, h, TextureFormat.RGB24, false) { filterMode = FilterMode.Point };
                stale = new Texture2D(w, h, TextureFormat.RGB24, false) { filterMode = FilterMode.Point };
                frozen = new Texture2D(w, h, TextureFormat.RGB24, false) { filterMode = FilterMode.Point };
            }
            try
            {
                // Runs before the new read, so stale holds the previous grab. Every 10th frame
                // gives about 6 Hz at 60 fps.
                if (frame % 10 == 0) Graphics.CopyTexture(grab, stale);  // ~6 Hz is plenty for a trail
                grab.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                grab.Apply(false);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[datamosh] grab: " + e.Message); }
        }
    }

    // Put the clock back first, or quitting mid-glitch leaves the game frozen.
    private void OnDisable()
    {
        // Falls back to 1 if the saved scale was 0.
        if (touchedTime) { Time.timeScale = savedTimeScale > 0f ? savedTimeScale : 1f; touchedTime = false; }
    }

    private IEnumerator Restore()
    {
        // Restore on scene-time.
        while (SceneClock.Now < until) yield return null;
        // Also cleared here so OnDisable doesn't write the scale a second time.
        if (touchedTime) { Time.timeScale = savedTimeScale; touchedTime = false; }
        if (cam != null && savedFov > 0f) cam.fieldOfView = savedFov;
        savedFov = -1f;
        DropFrames();
    }

    private void DropFrames()
    {
        if (grab != null) Destroy(grab);
        if (stale != null) Destroy(stale);
        if (frozen != null) Destroy(frozen);
        grab = stale = frozen = null;
    }

    private void Update()
    {
        if (SceneClock.Now >= until) return;
        if (SceneClock.Paused) return;
        // Momentary freeze: re-show one old frame, as if the game hung.
        if (SceneClock.Now > frozenUntil && rng.NextDouble() < 0.04 && grab != null && !InBlackOut)
        {
            // The freeze lasts 0.05 to 0.23 s and is not started during the blackout.
            Graphics.CopyTexture(grab, frozen);
            frozenUntil = SceneClock.Now + (float)(rng.NextDouble() * 0.18 + 0.05);
        }
        // Colour-channel flash.
        if (rng.NextDouble() < 0.05)
        {
            flashColour = new[] { Color.magenta, Color.green, Color.white, Color.black, Color.cyan }[rng.Next(5)];
            flashColourUntil = SceneClock.Now + 0.03f;
        }
        // Time manipulation. This is what makes it feel like the game is
        // lagging AND recording you at the same time.
        if (touchedTime && SceneClock.Now >= nextTimeKick)
        {
            float[] rates = { 0.05f, 0.3f, 1f, 2.5f, 4f };
            // During the blackout the scale is held at 0.05. Otherwise it changes every 30 to 150
            // ms.
            Time.timeScale = InBlackOut ? 0.05f : rates[rng.Next(rates.Length)];
            nextTimeKick = SceneClock.Now + (float)(rng.NextDouble() * 0.12 + 0.03);
        }
        // Camera punches: the field of view jumps now and then.
        if (cam != null && savedFov > 0f)
            cam.fieldOfView = rng.NextDouble() < 0.3 ? Mathf.Clamp(savedFov + (float)(rng.NextDouble() - 0.5) * 70f, 20f, 150f) : savedFov;
    }

    // Drawn in front of the game's own GUI.
    private string message;
    private const string Garble = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789#%&?";

    private void OnGUI()
    {
        // The most negative depth draws above other GUI.
        GUI.depth = -3000;
        if (SceneClock.Paused) return;
        // Drawing only on Repaint means one draw and one set of random rolls per frame.
        if (SceneClock.Now >= until || Event.current.type != EventType.Repaint) return;
        var saved = GUI.matrix;
        var col = GUI.color;
        GUI.matrix = Matrix4x4.identity;
        float w = Screen.width, h = Screen.height;
        // This local shadows the frame counter field; the block drift advances by scene time.
        float frame = SceneClock.Delta;
        try
        {
            if (InBlackOut)
            {
                GUI.color = Color.black;
                GUI.DrawTexture(new Rect(0, 0, w, h), white);
                return;
            }
            if (grab == null) return;
            if (SceneClock.Now < frozenUntil && frozen != null) { GUI.color = Color.white; GUI.DrawTexture(new Rect(0, 0, w, h), frozen); }

            // The split: two copies of the whole screen offset the way a
            // bad DVD rip splits the red and blue channels. Alpha stands in
            // for the channel masks we don't have -- it reads the same at
            // speed.
            float split = 40f + (float)rng.NextDouble() * 40f;
            GUI.color = new Color(1f, 0.1f, 0.1f, 0.6f);
            GUI.DrawTexture(new Rect(split, -split * 0.3f, w, h), grab);
            GUI.color = new Color(0.1f, 1f, 1f, 0.6f);
            GUI.DrawTexture(new Rect(-split, split * 0.3f, w, h), grab);

            for (int i = 0; i < blocks.Length; i++)
            {
                var b = blocks[i];
                // b is a struct copy, so it must be written back below.
                b.drift += b.vel * frame;
                if (rng.NextDouble() < 0.05) b = NewBlock();
                blocks[i] = b;

                var r = b.dest;
                var src = b.kind == 1 && stale != null ? stale : grab;
                // GUI y runs down while texture v runs up, hence the 1 - ... flip.
                var uv = new Rect((r.x + b.drift.x) / w, 1f - (r.y + b.drift.y + r.height) / h,
                                  r.width / w, r.height / h);
                GUI.color = b.kind == 3 ? b.tint : Color.white;
                // A negative width mirrors the block sideways.
                if (b.kind == 2) uv = new Rect(uv.x + uv.width, uv.y, -uv.width, uv.height);
                if (b.kind == 4)
                {
                    // Resampled almost to a point: one colour dragged across the block.
                    float pw = (float)(rng.NextDouble() * 0.015 + 0.004);
                    // The source is scaled to the block's aspect, so the stretch is even.
                    uv = new Rect(uv.x, uv.y, pw * (r.width / r.height), pw);
                }
                GUI.DrawTextureWithTexCoords(r, src, uv);
            }

            // Scanline tears: single rows of the frame stretched into bands
            // and shoved sideways across the whole width.
            GUI.color = Color.white;
            for (int i = 0; i < 26; i++)
            {
                float bh = (float)rng.NextDouble() * h, bl = (float)(rng.NextDouble() * 140 + 3), bt = (float)rng.NextDouble();
                // A uv height of 1/h samples a single row of the frame.
                GUI.DrawTextureWithTexCoords(new Rect((float)(rng.NextDouble() - 0.5) * 900, bh, w, bl), grab, new Rect(0, bt, 1, 1f / h));
            }

            if (SceneClock.Now < flashColourUntil)
            {
                GUI.color = new Color(flashColour.r, flashColour.g, flashColour.b, 0.55f);
                GUI.DrawTexture(new Rect(0, 0, w, h), white);
            }

            // A scale of 2 to 4 per axis. m00 and m11 divide the screen size so fragments stay
            // inside it.
            GUI.matrix = Matrix4x4.Scale(new Vector3(2f + rng.Next(3), 2f + rng.Next(3), 1));
            float m00 = GUI.matrix.m00, m11 = GUI.matrix.m11;
            // Crash-report fragments scattered over the screen, before the message.
            for (int i = 0; i < 9; i++)
            {
                var ln = crash[rng.Next(crash.Length)];
                var lineCol = rng.NextDouble() < 0.5 ? new Color(1f, 0.3f, 0.3f) : rng.NextDouble() < 0.5 ? Color.white : new Color(1f, 1f, 0.33f);
                MCFont.Draw(ln, (float)rng.NextDouble() * (w / m00 - 60f), (float)rng.NextDouble() * (h / m11 - 10f), lineCol, true);
            }
            if (message != null) Message(w, h, split);
        }
        finally { GUI.color = col; GUI.matrix = saved; }
    }

    private static readonly string[] crash = { "java.lang.NullPointerException: Herobrine", "Removed Herobrine", "Exception in thread \"main\"", "at net.minecraft.world.entity.Herobrine.tick(Unknown Source)", "java.lang.IllegalStateException: entity is not removed", "Caused by: java.lang.StackOverflowError", "Saving chunks for level 'ServerLevel[World]'", "Unexpected error", "Herobrine left the game", "Herobrine joined the game", "Can't keep up! Is the server overloaded?", "Removed Herobrine Removed Herobrine Removed", "---- Minecraft Crash Report ----", "// Who set us up the TNT?" };

    private void Message(float w, float h, float split)
    {
        // Integer scale, so the pixel font stays whole pixels.
        float scale = Mathf.Max(2f, Mathf.Round(h / 90f));
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
        float textW = MCFont.Width(message);
        float x = Mathf.Floor((w / scale - textW) / 2f), y = Mathf.Floor((h / scale - 8f) / 2f);
        // The whole line shears sideways, not just its pieces.
        if (rng.NextDouble() < 0.15) x += (float)(rng.NextDouble() - 0.5) * 12f;

        // The string drawn twice more, red left and cyan right, under the
        // solid colours, never over them.
        float splitScreen = Mathf.Max(1f, Mathf.Round(split / scale * 0.3f));
        Line(x + splitScreen, y - 1f, new Color(1f, 0.1f, 0.1f, 0.6f), false);
        Line(x - splitScreen, y + 1f, new Color(0.1f, 1f, 1f, 0.6f), false);

        // Mostly white, now and then red or yellow.
        double roll = rng.NextDouble();
        var col = roll < 0.7 ? Color.white
                : roll < 0.85 ? new Color(1f, 0.3f, 0.3f)
                : new Color(1f, 1f, 0.33f);
        Line(x, y, col, true);

        // The tape moment: a thin slice of the string tears off and is
        // carried away sideways.
        if (rng.NextDouble() < 0.35)
        {
            float sy = y + rng.Next(0, 6), sh = rng.Next(1, 4);
            float slip = (rng.Next(2) == 0 ? -1f : 1f) * rng.Next(2, 8);
            // The group clips drawing to a 1 to 3 px slice. Coordinates inside it are relative,
            // hence y - sy.
            GUI.BeginGroup(new Rect(0, sy, w / scale, sh));
            Line(x + slip, y - sy, col, false);
            GUI.EndGroup();
        }
    }

    private void Line(float x, float y, Color c, bool main)
    {
        var text = message;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            var g = ch.ToString();
            // Width is taken from the real character, so a dropped or garbled glyph keeps the
            // spacing.
            float cw = MCFont.Width(g);
            if (ch != ' ')
            {
                double roll = rng.NextDouble();
                if (main && roll < 0.04) g = "";                                // a glyph drops out for a frame
                else if (main && roll < 0.1) g = Garble[rng.Next(Garble.Length)].ToString();
                // Now and then a letter jumps up to two pixels up or down.
                float bleed = main && rng.NextDouble() < 0.12 ? rng.Next(-2, 3) : 0f;
                if (g.Length > 0) MCFont.Draw(g, x, y + bleed, c, main);
            }
            x += cw;
        }
    }
}
