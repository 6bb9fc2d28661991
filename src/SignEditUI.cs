/*
 * Runs a single four-line sign editor that is kept across scene loads. Show creates the host
 * object on first use, picks the wood's board texture and calls OpenFor, which copies the text
 * into four lines, remembers the camera lock and cursor state, and then locks the camera. While it
 * is open, LateUpdate closes it when the player is gone or dead or when still() returns false, and
 * OnGUI picks a pixel scale before Draw paints the panel and handles keys and clicks. Close puts
 * the camera and cursor back and hands a copy of the lines to the done callback.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // The sign's editing panel, drawn with IMGUI: four lines of text on the
    // sign's board, a Done button, and the climber's camera held while it is
    // open. The words are handed back when it closes.
    public class SignEditUI : MonoBehaviour
    {
        /// <summary>
        /// Reads and writes the player's private camLocked field, so Close can put back the lock
        /// state from before opening instead of simply unlocking.
        /// </summary>
        private static readonly AccessTools.FieldRef<ENT_Player, bool> CamLocked = AccessTools.FieldRefAccess<ENT_Player, bool>("camLocked");

        private static SignEditUI instance;
        internal static bool Open { get { return instance != null && instance.open; } }

        private bool open;
        private bool wall;
        private string[] lines;
        /// <summary>
        /// line is the line being edited, from 0 to 3, and cursor is a character index within it.
        /// </summary>
        private int line, cursor;

        private const int MaxWidth = 90;
        private Func<bool> still;
        private Action<string[]> done;
        /// <summary>
        /// OnGUI recomputes scale, W, H, mx and my on every event for Draw to use; W and H are the
        /// screen size in scaled units.
        /// </summary>
        private float openedAt, scale = 2f, W, H, mx, my;

        private bool camWasLocked, cursorWasShown;
        private Texture2D board, button, buttonHover;
        public SignEditUI() { }
        private void Awake() { useGUILayout = false; }

        internal static void Show(string[] text, bool wall, Func<bool> still, Action<string[]> done, string wood = "oak")
        {
            if (instance == null)
            {
                GameObject go = new GameObject("SignEditUI");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<SignEditUI>();
            }
            // Falls back to the oak sheet when the sheet for this wood cannot be loaded.
            instance.board = MCData.Gui("entity_signs_" + wood + ".png") ?? MCData.Gui("entity_signs_oak.png");
            instance.OpenFor(text, wall, still, done);
        }
        internal static void Hide() { if (Open) instance.Close(); }

        private void OpenFor(string[] text, bool isWall, Func<bool> stillThere, Action<string[]> whenDone)
        {
            ENT_Player pl = ENT_Player.playerObject;
            // A refused opening never calls done, so the caller gets no words back.
            if (pl == null || open || MinerInvUI.Open || SceneGuard.Blocks(pl)) return;
            if (button == null)
            {
                string dir = Path.Combine(Plugin.AssetDir, "miner", "hnr");
                button = MinerPickaxe.Load(Path.Combine(dir, "button.png"));
                buttonHover = MinerPickaxe.Load(Path.Combine(dir, "button_highlighted.png"));
            }
            lines = new string[4];
            // There are always exactly four lines: missing or null entries become empty and extra
            // entries are dropped, so {"a"} becomes {"a","","",""}.
            for (int i = 0; i < 4; i++) lines[i] = (text != null && i < text.Length) ? (text[i] ?? "") : "";
            wall = isWall; still = stillThere; done = whenDone;
            line = 0; cursor = lines[0].Length;
            open = true;
            // The caret blink counts from this time, and clicks within 0.15 seconds of it are
            // ignored, so the click that opened the sign does not also press Done.
            openedAt = Time.unscaledTime;
            camWasLocked = CamLocked(pl);
            pl.LockCamera();
            cursorWasShown = CL_GameManager.showCursor;
            CL_GameManager.showCursor = true;
            UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
        }

        private void Close()
        {
            // Cleared before the callback runs, so a callback that checks Open or calls Show again
            // sees the panel as closed.
            open = false;
            MinerInvUI.NoteClosed();
            ENT_Player pl = ENT_Player.playerObject;
            if (pl != null) CamLocked(pl) = camWasLocked;
            CL_GameManager.showCursor = cursorWasShown;
            // Left free while a dungeon is active, locked otherwise.
            UnityEngine.Cursor.lockState = Dungeon.Active ? UnityEngine.CursorLockMode.None : UnityEngine.CursorLockMode.Locked;
            // done and still are cleared before the call, so each opening hands its words back
            // only once; the receiver gets its own copy of the lines.
            Action<string[]> save = done;
            done = null; still = null;
            try { if (save != null) save((string[])lines.Clone()); }
            catch (Exception e) { Plugin.Log.LogWarning("[sign] keeping its words: " + e.Message); }
        }

        private void LateUpdate()
        {
            if (!open) return;
            ENT_Player pl = ENT_Player.playerObject;
            // Closing here still calls done, so the words typed so far are kept.
            if (pl == null || pl.dead || (still != null && !still()))
            {
                Close(); return;
            }
            CL_GameManager.showCursor = true;
            // Every frame, so the clicks OnGUI waits for reach this screen.
            if (UnityEngine.Cursor.lockState != UnityEngine.CursorLockMode.None) UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
        }

        private void OnGUI()
        {
            if (!open) return;
            Event e = Event.current;
            int k = 1;
            while (Screen.width / (k + 1) >= 320 && Screen.height / (k + 1) >= 240) k++;
            scale = Mathf.Max(1, k - 1);
            W = Mathf.Floor(Screen.width / scale);
            H = Mathf.Floor(Screen.height / scale);
            mx = e.mousePosition.x / scale; my = e.mousePosition.y / scale;
            bool click = e.type == EventType.MouseDown && e.button == 0 && Time.unscaledTime - openedAt > 0.15f;
            GUI.depth = -1500;
            Matrix4x4 m = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            // The finally block puts the old GUI matrix back even if Draw throws.
            try { Draw(e, click); }
            finally { GUI.matrix = m; }
            // Clicks, key presses and scrolling are consumed, so other IMGUI handlers do not act
            // on them.
            if (click || e.type == EventType.KeyDown || e.type == EventType.ScrollWheel) e.Use();
        }

        private void Draw(Event e, bool click)
        {
            // Painting happens only on Repaint, but the button rectangle is worked out for every
            // event so that hover and click agree.
            if (e.type == EventType.Repaint)
            {
                MCAssets.Fill(0, 0, W + 1, H + 1, new Color(.06f, .06f, .06f, .6f));
                MCFont.Draw("Edit Sign Message", Mathf.Floor(W / 2f - MCFont.Width("Edit Sign Message") / 2f), 40, Color.white, true);

                // The board from the sign sheet, and on a floor the stand too.
                float cx = Mathf.Floor(W / 2f);
                if (board != null)
                {
                    MCAssets.BlitScaled(board, cx - 47, 66, 94, 47, 2, 2, 24, 12);
                    if (!wall) MCAssets.BlitScaled(board, cx - 4, 113, 8, 55, 2, 16, 2, 14);
                }
                // The caret is on for 0.3 seconds and off for 0.3 seconds: 0.25 seconds gives 5/6
                // = 0, which is on, and 0.35 seconds gives 7/6 = 1, which is off.
                bool caret = (int)((Time.unscaledTime - openedAt) * 20) / 6 % 2 == 0;
                for (int i = 0; i < 4; i++)
                {
                    string t = lines[i];
                    float x = cx - MCFont.Width(t) / 2f;
                    float y = MaxWidth + i * 10 - 20;
                    MCFont.Draw(t, x, y, Color.black, false);
                    if (i == line && caret)
                    {
                        int idx = Mathf.Clamp(cursor, 0, t.Length);
                        float cxx = x + MCFont.Width(t.Substring(0, idx));
                        // At the end of a line the caret is an underscore; inside the text it is a
                        // thin bar drawn before the character.
                        if (idx >= t.Length) MCFont.Draw("_", cxx, y, Color.black, false);
                        else MCAssets.Fill(cxx, y - 1, 1f, 10f, Color.black);
                    }
                }
            }
            Rect b = new Rect(Mathf.Floor(W / 2f - 100), Mathf.Floor(H / 4f + 144), 200, 20);
            bool over = b.Contains(new Vector2(mx, my));
            if (e.type == EventType.Repaint)
            {
                Texture2D tex = over ? buttonHover : button;
                // The 200-wide button is drawn as two 100-wide pieces taken from the texture at x
                // 0 and x 100.
                MCAssets.Blit(tex, b.x, b.y, 0f, 0f, 100f, 20f);
                MCAssets.Blit(tex, b.x + 100, b.y, 100f, 0f, 100f, 20f);
                MCFont.Draw("Done", Mathf.Floor(b.center.x - MCFont.Width("Done") / 2f), b.y + 6, over ? new Color(1f, 1f, .63f) : Color.white, true);
            }

            if (click && over) { CommandBlock.Play2D(CommandBlock.Click, .35f, 1f); Close(); return; }

            if (e.type != EventType.KeyDown) return;
            string sl = lines[line];
            switch (e.keyCode)
            {
                // Escape closes the panel the same way Done does, so the words are kept.
                case KeyCode.Escape: Close(); return;
                case KeyCode.UpArrow: Line(line - 1); return;
                // Line wraps around: (0 - 1) & 3 gives 3, and (3 + 1) & 3 gives 0.
                case KeyCode.DownArrow: case KeyCode.Return: case KeyCode.KeypadEnter: Line(line + 1); return;
                case KeyCode.LeftArrow: cursor = Mathf.Max(0, cursor - 1); return;
                case KeyCode.RightArrow: cursor = Mathf.Min(sl.Length, cursor + 1); return;
                case KeyCode.Home: cursor = 0; return;
                case KeyCode.End: cursor = sl.Length; return;
                case KeyCode.Backspace:
                    if (cursor > 0) { lines[line] = sl.Remove(cursor - 1, 1); cursor--; }
                    return;
                case KeyCode.Delete:
                    if (cursor < sl.Length) lines[line] = sl.Remove(cursor, 1);
                    return;
                case KeyCode.V:
                    // Ctrl or Command with V pastes; a plain V falls through and is typed.
                    if (e.control || e.command) { Type(GUIUtility.systemCopyBuffer); return; }
                    break;
            }
            if (e.character >= ' ' && e.character < 127) Type(e.character.ToString());
        }

        private void Line(int to) { line = to & 3; cursor = lines[line].Length; }

        private void Type(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (char c in s)
            {
                // Characters that are not printable ASCII are skipped. The first character that
                // would make the line too wide stops the rest of a paste.
                if (c < ' ' || c >= 127) continue;
                // A letter goes in at the cursor only if the line with it still fits.
                string t = lines[line].Insert(cursor, c.ToString());
                if (MCFont.Width(t) > MaxWidth) break;
                lines[line] = t;
                cursor++;
            }
        }
    }
}
