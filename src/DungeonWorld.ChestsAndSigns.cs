/*
 * Handles the player's use of placed blocks: workstation screens, furnaces, chests, signs, doors,
 * trapdoors and fence gates. It also loads the block sound sets that PlayType draws on. UseBlock
 * picks the action by block kind. Chests become DungeonChest objects through LoadChest or
 * MakeChests and then Adopt, are paired by the chest "type" and facing properties, and have their
 * lids swung each frame in TickChests. Sign text lives in the signs dictionary and is drawn by
 * ShowSign onto child quads. The cells, chests and signs dictionaries are shared by all these
 * steps, and each is keyed by block position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Recomputes a chest's "type" from its side neighbours. A single chest takes the mirror
        /// type of a paired neighbour only when both face the same way and that neighbour's partner
        /// side points back at this cell. A chest whose partner side now holds no chest reverts to
        /// single.
        /// </summary>
        private string ChestShape(Vector3Int c, string state)
        {
            foreach (string d in Sides)
            {
                Cell o = CellAt(c + Toward(d));
                if (o != null && o.id == "chest")
                {
                    string t = Prop(o.state, "type");
                    // Example: a neighbour of type "left" that matches turns this chest into
                    // "right". A neighbour that is a chest but does not point back leaves the
                    // state unchanged.
                    if (Prop(state, "type") == "single" && t != "single" &&
                        Prop(state, "facing") == Prop(o.state, "facing") &&
                        ChestPartnerSide(o.state) == Opposite(d))
                        state = With(state, "type", t == "left" ? "right" : "left");
                }
                else if (ChestPartnerSide(state) == d) state = With(state, "type", "single");
            }
            return state;
        }

        /// <summary>
        /// Returns true when the block kind takes the click, and false for other kinds or for a
        /// furnace with no DungeonFurnace registered. The press argument decides whether anything
        /// opens, except for doors, trapdoors and gates, which toggle on any call.
        /// </summary>
        private bool UseBlock(Vector3Int c, Cell cl, bool press)
        {
            switch (KindOr(cl.id))
            {
                case "crafting_table":
                    // The delegate stays true only while inside is set and the cell at c still
                    // holds exactly "crafting_table". It compares the raw id, not the kind.
                    if (press) { Acted(); MinerInvUI.OpenCrafting(delegate { Cell o; return inside && cells.TryGetValue(c, out o) && o.id == "crafting_table"; }); }
                    return true;
                case "stonecutter":
                    if (press) { Acted(); MinerInvUI.OpenStonecutter(delegate { Cell o; return inside && cells.TryGetValue(c, out o) && o.id == "stonecutter"; }); }
                    return true;
                case "smithing_table":
                    if (press) { Acted(); MinerInvUI.OpenSmithing(delegate { Cell o; return inside && cells.TryGetValue(c, out o) && o.id == "smithing_table"; }); }
                    return true;
                case "anvil": case "chipped_anvil": case "damaged_anvil":
                    if (press) { Acted(); UseAnvil(c); }
                    return true;
                case "blast_furnace": case "furnace":
                {
                    DungeonFurnace f;
                    // A furnace cell without a furnace entry is treated as not usable, so the
                    // click is not claimed.
                    if (!furnaces.TryGetValue(c, out f)) return false;
                    if (press) { Acted(); MinerInvUI.OpenFurnace(f); }
                    return true;
                }
                case "chest":
                    // Piglins are angered at the chest's centre even when UseChest ends up opening
                    // nothing.
                    if (press) { Acted(); UseChest(c, cl); AngerPiglins(c + Vector3.one * 0.5f); }
                    return true;
                case "sign": case "wall_sign":
                    // The side that gets edited depends on whether the player stands in front of
                    // or behind the sign.
                    if (press) { Acted(); EditSign(c, FacingFront(c, cl)); }
                    return true;
                // This case has no press check, so the toggle runs whenever UseBlock reaches it.
                case "door": case "trapdoor": case "fence_gate":
                    Acted();
                    Toggle(c, cl);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Marks the click as handled and resets attackTime, so a use does not also count toward an
        /// attack.
        /// </summary>
        private void Acted()
        {
            clickTaken = true;
            attackTime = 0f;
        }

        private void Toggle(Vector3Int c, Cell cl)
        {
            // The new value is the inverse of the current "open" property. A missing or non-"true"
            // value counts as closed.
            bool open = Prop(cl.state, "open") != "true";
            Vector3 at = c + Vector3.one * 0.5f;
            switch (KindOr(cl.id))
            {
                case "door":
                {
                    // The bottom half is one cell down when this is the upper half. For example,
                    // an upper half at y 5 gives halves at y 4 and 5. Each half changes only if it
                    // still holds the same door id.
                    Vector3Int bottom = Prop(cl.state, "half") == "upper" ? c + Vector3Int.down : c;
                    foreach (Vector3Int h in new Vector3Int[] { bottom, bottom + Vector3Int.up })
                        if (IdAt(h, cl.id))
                        {
                            SetState(h, With(cells[h].state, "open", B(open)));
                            Record(h);
                            UpdateAround(h);
                        }
                    PlayAt(open ? doorOpen : doorClose, at, 1f, Pitch());
                    break;
                }
                case "trapdoor":
                    SetState(c, With(cl.state, "open", B(open)));
                    Record(c);
                    UpdateAround(c);
                    PlayAt(open ? trapOpen : trapClose, at, 1f, Pitch());
                    break;
                case "fence_gate":
                {
                    string next = With(cl.state, "open", B(open));
                    string dir = LookDir();
                    // On opening, a gate whose facing is opposite to the player's look direction
                    // is turned to that look direction.
                    if (open && Prop(next, "facing") == Opposite(dir)) next = With(next, "facing", dir);
                    SetState(c, next);
                    Record(c);
                    UpdateAround(c);
                    PlayAt(open ? gateOpen : gateClose, at, 1f, Pitch());
                    break;
                }
            }
            // A single save runs after any of the three kinds has changed.
            SaveChanges();
        }

        /// <summary>
        /// Drops the loaded record if it fails to parse, if its cell no longer holds a chest, or if
        /// it belongs to the other island set.
        /// </summary>
        private void LoadChest(string line, bool island)
        {
            DungeonChest ch = DungeonChest.Load(line);
            if (ch == null || !IdAt(ch.cell, "chest") || OnIsland(ch.cell) != island) return;
            Adopt(ch);
        }

        /// <summary>
        /// Gives a fresh, empty DungeonChest to every chest cell in the requested island set that
        /// has none yet.
        /// </summary>
        private void MakeChests(bool island)
        {
            List<Vector3Int> none = new List<Vector3Int>();
            foreach (KeyValuePair<Vector3Int, Cell> kv in cells)
                if (kv.Value.id == "chest" && !chests.ContainsKey(kv.Key) && OnIsland(kv.Key) == island) none.Add(kv.Key);
            foreach (Vector3Int c in none) Adopt(new DungeonChest { cell = c });
        }

        /// <summary>
        /// Wires the chest's callbacks. "changed" schedules a save for its own island set, and
        /// "shut" clears shouldBeOpen and plays the close sound. The chest then replaces any entry
        /// at its cell. A lid is hinged only if the cell's object already has a "Lid" child.
        /// </summary>
        private void Adopt(DungeonChest ch)
        {
            ch.onIsland = OnIsland(ch.cell);
            ch.changed = delegate { KeepSoon(ch.onIsland); };
            ch.shut = delegate { ch.shouldBeOpen = false; ChestSound(ch, chestClose); };
            chests[ch.cell] = ch;
            Cell cl;
            if (!cells.TryGetValue(ch.cell, out cl) || cl.go == null) return;
            Transform lid = cl.go.transform.Find("Lid");
            if (lid != null) Hinge(ch, lid, cl.state);
        }

        /// <summary>
        /// Returns the partner only when the pairing is mutual: the neighbour is a chest with the
        /// same facing, its partner side points back here, and it has been adopted. Otherwise it
        /// returns null.
        /// </summary>
        private DungeonChest Partner(Vector3Int c, Cell cl)
        {
            string side = ChestPartnerSide(cl.state);
            if (side == null) return null;
            Vector3Int p = c + Toward(side);
            Cell po;
            DungeonChest other;
            return cells.TryGetValue(p, out po) && po.id == "chest" &&
                Prop(po.state, "facing") == Prop(cl.state, "facing") &&
                ChestPartnerSide(po.state) == Opposite(side) &&
                chests.TryGetValue(p, out other) ? other : null;
        }

        private void UseChest(Vector3Int c, Cell cl)
        {
            DungeonChest ch;
            if (!chests.TryGetValue(c, out ch)) return;
            DungeonChest other = Partner(c, cl);
            // Opening is refused when a full block sits above this chest or above its partner.
            if (FullAt(c + Vector3Int.up) || (other != null && FullAt(other.cell + Vector3Int.up))) return;
            // The "right" half always comes first. Clicking the left half of a pair gives {other,
            // ch}, and clicking the right half gives {ch, other}.
            DungeonChest[] set = other == null ? new DungeonChest[] { ch } :
                Prop(cl.state, "type") == "right" ? new DungeonChest[] { ch, other } :
                new DungeonChest[] { other, ch };
            // If the UI declines to open, no chest is flagged open and no sound plays.
            if (!MinerInvUI.OpenChest(set)) return;
            foreach (DungeonChest k in set)
            {
                k.shouldBeOpen = true;
                ChestSound(k, chestOpen);
            }
        }

        /// <summary>
        /// Plays one sound per chest. A left half is silent, so a double chest sounds once.
        /// </summary>
        private void ChestSound(DungeonChest ch, List<AudioClip> set)
        {
            Cell cl;
            if (!cells.TryGetValue(ch.cell, out cl)) return;
            string kind = Prop(cl.state, "type");
            if (kind == "left") return;
            Vector3 at = ch.cell + Vector3.one * 0.5f;
            // The right half shifts the sound half a block toward its partner. For example, a
            // right half at (0,0,0) with its partner toward +x plays at (1,0.5,0.5), the middle of
            // the pair.
            if (kind == "right") at += (Vector3)Toward(ChestPartnerSide(cl.state)) * 0.5f;
            PlayAt(set, at, 0.5f, Pitch());
        }

        /// <summary>
        /// Swaps the cell's mesh for the chest body and builds or reuses a "Lid" child for the lid
        /// mesh. It does nothing if the cell has no object or either block definition is missing.
        /// </summary>
        private void DressChest(Vector3Int c, Cell cl)
        {
            MCBlockDef bottom, lid;
            if (cl.go == null || !MCData.AllBlocks.TryGetValue("chest_bottom", out bottom) ||
                !MCData.AllBlocks.TryGetValue("chest_lid", out lid)) return;
            MeshFilter f = cl.go.GetComponent<MeshFilter>();
            if (f != null) f.sharedMesh = MCWorld.MeshFor(bottom, cl.state, 0);
            Transform t = cl.go.transform.Find("Lid");
            if (t == null)
            {
                GameObject go = new GameObject("Lid") { layer = layer };
                go.transform.SetParent(cl.go.transform, false);
                go.AddComponent<MeshFilter>();
                Renderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = Mat(MCData.Atlas);
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                t = go.transform;
            }
            t.GetComponent<MeshFilter>().sharedMesh = MCWorld.MeshFor(lid, cl.state, 0);
            DungeonChest ch;
            // Re-hinging a lid that already exists refreshes its pivot after a facing change.
            if (chests.TryGetValue(c, out ch)) Hinge(ch, t, cl.state);
        }

        /// <summary>
        /// Puts the hinge 0.5625 up and 0.4375 behind the block centre, against the facing. The
        /// hinge axis is perpendicular to both the front and up. Setting posed to -1 resets the
        /// cached pose, so TickChests does not skip the first pose write.
        /// </summary>
        private static void Hinge(DungeonChest ch, Transform lid, string state)
        {
            Vector3 front = FrontOf(Prop(state, "facing"));
            ch.lid = lid;
            ch.hinge = new Vector3(0.5f, 0.5625f, 0.5f) - front * 0.4375f;
            ch.hingeAxis = Vector3.Cross(front, Vector3.up);
            ch.posed = -1f;
        }

        /// <summary>
        /// Runs lid logic at a fixed 20 steps per second and interpolates between steps. For
        /// example, dt 0.06 adds 1.2, which gives one TickLid pass and leaves 0.2 for the blend.
        /// </summary>
        private void TickChests(float dt)
        {
            // The clock does not advance while no chests exist.
            if (chests.Count == 0) return;
            lidClock += dt * 20f;
            while (lidClock >= 1f)
            {
                lidClock -= 1f;
                foreach (DungeonChest ch in chests.Values) ch.TickLid();
            }
            foreach (DungeonChest ch in chests.Values)
            {
                if (ch.lid == null) continue;
                float open = Mathf.Lerp(ch.oOpenness, ch.openness, lidClock);
                // Ease-out cubic: 1-(1-t)^3. A blend of 0.5 gives 0.875, or 78.75 degrees.
                open = 1f - open;
                open = 1f - open * open * open;
                // The transform is written only when the pose changes.
                if (open == ch.posed) continue;
                ch.posed = open;
                Quaternion q = Quaternion.AngleAxis(open * 90f, ch.hingeAxis);
                ch.lid.localRotation = q;
                // Rotating about the origin and then offsetting by hinge - q*hinge keeps the hinge
                // point fixed, so the lid swings about its back edge.
                ch.lid.localPosition = ch.hinge - q * ch.hinge;
            }
            // The chest UI closes as soon as any shown chest has been removed or lies more than
            // 8.5 blocks from the eye.
            if (OpenChests != null)
                foreach (DungeonChest ch in OpenChests)
                    if (ch.removed || ((Vector3)ch.cell + Vector3.one * 0.5f - Eye).magnitude > 8.5f)
                    {
                        MinerInvUI.Hide();
                        break;
                    }
        }

        /// <summary>
        /// Keeps the loaded text only if its cell still holds a sign of the right island set. It
        /// then draws the text.
        /// </summary>
        private void LoadSign(string line, bool island)
        {
            Vector3Int c;
            SignText st = SignText.Load(line, out c);
            Cell cl;
            if (st == null || !cells.TryGetValue(c, out cl) || !IsSign(cl.id) || OnIsland(c) != island) return;
            signs[c] = st;
            ShowSign(c);
        }

        /// <summary>
        /// Returns true when the player is within 90 degrees of the sign's front direction.
        /// Standing signs use rotation × 22.5, so rotation 4 gives 90 degrees. Wall signs use their
        /// facing.
        /// </summary>
        private bool FacingFront(Vector3Int c, Cell cl)
        {
            float rot;
            int n;
            if (!IsWallSign(cl.id)) rot = (int.TryParse(Prop(cl.state, "rotation"), out n) ? n : 0) * 22.5f;
            else rot = YRotOf(Prop(cl.state, "facing"));
            Aabb[] body = OutlineOf(cl);
            // The centre is taken from the first outline box, or the cell centre when there are no
            // boxes.
            Vector3 centre = c + (body.Length == 0 ? Vector3.one * 0.5f :
                (body[0].min + body[0].max) * 0.5f);
            float dx = pos.x - centre.x;
            float look = Mathf.Atan2(-(pos.z - centre.z), dx) * Mathf.Rad2Deg - 90f;
            return Mathf.Abs(Mathf.DeltaAngle(rot, look)) <= 90f;
        }

        private void EditSign(Vector3Int c, bool front)
        {
            SignText st;
            signs.TryGetValue(c, out st);
            // The lines are cloned so edits do not touch the stored text before commit. A sign
            // with no record starts as four empty lines.
            string[] now = (string[])(st == null ? new string[] { "", "", "", "" } : front ? st.front : st.back).Clone();
            Cell cl = CellAt(c);
            bool wall = cl != null && IsWallSign(cl.id);
            SignEditUI.Show(now, wall,
                delegate
                {
                    Cell o;
                    // Editing stays valid only while inside is set, the block is still a sign, and
                    // the eye is within 8.5 blocks of the cell centre.
                    return inside && cells.TryGetValue(c, out o) && IsSign(o.id) &&
                        ((Vector3)c + Vector3.one * 0.5f - Eye).magnitude <= 8.5f;
                },
                delegate(string[] text)
                {
                    Cell o;
                    // The commit re-checks the sign, because it may have been broken while the
                    // editor was open.
                    if (!cells.TryGetValue(c, out o) || !IsSign(o.id)) return;
                    SignText s;
                    if (!signs.TryGetValue(c, out s)) s = new SignText();
                    // Exactly four lines are copied into the chosen side.
                    Array.Copy(text, front ? s.front : s.back, 4);
                    // A sign with no text on either side loses its record instead of being stored
                    // empty.
                    if (s.Empty)
                    {
                        s.Free();
                        signs.Remove(c);
                    }
                    else signs[c] = s;
                    ShowSign(c);
                    KeepSoon(OnIsland(c));
                },
                WoodOf(cl != null ? cl.id : null) ?? "oak");
        }

        /// <summary>
        /// Rebuilds the text quads for both sides. A side with no text loses its quad, and a side
        /// with text gets a fresh texture and is placed according to the sign's yaw.
        /// </summary>
        private void ShowSign(Vector3Int c)
        {
            Cell cl;
            if (!cells.TryGetValue(c, out cl) || cl.go == null || !IsSign(cl.id)) return;
            SignText st;
            signs.TryGetValue(c, out st);
            bool wall = IsWallSign(cl.id);
            float rot;
            int n;
            rot = wall ? YRotOf(Prop(cl.state, "facing")) :
                (int.TryParse(Prop(cl.state, "rotation"), out n) ? n : 0) * 22.5f;
            // Heights and depths differ between wall and standing signs. The back depth is
            // mirrored about nearR: for a standing sign, 0.5 ± 0.0467 gives 0.4533 and 0.5467.
            float y = wall ? 0.541875f : 0.833125f;
            float nearR = wall ? 0.9583125f : 0.5f;
            float zR = wall ? 0.9116875f : 0.45331252f;
            Vector3 centre = new Vector3(0.5f, 0f, 0.5f);
            // Positions are built in unrotated sign space and then rotated about the cell's bottom
            // centre (0.5, 0, 0.5).
            Quaternion to = Quaternion.AngleAxis(rot, Vector3.up);
            for (int side = 0; side < 2; side++)
            {
                string name = side == 0 ? "Front" : "Back";
                Transform t = cl.go.transform.Find(name);
                string[] lines = st == null ? null : side == 0 ? st.front : st.back;
                // Each call makes a new texture, so the old one is destroyed first rather than
                // left behind.
                if (st != null && st.tex[side] != null) { Destroy(st.tex[side]); st.tex[side] = null; }
                if (lines == null || Array.TrueForAll(lines, string.IsNullOrEmpty))
                {
                    if (t != null) Destroy(t.gameObject);
                    continue;
                }
                if (t == null)
                {
                    GameObject go = new GameObject(name) { layer = layer };
                    go.transform.SetParent(cl.go.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = SignQuad();
                    Renderer r = go.AddComponent<MeshRenderer>();
                    // One text material is created lazily and shared by every sign. Each quad's
                    // texture goes through its own property block.
                    if (signTextMat is null)
                        signTextMat = new Material(Shader.Find("Sprites/Default")) { name = "hnr_dungeon_sign_text" };
                    r.sharedMaterial = signTextMat;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    t = go.transform;
                }
                st.tex[side] = SignTexture(lines);
                MaterialPropertyBlock pb = new MaterialPropertyBlock();
                pb.SetTexture("_MainTex", st.tex[side]);
                t.GetComponent<MeshRenderer>().SetPropertyBlock(pb);
                Vector3 p = new Vector3(0.5f, y, side == 0 ? zR : 2f * nearR - zR);
                t.localPosition = centre + to * (p - centre);
                // The back quad is turned 180 degrees so its text reads from behind.
                t.localRotation = side == 0 ? to : to * Quaternion.AngleAxis(180f, Vector3.up);
            }
        }

        /// <summary>
        /// Builds once and caches a 1 by 0.5 quad centred on its origin, with full-range UVs,
        /// shared by all sign text.
        /// </summary>
        private static Mesh SignQuad()
        {
            if (signQuad != null) return signQuad;
            signQuad = new Mesh { name = "hnr_dungeon_sign_text" };
            signQuad.SetVertices(new List<Vector3> {
                new Vector3(-0.5f, -0.25f, 0f), new Vector3(0.5f, -0.25f, 0f),
                new Vector3(0.5f, 0.25f, 0f), new Vector3(-0.5f, 0.25f, 0f)
            });
            signQuad.SetUVs(0, new List<Vector2> {
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1)
            });
            signQuad.SetColors(new List<Color> { Color.white, Color.white, Color.white, Color.white });
            signQuad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            signQuad.RecalculateBounds();
            return signQuad;
        }

        /// <summary>
        /// Paints up to four lines into a 96×48 buffer. Each line is centred at x = 48 - width/2
        /// and placed at rows 4, 14, 24 and 34.
        /// </summary>
        private static Texture2D SignTexture(string[] lines)
        {
            Color32[] glyph = new Color32[96 * 48];
            for (int i = 0; i < 4 && i < lines.Length; i++)
            {
                if (string.IsNullOrEmpty(lines[i])) continue;
                MCFont.Paint(glyph, 96, 48, lines[i], 48 - MCFont.Width(lines[i]) / 2, 24 + i * 10 - 20,
                    new Color32(0, 0, 0, 255));
            }
            Color32[] up = new Color32[96 * 48];
            // Rows are flipped because the font paints top-down, while Texture2D pixel rows start
            // at the bottom.
            for (int y = 0; y < 48; y++) Array.Copy(glyph, y * 96, up, (47 - y) * 96, 96);
            Texture2D t = new Texture2D(96, 48, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "hnr_dungeon_sign_text";
            t.SetPixels32(up);
            // Passing true makes the texture non-readable, which releases its CPU-side copy after
            // upload.
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Coroutine that reads block_sounds.json, loads each distinct referenced clip, then builds
        /// soundTypes and maps block ids to them. It logs and stops on a missing file, a parse
        /// error or empty data.
        /// </summary>
        private IEnumerator LoadMCBlockSounds()
        {
            string path = Path.Combine(MCData.Dir, "block_sounds.json");
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("[dungeon] block sounds: no " + path);
                yield break;
            }
            BlockSoundsFile f;
            try { f = Newtonsoft.Json.JsonConvert.DeserializeObject<BlockSoundsFile>(File.ReadAllText(path)); }
            catch (Exception e) { Plugin.Log.LogWarning("[dungeon] block sounds: " + e.Message); yield break; }
            if (f == null || f.types == null || f.blocks == null)
            {
                Plugin.Log.LogWarning("[dungeon] block sounds: read nothing (types " +
                    (f == null || f.types == null ? "null" : f.types.Length.ToString()) + ", blocks " +
                    (f == null || f.blocks == null ? "null" : f.blocks.Length.ToString()) + ")");
                yield break;
            }
            Plugin.Log.LogInfo("[dungeon] block sounds: " + f.types.Length + " types, " + f.blocks.Length + " blocks read; loading");

            Dictionary<string, UnityWebRequest> asked = new Dictionary<string, UnityWebRequest>();
            foreach (SoundTypeJson t in f.types)
                foreach (string[] set in new[] { t.@break, t.hit, t.step, t.place, t.fall })
                    foreach (string item in set ?? new string[0])
                    {
                        // Entries have the form "id|volume|pitch". Only the id names the file, and
                        // each id is requested once.
                        string id = item.Split('|')[0];
                        string file = Path.Combine(MCData.Dir, "sounds", "blocks", id + ".ogg");
                        if (asked.ContainsKey(id) || !File.Exists(file)) continue;
                        UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + file, AudioType.OGGVORBIS);
                        www.SendWebRequest();
                        asked[id] = www;
                    }
            // The 20-second limit is one deadline shared by all requests, not a limit per file.
            float giveUp = Time.realtimeSinceStartup + 20f;
            foreach (UnityWebRequest www in asked.Values)
                while (!www.isDone && Time.realtimeSinceStartup < giveUp) yield return null;
            int bad = 0, gone = 0;
            foreach (UnityWebRequest www in asked.Values)
            {
                if (!www.isDone) { gone++; continue; }
                // Every failure is counted, but only the first is logged.
                if (www.result != UnityWebRequest.Result.Success && bad++ == 0)
                    Plugin.Log.LogWarning("[dungeon] block sounds: " + www.url + ": " + www.error);
            }
            Plugin.Log.LogInfo("[dungeon] block sounds: " + asked.Count + " files asked, " + bad + " failed, " + gone + " never answered");
            Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
            foreach (KeyValuePair<string, UnityWebRequest> kv in asked)
            {
                try
                {
                    if (kv.Value.isDone && kv.Value.result == UnityWebRequest.Result.Success)
                        clips[kv.Key] = HnrClip.Named(kv.Value);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[dungeon] block sounds: " + kv.Key + ": " + e.Message); }
                // Every request is disposed, whether or not its clip was kept.
                kv.Value.Dispose();
            }

            foreach (SoundTypeJson t in f.types)
            {
                MCSoundType st = new MCSoundType { volume = t.volume, pitch = t.pitch };
                string[][] sets = new[] { t.@break, t.hit, t.step, t.place, t.fall };
                // The index follows the order break, hit, step, place, fall. Scale and PlayType
                // use the same index.
                for (int what = 0; what < 5; what++)
                    foreach (string item in sets[what] ?? new string[0])
                    {
                        string[] p = item.Split('|');
                        AudioClip clip;
                        // Sounds whose clip did not load are left out, so a category can end up
                        // empty.
                        if (!clips.TryGetValue(p[0], out clip) || clip == null) continue;
                        st.by[what].Add(new OneSound
                        {
                            clip = clip,
                            vol = p.Length > 1 ? Num(p[1]) : 1f,
                            pitch = p.Length > 2 ? Num(p[2]) : 1f
                        });
                    }
                soundTypes[t.name] = st;
            }
            foreach (BlockSoundJson b in f.blocks)
            {
                MCSoundType st;
                if (soundTypes.TryGetValue(b.type, out st)) blockSoundType[b.id] = st;
            }
            MCSoundType metal;
            // EmeraldBlock is given the METAL type when that type exists.
            if (soundTypes.TryGetValue("METAL", out metal)) blockSoundType[EmeraldBlock] = metal;
            Plugin.Log.LogInfo("[dungeon] block sounds: " + blockSoundType.Count + " blocks, " + soundTypes.Count + " types, " + clips.Count + " files");
        }

        /// <summary>
        /// Parses with the invariant culture. Unparsable text gives 1.
        /// </summary>
        private static float Num(string s)
        {
            float x;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out x) ? x : 1f;
        }

        private MCSoundType SoundTypeOf(string id)
        {
            if (id == null) return null;
            // "bedrock_SAFETY" shares bedrock's sounds.
            if (id == "bedrock_SAFETY") id = "bedrock";
            MCSoundType st;
            return blockSoundType.TryGetValue(id, out st) ? st : null;
        }

        /// <summary>
        /// Derives base volume and pitch per category. For volume 1 and pitch 1: hit gives 0.25 and
        /// 0.5, step gives 0.15 and 1, fall gives 0.5 and 0.75, and the rest give 1 and 0.8.
        /// </summary>
        private static void Scale(MCSoundType st, int what, out float vol, out float pitch)
        {
            switch (what)
            {
                case SoundHit: vol = (st.volume + 1f) / 8f; pitch = st.pitch * 0.5f; break;
                case SoundStep: vol = st.volume * 0.15f; pitch = st.pitch; break;
                case SoundFall: vol = st.volume * 0.5f; pitch = st.pitch * 0.75f; break;
                default: vol = (st.volume + 1f) / 2f; pitch = st.pitch * 0.8f; break;
            }
        }

        /// <summary>
        /// Returns false only when the block has no sound type. An empty category still returns
        /// true, with no sound.
        /// </summary>
        private bool PlayType(string id, int what, Vector3? at, float volMul)
        {
            MCSoundType st = SoundTypeOf(id);
            if (st == null) return false;
            List<OneSound> set = st.by[what];
            if (set.Count == 0) return true;
            OneSound o = set[UnityEngine.Random.Range(0, set.Count)];
            float vol, pitch;
            Scale(st, what, out vol, out pitch);
            vol *= o.vol * volMul;
            pitch *= o.pitch;
            if (at == null) PlayLoose(o.clip, vol, pitch);
            else
            {
                // Volume falls off linearly to zero at 16 blocks, so 8 blocks away plays at half
                // volume. At 16 or more nothing plays.
                float near = Mathf.Clamp01(1f - (at.Value - pos).magnitude / 16f);
                if (near > 0f) PlayLoose(o.clip, vol * near, pitch);
            }
            return true;
        }

        /// <summary>
        /// Builds the part list. Under sets a part's parent name and returns it, so the head, body
        /// and both arms sit under upper_body, while upper_body and both legs get no parent here.
        /// </summary>
        private static List<MPart> CreakingParts()
        {
            MPart Under(MPart p, string parent) { p.parent = parent; return p; }
            List<MPart> parts = new List<MPart>();
            parts.Add(P("upper_body", -1f, 5f, 0f));
            parts.Add(Under(P("head", -3f, -11f, 0, B(0, 0, -3, -10, -3, 6, 10, 6, 0, false), B(28, 31, -3, -13, -3, 6, 3, 6, 0, false), B(12, 40, 3, -13, 0, 9, 14, 0, 0, false), B(34, 12, -12, -14, 0, 9, 14, 0, 0, false)), "upper_body"));
            parts.Add(Under(P("body", 0, -7, 1, B(0, 16, 0, -3, -3, 6, 13, 5, 0, false), B(24, 0, -6, -4, -3, 6, 7, 5, 0, false)), "upper_body"));
            parts.Add(Under(P("right_arm", -7, -9.5f, 1.5f, B(22, 13, -2, -1.5f, -1.5f, 3, 21, 3, 0, false), B(46, 0, -2, 19.5f, -1.5f, 3, 4, 3, 0, false)), "upper_body"));
            parts.Add(Under(P("left_arm", 6, -9.0f, 0.5f, B(30, 40, 0, -1f, -1.5f, 3, 16, 3, 0, false), B(52, 12, 0, -5.0f, -1.5f, 3, 4, 3, 0, false), B(52, 19, 0, 15, -1.5f, 3, 4, 3, 0, false)), "upper_body"));
            parts.Add(P("left_leg", 1.5f, 8f, 0.5f, B(42, 40, -1.5f, 0, -1.5f, 3, 16, 3, 0, false), B(45, 55, -1.5f, 15.7f, -4.5f, 5, 0, 9, 0, false)));
            parts.Add(P("right_leg", -1, 6.5f, 0.5f, B(0, 34, -3, -1.5f, -1.5f, 3, 19, 3, 0, false), B(45, 46, -5, 17.2f, -4.5f, 5, 0, 9, 0, false), B(12, 34, -3, -4.5f, -1.5f, 3, 3, 3, 0, false)));
            return parts;
        }
    }
}
