/*
 * Shows a modal sign editor drawn with immediate-mode GUI in a scaled pixel space. Show makes one
 * persistent instance and hands it the lines and two callbacks. OpenFor saves the camera lock and
 * cursor state before taking them over, and Close puts them back before reporting the lines. Each
 * frame, LateUpdate checks whether the sign and player still exist, while OnGUI works out the
 * scale and draws through Draw, which also handles clicks and keys.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // The sign editing screen in the manner of Minecraft 1.8.9: four lines of at most 90 pixels each, drawn on the
    // sign's board (with its post unless it hangs on a wall), a blinking caret on the line being edited, and a Done
    // button. Esc, Done, or the sign or player going away closes it and hands the lines to the caller.
    public class SignEditUI : MonoBehaviour
    {
        /// <summary>
        /// The single editor, created on first Show and kept across scene loads, so only one sign
        /// can be edited at a time.
        /// </summary>
        private static SignEditUI instance;
        internal static bool Open { get { return instance != null && instance.open; } }

        private bool open, wall;
        private string[] lines;
        private int line, cursor;
        private Func<bool> still;
        private Action<string[]> done;
        private float openedAt;
        private float W, H, mx, my;
        private bool camWasLocked, cursorWasShown;
        private Texture2D board, button, buttonHover;
        private float scale = 2f;

        private const int MaxWidth = 90;

        /// <summary>
        /// Reads and writes the player's private camLocked field, so Close can restore the exact
        /// earlier value.
        /// </summary>
        private static readonly AccessTools.FieldRef<ENT_Player, bool> CamLocked =
            AccessTools.FieldRefAccess<ENT_Player, bool>("camLocked");

        private void Awake() { useGUILayout = false; }

        internal static void Show(string[] text, bool wall, Func<bool> still, Action<string[]> done,
            string wood = "oak")
        {
            if (instance == null)
            {
                var go = new GameObject(nameof(SignEditUI));
                DontDestroyOnLoad(go);
                instance = go.AddComponent<SignEditUI>();
            }
            // A wood with no texture falls back to the oak board.
            instance.board = MCData.Gui("entity_signs_" + wood + ".png") ?? MCData.Gui("entity_signs_oak.png");
            instance.OpenFor(text, wall, still, done);
        }

        internal static void Hide() { if (instance != null && instance.open) instance.Close(); }

        // Opens on the given lines, locking the camera and freeing the cursor; does nothing while the player is
        // missing, another screen is open, or a scene blocks.
        private void OpenFor(string[] text, bool isWall, Func<bool> stillThere, Action<string[]> whenDone)
        {
            var player = ENT_Player.playerObject;
            if (player == null || open || MinerInvUI.Open || SceneGuard.Blocks(player)) return;
            // The button textures are loaded only on the first open and then reused.
            if (button == null)
            {
                var dir = Path.Combine(Plugin.AssetDir, "miner", "hnr");
                button = MinerPickaxe.Load(Path.Combine(dir, "button.png"));
                buttonHover = MinerPickaxe.Load(Path.Combine(dir, "button_highlighted.png"));
            }

            lines = new string[4];
            // Always exactly four lines: extra input lines are dropped, and missing or null ones
            // become empty strings.
            for (int i = 0; i < 4; i++) lines[i] = text != null && i < text.Length ? text[i] ?? "" : "";
            wall = isWall; still = stillThere; done = whenDone; line = 0;
            cursor = lines[0].Length; open = true; openedAt = Time.unscaledTime;

            // These values are saved before the camera and cursor are changed, because Close
            // restores them.
            camWasLocked = CamLocked(player);
            player.LockCamera();
            cursorWasShown = CL_GameManager.showCursor;
            CL_GameManager.showCursor = true;
            Cursor.lockState = CursorLockMode.None;
        }

        private void Close()
        {
            open = false;
            MinerInvUI.NoteClosed();
            var player = ENT_Player.playerObject;
            // Writes the saved field back directly, so a camera that was already locked before
            // opening stays locked.
            if (player != null) CamLocked(player) = camWasLocked;
            CL_GameManager.showCursor = cursorWasShown;
            // The cursor stays free while a dungeon is active.
            Cursor.lockState = Dungeon.Active ? CursorLockMode.None : CursorLockMode.Locked;
            var report = done;
            // The callbacks are cleared before the report, so a throwing callback or a later Close
            // cannot report a second time.
            done = null; still = null;
            // The caller gets a copy, so its array is separate from the editor's own lines.
            try { report?.Invoke((string[])lines.Clone()); }
            catch (Exception e) { Plugin.Log.LogWarning("[sign] keeping its words: " + e.Message); }
        }

        // Closes when the player is gone or dead, or the sign is no longer there; otherwise keeps the cursor free.
        private void LateUpdate()
        {
            if (!open) return;
            var player = ENT_Player.playerObject;
            if (player == null || player.dead || (still != null && !still())) { Close(); return; }
            // The cursor is freed again every frame while open, in case other code locks it.
            CL_GameManager.showCursor = true;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
        }

        private void OnGUI()
        {
            if (!open) return;
            var e = Event.current;
            int s = 1;
            while (Screen.width / (s + 1) >= 320 && Screen.height / (s + 1) >= 240) s++;
            scale = Mathf.Max(1, s - 1);
            W = Mathf.Floor(Screen.width / scale); H = Mathf.Floor(Screen.height / scale);
            mx = e.mousePosition.x / scale; my = e.mousePosition.y / scale;

            // A mouse press within 0.15 seconds of opening does not count as a click.
            bool click = e.type == EventType.MouseDown && e.button == 0
                && Time.unscaledTime - openedAt > 0.15f;

            GUI.depth = -1500;
            var old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // The matrix is restored in finally, so an exception while drawing cannot leave other
            // GUI scaled.
            try { Draw(e, click); }
            finally { GUI.matrix = old; }
            // Clicks and key events are consumed here, so they do not reach other GUI code.
            if (click || e.type == EventType.KeyDown || e.type == EventType.KeyUp) e.Use();
        }

        private void Draw(Event e, bool click)
        {
            if (e.type == EventType.Repaint)
            {
                MCAssets.Fill(0f, 0f, W + 1, H + 1, new Color(0.06f, 0.06f, 0.06f, 0.6f));
                float cx = Mathf.Floor(W / 2f);
                MCFont.Draw("Edit Sign Message",
                    Mathf.Floor(W / 2f - MCFont.Width("Edit Sign Message") / 2f),
                    40f, Color.white, true);

                if (board != null)
                {
                    // The board's face from the sign texture, and below it the post unless the sign hangs on a wall.
                    MCAssets.BlitScaled(board, cx - 47f, 66f, 94f, 47f, 2f, 2f, 24f, 12f);
                    if (!wall) MCAssets.BlitScaled(board, cx - 4f, 113f, 8f, 55f, 2f, 16f, 2f, 14f);
                }

                // The caret toggles every 6/20 of a second. At 0.25 s, 5/6 is 0, so it shows; at
                // 0.35 s, 7/6 is 1, so it hides.
                bool bar = (int)((Time.unscaledTime - openedAt) * 20f) / 6 % 2 == 0;
                for (int i = 0; i < 4; i++)
                {
                    string s = lines[i];
                    float x = cx - MCFont.Width(s) / 2;
                    // The four text rows sit at y = 70, 80, 90 and 100.
                    float y = MaxWidth + i * 10 - 20;
                    MCFont.Draw(s, x, y, Color.black);
                    if (i == line && bar)
                    {
                        int at = Mathf.Clamp(cursor, 0, s.Length);
                        float bx = x + MCFont.Width(s.Substring(0, at));
                        // At the end of the line the caret is an underscore; inside the text it is
                        // a one-pixel bar.
                        if (at >= s.Length) MCFont.Draw("_", bx, y, Color.black);
                        else MCAssets.Fill(bx, y - 1f, 1f, 10f, Color.black);
                    }
                }
            }

            var back = new Rect(Mathf.Floor(W / 2f - 100), Mathf.Floor(H / 4f + 144), 200f, 20f);
            bool on = back.Contains(new Vector2(mx, my));
            if (e.type == EventType.Repaint)
            {
                var tex = on ? buttonHover : button;
                // The 200-pixel button is drawn as the left and right 100-pixel halves of its
                // texture.
                MCAssets.Blit(tex, back.x, back.y, 0, 0, 100, 20);
                MCAssets.Blit(tex, back.x + 100, back.y, 100, 0, 100, 20);
                MCFont.Draw("Done",
                    Mathf.Floor(back.center.x - MCFont.Width("Done") / 2f), back.y + 6f,
                    on ? new Color(1f, 1f, 0.63f) : Color.white, true);
            }

            // A click on Done closes the editor before any key is handled in the same event.
            if (click && on)
            {
                CommandBlock.Play2D(CommandBlock.Click, 0.35f, 1f);
                Close();
                return;
            }

            if (e.type != EventType.KeyDown) return;
            string cur = lines[line];
            switch (e.keyCode)
            {
                case KeyCode.Escape: Close(); return;
                case KeyCode.UpArrow: Line(line - 1); return;
                // Enter and Down both move to the next line, wrapping from the last line to the
                // first.
                case KeyCode.Return: case KeyCode.KeypadEnter: case KeyCode.DownArrow: Line(line + 1); return;
                case KeyCode.LeftArrow: cursor = Mathf.Max(0, cursor - 1); return;
                case KeyCode.RightArrow: cursor = Mathf.Min(cur.Length, cursor + 1); return;
                case KeyCode.Home: cursor = 0; return;
                case KeyCode.End: cursor = cur.Length; return;
                case KeyCode.Backspace:
                    if (cursor > 0) { lines[line] = cur.Remove(cursor - 1, 1); cursor--; }
                    return;
                case KeyCode.Delete:
                    if (cursor < cur.Length) lines[line] = cur.Remove(cursor, 1);
                    return;
                case KeyCode.V:
                    // Only Ctrl+V or Cmd+V pastes. A plain V falls through and is typed as a
                    // character.
                    if (e.control || e.command) { Type(GUIUtility.systemCopyBuffer); return; }
                    break;
            }
            // Only printable ASCII from space to tilde is typed; everything else is ignored.
            if (e.character >= ' ' && e.character < 127) Type(e.character.ToString());
        }

        private void Line(int to) { line = to & 3; cursor = lines[line].Length; }

        // Inserts printable ASCII characters at the caret, stopping at the first one that would make the line wider
        // than MaxWidth; other characters are skipped.
        private void Type(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (var ch in s)
            {
                if (ch < ' ' || ch >= 127) continue;
                var candidate = lines[line].Insert(cursor, ch.ToString());
                // Pasting stops here, so all the rest of the pasted text is dropped once one
                // character would not fit.
                if (MCFont.Width(candidate) > MaxWidth) break;
                lines[line] = candidate; cursor++;
            }
        }
    }
}
