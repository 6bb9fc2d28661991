using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public class CommandWheel : MonoBehaviour
    {
        internal static bool Open => instance != null && instance.open;

        // The player's camera lock, read when the wheel opens and put back when it closes.
        static readonly AccessTools.FieldRef<ENT_Player, bool> CamLocked = AccessTools.FieldRefAccess<ENT_Player, bool>("camLocked");
        static CommandWheel instance;

        /// <summary>
        /// The no-pick radius also sets the height of the label's background strip.
        /// </summary>
        const float R = 60f, Hole = 20f, Dead = 12f;   // outer radius, hole radius, no-pick radius, in points
        const float OpenTime = 0.16f, CloseTime = 0.1f;
        const float LeanYaw = 2.4f, LeanPitch = 1.8f;  // degrees of camera lean with the pointer at the rim

        List<AdminCommands.Command> cmds = new List<AdminCommands.Command>();
        void Awake() => useGUILayout = false;

        // One ring texture and one highlight per wedge, made once for each number of wedges
        // and shared by every CommandWheel.
        int hover = -1;
        float[] lift = new float[0];
        /// <summary>
        /// Keyed by wedge count; the textures are never freed.
        /// </summary>
        static readonly Dictionary<int, (Texture2D @out, Texture2D[] hover)> art = new Dictionary<int, (Texture2D, Texture2D[])>();

        static (Texture2D @out, Texture2D[] hover) Art(int n)
        {
            Color32 Over(Color bg, Color fg, float k) => Color.Lerp(bg, fg, k);
            if (art.TryGetValue(n, out var a)) return a;
            int size = Mathf.RoundToInt(R * 2f);
            Texture2D Make(Color32[] px, string name)
            {
                var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = name };
                t.SetPixels32(px); t.Apply(false); return t;
            }
            Color32 clear = new Color32(0, 0, 0, 0);
            Color ink = new Color(16 / 255f, 0f, 16 / 255f, 0.86f);
            Color dim = new Color(0.17f, 0.11f, 0.20f, 0.9f);
            Color upper = new Color(80 / 255f, 0f, 1f);
            Color lower = new Color(40 / 255f, 0f, 127 / 255f);
            var ring = new Color32[size * size];
            var lit = new Color32[n][];
            for (int i = 0; i < n; i++) lit[i] = new Color32[size * size];
            float span = 2f * Mathf.PI / n;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - R, dy = y + 0.5f - R;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    int at = y * size + x;
                    ring[at] = clear;
                    for (int i = 0; i < n; i++) lit[i][at] = clear;
                    if (r > R || r < Hole) continue;
                    // Which wedge this pixel is in, and how far it is from the nearest split.
                    float ang = Mathf.Repeat(Mathf.Atan2(dx, dy) + span / 2f, 2f * Mathf.PI);
                    int wedge = n == 1 ? 0 : Mathf.Clamp(Mathf.FloorToInt(ang / span), 0, n - 1);
                    // Arc distance to the nearest split in pixels, angle times radius; a single
                    // wedge has no splits.
                    float toSplit = n == 1 ? 99f : Mathf.Min(ang - wedge * span, (wedge + 1) * span - ang) * r;
                    // Rim lines are about 1.2 px at the outer and inner circles and 0.9 px along
                    // the splits.
                    bool edge = r > R - 1.2f || r < Hole + 1.2f || toSplit < 0.9f;
                    Color rim = Color.Lerp(upper, lower, Mathf.Clamp01((R - dy) / (R * 2f)));
                    ring[at] = edge ? Over(ink, rim, 0.6f) : (Color32)ink;
                    lit[wedge][at] = edge ? (Color32)new Color(1f, 1f, 1f, 0.85f) : (Color32)dim;
                }
            var highlights = new Texture2D[n];
            for (int i = 0; i < n; i++) highlights[i] = Make(lit[i], $"command_wheel_{n}_{i}");
            a = (Make(ring, "command_wheel_" + n), highlights);
            art[n] = a;
            return a;
        }

        private static class Lean
        {
            static Camera cam;
            static Vector2 now, goal;   // current angles, target angles — degrees
            static bool hooked;

            internal static void Begin(Camera c)
            {
                if (c == null) return;
                // Switching cameras resets the old one first so it is not left with a leaned
                // matrix.
                if (cam != null && cam != c) cam.ResetWorldToCameraMatrix(); // never strand theirs
                cam = c;
                goal = Vector2.zero;   // settle back to level while the wheel is open too
                if (!hooked) { Camera.onPreCull += PreCull; hooked = true; }
            }
            internal static void Toward(float pitch, float yaw) { goal = new Vector2(pitch, yaw); }
            internal static void End() { goal = Vector2.zero; }
            static void PreCull(Camera c)
            {
                if (c != cam || cam == null) return;
                // Frame-rate independent easing, about 10% of the gap closed per 0.01s.
                now = Vector2.Lerp(now, goal, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 10f));
                // worldToCameraMatrix stays as set until reset, so the lean is stripped each frame
                // before being applied again, never stacking.
                c.ResetWorldToCameraMatrix();           // back to the camera's own matrix, every frame
                // Once level and nearly still, it unhooks itself; 0.0004 is 0.02 degrees squared.
                if (goal == Vector2.zero && now.sqrMagnitude < 0.0004f)
                { now = Vector2.zero; Camera.onPreCull -= PreCull; hooked = false; cam = null; return; }
                // The lean is applied in the camera's own space, on top of its normal view.
                c.worldToCameraMatrix =
                    Matrix4x4.Rotate(Quaternion.Euler(now.x, now.y, 0f))
                    * c.worldToCameraMatrix;
            }
        }

        float scale = 2f, W, H;
        Vector2 pointer, mouse;   // pointer: the cursor's offset from the centre now, in points

        internal static void Show(Item it, string fireButton)
        {
            if (instance == null)
            {
                var g = new GameObject("CommandWheel");
                DontDestroyOnLoad(g);
                instance = g.AddComponent<CommandWheel>();
            }
            instance.OpenFor(it, fireButton);
        }
        internal static void Hide() { if (Open) instance.Close(false); }
        bool open, closing;
        Item item;
        string button;     // the button held to keep the wheel open
        float openedAt, closedAt;

        // ── OPEN / CLOSE. Opening frees the cursor and locks the camera; closing puts both
        //    back. CL_GameManager.showCursor is held on for as long as the wheel is up. ───
        bool camWasLocked;
        bool cursorWasShown;
        int frames;
        float openFor;   // seconds the wheel has been up, for the fps the log shows
        float before;    // smoothed frame time before it opened, to compare against

        void OpenFor(Item it, string fireButton)
        {
            var p = ENT_Player.playerObject;
            // The wheel opens only when it is closed, with a player, no scene guard blocking, and
            // a button to watch.
            if (p == null || open || SceneGuard.Blocks(p) || string.IsNullOrEmpty(fireButton)) return;
            cmds = AdminCommands.For(it);
            if (cmds.Count == 0) return;
            item = it; button = fireButton; open = true; closing = false; hover = -1;
            lift = new float[cmds.Count];
            pointer = Vector2.zero;
            Measure();
            // Without this, OnGUI has not given a position yet and hover would read the old one.
            mouse = new Vector2(W / 2f, H / 2f);   // hover needs a position before the first move does
            openedAt = Time.unscaledTime;
            frames = 0; openFor = 0f; before = Time.smoothDeltaTime;
            camWasLocked = CamLocked(p);
            p.LockCamera();
            cursorWasShown = CL_GameManager.showCursor;
            CL_GameManager.showCursor = true;
            Cursor.lockState = CursorLockMode.None;
            Lean.Begin(p.cam);
            CommandBlock.Play2D(CommandBlock.Click, 0.25f, 1.5f);
        }

        void Close(bool run)
        {
            // A second close, from Hide or Update, does nothing.
            if (!open) return;
            open = false; closing = true;
            closedAt = Time.unscaledTime;
            var p = ENT_Player.playerObject;
            if (p != null) CamLocked(p) = camWasLocked;
            CL_GameManager.showCursor = cursorWasShown;
            // The cursor is always locked on close, whatever its state was before opening.
            Cursor.lockState = CursorLockMode.Locked;
            Lean.End();
            // How fast the game ran with the wheel up, against the frame time before it opened.
            if (frames > 10)
                Plugin.Log.LogInfo($"[cmd] wheel: {frames / openFor:0} fps open " +
                    $"({1f / Mathf.Max(before, 1e-4f):0} before)");
            // Run the hovered command only once the wheel has closed.
            if (run && hover >= 0 && hover < cmds.Count && p != null && !p.dead && item != null && !item.hasBeenDestroyed)
                AdminCommands.Run(cmds[hover], item, p);
        }

        void Update()
        {
            if (!open) return;
            var p = ENT_Player.playerObject;
            // Closes without running if the item leaves the hand or the player dies.
            if (p == null || p.dead || item == null || item.hasBeenDestroyed || MinerInv.HandHolding(item) < 0
                || SceneGuard.Blocks(p)) { Close(false); return; }
            // Some other screen can take the cursor back each frame, so every frame.
            CL_GameManager.showCursor = true;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            pointer = mouse - new Vector2(W / 2f, H / 2f);
            var was = hover;
            hover = Slice(pointer);
            if (hover != was && hover >= 0) CommandBlock.Play2D(CommandBlock.Click, 0.12f, 1.9f);
            // Unscaled, so the wheel still animates while the game is paused.
            var dt = Time.unscaledDeltaTime;
            frames++; openFor += dt;
            for (int i = 0; i < lift.Length; i++)
                lift[i] = Mathf.MoveTowards(lift[i], i == hover ? 1f : 0f, dt * 9f);
            // The camera leans toward the pointer — see Lean.
            var lean = Vector2.ClampMagnitude(pointer / R, 1f);
            CommandWheel.Lean.Toward(lean.y * LeanPitch, lean.x * LeanYaw);
            // Letting go of the held button is what picks; releasing on the dead zone runs
            // nothing.
            if (!InputManager.GetButton(button).Pressed) Close(true);
        }

        // ── GEOMETRY. One step below the largest whole GUI scale that still leaves at least
        //    320×240 points, and never below 1. ─────────────────────────────────────────────
        void Measure()
        {
            const float minW = 320f, minH = 240f;
            int s = 1;
            while (Screen.width / (s + 1) >= minW && Screen.height / (s + 1) >= minH) s++;
            scale = Mathf.Max(1, s - 1);
            W = Mathf.Floor(Screen.width / scale);
            H = Mathf.Floor(Screen.height / scale);
        }

        int Slice(Vector2 p)
        {
            if (p.magnitude < Dead || cmds.Count == 0) return -1;
            if (cmds.Count == 1) return 0;   // the whole ring is one wedge
            // GUI y points down, so -p.y makes up the direction for wedge 0, matching the texture
            // and icon layout.
            float ang = Mathf.Atan2(p.x, -p.y);
            float span = 2f * Mathf.PI / cmds.Count;
            return Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(ang + span / 2f, 2f * Mathf.PI) / span), 0, cmds.Count - 1);
        }

        // ── PAINT. Scaled by the GUI scale and centred on the screen; the wheel pops open
        //    with a slight overshoot and shrinks a little as it fades out. ─────────────────
        void OnGUI()
        {
            if (!open && !closing) return;
            // Runs for every event so the pointer stays current; the drawing below is for Repaint
            // only.
            mouse = Event.current.mousePosition / scale;
            if (Event.current.type != EventType.Repaint) return;
            Measure();
            float zoom, alpha;
            if (open)
            {
                float t = Mathf.Clamp01((Time.unscaledTime - openedAt) / OpenTime);
                // Grows from 0.6 with an overshoot to about 1.05 and then settles at 1; it is
                // fully opaque by 40% of OpenTime.
                zoom = 0.6f + 0.4f * (1f + 2.7f * Mathf.Pow(t - 1f, 3f) + 1.7f * Mathf.Pow(t - 1f, 2f));
                alpha = Mathf.Clamp01(t * 2.5f);
            }
            else
            {
                float t = Mathf.Clamp01((Time.unscaledTime - closedAt) / CloseTime);
                // The closing animation ends here, so it is drawn for CloseTime at most.
                if (t >= 1f) { closing = false; return; }
                zoom = 1f - 0.12f * t;
                alpha = 1f - t;
            }
            GUI.depth = -1500;
            var matrix = GUI.matrix;
            var color = GUI.color;
            float cx = Mathf.Floor(W / 2f), cy = Mathf.Floor(H / 2f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f))
                * Matrix4x4.Translate(new Vector3(cx, cy, 0f))
                * Matrix4x4.Scale(new Vector3(zoom, zoom, 1f));
            // GUI.matrix and GUI.color are restored even if drawing throws, so other GUI is not
            // left scaled.
            try { Draw(alpha); }
            finally { GUI.matrix = matrix; GUI.color = color; }
        }

        // The ring, the hovered wedge's highlight, an icon per wedge and the hovered command
        // written under the wheel.
        void Draw(float alpha)
        {
            int n = cmds.Count;
            var (@out, hov) = Art(n);
            GUI.color = new Color(1, 1, 1, alpha);
            var full = new Rect(-R, -R, R * 2, R * 2);
            GUI.DrawTexture(full, @out);
            if (hover >= 0 && hover < hov.Length) GUI.DrawTexture(full, hov[hover]);
            float span = 2f * Mathf.PI / n;
            const float r = 40f;
            for (int i = 0; i < n; i++)
            {
                var a = cmds[i];
                float ang = i * span;
                // Icon i sits at the centre of wedge i, clockwise from the top, 40 points out
                // between the hole at 20 and the rim at 60.
                var at = n == 1 ? new Vector2(0, -r) : new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang)) * r;
                float t = lift.Length > i ? lift[i] : 0f;
                // Smoothstep on lift: 0.5 gives 0.5, 0.25 gives about 0.16.
                float ease = t * t * (3f - 2f * t);
                var tex = Icon(a.icon);
                if (tex != null)
                {
                    // Large icons are drawn at 16 points; hovering grows the icon by a quarter
                    // and lifts it a little.
                    float w = (tex.width >= 32 ? 16f : tex.width) * (1f + 0.25f * ease);
                    GUI.color = new Color(1, 1, 1, alpha);
                    GUI.DrawTexture(new Rect(Mathf.Round(at.x - w / 2), Mathf.Round(at.y - w / 2 - ease), w, w), tex);
                }
            }
            if (hover >= 0 && hover < n)
            {
                string line = cmds[hover].full;   // the full command line
                float lw = MCFont.Width(line);
                MCAssets.Fill(Mathf.Round(-lw / 2) - 3, 65f, lw + 6, Dead, new Color(0.063f, 0, 0.063f, 0.85f * alpha));
                MCFont.Draw(line, Mathf.Round(-lw / 2), 67f, new Color(1, 1, 1, alpha), true);
            }
        }

        static Texture2D Icon(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            // A null load is cached too, so a missing file is not loaded again.
            if (!icons.TryGetValue(file, out var t)) { icons[file] = t = MinerPickaxe.Load(file); if (t != null && t.width >= 32) t.filterMode = FilterMode.Bilinear; }
            return t;
        }
        static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
    }
}
