/*
 * Makes nearby blocks see-through around the player and draws the toggle eye for it. Each frame
 * Cutaway checks whether the player's cell, the camera direction, the sneak or look-up state or
 * the setting has changed; if so, Recut rebuilds the `cut` set, hides the real renderers of newly
 * cut cells and hands them to Refold. Per-cell alpha in `cutShown` then eases towards CutAlpha or
 * back to 1, and cells that come back whole are shown again. When the set changes, BuildCut
 * rebuilds one mesh per texture from cached CutPieces; when only alphas move, Recolour rewrites
 * colours on the existing meshes. The file also draws the eye button and tooltip with IMGUI, and
 * starts the death sequence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// A cell's piece depends on its face neighbours, so a change at c drops the cached pieces
        /// of c and of each neighbour. RockPiece skips faces hidden by natural neighbours, and
        /// RimPiece copies the neighbours' faces.
        /// </summary>
        private void CutStale(Vector3Int c)
        {
            cutPieces.Remove(c);
            foreach (Vector3Int d in Faces) cutPieces.Remove(c + d);
        }

        /// <summary>
        /// Pieces are built once per cell and cached until CutStale or ResetCut drops them. A cell
        /// that is neither natural nor has a GameObject still caches an empty piece with no
        /// texture, which BuildCut then skips.
        /// </summary>
        private CutPiece PieceOf(Vector3Int c, Cell cl)
        {
            if (cutPieces.TryGetValue(c, out CutPiece pc)) return pc;
            pc = new CutPiece();
            if (cl.natural)
            {
                RockPiece(c, cl, pc);
                if (Occludes(cl)) RimPiece(c, pc);
            }
            else if (cl.go != null) BuiltPiece(cl.go, pc);
            cutPieces[c] = pc;
            return pc;
        }

        /// <summary>
        /// Leaves the piece empty, with a null texture, when the atlas is missing, the block id is
        /// unknown or its state has no quads. Every face it adds is a quad of four vertices placed
        /// in grid space by adding the cell coordinate.
        /// </summary>
        private void RockPiece(Vector3Int c, Cell cl, CutPiece pc)
        {
            if (MCData.Atlas == null || !MCData.Blocks.TryGetValue(cl.id, out MCBlockDef def)) return;
            MCState st = MCData.StateByKey(def, cl.state);
            if (st?.quads == null) return;
            RockQuads mine = QuadsOf(st);
            float shift = MCData.TintShift(PaletteAt(c));
            pc.tex = MCData.Atlas;
            for (int q = 0; q < mine.n.Length; q++)
            {
                // A flat quad lying against a natural neighbour is buried and never visible, so it
                // is left out.
                if (mine.flat[q] && cells.TryGetValue(c + mine.face[q], out Cell nb) && nb.natural) continue;
                int start = pc.v.Count;
                float tnt = mine.tint[q] ? shift : 0f;
                Vector3 sum = Vector3.zero;
                for (int k = 0; k < 4; k++)
                {
                    Vector3 p = mine.v[q * 4 + k] + c;
                    sum += p;
                    pc.v.Add(p);
                    Vector2 t = mine.uv[q * 4 + k];
                    // Tinted quads have their v coordinate lowered by the palette's tint shift at
                    // this cell. Untinted quads shift by 0.
                    t.y -= tnt;
                    pc.uv.Add(t);
                }
                // The face stores its first vertex, its count of 4, its normal, its centre for the
                // camera test and a shade of 0.85 times the quad's red shade; for example, a red
                // of 0.8 gives 0.68.
                pc.faces.Add((start, 4, mine.n[q], sum / 4f, 0.85f * mine.shade[q].r));
            }
        }

        /// <summary>
        /// Collects the flat faces of natural neighbours that point back at this cell, which are
        /// the faces that show once this cell is faint. They go into the separate rim lists (rv,
        /// ruv, rn, rcol), not v/uv.
        /// </summary>
        private void RimPiece(Vector3Int c, CutPiece pc)
        {
            foreach (Vector3Int d in Faces)
            {
                Vector3Int b = c + d;
                if (!cells.TryGetValue(b, out Cell nb) || !nb.natural
                    || !MCData.Blocks.TryGetValue(nb.id, out MCBlockDef def)) continue;
                MCState st = MCData.StateByKey(def, nb.state);
                if (st?.quads == null) continue;
                RockQuads q0 = QuadsOf(st);
                float shift = MCData.TintShift(PaletteAt(b));
                // The neighbour face that looks at c points the other way. For d = (1,0,0), the
                // neighbour at c+(1,0,0) contributes its (-1,0,0) face.
                Vector3Int toHere = -d;
                for (int q = 0; q < q0.n.Length; q++)
                {
                    if (!q0.flat[q] || q0.face[q] != toHere) continue;
                    int start = pc.rv.Count;
                    float tnt = q0.tint[q] ? shift : 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        pc.rv.Add(q0.v[q * 4 + k] + b);
                        Vector2 t = q0.uv[q * 4 + k];
                        t.y -= tnt;
                        pc.ruv.Add(t);
                        pc.rn.Add(q0.n[q]);
                        pc.rcol.Add(q0.shade[q]);
                    }
                    pc.rim.Add((start, b, q0.flip[q]));  // the neighbour, so lowering it rebuilds this
                }
            }
        }

        /// <summary>
        /// Copies a built block's readable mesh, with its main texture, into the piece. It returns
        /// with the piece empty if the mesh or texture is missing or the mesh is not CPU-readable.
        /// Vertices are taken through the object's local TRS, so they land in its parent's space.
        /// </summary>
        private static void BuiltPiece(GameObject go, CutPiece pc)
        {
            MeshFilter mf = go.GetComponent<MeshFilter>();
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            Mesh m = mf != null ? mf.sharedMesh : null;
            Texture tex = mr != null && mr.sharedMaterial != null ? mr.sharedMaterial.mainTexture : null;
            if (m == null || tex == null || !m.isReadable) return;
            pc.tex = tex;
            Transform tr = go.transform;
            Matrix4x4 done = Matrix4x4.TRS(tr.localPosition, tr.localRotation, tr.localScale);
            Vector3[] pts = m.vertices;
            Vector3[] ns0 = m.normals;
            Vector2[] uv0 = m.uv;
            int[] tri = m.triangles;
            // Normals and UVs are used only when there is exactly one per vertex. Otherwise the
            // normal comes from the triangle's winding and the UVs are zero.
            bool gotN = ns0 != null && ns0.Length == pts.Length;
            bool gotU = uv0 != null && uv0.Length == pts.Length;
            // Each triangle becomes its own face of three unshared vertices, so back-face skipping
            // and shading work per triangle.
            for (int t = 0; t + 2 < tri.Length; t += 3)
            {
                Vector3 a = done.MultiplyPoint3x4(pts[tri[t]]);
                Vector3 b = done.MultiplyPoint3x4(pts[tri[t + 1]]);
                Vector3 c = done.MultiplyPoint3x4(pts[tri[t + 2]]);
                // The three vertex normals are summed, turned by the matrix and normalised into
                // one face normal.
                Vector3 n = gotN
                    ? done.MultiplyVector(ns0[tri[t]] + ns0[tri[t + 1]] + ns0[tri[t + 2]]).normalized
                    : Vector3.Cross(b - a, c - a).normalized;
                int start = pc.v.Count;
                pc.v.Add(a);
                pc.v.Add(b);
                pc.v.Add(c);
                for (int k = 0; k < 3; k++) pc.uv.Add(gotU ? uv0[tri[t + k]] : Vector2.zero);
                pc.faces.Add((start, 3, n, (a + b + c) / 3f, CutShade(n)));
            }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; at a frequency of 10,000,000 ticks per second,
        /// 25,000 ticks is 2.5 ms.
        /// </summary>
        private static float MsSince(long t)
            => (Stopwatch.GetTimestamp() - t) * 1000f / Stopwatch.Frequency;

        private void Cutaway(float dt)
        {
            long cutT0 = Stopwatch.GetTimestamp();
            // The camera is taken into stage space, the same space as pos and the cell keys.
            Vector3 camAt = stage.InverseTransformPoint(cam.transform.position);
            Vector3 toCam = camAt - pos;
            // The small lift keeps a float just under a whole number on the right layer: pos.y
            // 2.999 becomes 3.009, which floors to 3.
            Vector3Int at = Vector3Int.FloorToInt(pos + Vector3.up * 0.01f);
            bool on = HNRSettings.DungeonCut;
            // Slicing (sneaking or looking up) makes Recut cut every column in range, not only
            // those towards the camera.
            bool slice = on && (sneaking || lookingUp);
            bool resized = false;   // the set changed this frame
            // A recut happens on any state change, or when the camera has swung more than 8
            // degrees since the last recut; smaller swings reuse the old set.
            if (cutDirty || at != cutAt || slice != cutSlice || on != cutOn || Vector3.Angle(toCam, cutToCam) > 8f)
            {
                cutDirty = false;
                cutAt = at;
                cutToCam = toCam;
                cutSlice = slice;
                cutOn = on;
                long rt = Stopwatch.GetTimestamp();
                Recut(at, camAt, on, slice);
                cutMsRecut = MsSince(rt);
                resized = true;
            }

            // Nothing faint and nothing to do: stay out of the mesh and the
            // renderers. This is every frame of normal play.
            if (cutShown.Count == 0 && !resized) return;

            // Ease each block towards its target alpha.
            bool drew = false;
            // Alpha moves 5.2 per second; at 60 fps that is about 0.087 a frame, so going from 0
            // to 1 takes about 0.19 s.
            float speed = 5.2f * dt;
            // The keys are copied first so the loop can write to cutShown while walking them.
            cutKeys.Clear();
            cutKeys.AddRange(cutShown.Keys);
            cutBack.Clear();
            foreach (Vector3Int c in cutKeys)
            {
                float k = cutShown[c];
                // Cells still in the cut ease down to CutAlpha; cells that have left it ease back
                // to 1.
                float to = cut.Contains(c) ? CutAlpha : 1f;
                if (k != to)
                {
                    k = Mathf.MoveTowards(k, to, speed);
                    cutShown[c] = k;
                    drew = true;
                }
                // Only a cell that is fully opaque and meant to stay so is finished and taken out.
                if (k >= 1f && to >= 1f) cutBack.Add(c);
            }
            if (cutBack.Count > 0)
            {
                foreach (Vector3Int c in cutBack)
                {
                    cutShown.Remove(c);
                    // The real block is shown again, now that the faint copy has reached full
                    // alpha.
                    if (cells.TryGetValue(c, out Cell cell) && cell.go != null) Shown(cell.go, true);
                }
                // Refold the blocks that came back whole.
                Refold(cutBack);
                // Removing cells changes the faint set, so the meshes must be rebuilt, not just
                // recoloured.
                resized = true;
            }

            if (resized)
            {
                long bt = Stopwatch.GetTimestamp();
                BuildCut(camAt);
                cutMsCut = MsSince(bt);
                bt = Stopwatch.GetTimestamp();
                BuildRim();
                cutMsRim = MsSince(bt);
                float total = MsSince(cutT0);
                // A slow frame (over 3 ms) is logged at most once every 2 seconds of unscaled
                // time.
                if (total > 3f && Time.unscaledTime - cutSlowLogged > 2f)
                {
                    cutSlowLogged = Time.unscaledTime;
                    Plugin.Log.LogInfo($"[dungeon] cutaway: {total:0.0} ms (recut {cutMsRecut:0.0}, fold {cutMsFold:0.0}, faint {cutMsCut:0.0}, rim {cutMsRim:0.0}), {cutShown.Count} faint");
                }
                // cutMsFold adds up across Recut calls, so both timings are zeroed to report only
                // the next rebuild.
                cutMsRecut = cutMsFold = 0f;
            }
            else if (drew) Recolour();
        }

        /// <summary>
        /// Rebuilds `cut` from three sources: columns within 4 blocks, a corridor towards the
        /// camera, and nothing at all when no cell at or above head height would be cut and the
        /// player is not slicing.
        /// </summary>
        private void Recut(Vector3Int at, Vector3 camAtLocal, bool on, bool slice)
        {
            Vector2 toward = new Vector2(camAtLocal.x - pos.x, camAtLocal.z - pos.z);
            cut.Clear();

            // Faint entries whose cell no longer exists are dropped before anything else uses
            // them.
            cutKeys.Clear();
            foreach (Vector3Int b in cutShown.Keys)
            {
                if (!cells.ContainsKey(b)) cutKeys.Add(b);
            }
            foreach (Vector3Int b in cutKeys) cutShown.Remove(b);

            // With the camera almost straight above (horizontal offset under 0.01), the heading
            // falls back to -z.
            Vector2 heading = toward.sqrMagnitude > 1e-4f ? toward.normalized : Vector2.down;
            int lo = at.y;
            // hi is the first layer at head height: with pos.y 3 and a Height of 1.8, ceil(4.55)
            // gives 5.
            int hi = Mathf.CeilToInt(pos.y + Height - 0.25f);
            // The scan is a square of half-width 4; when the cut is off, -1 makes the column loops
            // run no times.
            int skip = Mathf.CeilToInt(4f);

            bool near = false;
            if (!on) skip = -1;
            for (int x = at.x - skip; x <= at.x + skip; x++)
            for (int z = at.z - skip; z <= at.z + skip; z++)
            {
                Vector2 o = new Vector2(x + 0.5f - pos.x, z + 0.5f - pos.z);
                // Of the 81 columns in the square, only those whose centre is within 4 blocks
                // horizontally are kept.
                if (o.magnitude > 4f) continue;

                // The offset is not normalised, so this means the column centre lies at least half
                // a block along the camera heading; a column 1.5 along it scores 1.5 and counts.
                bool facing = Vector2.Dot(o, heading) >= 0.5f;
                bool windowed = false;
                // Scans from the feet layer up to, but not including, topY.
                for (int y = lo; y < topY; y++)
                {
                    Vector3Int b = new Vector3Int(x, y, z);
                    if (!cells.TryGetValue(b, out Cell cl))
                    {
                        // An air cell below head height opens the column:
                        // everything above it is cut as well.
                        if (y < hi) windowed = true;
                        continue;
                    }
                    if (IsBedrock(cl.id) || Used(cl.id)) continue;
                    // A block is cut if the player is slicing, if its column faces the camera, or
                    // if it is at or above head height in a column opened by air lower down.
                    if (!(slice || facing || (windowed && y >= hi))) continue;
                    cut.Add(b);
                    if (y >= hi) near = true;
                }
            }

            // A corridor from the middle of the body up to the camera.
            if (on)
            {
                // The corridor runs from mid-body to the camera.
                Vector3 focus = pos + Vector3.up * (Height * 0.5f);
                Vector3 d = camAtLocal - focus;
                float len = d.magnitude;
                if (len > 0.01f)
                {
                    d /= len;

                    // Never reach past the top into the sky.
                    if (d.y > 0.01f) len = Mathf.Min(len, (topY + 1f - focus.y) / d.y);

                    Vector3 tip = focus + d * len;

                    // The box around the segment is padded by 2.6, the widest the corridor can
                    // get.
                    Vector3Int mn = Vector3Int.FloorToInt(Vector3.Min(focus, tip) - Vector3.one * 2.6f);
                    Vector3Int mx = Vector3Int.FloorToInt(Vector3.Max(focus, tip) + Vector3.one * 2.6f);

                    for (int x = mn.x; x <= mx.x; x++)
                    for (int y = Mathf.Max(mn.y, lo); y <= Mathf.Min(mx.y, topY); y++)
                    for (int z = mn.z; z <= mx.z; z++)
                    {
                        Vector3 pc = new Vector3(x + 0.5f - focus.x, y + 0.5f - focus.y,
                                                 z + 0.5f - focus.z);
                        float along = Vector3.Dot(pc, d);
                        // Cells within 2.5 of the body along the ray, or past its end, stay whole.
                        if (along < 2.5f || along > len) continue;
                        // The radius widens by 0.2 per block of distance from StormWide and never
                        // exceeds 2.6.
                        float wide = Mathf.Min(2.6f, StormWide + 0.2f * along);
                        // This compares the squared distance from the ray axis with the squared
                        // radius.
                        if ((pc - d * along).sqrMagnitude > wide * wide) continue;

                        Vector3Int b = new Vector3Int(x, y, z);
                        if (!cells.TryGetValue(b, out Cell cl)) continue;
                        if (IsBedrock(cl.id) || Used(cl.id)) continue;
                        cut.Add(b);
                        if (y >= hi) near = true;
                    }
                }
            }

            if (!near && !slice) cut.Clear();    // not near us: cut nothing, take nothing off

            // cutBack is reused here for newly cut cells: they start at alpha 1 so they fade down,
            // and their real renderers are hidden so the faint copy stands in.
            cutBack.Clear();
            foreach (Vector3Int c in cut)
            {
                if (!cutShown.ContainsKey(c))
                {
                    cutShown[c] = 1f;
                    cutBack.Add(c);
                    if (cells[c].go != null) Shown(cells[c].go, false);
                }
            }
            long ft = Stopwatch.GetTimestamp();
            Refold(cutBack);
            cutMsFold += MsSince(ft);
        }

        // Blocks in use stay whole: the bench, the furnace, the chest and
        // the stonecutter.
        private static bool Used(string id)
            => id == "crafting_table" || IsFurnace(id) || id == "chest" || id == "stonecutter";

        /// <summary>
        /// Passing true includes inactive children, so every MeshRenderer under the object is
        /// switched.
        /// </summary>
        private static void Shown(GameObject go, bool on)
        {
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = on;
        }

        /// <summary>
        /// Shows every faint block again, empties all sets, caches and sheets, and marks the cut
        /// dirty so the next Cutaway recuts from scratch. The sheet objects and materials are kept
        /// for reuse.
        /// </summary>
        private void ResetCut()
        {
            cutBack.Clear();
            foreach (Vector3Int k in cutShown.Keys)
            {
                if (cells.TryGetValue(k, out Cell cl))
                {
                    if (cl.go != null) Shown(cl.go, true);
                    cutBack.Add(k);
                }
            }
            cutShown.Clear();
            cut.Clear();
            Refold(cutBack);
            BuildRim();
            // One world ends, another begins: pieces made for this one do
            // not belong to the next.
            cutPieces.Clear();
            foreach (CutSheet s in cutSheets.Values) ClearSheet(s);
            // Each sheet's lists are emptied first and its mesh then cleared, so nothing from the
            // old world is still drawn.
            foreach (CutSheet s in cutSheets.Values) if (s.mesh != null) s.mesh.Clear();
            cutDirty = true;
        }

        private static void ClearSheet(CutSheet s)
        {
            s.v.Clear(); s.uv.Clear(); s.col.Clear(); s.t.Clear(); s.who.Clear();
        }

        private void BuildCut(Vector3 camAtLocal)
        {
            // One sheet per texture. Each vertex remembers its block, so
            // Recolour can set the alpha without building again.
            foreach (CutSheet cs in cutSheets.Values) ClearSheet(cs);
            foreach (KeyValuePair<Vector3Int, float> e in cutShown)
            {
                if (!cells.TryGetValue(e.Key, out Cell cl)) continue;
                CutPiece pc = PieceOf(e.Key, cl);
                if (pc.tex == null) continue;
                CutSheet s = CutSheetFor(pc.tex);
                float alpha = e.Value;
                foreach ((int start, int count, Vector3 n, Vector3 mid, float shade) in pc.faces)
                {
                    // Faces whose normal points away from the camera, measured from the face
                    // centre, are skipped.
                    if (Vector3.Dot(n, camAtLocal - mid) <= 0f) continue;
                    int first = s.v.Count;
                    // The shade goes into RGB and the eased alpha into A, so Recolour can later
                    // change just the alpha.
                    Color col = new Color(shade, shade, shade, alpha);
                    for (int k = 0; k < count; k++)
                    {
                        s.v.Add(pc.v[start + k]);
                        s.uv.Add(pc.uv[start + k]);
                        s.col.Add(col);
                        s.who.Add(e.Key);
                    }
                    // Every face gives triangle (0,1,2); a quad adds (0,2,3) to cover its other
                    // half.
                    s.t.Add(first);
                    s.t.Add(first + 1);
                    s.t.Add(first + 2);
                    if (count == 4)
                    {
                        s.t.Add(first);
                        s.t.Add(first + 2);
                        s.t.Add(first + 3);
                    }
                }
            }

            foreach (KeyValuePair<Texture, CutSheet> kv in cutSheets)
            {
                CutSheet s = kv.Value;
                // A sheet's object and mesh are made the first time it is needed. If no material
                // can be had, the sheet is skipped and its geometry is never uploaded.
                if (s.go == null)
                {
                    Material mat = CutMat(kv.Key);
                    if (mat == null) continue;
                    s.go = new GameObject("Cutaway " + kv.Key.name) { layer = layer };
                    s.go.transform.SetParent(stage, false);
                    s.mesh = new Mesh { name = "hnr_dungeon_cutaway" };
                    // 32-bit indices let a sheet go past the 65,535-vertex limit of 16-bit ones.
                    s.mesh.indexFormat = IndexFormat.UInt32;
                    s.mesh.MarkDynamic();
                    s.go.AddComponent<MeshFilter>().sharedMesh = s.mesh;
                    MeshRenderer r = s.go.AddComponent<MeshRenderer>();
                    r.sharedMaterial = mat;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    r.receiveShadows = false;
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
        /// Finds or creates the sheet for a texture, keyed by the texture object itself.
        /// </summary>
        private CutSheet CutSheetFor(Texture tex)
        {
            if (!cutSheets.TryGetValue(tex, out CutSheet s)) cutSheets[tex] = s = new CutSheet();
            return s;
        }

        /// <summary>
        /// Shades by normal: up 1, down 0.5, facing ±z 0.8 and facing ±x 0.6, all times 0.85; for
        /// example, (1,0,0) gives 0.51.
        /// </summary>
        private static float CutShade(Vector3 n)
            => 0.85f * (n.y > 0.5f ? 1f : n.y < -0.5f ? 0.5f : Mathf.Abs(n.z) > 0.5f ? 0.8f : 0.6f);

        // The faint ones ease up or down without the set changing: only the
        // alpha moves, on the mesh already made, with the colours held.
        private void Recolour()
        {
            foreach (CutSheet s in cutSheets.Values)
            {
                if (s.mesh == null || s.col.Count == 0) continue;
                for (int k = 0; k < s.col.Count; k++)
                {
                    Color c = s.col[k];
                    // Each vertex looks up its block's alpha; a block already gone from cutShown
                    // gets 1.
                    c.a = cutShown.TryGetValue(s.who[k], out float a) ? a : 1f;
                    s.col[k] = c;
                }
                s.mesh.SetColors(s.col);
            }
        }

        // The eye at the top right: open, the cut is on and it sees
        // through; shut, the cut is off.

        private static float EyeScale => Mathf.Max(1, MinerInvUI.HudScaleNow);

        /// <summary>
        /// The rect is in scaled GUI units: a PillarRange square whose right edge is 4 units in
        /// from the screen edge and whose top is 4 units down.
        /// </summary>
        private static Rect EyeRect()
            => new Rect(Mathf.Floor((float)Screen.width / EyeScale) - 4 - PillarRange, 4, PillarRange, PillarRange);

        /// <summary>
        /// Input measures y up from the bottom, while GUI measures it down from the top, so y is
        /// flipped before dividing by the scale.
        /// </summary>
        private static Vector2 GuiMouse
            => new Vector2(Input.mousePosition.x / EyeScale, (Screen.height - Input.mousePosition.y) / EyeScale);

        /// <summary>
        /// The eye does not respond while any inventory screen is open.
        /// </summary>
        private static bool OverEye() => !MinerInvUI.AnyOpen && EyeRect().Contains(GuiMouse);

        /// <summary>
        /// Records the click time, which drives the pop and blink in DrawEye, and forces a recut on
        /// the next frame.
        /// </summary>
        private void ToggleCut()
        {
            HNRSettings.SetDungeonCut(!HNRSettings.DungeonCut);
            eyeClicked = Time.unscaledTime;
            cutDirty = true;
        }

        /// <summary>
        /// Drawn only on Repaint events and hidden behind open screens; the GUI matrix and colour
        /// are saved and put back at the end.
        /// </summary>
        private void DrawEye()
        {
            if (Event.current.type != EventType.Repaint || MinerInvUI.AnyOpen) return;

            Matrix4x4 oldMat = GUI.matrix;
            Color oldCol = GUI.color;
            float now = Time.unscaledTime;
            float since = now - eyeClicked;

            Rect r = EyeRect();
            Vector2 mouse = GuiMouse;
            bool hover = r.Contains(mouse);

            // One soft pop when clicked.
            float pop = since >= 0f && since < EyePop ? -Mathf.Sin(since / EyePop * Mathf.PI * 2f) * (1f - since / EyePop) * 0.14f : 0f;
            // Scales about the rect centre: move the centre to the origin, scale by EyeScale times
            // the pop, then move back to screen pixels.
            GUI.matrix = Matrix4x4.TRS(r.center * EyeScale, Quaternion.identity, Vector3.one)
                       * Matrix4x4.Scale(new Vector3(EyeScale * (1f + pop), EyeScale * (1f + pop), 1f))
                       * Matrix4x4.TRS(-r.center, Quaternion.identity, Vector3.one);

            TipBox(r.x + 4, r.y + 4, 16, 16);
            bool open = HNRSettings.DungeonCut;

            // Idle blinks are scheduled at random 3 to 7 seconds apart.
            if (eyeNextIdle <= 0f) eyeNextIdle = now + UnityEngine.Random.Range(3f, 7f);
            if (now >= eyeNextIdle)
            {
                eyeIdle = now;
                eyeNextIdle = now + UnityEngine.Random.Range(3f, 7f);
            }
            Vector2 d = mouse - r.center;
            // The pupil follows the mouse only once it is more than 6 units from the centre;
            // rounding the unit vector gives -1, 0 or 1 on each axis.
            Vector2 look = d.magnitude > 6f ? d.normalized : Vector2.zero;
            Texture2D art = open ? OpenEye(Mathf.RoundToInt(look.x), Mathf.RoundToInt(look.y)) : ShutEye();
            float k = 1f;
            // A click blink closes and reopens in a V shape (k falls to 0.125 at the middle);
            // during the first half the previous state's art is shown.
            if (since >= 0f && since < EyeBlink)
            {
                float b = since / EyeBlink;
                k = Mathf.Max(0.125f, Mathf.Abs(1f - 2f * b));
                if (b < 0.5f) art = open ? ShutEye() : OpenEye(0, 0);
            }
            else if (open && now - eyeIdle < EyeBlink)
            {
                k = Mathf.Max(0.125f, Mathf.Abs(1f - 2f * (now - eyeIdle) / EyeBlink));
            }
            // An even height in pixels, so the eye closes evenly about its middle.
            float h = Mathf.Max(2, Mathf.Round(16f * k / 2) * 2);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(r.x + 4, r.y + 4 + (16 - h) / 2, 16, h), art);

            // Tooltip, in the same purple box.
            GUI.matrix = Matrix4x4.Scale(new Vector3(EyeScale, EyeScale, 1f));
            if (hover)
            {
                string words = open ? "See through: on" : "See through: off";
                int tw = MCFont.Width(words);
                float tx = Mathf.Floor(mouse.x) + 12;
                float ty = Mathf.Floor(mouse.y) - 12;
                // If the text would run past the right edge, it is moved to the left of the
                // cursor; it is also never drawn above y = 4.
                if (tx + tw + 4 > Mathf.Floor((float)Screen.width / EyeScale)) tx = Mathf.Floor(mouse.x) - 16 - tw;
                ty = Mathf.Max(ty, 4);
                TipBox(tx, ty, tw, 8);
                MCFont.Draw(words, tx, ty, Color.white, true);
            }

            GUI.matrix = oldMat;
            GUI.color = oldCol;
        }

        // The purple tooltip box: a dark body and a border shading from the top colour to the bottom one.
        private static void TipBox(float x, float y, float w, float h)
        {
            // The box reaches 3 units beyond the content. The extra one-unit strips above, below
            // and at the sides leave the outer corners empty.
            float bx = x - 3, by = y - 3, bw = w + 6, bh = h + 6;
            Fill(new Rect(bx, by - 1, bw, 1f), TipBack);
            Fill(new Rect(bx, by + bh, bw, 1f), TipBack);
            Fill(new Rect(bx, by, bw, bh), TipBack);
            Fill(new Rect(bx - 1, by, 1f, bh), TipBack);
            Fill(new Rect(bx + bw, by, 1f, bh), TipBack);
            for (float yy = by + 1; yy < by + bh - 1; yy++)
            {
                // The side borders blend row by row, from 0 on the first inner row to 1 on the
                // last (by + bh - 2).
                Color col = Color.Lerp(TipTop, TipLow, (yy - by - 1) / Mathf.Max(1, bh - 3));
                Fill(new Rect(bx, yy, 1f, 1f), col);
                Fill(new Rect(bx + bw - 1, yy, 1f, 1f), col);
            }
            Fill(new Rect(bx, by, bw, 1f), TipTop);
            Fill(new Rect(bx, by + bh - 1, bw, 1f), TipLow);
        }

        /// <summary>
        /// Tints the white texture; it leaves GUI.color set, and DrawEye restores it.
        /// </summary>
        private static void Fill(Rect r, Color k)
        {
            GUI.color = k;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
        }

        /// <summary>
        /// Caches one texture per pupil offset in the keys 0 to 8; for example, ox 1, oy -1 gives
        /// key 7.
        /// </summary>
        private static Texture2D OpenEye(int ox, int oy)
        {
            ox = Mathf.Clamp(ox, -1, 1);
            oy = Mathf.Clamp(oy, -1, 1);
            int key = (ox + 1) * 3 + (oy + 1);
            if (eyeOpen.TryGetValue(key, out Texture2D t) && t != null) return t;
            // The art is cloned so the shared rows stay untouched when the pupil rows are
            // replaced.
            string[] rows = (string[])EyeOpenArt.Clone();
            for (int dy = 0; dy < 2; dy++)
            {
                char[] cs = rows[7 + oy + dy].ToCharArray();
                // The pupil is a 2×2 block at row 7+oy, column 7+ox, with the top-left pixel as a
                // highlight.
                for (int dx = 0; dx < 2; dx++) cs[7 + ox + dx] = dy == 0 && dx == 0 ? 'h' : 'p';
                rows[7 + oy + dy] = new string(cs);
            }
            eyeOpen[key] = t = Art(rows, "hnr_eye_open");
            return t;
        }

        /// <summary>
        /// The shut-eye texture is built on first use and reused afterwards.
        /// </summary>
        private static Texture2D ShutEye() => eyeShut != null ? eyeShut : (eyeShut = Art(EyeShutArt, "hnr_eye_shut"));

        /// <summary>
        /// Rows are read top-first, each needing at least 16 characters, and flipped because
        /// texture y runs upwards. Unknown characters become transparent.
        /// </summary>
        private static Texture2D Art(string[] rows, string name)
        {
            Texture2D a = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                Color c;
                switch (rows[y][x])
                {
                    case 'k': c = new Color32(110, 110, 128, 255); break;
                    case 'l': c = new Color32(230, 230, 240, 255); break;
                    case 'w': c = new Color32(250, 250, 250, 255); break;
                    case 'd': c = new Color32(54, 128, 140, 255); break;
                    case 'c': c = new Color32(92, 196, 206, 255); break;
                    case 'p': c = new Color32(12, 12, 16, 255); break;
                    case 'h': c = new Color32(255, 255, 255, 255); break;
                    default: c = new Color(0, 0, 0, 0); break;
                }
                a.SetPixel(x, 15 - y, c);
            }
            a.Apply();
            return a;
        }

        /// <summary>
        /// One material per texture. The shader lookup is tried only once; if it fails, a single
        /// warning is logged and every later call returns null.
        /// </summary>
        private static Material CutMat(Texture tex)
        {
            if (cutMats.TryGetValue(tex, out Material m) && m != null) return m;
            if (!cutShaderTried)
            {
                cutShaderTried = true;
                cutShader = Shader.Find("Sprites/Default");
                if (cutShader == null) Plugin.Log.LogWarning("[dungeon] cutaway: no see-through shader - what is cut is not drawn at all");
            }
            if (cutShader == null) return null;
            m = new Material(cutShader) { name = "hnr_dungeon_cutaway_" + tex.name, mainTexture = tex };
            cutMats[tex] = m;
            return m;
        }

        /// <summary>
        /// deathTime is set to 0 when a death begins, so any non-negative value means it is
        /// playing.
        /// </summary>
        internal bool DeathPlaying => deathTime >= 0f;

        /// <summary>
        /// Refuses, returning false, when the player is not inside, a death is already releasing or
        /// playing, the player is winning, or there is no model. Otherwise it marks the player
        /// dead, stops movement and digging, and stores the cause, with a null type saved as empty.
        /// </summary>
        private bool BeginDeath(ENT_Player pl, string type, Damageable.DamageInfo info)
        {
            if (!inside || deathReleasing || DeathPlaying || Winning || model == null) return false;
            pl.dead = true;
            dying = true;
            vel = Vector3.zero;
            digging = false;
            deathTime = 0f;
            deathPuffed = false;
            deathType = type ?? "";
            deathInfo = info;
            // Close every screen, so nothing sits over the death.
            try
            {
                MinerInvUI.Hide();
                GuideBookUI.Hide();
                CommandWheel.Hide();
                if (CommandConsole.IsConsoleVisible()) CommandConsole.HideConsole();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[dungeon] dying, the screens: " + e.Message); }
            Flush(true);
            Plugin.Log.LogInfo("[dungeon] dying: " + deathType);
            return true;
        }
    }
}
