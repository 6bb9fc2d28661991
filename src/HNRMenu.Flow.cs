/*
 * Moves a chosen world into a running game and reads the game's own list of modes. Load is the
 * single gate. A new run outside the maze passes through the mode, curse and relic pages before
 * the loading screen, a continued run skips them, and a maze run starts from a coroutine a frame
 * later. CollectModes scans the game's mode buttons into ModeRow entries in scene-hierarchy order,
 * and the tab helpers sort them into the three world tabs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace HerobrineNotRemoved {
    public partial class HNRMenu {

        // Starting a run and seeing it off: loading, and going into the world
        // ================================================================

        private List<ModeRow> rows;
        /// <summary>
        /// Newest caches its answer in newest until newestRead is cleared; saves caches each mode's
        /// saved run, null included.
        /// </summary>
        private HNRStart.Saved newest;
        private bool newestRead;
        private HNRStart.Saved continuing;
        private readonly Dictionary<M_Gamemode, HNRStart.Saved> saves = new Dictionary<M_Gamemode, HNRStart.Saved>();

        private void Load() {
            // A continued run uses its saved mode; a new run uses the mode picked on the world
            // page.
            var mode = continuing != null ? continuing.mode : confirmMode;
            // A new run outside the maze asks for its mode, then curses, then relic.
            if (continuing == null && mode != null && !Maze.IsMode(mode) && !modeChosen) {
                if (screen != Screen.Mode) GoTo(Screen.Mode);
                return;
            }
            // Each gate returns after switching pages. The flag set by that page lets the next
            // call to Load pass the gate.
            if (continuing == null && mode != null && !Maze.IsMode(mode) && !cursesChosen) {
                if (screen != Screen.Curses) GoTo(Screen.Curses);
                return;
            }
            if (continuing == null && mode != null && !Maze.IsMode(mode) && !relicsChosen) {
                if (screen != Screen.Relics) GoTo(Screen.Relics);
                return;
            }
            // The flags are cleared once all gates are passed, so the next new run asks again.
            relicsChosen = false; cursesChosen = false; modeChosen = false;
            // What was chosen is handed to the run; a continued run keeps its own.
            RunMode.ForRun = continuing == null ? (bool?)(!Maze.IsMode(mode) && RunMode.ChosenHard) : null;
            Relics.ForRun = continuing == null && !Maze.IsMode(mode) ? Relics.Chosen : null;
            // Maze runs get hardcore off and no relic or curses.
            Curses.ForRun = continuing == null && !Maze.IsMode(mode) ? Curses.ChosenForRun() : null;
            // goingIn stops a second coroutine from starting while the first is still waiting.
            if (Maze.IsMode(mode)) { if (!goingIn) StartCoroutine(IntoDungeon()); return; }

            // The actual start happens in Update on the third frame of the loading screen, after
            // the screen has been drawn.
            screen = Screen.Loading;
            loadingFrames = 0;
        }

        // The maze run is started a frame later, after the menu has let go of the scene.
        private bool goingIn;
        private IEnumerator IntoDungeon() {
            goingIn = true;
            yield return new WaitForEndOfFrame();
            // The mode and save are taken and cleared before starting, so the menu holds nothing
            // of the run.
            var mode = confirmMode; var s = continuing;
            confirmMode = null; continuing = null;
            goingIn = false;
            Hold(false);
            // A failure in Maze.HoldFrame is logged, and the run still starts.
            try { Maze.HoldFrame(); } catch (Exception ex) { Plugin.Log.LogWarning("[maze] hold frame: " + ex.Message); }
            if (s != null) HNRStart.Continue(s);
            else if (mode != null) HNRStart.Start(mode, HNRCharacters.Selected);
        }

        // ================================================================
        // The game's modes, read from its own mode buttons
        // ================================================================

        private List<ModeRow> CollectModes() {
            var list = new List<ModeRow>();
            var tabNames = new Dictionary<GameObject, string>();
            // Tabs are read with inactive objects included; the first non-dev tab that names an
            // object wins.
            foreach (var group in UnityEngine.Object.FindObjectsOfType<UI_TabGroup>(true)) {
                if ((object)group == null || group.tabs == null) continue;
                foreach (var t in group.tabs)
                    if (t != null && t.tabObject != null && !t.onlyDev && !tabNames.ContainsKey(t.tabObject))
                        tabNames[t.tabObject] = t.name;
            }
            var seen = new HashSet<M_Gamemode>();
            var found = new List<(string path, ModeRow row)>();
            foreach (var btn in UnityEngine.Object.FindObjectsOfType<UI_Gamemode_Button>(true)) {
                var m = btn != null ? btn.gamemode : null;
                // Each mode is taken once, from the first button that shows it; dev-only modes are
                // skipped.
                if (m == null || seen.Contains(m) || m.devOnly) continue;
                bool unlocked = string.IsNullOrEmpty(m.unlockAchievement);
                if (!unlocked) {
                    // If the achievement cannot be read, the mode stays locked.
                    try { unlocked = CL_AchievementManager.GetAchievementValue(m.unlockAchievement); } catch { }
                }
                // Locked modes marked as hidden until unlocked are left out entirely.
                if (m.hiddenUntilUnlocked && !unlocked) continue;
                seen.Add(m);
                // The category is the name of the tab the button sits under.
                string category = "Other";
                for (var p = btn.transform; p != null; p = p.parent)
                    if (tabNames.TryGetValue(p.gameObject, out string tabName)) { category = tabName; break; }
                // Ordered as laid out in the hierarchy.
                var path = new List<string>();
                // Sibling indices are zero-padded so an ordinal sort follows the hierarchy:
                // "0001/0003" comes before "0001/0012", an order unpadded "1/3" and "1/12" would
                // reverse.
                for (var p = btn.transform; p != null; p = p.parent) path.Insert(0, p.GetSiblingIndex().ToString("D4"));
                string name = m.useCustomCapsuleName && !string.IsNullOrEmpty(m.capsuleName) ? m.capsuleName : m.gamemodeName;
                found.Add((string.Join("/", path), new ModeRow {
                    mode = m, category = Clean(category), name = Clean(name), unlocked = unlocked,
                    hint = Clean(m.unlockHint ?? ""), lines = Wrap(Clean(m.modeDescription ?? ""), 250f, 2)
                }));
            }
            foreach (var f in found.OrderBy(x => x.path, StringComparer.Ordinal)) list.Add(f.row);
            // The maze mode is added under Campaign when no button shows it and the maze is open.
            if (Maze.Mode != null && !seen.Contains(Maze.Mode) && FloppyMaze.MazeOpen)
                list.Add(new ModeRow { mode = Maze.Mode, category = "Campaign", name = "DUNGEON_STEVE", unlocked = true, hint = "", lines = Wrap(Clean(Maze.Mode.modeDescription ?? ""), 250f, 2) });

            // Campaign modes are those whose game name is "campaign", ignoring case and
            // surrounding spaces. If none matches, any mode whose display name contains the word
            // is used.
            HNRStart.CampaignModes.Clear();
            foreach (var r in list)
                if (r.mode.gamemodeName.Trim().Equals("campaign", StringComparison.OrdinalIgnoreCase))
                    HNRStart.CampaignModes.Add(r.mode.gamemodeName);
            if (HNRStart.CampaignModes.Count == 0)
                foreach (var r in list)
                    if (r.name.IndexOf("campaign", StringComparison.OrdinalIgnoreCase) >= 0)
                        HNRStart.CampaignModes.Add(r.mode.gamemodeName);

            // Grouped by category, in order of first appearance.
            var order = new List<string>();
            foreach (var r in list) if (!order.Contains(r.category)) order.Add(r.category);
            // OrderBy is stable, so rows keep their hierarchy order within each category.
            return list.OrderBy(r => order.IndexOf(r.category)).ToList();
        }

        // Rich-text tags out, one line, plain ASCII for the pixel font.
        private static string Clean(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            // Example: "<b>Deep</b>\ndark" becomes "Deep dark", and any non-ASCII character
            // becomes ?.
            s = Regex.Replace(s, "<[^>]*>", "");
            var sb = new StringBuilder();
            string flat = s.Replace('\n', ' ').Replace('\r', ' ');
            for (int i = 0; i < flat.Length; i++) {
                char ch = flat[i];
                sb.Append(ch < 128 ? ch : '?');
            }
            return Regex.Replace(sb.ToString(), " +", " ").Trim();
        }

        // Word wrap to a width, at most maxLines, the last cut with "..." if there is more.
        private static string[] Wrap(string text, float width, int maxLines) {
            var lines = new List<string>();
            string cur = "";
            foreach (string word in text.Split(' ', StringSplitOptions.None)) {
                string next = cur.Length == 0 ? word : cur + " " + word;
                // A single word wider than the width stays on its own line rather than being
                // split.
                if (MCFont.Width(next) > width && cur.Length > 0) {
                    lines.Add(cur);
                    cur = word;
                    // On reaching maxLines, the loop stops with the next word still held in cur,
                    // which marks that text was left out.
                    if (lines.Count == maxLines) break;
                    continue;
                }
                cur = next;
            }
            if (lines.Count < maxLines && cur.Length > 0) lines.Add(cur);
            else if (lines.Count == maxLines && cur.Length > 0) {
                // The last line loses one character at a time until it fits with "..." after it.
                // Empty text gives no lines at all.
                string last = lines[maxLines - 1];
                while (last.Length > 0 && MCFont.Width(last + "...") > width) last = last.Substring(0, last.Length - 1);
                lines[maxLines - 1] = last + "...";
            }
            return lines.ToArray();
        }

        private HNRStart.Saved SavedOf(M_Gamemode m) {
            // Competitive modes never offer a saved run.
            if (m == null || m.IsCompetitive()) return null;
            if (!saves.TryGetValue(m, out var s)) saves[m] = s = HNRStart.SavedRun(m);
            return s;
        }

        // The most recent saved run of any unlocked mode.
        private HNRStart.Saved Newest() {
            // newestRead is cleared by Arrive on the title and world pages, and by a save reset.
            if (newestRead) return newest;
            newestRead = true;
            newest = null;
            if (rows == null) rows = CollectModes();
            // Locked modes are skipped even if they have a save.
            foreach (var r in rows) {
                var s = r.unlocked ? SavedOf(r.mode) : null;
                if (s != null && (newest == null || s.when > newest.when)) newest = s;
            }
            return newest;
        }

        private static string ModeName(M_Gamemode m) {
            return Clean(m.useCustomCapsuleName && !string.IsNullOrEmpty(m.capsuleName) ? m.capsuleName : m.gamemodeName);
        }

        private void TakeUp(HNRStart.Saved s) {
            // confirmMode is cleared so the run goes by the save alone, and Load skips the mode,
            // curse and relic pages for a continued run.
            continuing = s;
            confirmMode = null;
            Load();
        }

        // ================================================================
        // The world tabs
        // ================================================================

        private static int worldTab;
        /// <summary>
        /// The time the tab last changed, which the list fades in from. Arrive sets it to -1 so a
        /// newly opened page shows at once.
        /// </summary>
        private float tabAt;

        private static int TabOf(ModeRow r) {
            // Tab indices follow TabNames: 0 for campaign and maze modes, 1 for the endless
            // category, 2 for everything else.
            if (HNRStart.CampaignModes.Contains(r.mode.gamemodeName) || Maze.IsMode(r.mode)) return 0;
            return r.category.Equals("endless", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
        }

        private void DrawTabs(float a) {
            // Tabs are at most 130 wide and share the width: W = 320 gives min(130, floor(312 /
            // 3)) = 104.
            float tw = Mathf.Min(130f, Mathf.Floor((W - 8f) / TabNames.Length));
            float x0 = Mathf.Floor(W / 2f - tw * TabNames.Length / 2f);
            for (int i = 0; i < TabNames.Length; i++) {
                var r = new Rect(x0 + i * tw, 6f, tw, 24f);
                bool over = r.Contains(new Vector2(mx, my));
                bool sel = i == worldTab;
                if (Event.current.type == EventType.Repaint) {
                    var tex = sel ? (over ? tabSelHover : tabSel) : (over ? tabHover : tab);
                    GUI.color = new Color(1f, 1f, 1f, a);
                    if (tex != null) {
                        // Two halves, the right one against the 130-wide sprite's edge.
                        float half = Mathf.Floor(tw / 2f);
                        MCAssets.Blit(tex, r.x, r.y, 0f, 0f, half, 24f);
                        // Example: tw = 104 gives half = 52, so the right part takes 52 columns
                        // from x = 78 of the sprite, ending at its right edge.
                        MCAssets.Blit(tex, r.x + half, r.y, 130f - (tw - half), 0f, tw - half, 24f);
                    }
                    GUI.color = Color.white;
                    var col = sel ? new Color(1f, 1f, 1f, a) : new Color(0.63f, 0.63f, 0.63f, a);
                    MCFont.Draw(TabNames[i], Mathf.Floor(r.center.x - MCFont.Width(TabNames[i]) / 2f), r.y + 9f, col, true);
                }
                if (over && clicked && !sel) {
                    Play(click);
                    worldTab = i;
                    // A new tab starts at the top and fades in.
                    listScroll = 0f;
                    tabAt = Time.unscaledTime;
                }
            }
        }
    }
}
