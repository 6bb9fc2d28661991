/*
 * Hides the blocks around the player on the camera's side and redraws them as faded, see-through
 * sheets, and also draws the eye switch for that option and plays a short death inside the
 * dungeon. Cutaway runs each frame: when the player's cell, the option, the slice mode or the
 * camera direction has changed, Recut fills the cut set and moves new cells into cutShown at alpha
 * 1. Each cell's alpha in cutShown then steps towards its target, and cells fully back are shown
 * again and dropped. BuildCut rebuilds one mesh per texture from cutShown, while Recolour only
 * rewrites alphas through the parallel who list. cutKeys and cutBack are scratch lists shared by
 * these methods, so each one clears them before use.
 */
using System.Diagnostics;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using static HerobrineNotRemoved.MCData;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Collects, from each existing natural neighbour of c that has a block definition, the
        /// flat quads facing back into c, and appends them to the piece's rim lists. Their vertices
        /// are offset to the neighbour's cell position. Each quad's four vertices stay together,
        /// and rim records the index of the first one with the neighbour's position and the quad's
        /// flip flag.
        /// </summary>
        private void RimPiece(Vector3Int c, CutPiece pc)
        {
            foreach (var d in Faces)
            {
                if (!cells.TryGetValue(c + d, out var nb) || !nb.natural || !MCData.Blocks.TryGetValue(nb.id, out var nbDef))
                    continue;
                var st = MCData.StateByKey(nbDef, nb.state);
                if (st?.quads == null) continue;
                var q = QuadsOf(st);
                // The palette's tint shift moves the texture lookup down; per quad it is applied
                // only when the quad is tinted, otherwise the shift is 0.
                var ts = MCData.TintShift(PaletteAt(c + d));
                var away = -d;                                    // the neighbour's faces that look back at this cell
                for (int i = 0; i < q.n.Length; i++)
                {
                    if (!q.flat[i] || q.face[i] != away) continue;
                    var v0 = pc.rv.Count;
                    var ts2 = q.tint[i] ? ts : 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        pc.rv.Add(q.v[i * 4 + k] + (c + d));
                        var u = q.uv[i * 4 + k];
                        u.y -= ts2;
                        pc.ruv.Add(u);
                        pc.rn.Add(q.n[i]);
                        pc.rcol.Add(q.shade[i]);
                    }
                    pc.rim.Add((v0, c + d, q.flip[i]));
                }
            }
        }

        /// <summary>
        /// Turns a placed mesh into three-vertex faces for the cutaway. It needs a readable mesh
        /// and a texture on the material; otherwise it returns and leaves pc.tex unset. Positions
        /// go through the object's local transform, so they land in the space of its parent.
        /// </summary>
        static void BuiltPiece(GameObject go, CutPiece pc)
        {
            var mf = go.GetComponent<MeshFilter>();
            var mr = go.GetComponent<MeshRenderer>();
            var m = mf != null ? mf.sharedMesh : null;
            var tex = mr != null && mr.sharedMaterial != null ? mr.sharedMaterial.mainTexture : null;
            if (m == null || tex == null || !m.isReadable) return;
            pc.tex = tex;
            var tr = go.transform;
            var M = Matrix4x4.TRS(tr.localPosition, tr.localRotation, tr.localScale);
            var mv = m.vertices;
            var mn = m.normals;
            var muv = m.uv;
            var tris = m.triangles;
            // Normals or UVs whose count differs from the vertex count are ignored: the face
            // normal then comes from the triangle's winding and UVs become zero.
            var hasN = mn != null && mn.Length == mv.Length;
            var hasUV = muv != null && muv.Length == mv.Length;
            // The t + 2 bound drops a trailing incomplete triple instead of reading past the index
            // array.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                var a = M.MultiplyPoint3x4(mv[tris[t]]);
                var b = M.MultiplyPoint3x4(mv[tris[t + 1]]);
                var e = M.MultiplyPoint3x4(mv[tris[t + 2]]);
                // With vertex normals, the three are summed, transformed and normalised into one
                // face normal.
                var n = hasN
                    ? M.MultiplyVector(mn[tris[t]] + mn[tris[t + 1]] + mn[tris[t + 2]]).normalized
                    : Vector3.Cross(b - a, e - a).normalized;
                var from = pc.v.Count;
                pc.v.Add(a); pc.v.Add(b); pc.v.Add(e);
                for (int k = 0; k < 3; k++)
                    pc.uv.Add(hasUV ? muv[tris[t + k]] : Vector2.zero);
                // Each face is (first vertex, vertex count 3, normal, centre, shade). BuildCut
                // uses the centre and normal to keep only faces looking at the camera.
                pc.faces.Add((from, 3, n, (a + b + e) / 3f, CutShade(n)));
            }
        }

        /// <summary>
        /// Stopwatch ticks to milliseconds: with a frequency of 10,000,000, a difference of 25,000
        /// ticks gives 2.5 ms.
        /// </summary>
        static float MsSince(long t)
            => (Stopwatch.GetTimestamp() - t) * 1000f / Stopwatch.Frequency;

        void Cutaway(float dt)
        {
            var T0 = Stopwatch.GetTimestamp();
            var camAt = stage.InverseTransformPoint(cam.transform.position);
            var camDir = camAt - pos;
            // The small lift keeps a position a hair under a block top in the cell above: y =
            // 2.995 floors 3.005 to 3, not 2.
            var at = Vector3Int.FloorToInt(pos + Vector3.up * 0.01f);
            var on = HNRSettings.DungeonCut;
            // Sneaking or looking up, with the option: a slice cut straight through.
            var slice = on && (sneaking || lookingUp);
            var recut = false;
            // A recut happens on a forced request, a change of cell, slice or option, or a camera
            // turn of more than CutTurn degrees since the last recut; small turns reuse the old
            // cut.
            if (cutDirty || at != cutAt || slice != cutSlice || on != cutOn || Vector3.Angle(camDir, cutToCam) > CutTurn)
            {
                cutDirty = false;
                cutAt = at; cutToCam = camDir; cutSlice = slice; cutOn = on;
                var t0 = Stopwatch.GetTimestamp();
                Recut(at, camAt, on, slice);
                cutMsRecut = MsSince(t0);
                recut = true;
            }
            if (cutShown.Count == 0 && !recut) return;                 // nothing out of place, nothing to do
            var paint = false;
            // Alpha moves at 5.2 per second: at dt = 1/60 that is about 0.087 per frame, so a full
            // 0 to 1 fade takes about 0.19 s.
            var k = 5.2f * dt;
            // The keys are copied first because cutShown is written inside the loop.
            cutKeys.Clear(); cutKeys.AddRange(cutShown.Keys);
            cutBack.Clear();
            foreach (var c in cutKeys)
            {
                var f = cutShown[c];
                // Cells still in the cut fade towards CutAlpha; cells that left it fade back to 1.
                var want = cut.Contains(c) ? CutAlpha : 1f;
                if (f != want)
                {
                    f = Mathf.MoveTowards(f, want, k);
                    cutShown[c] = f;
                    paint = true;
                }
                if (f >= 1 && want >= 1) cutBack.Add(c);              // fully back: out of the cutaway, the normal mesh again
            }
            // Fully restored cells get their renderers back and are refolded, and the sheets must
            // be rebuilt without them, so this counts as a recut.
            if (cutBack.Count > 0)
            {
                foreach (var c in cutBack)
                {
                    cutShown.Remove(c);
                    if (cells.TryGetValue(c, out var cell) && cell.go != null) Shown(cell.go, true);
                }
                Refold(cutBack);
                recut = true;
            }
            // Only a recut changes which faces are on the sheets; pure fading needs just new
            // vertex alphas.
            if (recut)
            {
                var t0 = Stopwatch.GetTimestamp();
                BuildCut(camAt);
                cutMsCut = MsSince(t0);
                t0 = Stopwatch.GetTimestamp();
                BuildRim();
                cutMsRim = MsSince(t0);
                var ms = MsSince(T0);
                // A slow pass over 3 ms is logged at most once per 2 seconds of unscaled time.
                if (ms > 3f && Time.unscaledTime - cutSlowLogged > 2f)
                {
                    cutSlowLogged = Time.unscaledTime;
                    Plugin.Log.LogInfo($"[dungeon] cutaway: {ms:0.0} ms (recut {cutMsRecut:0.0}, fold {cutMsFold:0.0}, faint {cutMsCut:0.0}, rim {cutMsRim:0.0}), {cutShown.Count} faint");
                }
                // These are zeroed so the next log shows only the newest recut and fold times.
                cutMsRecut = cutMsFold = 0f;
            }
            else if (paint) Recolour();
        }

        // What gets cut out this frame, with the option on: the cells within reach on the camera's side of the player, from the
        // feet up, and the cells about the line from the player to the camera. Sneaking or looking up: every cell within reach.
        void Recut(Vector3Int at, Vector3 camAtLocal, bool on, bool slice)
        {
            // The camera's horizontal direction from the player, used to pick the front half of
            // the disc.
            var dirXZ = new Vector2(camAtLocal.x - pos.x, camAtLocal.z - pos.z);
            cut.Clear();
            // Cells removed from the world since the last pass leave cutShown here, so later
            // lookups by key find them.
            cutKeys.Clear();                                      // cells that are gone: dropped from the cutaway
            foreach (var c in cutShown.Keys) if (!cells.ContainsKey(c)) cutKeys.Add(c);
            foreach (var c in cutKeys) cutShown.Remove(c);
            // With the camera straight above or below, the direction is undefined, and (0, -1) is
            // used instead.
            var n = dirXZ.sqrMagnitude > 0.0001f ? dirXZ.normalized : (Vector2)Vector3.down;
            var feet = at.y;
            // For example, pos.y + Height = 4.8 gives ceil(4.55) = 5: cells at y 5 and above count
            // as above the head.
            var head = Mathf.CeilToInt(pos.y + Height - 0.25f);
            var ring = Mathf.CeilToInt(CutRadius);
            var hasAir = false;
            if (!on) ring = -1;                                    // the loop then never runs
            for (int x = at.x - ring; x <= at.x + ring; x++)
            {
                for (int z = at.z - ring; z <= at.z + ring; z++)
                {
                    var d = new Vector2(x + 0.5f - pos.x, z + 0.5f - pos.z);
                    // Cells are taken in a disc of CutRadius, measured from each cell's centre.
                    if (d.magnitude > CutRadius) continue;
                    // A cell is in front when its centre lies at least half a block towards the
                    // camera: with n = (1, 0), d = (0.5, 0) qualifies, but d = (0, 2) does not.
                    var inFront = Vector2.Dot(d, n) >= 0.5f;
                    var hole = false;
                    for (int y = feet; y < topY; y++)
                    {
                        var cp = new Vector3Int(x, y, z);
                        // An empty cell below head height marks the column as open. Any cell at or
                        // above the head in that column is then cut even behind the player.
                        if (!cells.TryGetValue(cp, out var cc)) { if (y < head) hole = true; continue; }
                        // Bedrock and blocks the player uses are never cut.
                        if (IsBedrock(cc.id) || Used(cc.id)) continue;
                        if (slice || inFront || (hole && y >= head)) { cut.Add(cp); if (y >= head) hasAir = true; }
                    }
                }
            }
            if (on)
            {
                // Along the line from the player's middle to the camera: a tube that widens towards the camera.
                const float In = 2.5f;                        // a bit along the line before anything goes
                var eye = pos + Vector3.up * (Height * 0.5f);
                var toEye = camAtLocal - eye;
                var toStop = toEye.magnitude;
                if (toStop > 0.01f)
                {
                    toEye /= toStop;
                    if (toEye.y > 0.01f) toStop = Mathf.Min(toStop, (topY + 1 - eye.y) / toEye.y);   // never through the ceiling
                    var end = eye + toEye * toStop;
                    // The box spans the segment from eye to end, padded by CutTube on every side.
                    var lo = Vector3Int.FloorToInt(Vector3.Min(eye, end) - Vector3.one * CutTube);
                    var hi = Vector3Int.FloorToInt(Vector3.Max(eye, end) + Vector3.one * CutTube);
                    for (int x = lo.x; x <= hi.x; x++)
                        for (int y = Mathf.Max(lo.y, feet); y <= Mathf.Min(hi.y, topY); y++)
                            for (int z = lo.z; z <= hi.z; z++)
                            {
                                var rel = new Vector3(x + 0.5f - eye.x, y + 0.5f - eye.y, z + 0.5f - eye.z);
                                // along is the cell centre's distance along the line; cells nearer
                                // than In or past the stop point are skipped.
                                var along = Vector3.Dot(rel, toEye);
                                if (along < In || along > toStop) continue;
                                // The radius is 0.9 + 0.2 × along, capped at CutTube: 1.4 at along
                                // 2.5 and 1.9 at along 5.
                                var r = Mathf.Min(CutTube, 0.9f + 0.2f * along);  // the tube widens along the line
                                // This measures the squared distance from the cell centre to the
                                // line, square against r².
                                if ((rel - toEye * along).sqrMagnitude > r * r) continue;   // outside the tube
                                var cp = new Vector3Int(x, y, z);
                                if (!cells.TryGetValue(cp, out var cc) || IsBedrock(cc.id) || Used(cc.id)) continue;
                                cut.Add(cp);
                                if (y >= head) hasAir = true;
                            }
                }
            }
            if (!hasAir && !slice) cut.Clear();                    // nothing cut above the head: nothing cut at all
            // Cells new to the cut start at alpha 1 and fade from fully shown. Their own renderers
            // are switched off because the sheets draw them from now on. cells[c] is safe here
            // since only existing cells enter cut.
            cutBack.Clear();
            foreach (var c in cut)
                if (!cutShown.ContainsKey(c))
                {
                    cutShown[c] = 1f;
                    cutBack.Add(c);
                    if (cells[c].go != null) Shown(cells[c].go, false);
                }
            // Fold time adds up across the frame and is zeroed after the slow-pass log.
            var t0 = Stopwatch.GetTimestamp();
            Refold(cutBack);
            cutMsFold += MsSince(t0);
        }

        /// <summary>
        /// The ids a cut never removes.
        /// </summary>
        static bool Used(string id)
            => id == "crafting_table" || IsFurnace(id) || id == "chest" || id == "stonecutter" || id == "smithing_table" || DungeonAnvil.Is(id);

        static void Shown(GameObject go, bool on)
        {
            // The true argument includes inactive children, so nothing under the object is missed.
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = on;
        }

        // Everything cut put back in the world.
        void ResetCut()
        {
            // Every cut cell still in the world is shown again and refolded; cells already gone
            // are simply dropped.
            cutBack.Clear();
            foreach (var k in cutShown.Keys)
                if (cells.TryGetValue(k, out var cell))
                {
                    if (cell.go != null) Shown(cell.go, true);
                    cutBack.Add(k);
                }
            cutShown.Clear();
            cut.Clear();
            Refold(cutBack);
            BuildRim();
            cutPieces.Clear();                                     // the blocks may have changed: measured anew, when asked after
            foreach (var s in cutSheets.Values)
            {
                ClearSheet(s);
                if (s.mesh != null) s.mesh.Clear();
            }
            // Forces a fresh recut on the next Cutaway call.
            cutDirty = true;
        }

        /// <summary>
        /// Empties the sheet's five parallel lists together, so they stay the same length.
        /// </summary>
        static void ClearSheet(CutSheet s) { s.v.Clear(); s.uv.Clear(); s.col.Clear(); s.t.Clear(); s.who.Clear(); }

        void BuildCut(Vector3 camAtLocal)
        {
            // Sheets are rebuilt from scratch on every build.
            foreach (var s in cutSheets.Values) ClearSheet(s);
            // Each cut cell's faces that look towards the camera, on the sheet of its texture, faded by how far it is cut.
            foreach (var kv in cutShown)
            {
                if (!cells.TryGetValue(kv.Key, out var cell)) continue;
                var pc = PieceOf(kv.Key, cell);
                // A piece without a texture has no sheet to go on and is skipped.
                if (pc.tex == null) continue;
                var s = CutSheetFor(pc.tex);
                var f = kv.Value;
                foreach (var (from, n, normal, centre, shade) in pc.faces)
                {
                    if (Vector3.Dot(normal, camAtLocal - centre) <= 0f) continue;   // facing away from the camera
                    var at = s.v.Count;
                    // RGB carries the face's shade and alpha the cell's fade.
                    var col = new Color(shade, shade, shade, f);
                    for (int k = 0; k < n; k++)
                    {
                        s.v.Add(pc.v[from + k]);
                        s.uv.Add(pc.uv[from + k]);
                        s.col.Add(col);
                        // who holds one cell key per vertex, so Recolour can refresh alphas
                        // without rebuilding.
                        s.who.Add(kv.Key);
                    }
                    // A three-vertex face is one triangle; a four-vertex face adds (0, 2, 3) as a
                    // second triangle.
                    s.t.Add(at); s.t.Add(at + 1); s.t.Add(at + 2);
                    if (n == 4) { s.t.Add(at); s.t.Add(at + 2); s.t.Add(at + 3); }
                }
            }
            // One mesh per sheet, made the first time it is needed.
            foreach (var kv in cutSheets)
            {
                var s = kv.Value;
                // With no usable material, the sheet gets no object or mesh this time and is tried
                // again on the next build.
                if (s.go == null)
                {
                    var rockMat = CutMat(kv.Key);
                    if (rockMat == null) continue;
                    s.go = new GameObject("Cutaway " + kv.Key.name) { layer = layer };
                    s.go.transform.SetParent(stage, false);
                    s.mesh = new Mesh { name = "hnr_dungeon_cutaway" };
                    s.mesh.indexFormat = IndexFormat.UInt32;       // a sheet can outgrow 64k vertices
                    // Marked dynamic because the mesh is rewritten on every recut and recolour.
                    s.mesh.MarkDynamic();
                    s.go.AddComponent<MeshFilter>().sharedMesh = s.mesh;
                    var cr = s.go.AddComponent<MeshRenderer>();
                    cr.sharedMaterial = rockMat;
                    // The faded sheet neither casts nor receives shadows.
                    cr.shadowCastingMode = ShadowCastingMode.Off;
                    cr.receiveShadows = false;
                }
                s.mesh.Clear();
                s.mesh.SetVertices(s.v);
                s.mesh.SetUVs(0, s.uv);
                s.mesh.SetColors(s.col);
                s.mesh.SetTriangles(s.t, 0);
                s.mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// One sheet per texture, created on first request.
        /// </summary>
        CutSheet CutSheetFor(Texture tex)
        {
            if (!cutSheets.TryGetValue(tex, out var s)) cutSheets[tex] = s = new CutSheet();
            return s;
        }

        /// <summary>
        /// Shade values: top 0.85, bottom 0.425, faces along z 0.85 × 0.8, faces along x 0.51.
        /// </summary>
        static float CutShade(Vector3 n)
            => 0.85f * (n.y > 0.5f ? 1 : n.y < -0.5f ? 0.5f : Mathf.Abs(n.z) > 0.5f ? 0.8f : 0.6f);

        /// <summary>
        /// Fading only: each vertex's alpha is read again from its cell in cutShown, and 1 is used
        /// once the cell has left it. The shade in RGB is kept.
        /// </summary>
        void Recolour()
        {
            foreach (var s in cutSheets.Values)
            {
                // Sheets that never got a mesh, or have no vertices, are skipped.
                if (s.mesh == null || s.col.Count == 0) continue;
                for (int i = 0; i < s.col.Count; i++)
                {
                    var c = s.col[i];
                    c.a = cutShown.TryGetValue(s.who[i], out var f) ? f : 1f;
                    s.col[i] = c;
                }
                s.mesh.SetColors(s.col);
            }
        }

        // The eye in the corner: the switch for the cutaway, drawn at the HUD's own scale.
        static float EyeScale
            => Mathf.Max(1, MinerInvUI.HudScaleNow);
        /// <summary>
        /// Seconds between idle blinks, drawn at random in this range.
        /// </summary>
        const float EyePauseMin = 3f, EyePauseMax = 7f;
        /// <summary>
        /// A square of side EyeOuter, 4 units in from the top and right edges in GUI space. At a
        /// width of 1920 and scale 2, its left edge is at 956 − EyeOuter.
        /// </summary>
        static Rect EyeRect()
            => new Rect(Mathf.Floor(Screen.width / EyeScale) - 4 - EyeOuter, 4, EyeOuter, EyeOuter);

        // Where the mouse is in the GUI's own coordinates: the screen is in pixels, the GUI space is screen / scale.
        static Vector2 GuiMouse
            => new Vector2(Input.mousePosition.x / EyeScale, (Screen.height - Input.mousePosition.y) / EyeScale);

        /// <summary>
        /// The eye does not count as under the mouse while any inventory screen is open.
        /// </summary>
        static bool OverEye()
            => !MinerInvUI.AnyOpen && EyeRect().Contains(GuiMouse);

        /// <summary>
        /// Flipping the option stamps the click time, which drives the eye's squeeze and blink, and
        /// forces a recut on the next frame.
        /// </summary>
        void ToggleCut()
        {
            HNRSettings.SetDungeonCut(!HNRSettings.DungeonCut);
            eyeClicked = Time.unscaledTime;
            cutDirty = true;
        }

        void DrawEye()
        {
            // Drawing happens only on Repaint events, so timers and textures advance once per
            // frame.
            if (Event.current.type != EventType.Repaint) return;
            if (MinerInvUI.AnyOpen) return;                   // nothing laid over that screen
            // The GUI matrix and colour are changed below and restored at the end.
            var old = GUI.matrix;
            var oldC = GUI.color;
            var now = Time.unscaledTime;
            var since = now - eyeClicked;
            var r = EyeRect();
            var m = GuiMouse;
            var hover = r.Contains(m);
            // A click: a short squeeze about its own middle.
            var squeeze = since >= 0 && since < EyePop ? -Mathf.Sin(since / EyePop * Mathf.PI * 2) * (1 - since / EyePop) * 0.14f : 0f;
            // This scales about the rect's centre: the centre is moved to the origin, then scaled,
            // then moved to the centre × scale on screen. A quarter of the way into EyePop, the
            // squeeze is −0.75 × 0.14 = −0.105, so the eye shrinks by about 10%.
            GUI.matrix = Matrix4x4.TRS(r.center * EyeScale, Quaternion.identity, Vector3.one)
                * Matrix4x4.Scale(new Vector3(EyeScale * (1 + squeeze), EyeScale * (1 + squeeze), 1))
                * Matrix4x4.TRS(-r.center, Quaternion.identity, Vector3.one);
            TipBox(r.x + EyeMargin, r.y + EyeMargin, EyeArt, EyeArt);

            var on = HNRSettings.DungeonCut;
            // A value of 0 or below means no idle blink has been scheduled yet.
            if (eyeNextIdle <= 0) eyeNextIdle = now + Random.Range(EyePauseMin, EyePauseMax);
            if (now >= eyeNextIdle)
            {
                eyeIdle = now;                                // a blink now and then
                eyeNextIdle = now + Random.Range(EyePauseMin, EyePauseMax);
            }
            var off = m - r.center;
            // The pupil follows the mouse only beyond 6 units from the centre. Each axis rounds to
            // −1, 0 or 1: (10, 0) gives (1, 0) and (7, 7) gives (1, 1). GUI y grows downwards,
            // matching the art's top-first rows.
            var dir = off.magnitude > 6f ? off.normalized : Vector2.zero;
            var open = on ? OpenEye(Mathf.RoundToInt(dir.x), Mathf.RoundToInt(dir.y)) : ShutEye();
            var closedness = 1f;                              // 1: the full height
            // Right after a click, the first half of the blink shows the state before the click
            // and the second half the new one. closedness = |1 − 2 × phase|, so at phase 0.25 it
            // is 0.5, with 0.125 as the minimum.
            if (since >= 0 && since < EyeBlink)
            {
                var phase = since / EyeBlink;                 // closes, shuts for a breath, opens again
                closedness = Mathf.Max(0.125f, Mathf.Abs(1 - 2 * phase));
                if (phase < 0.5f) open = on ? ShutEye() : OpenEye(0, 0);
            }
            else if (on && now - eyeIdle < EyeBlink)
                closedness = Mathf.Max(0.125f, Mathf.Abs(1 - 2 * (now - eyeIdle) / EyeBlink));
            // The height is rounded to an even number, at least 2.
            var eyeball = Mathf.Max(2, Mathf.Round(EyeArt * closedness / 2) * 2);   // texels: whole ones only, or the pixels blur
            GUI.color = Color.white;
            // The squashed eye is centred vertically by moving it down half the height it lost.
            GUI.DrawTexture(new Rect(r.x + EyeMargin, r.y + EyeMargin + (EyeArt - eyeball) / 2, EyeArt, eyeball), open);
            GUI.matrix = Matrix4x4.Scale(new Vector3(EyeScale, EyeScale, 1));   // the words a size like the rest of the GUI's
            if (hover)
            {
                var name = on ? "See through: on" : "See through: off";
                var w = MCFont.Width(name);
                // The tip sits to the right of and above the mouse. It flips to the left if it
                // would pass the right edge, and it stays at least 4 units below the top.
                var tx = Mathf.Floor(m.x) + 12;
                var ty = Mathf.Floor(m.y) - 12;
                if (tx + w + 4 > Mathf.Floor(Screen.width / EyeScale)) tx = Mathf.Floor(m.x) - 16 - w;
                ty = Mathf.Max(ty, 4);
                TipBox(tx, ty, w, 8);
                MCFont.Draw(name, tx, ty, Color.white, true);
            }
            GUI.matrix = old;
            GUI.color = oldC;
        }

        /// <summary>
        /// A box padded by 3 on every side. The fill reaches one unit past each edge, and the
        /// corners are left out. The top row gets TipTop, the bottom row TipLow, and the side
        /// columns a gradient between them.
        /// </summary>
        static void TipBox(float x, float y, float w, float h)
        {
            var pad = 3f;
            var rx = x - pad;
            var ry = y - pad;
            var rw = w + pad * 2;
            var rh = h + pad * 2;
            Fill(new Rect(rx, ry - 1, rw, 1), TipBack);
            Fill(new Rect(rx, ry + rh, rw, 1), TipBack);
            Fill(new Rect(rx, ry, rw, rh), TipBack);
            Fill(new Rect(rx - 1, ry, 1, rh), TipBack);
            Fill(new Rect(rx + rw, ry, 1, rh), TipBack);
            // The gradient down the left and right edges: from the top colour to the bottom one.
            for (float yy = ry + 1; yy < ry + rh - 1; yy++)
            {
                // With h = 8, rh is 14. The rows run from ry + 1 to ry + 12, and t goes from 0 to
                // 11 / 11 = 1.
                var c = Color.Lerp(TipTop, TipLow, (yy - ry - 1) / Mathf.Max(1, rh - 3));
                Fill(new Rect(rx, yy, 1, 1), c);
                Fill(new Rect(rx + rw - 1, yy, 1, 1), c);
            }
            Fill(new Rect(rx, ry, rw, 1), TipTop);
            Fill(new Rect(rx, ry + rh - 1, rw, 1), TipLow);
        }

        /// <summary>
        /// Tints the white texture; GUI.color stays changed afterwards, which DrawEye undoes.
        /// </summary>
        static void Fill(Rect r, Color k)
        {
            GUI.color = k;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
        }

        static Texture2D OpenEye(int ox, int oy)              // the pupil up to one texel off centre each way
        {
            ox = Mathf.Clamp(ox, -1, 1);
            oy = Mathf.Clamp(oy, -1, 1);
            // Keys 0 to 8, one cached texture per pupil offset.
            var key = (ox + 1) * 3 + (oy + 1);
            if (eyeOpen.TryGetValue(key, out var open) && open != null) return open;
            // The shared art is cloned so the pupil does not end up in it.
            var rows = (string[])EyeOpenArt.Clone();
            for (int dy = 0; dy < 2; dy++)
            {
                // The pupil is a 2×2 block at rows and columns 7 + offset. The top-left texel is
                // the catchlight: with offset (0, 0), rows and columns 7 and 8 are used.
                var row = rows[7 + oy + dy].ToCharArray();
                for (int dx = 0; dx < 2; dx++)
                {
                    row[7 + ox + dx] = dx == 0 && dy == 0 ? 'h' : 'p';
                }
                rows[7 + oy + dy] = new string(row);
            }
            eyeOpen[key] = open = Art(rows, "hnr_eye_open");
            return open;
        }

        // Made once, kept.
        static Texture2D ShutEye() => eyeShut != null ? eyeShut : (eyeShut = Art(EyeShutArt, "hnr_eye_shut"));

        // A 16x16 texture from rows of letters. Rows come top first, but a Unity texture counts its rows up from the
        // bottom: flipped on the way in.
        static Texture2D Art(string[] rows, string name)
        {
            // Point filtering and clamping keep each letter one crisp texel.
            var t = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    Color c;
                    switch (rows[y][x])
                    {
                        case 'k': c = new Color32(110, 110, 128, 255); break;   // the white: dimmed
                        case 'l': c = new Color32(230, 230, 240, 255); break;   // the white: lidded
                        case 'w': c = new Color32(250, 250, 250, 255); break;   // the white: open
                        case 'd': c = new Color32(54, 128, 140, 255); break;    // the iris: dark
                        case 'c': c = new Color32(92, 196, 206, 255); break;    // the iris
                        case 'p': c = new Color32(12, 12, 16, 255); break;      // the pupil
                        case 'h': c = new Color32(255, 255, 255, 255); break;   // the catchlight
                        // Any other letter is transparent.
                        default: c = new Color(0, 0, 0, 0); break;
                    }
                    t.SetPixel(x, 15 - y, c);
                }
            t.Apply();
            return t;
        }

        /// <summary>
        /// One material per texture. The shader is looked up only once: if it is missing, a single
        /// warning is logged and every later call returns null, so BuildCut builds no sheet
        /// objects.
        /// </summary>
        static Material CutMat(Texture tex)
        {
            // The null check also catches a material Unity has destroyed.
            if (cutMats.TryGetValue(tex, out var m) && m != null) return m;
            if (!cutShaderTried) { cutShaderTried = true; cutShader = Shader.Find("Sprites/Default"); if (cutShader == null) Plugin.Log.LogWarning("[dungeon] cutaway: no see-through shader - what is cut is not drawn at all"); }
            if (cutShader == null) return null;
            cutMats[tex] = m = new Material(cutShader) { name = "hnr_dungeon_cutaway_" + tex.name, mainTexture = tex };
            return m;
        }

        // Dying inside: the body tips over and is puffed away on its own clock, then the game's own death goes through.
        internal bool DeathPlaying => deathTime >= 0;

        // False, when this is not ours to play (outside, already dying, or the game's own death being let through).
        bool BeginDeath(ENT_Player pl, string type, Damageable.DamageInfo info)
        {
            // A false return leaves the death to the game.
            if (!inside || deathReleasing || DeathPlaying || Winning || model == null) return false;
            // The player is marked dead for the whole animation; EndDeath clears this just before
            // calling Kill.
            pl.dead = true;
            dying = true;
            vel = Vector3.zero;
            digging = false;
            // A time of 0 or more is what makes DeathPlaying true.
            deathTime = 0;
            deathPuffed = false;
            deathType = type ?? "";
            deathInfo = info;
            // A failing screen is logged and does not stop the death.
            try
            {
                MinerInvUI.Hide();
                GuideBookUI.Hide();
                CommandWheel.Hide();
                if (CommandConsole.IsConsoleVisible()) CommandConsole.HideConsole();
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[dungeon] dying, the screens: " + e.Message); }
            Flush(true);
            Plugin.Log.LogInfo("[dungeon] dying: " + deathType);
            return true;
        }

        // The body falls over, a puff when the fall is done, then the body and the held blocks are gone.
        bool PlayDeath(float dt, ENT_Player pl)
        {
            if (!DeathPlaying) return false;
            // deathTime counts 20 per second of play. The puff comes after one second, and
            // the end comes at 25 ticks, which is 25 / 20 seconds.
            deathTime += dt * 20f;
            try { TickMobs(dt, pl); Follow(dt); }             // the world goes on meanwhile
            catch (System.Exception e) { Plugin.Log.LogWarning("[dungeon] dying, the world: " + e.Message); }
            if (model != null)
            {
                // The tip starts after 1 tick and follows a square root, so it falls fast and then
                // slows. It reaches 90° at 1 + DeathTicks / 1.6 ticks.
                var f = Mathf.Min(1f, Mathf.Sqrt(Mathf.Max(0f, deathTime - 1f) / DeathTicks * 1.6f));
                model.localRotation = Quaternion.AngleAxis(-f * 90f, Vector3.forward);
            }
            // deathPuffed makes the puff and hiding happen once.
            if (!deathPuffed && deathTime >= DeathTicks)
            {
                deathPuffed = true;
                var half = Half;
                var h = Height;
                // Twenty puffs scattered through the body's box, each with a small random drift.
                for (int i = 0; i < 20; i++)
                    Puff(pos + new Vector3(Random.Range(-half, half), Random.Range(0f, h), Random.Range(-half, half)),
                        new Vector3(Gauss() * 0.02f, Gauss() * 0.02f, Gauss() * 0.02f));
                if (model != null) model.gameObject.SetActive(false);
                HideHeldForDeath();
            }
            if (deathTime >= DeathScreenAt) EndDeath(pl);
            return true;
        }

        void EndDeath(ENT_Player pl)
        {
            // The animation is stopped first so DeathPlaying is false during Kill.
            deathTime = -1;
            if (pl == null) return;
            pl.dead = false;
            // While this is set, BeginDeath refuses, so the game's death handed on here goes
            // through; finally clears it even if Kill throws.
            deathReleasing = true;
            try { pl.Kill(deathType, deathInfo); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[dungeon] dying, the death: " + e); }
            finally { deathReleasing = false; }
            deathInfo = null;
            if (!pl.dead) ShowBodyAgain();                     // the death did not take
            Plugin.Log.LogInfo("[dungeon] died: " + deathType);
        }

        /// <summary>
        /// Shows the body again and undoes the tip.
        /// </summary>
        void ShowBodyAgain()
        {
            if (model == null) return;
            model.gameObject.SetActive(true);
            model.localRotation = Quaternion.identity;
        }

        void HideHeldForDeath()                                // the held blocks go with the body
        {
            if (heldR.go != null) heldR.go.SetActive(false);
            if (heldL.go != null) heldL.go.SetActive(false);
        }

        /// <summary>
        /// Ends a death still playing at once and hands it to the game's own death.
        /// </summary>
        void DeathCut()
        {
            if (DeathPlaying) EndDeath(ENT_Player.playerObject);
        }
    }
}
