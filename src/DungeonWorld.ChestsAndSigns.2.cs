/*
 * Keeps the dungeon's block states in step with their neighbours and runs the blocks the player
 * can use. Reshape works out a cell's state again from the cells around it: fence and wall joins,
 * stair corners, chest pairing, door halves, and whether signs and plants are still held up. When
 * the state changes it calls SetState, Record and UpdateAround; when support is gone it hands the
 * cell to Collapse, which spills contents, plays break effects and can drop items. UseBlock sends
 * a press either to an inventory or sign UI or to Toggle. Chests live in the chests dictionary,
 * have a hinged Lid child and are animated by TickChests at 20 ticks a second, while sign text
 * kept in signs is drawn by ShowSign as textured quads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Returns early for a missing cell and for natural terrain other than plants and
        /// grass_block. A new state is written only when its text differs from the stored one, so
        /// the UpdateAround that follows a change stops once neighbours settle. Cases that find the
        /// block unsupported call Collapse and return without writing a state.
        /// </summary>
        private void Reshape(Vector3Int c)
        {
            Cell cl;
            if (!cells.TryGetValue(c, out cl))
            {
                return;
            }
            // Natural plants and grass_block still go on, because their state depends on the cells
            // around them (support, snow above).
            if (cl.natural && !IsPlant(cl.id) && cl.id != "grass_block")
            {
                return;
            }
            string s = cl.state;
            string k = KindOr(cl.id);
            switch (k)
            {
                case "fence":
                    s = FenceState(c, cl.id);
                    break;
                case "wall":
                    s = WallState(c);
                    break;
                case "stairs":
                    {
                        // Facing and half are kept as they are; only the shape is worked out
                        // again, and the state is rebuilt in a fixed key order.
                        string f = Prop(cl.state, "facing");
                        string h = Prop(cl.state, "half");
                        s = "facing=" + f + ",half=" + h + ",shape=" + StairsShape(c, f, h);
                        break;
                    }
                case "chest":
                    s = ChestShape(c, cl.state);
                    break;
                case "door":
                    {
                        // lo is true for the lower half; its partner is the cell above it, while
                        // an upper half's partner is the cell below.
                        bool lo = Prop(cl.state, "half") == "lower";
                        Cell p = CellAt(c + (lo ? Vector3Int.up : Vector3Int.down));
                        // Collapses when the partner is missing, has another id or claims the same
                        // half, or when a lower half has nothing with a sturdy top beneath it.
                        if (p == null || p.id != cl.id
                            || Prop(p.state, "half") == Prop(cl.state, "half")
                            || (lo && !SturdyTop(c + Vector3Int.down)))
                        {
                            // One half goes, whichever one is still there.
                            Collapse(c, lo);
                            return;
                        }
                        // The upper half takes the lower half's state with only half changed, so
                        // properties such as open and facing follow the lower half.
                        if (!lo)
                        {
                            s = With(p.state, "half", "upper");
                        }
                        break;
                    }
                case "sign":
                    if (!HoldsSign(c + Vector3Int.down))
                    {
                        Collapse(c, true);
                        return;
                    }
                    break;
                case "wall_sign":
                    // A wall sign depends on the block behind it, one step opposite to its facing.
                    if (!HoldsSign(c + Toward(Opposite(Prop(cl.state, "facing")))))
                    {
                        Collapse(c, true);
                        return;
                    }
                    break;
                case "grass_block":
                    // snowy follows whether the cell directly above holds snow.
                    s = With(cl.state, "snowy", B(IdAt(c + Vector3Int.up, "snow")));
                    break;
                case "plant":
                    if (cl.id == "vine")
                    {
                        // VineHeld gives the new state, or null when nothing holds the vine, and
                        // then the vine goes with no drop.
                        s = VineHeld(c, cl.state);
                        if (s == null)
                        {
                            Collapse(c, false);
                            return;
                        }
                    }
                    else if (IsDouble(cl.id))
                    {
                        // A missing half property counts as lower here, since only "upper" makes
                        // lo false.
                        bool lo = Prop(cl.state, "half") != "upper";
                        Cell p = CellAt(c + (lo ? Vector3Int.up : Vector3Int.down));
                        bool intact = p != null && p.id == cl.id
                            && Prop(p.state, "half") != Prop(cl.state, "half");
                        // Example: an intact lower half whose ground fails collapses with a drop.
                        // The upper half, when reshaped later, finds its partner gone and
                        // collapses with none; a broken pair drops nothing.
                        if (!intact || (lo && !PlantSurvives(c, cl.id, cl.state)))
                        {
                            Collapse(c, lo && intact);
                            return;
                        }
                    }
                    else
                    {
                        if (!PlantSurvives(c, cl.id, cl.state))
                        {
                            Collapse(c, true);
                            return;
                        }
                        if (cl.id == "pale_hanging_moss")
                        {
                            // tip is true when the cell below is not the same moss, so only the
                            // lowest moss of a hanging run gets it.
                            s = With(cl.state, "tip", B(!IdAt(c + Vector3Int.down, cl.id)));
                        }
                    }
                    break;
            }
            if (s == cl.state)
            {
                return;
            }
            SetState(c, s);
            Record(c);
            UpdateAround(c);
        }

        /// <summary>
        /// Runs the break sequence for a cell: spills furnace or chest contents, calls Unraise,
        /// remeshes natural terrain, plays dust and sound, adds drops if asked, then Records, Wakes
        /// and updates the cells around it. drop is false where the other half or a lost support
        /// must give nothing.
        /// </summary>
        private void Collapse(Vector3Int c, bool drop)
        {
            Cell cl;
            if (!cells.TryGetValue(c, out cl))
            {
                return;
            }
            // Spill goes first, while the furnace and chest entries can still be found at c.
            Spill(c);
            Unraise(c);
            if (cl.natural)
            {
                RemeshAround(c);
            }
            BreakDust(c, cl.id);
            BlockSound(cl.id, 0);
            if (drop)
            {
                // Drops come from the id and state captured in cl before the break steps ran.
                foreach (Item it in Drops(cl.id, cl.state))
                {
                    Pop(it, c);
                }
            }
            Record(c);
            Wake(c);
            UpdateAround(c);
        }

        // What was on a block drops out with it.
        private void Spill(Vector3Int c)
        {
            DungeonFurnace f;
            // Setting removed also matters for chests: TickChests closes the inventory UI when any
            // open chest is marked removed.
            if (furnaces.TryGetValue(c, out f))
            {
                f.removed = true;
                // Items are popped from a copy of Contents rather than from the live collection.
                foreach (Item it in new List<Item>(f.Contents()))
                {
                    Pop(it, c);
                }
            }
            DungeonChest n;
            if (chests.TryGetValue(c, out n))
            {
                n.removed = true;
                foreach (Item it in new List<Item>(n.Contents()))
                {
                    Pop(it, c);
                }
                // The chest's slots are emptied after popping, so the items are not held both in
                // the world and in the chest.
                foreach (List<Item> slot in n.slots)
                {
                    slot.Clear();
                }
            }
        }

        private string FenceState(Vector3Int c, string id)
        {
            // All four sides are always written, in the fixed order east, north, south, west.
            return "east=" + B(FenceJoins(c, "east", id))
                + ",north=" + B(FenceJoins(c, "north", id))
                + ",south=" + B(FenceJoins(c, "south", id))
                + ",west=" + B(FenceJoins(c, "west", id));
        }

        /// <summary>
        /// An empty neighbour never joins. Wooden fences (WoodOf not null) join any wooden fence,
        /// and other fences only join the same id. A gate joins only when the axis of its facing
        /// equals the axis of Clockwise(dir). Any other block joins when it is full and not leaves.
        /// </summary>
        private bool FenceJoins(Vector3Int c, string dir, string id)
        {
            Cell o;
            if (!cells.TryGetValue(c + Toward(dir), out o))
            {
                return false;
            }
            if (IsFence(o.id))
            {
                return (WoodOf(o.id) != null) == (WoodOf(id) != null)
                    && (WoodOf(id) != null || o.id == id);
            }
            if (IsGate(o.id))
            {
                return AxisOf(Prop(o.state, "facing")) == AxisOf(Clockwise(dir));
            }
            return Full(o) && !o.id.EndsWith("_leaves", StringComparison.Ordinal);
        }

        private string WallState(Vector3Int c)
        {
            // All four sides are found first because WallPost needs them all to decide on the
            // post.
            string n = WallSide(c, "north");
            string e = WallSide(c, "east");
            string s = WallSide(c, "south");
            string w = WallSide(c, "west");
            return "east=" + e + ",north=" + n + ",south=" + s + ",up="
                + B(WallPost(c, n, e, s, w)) + ",west=" + w;
        }

        /// <summary>
        /// Gives only "low" or "none": low for another wall, for a gate lying along the right axis,
        /// and for full blocks that are not leaves.
        /// </summary>
        private string WallSide(Vector3Int c, string dir)
        {
            Cell o;
            if (!cells.TryGetValue(c + Toward(dir), out o))
            {
                return "none";
            }
            if (IsWall(o.id))
            {
                return "low";
            }
            if (IsGate(o.id))
            {
                return AxisOf(Prop(o.state, "facing")) == AxisOf(Clockwise(dir)) ? "low" : "none";
            }
            return Full(o) && !IsLeaves(o.id) ? "low" : "none";
        }

        /// <summary>
        /// A post stands when the wall above has one, when there are no sides, or when a side has
        /// no opposite partner. Example: north low and south none gives a post, while north and
        /// south low with east and west none is a straight run that has no post unless something
        /// above needs it.
        /// </summary>
        private bool WallPost(Vector3Int c, string n, string e, string s, string w)
        {
            Cell up = CellAt(c + Vector3Int.up);
            if (up != null && IsWall(up.id) && Prop(up.state, "up") == "true")
            {
                return true;
            }
            bool no = n == "none", so = s == "none", ea = e == "none", we = w == "none";
            if ((no && so && ea && we) || (no != so) || (we != ea))
            {
                return true;
            }
            if (up == null)
            {
                return false;
            }
            // A torch or any sign on top always forces a post.
            if (up.id == "torch" || IsSign(up.id))
            {
                return true;
            }
            foreach (Aabb box in CollisionOf(up))
            {
                Aabb l = box;
                // Any collision box of the block above that starts at its bottom and covers the
                // middle two sixteenths in both x and z needs the post to rest on.
                if (l.min.y <= 0.001f && l.min.x <= 0.4375f && l.max.x >= 0.5625f
                    && l.min.z <= 0.4375f && l.max.z >= 0.5625f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A stair of the same half ahead of this one (in its facing direction) and turned across
        /// it gives an outer corner. One behind it, turned across, gives an inner corner. The outer
        /// test comes first, so it wins when both apply.
        /// </summary>
        private string StairsShape(Vector3Int c, string f, string half)
        {
            Cell ahead = CellAt(c + Toward(f));
            if (ahead != null && IsStairs(ahead.id) && Prop(ahead.state, "half") == half)
            {
                string o = Prop(ahead.state, "facing");
                if (AxisOf(o) != AxisOf(f) && TakesShape(c, f, half, Opposite(o)))
                {
                    return o == CounterClockwise(f) ? "outer_left" : "outer_right";
                }
            }
            Cell behind = CellAt(c + Toward(Opposite(f)));
            if (behind != null && IsStairs(behind.id) && Prop(behind.state, "half") == half)
            {
                string o = Prop(behind.state, "facing");
                if (AxisOf(o) != AxisOf(f) && TakesShape(c, f, half, o))
                {
                    return o == CounterClockwise(f) ? "inner_left" : "inner_right";
                }
            }
            return "straight";
        }

        /// <summary>
        /// True unless the neighbour in dir is a stair with this stair's own facing and half; a run
        /// that carries on straight on that side keeps this stair straight.
        /// </summary>
        private bool TakesShape(Vector3Int c, string f, string half, string dir)
        {
            Cell o = CellAt(c + Toward(dir));
            return o == null || !IsStairs(o.id) || Prop(o.state, "facing") != f
                || Prop(o.state, "half") != half;
        }

        private string ChestShape(Vector3Int c, string state)
        {
            // For each side, a single chest pairs with a neighbouring half chest that has the same
            // facing and whose partner side points back here. Example: a neighbour of type "left"
            // makes this one "right".
            foreach (string dir in Sides)
            {
                Cell o = CellAt(c + Toward(dir));
                if (o != null && o.id == "chest")
                {
                    string oType = Prop(o.state, "type");
                    if (Prop(state, "type") == "single" && oType != "single"
                        && Prop(state, "facing") == Prop(o.state, "facing")
                        && ChestPartnerSide(o.state) == Opposite(dir))
                    {
                        state = With(state, "type", oType == "left" ? "right" : "left");
                    }
                }
                else if (ChestPartnerSide(state) == dir)
                {
                    // A chest that is gone takes its partnership with it.
                    state = With(state, "type", "single");
                }
            }
            return state;
        }

        /// <summary>
        /// For tables, furnaces, chests and signs, press false only reports whether the block can
        /// be used. The door, trapdoor and fence gate case acts either way; a false return means
        /// the block takes no use.
        /// </summary>
        private bool UseBlock(Vector3Int c, Cell cl, bool press)
        {
            switch (KindOr(cl.id))
            {
                case "crafting_table":
                    {
                        if (press)
                        {
                            Acted();
                            // The delegate is polled as a keep-open test: the UI stays while still
                            // inside and the cell still holds a crafting table.
                            MinerInvUI.OpenCrafting(delegate
                            {
                                Cell q;
                                return inside && cells.TryGetValue(c, out q)
                                    && q.id == "crafting_table";
                            });
                        }
                        return true;
                    }
                case "stonecutter":
                    {
                        if (press)
                        {
                            Acted();
                            MinerInvUI.OpenStonecutter(delegate
                            {
                                Cell q;
                                return inside && cells.TryGetValue(c, out q)
                                    && q.id == "stonecutter";
                            });
                        }
                        return true;
                    }
                case "furnace":
                case "blast_furnace":
                    {
                        DungeonFurnace f;
                        if (!furnaces.TryGetValue(c, out f))
                        {
                            // A furnace block with no DungeonFurnace registered at its cell is not
                            // usable.
                            return false;
                        }
                        if (press)
                        {
                            Acted();
                            MinerInvUI.OpenFurnace(f);
                        }
                        return true;
                    }
                case "chest":
                    if (press)
                    {
                        Acted();
                        UseChest(c, cl);
                        AngerPiglins((Vector3)c + Vector3.one * 0.5f);
                    }
                    return true;
                case "sign":
                case "wall_sign":
                    if (press)
                    {
                        Acted();
                        EditSign(c, FacingFront(c, cl));
                    }
                    return true;
                case "door":
                case "trapdoor":
                case "fence_gate":
                    Acted();
                    Toggle(c, cl);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Marks the click as taken and zeroes attackTime.
        /// </summary>
        private void Acted()
        {
            clickTaken = true;
            attackTime = 0f;
        }

        private void Toggle(Vector3Int c, Cell cl)
        {
            // open is the reverse of the current state; a missing open property counts as closed,
            // so the block opens.
            bool open = Prop(cl.state, "open") != "true";
            Vector3 at = c + Vector3.one * 0.5f;
            switch (KindOr(cl.id))
            {
                case "door":
                    {
                        // Work starts from the lower half whichever half was hit, and each of the
                        // two cells is set only if it still holds the same door id.
                        Vector3Int hit = Prop(cl.state, "half") == "upper" ? c + Vector3Int.down : c;
                        foreach (Vector3Int v in new[] { hit, hit + Vector3Int.up })
                        {
                            if (!IdAt(v, cl.id))
                            {
                                continue;
                            }
                            SetState(v, With(cells[v].state, "open", B(open)));
                            Record(v);
                            UpdateAround(v);
                        }
                        // The sound plays once, at the clicked cell, for both halves.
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
                        // Swings away from where the gate is being
                        // pushed: the way the Miner is facing if that
                        // is the way in.
                        string state = With(cl.state, "open", B(open));
                        string look = LookDir();
                        if (open && Prop(state, "facing") == Opposite(look))
                        {
                            state = With(state, "facing", look);
                        }
                        SetState(c, state);
                        Record(c);
                        UpdateAround(c);
                        PlayAt(open ? gateOpen : gateClose, at, 1f, Pitch());
                        break;
                    }
            }
            // Every branch saves once at the end.
            SaveChanges();
        }

        private void LoadChest(string line, bool island)
        {
            // A saved chest is kept only if it parsed, its cell still holds a chest and its island
            // flag matches this load pass.
            DungeonChest c = DungeonChest.Load(line);
            if (c != null && IdAt(c.cell, "chest") && OnIsland(c.cell) == island)
            {
                Adopt(c);
            }
        }

        // Chests with nothing saved for them, born empty.
        private void MakeChests(bool island)
        {
            // Chest cells with no DungeonChest are collected first and adopted afterwards in a
            // second loop.
            List<Vector3Int> made = new List<Vector3Int>();
            foreach (KeyValuePair<Vector3Int, Cell> e in cells)
            {
                if (e.Value.id == "chest" && !chests.ContainsKey(e.Key) && OnIsland(e.Key) == island)
                {
                    made.Add(e.Key);
                }
            }
            foreach (Vector3Int c in made)
            {
                DungeonChest ch = new DungeonChest();
                ch.cell = c;
                Adopt(ch);
            }
        }

        /// <summary>
        /// Adopt replaces any chest entry already at the cell. changed schedules a save for the
        /// chest's island, and shut clears shouldBeOpen and plays the close sound. The lid is
        /// hinged here only if the block object already has a Lid child; DressChest hinges it when
        /// it builds one.
        /// </summary>
        private void Adopt(DungeonChest ch)
        {
            ch.onIsland = OnIsland(ch.cell);
            ch.changed = delegate { KeepSoon(ch.onIsland); };
            ch.shut = delegate { ch.shouldBeOpen = false; ChestSound(ch, chestClose); };
            chests[ch.cell] = ch;
            Cell cl;
            if (cells.TryGetValue(ch.cell, out cl) && cl.go != null)
            {
                Transform t = cl.go.transform.Find("Lid");
                if (t != null)
                {
                    Hinge(ch, t, cl.state);
                }
            }
        }

        // The other half of a chest: beside, one way or the other, both
        // pointing the same way.
        private DungeonChest Partner(Vector3Int c, Cell cl)
        {
            // A chest whose state gives no partner side stands alone.
            string side = ChestPartnerSide(cl.state);
            if (side == null)
            {
                return null;
            }
            Vector3Int pc = c + Toward(side);
            Cell p;
            DungeonChest par;
            // The partner also needs the matching facing, a partner side that points back here,
            // and a registered DungeonChest.
            return cells.TryGetValue(pc, out p) && p.id == "chest"
                && Prop(p.state, "facing") == Prop(cl.state, "facing")
                && ChestPartnerSide(p.state) == Opposite(side)
                && chests.TryGetValue(pc, out par) ? par : null;
        }

        private void UseChest(Vector3Int c, Cell cl)
        {
            DungeonChest ch;
            if (!chests.TryGetValue(c, out ch))
            {
                return;
            }
            DungeonChest pair = Partner(c, cl);
            // Solid cell above -- either half's, for a double.
            if (FullAt(c + Vector3Int.up) || (pair != null && FullAt(pair.cell + Vector3Int.up)))
            {
                return;
            }
            // A chest of type "right" goes first with its partner after; otherwise the partner
            // goes first, so both orders are built from the state type.
            DungeonChest[] both = pair == null ? new[] { ch }
                : Prop(cl.state, "type") == "right" ? new[] { ch, pair } : new[] { pair, ch };
            if (!MinerInvUI.OpenChest(both))
            {
                return;
            }
            // Both halves play the open sound, but ChestSound stays silent for the left half, so a
            // double chest sounds once.
            foreach (DungeonChest r in both)
            {
                r.shouldBeOpen = true;
                ChestSound(r, chestOpen);
            }
        }

        private void ChestSound(DungeonChest ch, List<AudioClip> set)
        {
            Cell cl;
            if (!cells.TryGetValue(ch.cell, out cl))
            {
                return;
            }
            string type = Prop(cl.state, "type");
            if (type == "left") // the right half's sound stands for both
            {
                return;
            }
            Vector3 at = ch.cell + Vector3.one * 0.5f;
            if (type == "right")
            {
                // The right half's sound moves half a block toward its partner, to the middle of
                // the pair.
                at += (Vector3)Toward(ChestPartnerSide(cl.state)) * 0.5f;
            }
            PlayAt(set, at, 0.5f, Pitch());
        }

        /// <summary>
        /// Does nothing without a block object or the chest_bottom and chest_lid definitions.
        /// Otherwise it swaps the body mesh to the bottom, reuses or builds an unshadowed Lid child
        /// with the lid mesh, and hinges it if the chest is registered.
        /// </summary>
        private void DressChest(Vector3Int c, Cell cl)
        {
            MCBlockDef bottom, lid;
            if (cl.go == null || !MCData.AllBlocks.TryGetValue("chest_bottom", out bottom)
                || !MCData.AllBlocks.TryGetValue("chest_lid", out lid))
            {
                return;
            }
            MeshFilter mf = cl.go.GetComponent<MeshFilter>();
            if (mf != null)
            {
                mf.sharedMesh = MCWorld.MeshFor(bottom, cl.state, 0);
            }
            Transform l = cl.go.transform.Find("Lid");
            if (l == null)
            {
                GameObject go = new GameObject("Lid");
                go.layer = layer;
                go.transform.SetParent(cl.go.transform, false);
                go.AddComponent<MeshFilter>();
                Renderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = Mat(MCData.Atlas);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                l = go.transform;
            }
            l.GetComponent<MeshFilter>().sharedMesh = MCWorld.MeshFor(lid, cl.state, 0);
            DungeonChest ch;
            if (chests.TryGetValue(c, out ch))
            {
                Hinge(ch, l, cl.state);
            }
        }

        private static void Hinge(DungeonChest ch, Transform lid, string state)
        {
            // The hinge sits at height 9/16, 7/16 back from the centre against the front. Example:
            // if FrontOf gives (0,0,1), the hinge is (0.5, 0.5625, 0.0625) and the axis is
            // (-1,0,0).
            Vector3 front = FrontOf(Prop(state, "facing"));
            ch.lid = lid;
            ch.hinge = new Vector3(0.5f, 0.5f + 1f / 16f, 0.5f) - front * (7f / 16f);
            ch.hingeAxis = Vector3.Cross(front, Vector3.up);
            // Setting posed to -1 makes sure TickChests poses the lid on its next pass whenever
            // the eased openness lies in 0..1.
            ch.posed = -1f;
        }

        private void TickChests(float dt)
        {
            if (chests.Count == 0)
            {
                return;
            }
            // The clock runs at 20 ticks a second, and every whole tick steps each chest's TickLid
            // once. The fraction left over blends oOpenness into openness for smooth motion
            // between ticks.
            lidClock += dt * 20f;
            while (lidClock >= 1f)
            {
                lidClock -= 1f;
                foreach (DungeonChest ch in chests.Values)
                {
                    ch.TickLid();
                }
            }
            foreach (DungeonChest ch in chests.Values)
            {
                if (ch.lid == null)
                {
                    continue;
                }
                float open = Mathf.Lerp(ch.oOpenness, ch.openness, lidClock);
                // Eases as 1 - (1 - t)^3, so the lid moves fastest at the start. Example: t = 0.5
                // gives 0.875.
                open = 1f - open;
                open = 1f - open * open * open;
                if (open == ch.posed)
                {
                    continue;
                }
                ch.posed = open;
                Quaternion rot = Quaternion.AngleAxis(open * 90f, ch.hingeAxis);
                ch.lid.localRotation = rot;
                // Moving the lid by hinge minus rot times hinge makes it turn about the hinge
                // point rather than its own origin.
                ch.lid.localPosition = ch.hinge - rot * ch.hinge;
            }
            if (OpenChests != null)
            {
                // The inventory closes as soon as any open chest is removed or more than 8.5
                // blocks from the eye.
                foreach (DungeonChest ch in OpenChests)
                {
                    if (!ch.removed && ((Vector3)ch.cell + Vector3.one * 0.5f - Eye).magnitude <= 8.5f)
                    {
                        continue;
                    }
                    MinerInvUI.Hide();
                    return;
                }
            }
        }

        private void LoadSign(string line, bool island)
        {
            Vector3Int c;
            SignText s = SignText.Load(line, out c);
            Cell cl;
            // A sign is kept only if it parsed, its cell holds a sign and its island flag matches
            // this pass.
            if (s == null || !cells.TryGetValue(c, out cl) || !IsSign(cl.id) || OnIsland(c) != island)
            {
                return;
            }
            signs[c] = s;
            ShowSign(c);
        }

        private bool FacingFront(Vector3Int c, Cell cl)
        {
            float a;
            if (IsWallSign(cl.id))
            {
                a = YRotOf(Prop(cl.state, "facing"));
            }
            else
            {
                int r;
                // A standing sign's rotation counts sixteenths of a turn, so 4 gives 90 degrees;
                // text that does not parse counts as 0.
                a = (int.TryParse(Prop(cl.state, "rotation"), out r) ? r : 0) * 22.5f;
            }
            Aabb[] o = OutlineOf(cl);
            // The first outline box's centre gives the sign's middle; without an outline the block
            // centre is used.
            Vector3 center = c + (o.Length == 0 ? Vector3.one * 0.5f : (o[0].min + o[0].max) * 0.5f);
            float dx = pos.x - center.x;
            // Example: a player straight along +z from the centre gives atan2(-dz, 0) = -90 and
            // then -180, which counts as the front when a is 180.
            float blockAngle = Mathf.Atan2(-(pos.z - center.z), dx) * Mathf.Rad2Deg - 90f;
            return Mathf.Abs(Mathf.DeltaAngle(a, blockAngle)) <= 90f;
        }

        private void EditSign(Vector3Int c, bool front)
        {
            SignText cur;
            signs.TryGetValue(c, out cur);
            // The stored lines are cloned, so what the UI edits is not the saved array itself.
            string[] start = cur == null ? new[] { "", "", "", "" }
                : (string[])(front ? cur.front : cur.back).Clone();
            Cell cl = CellAt(c);
            bool wall = cl != null && IsWallSign(cl.id);
            SignEditUI.Show(start, wall,
                () => inside && cells.TryGetValue(c, out Cell q) && IsSign(q.id)
                    && ((Vector3)c + Vector3.one * 0.5f - Eye).magnitude <= 8.5f,
                text =>
                {
                    // The sign is checked again at submit time, since it may have been broken
                    // while the UI was open.
                    if (!cells.TryGetValue(c, out Cell q) || !IsSign(q.id))
                    {
                        return;
                    }
                    SignText s;
                    if (!signs.TryGetValue(c, out s))
                    {
                        s = new SignText();
                    }
                    Array.Copy(text, front ? s.front : s.back, 4);
                    // A sign left with no text on either side is freed and dropped from signs, so
                    // nothing is saved for it.
                    if (s.Empty)
                    {
                        s.Free();
                        signs.Remove(c);
                    }
                    else
                    {
                        signs[c] = s;
                    }
                    ShowSign(c);
                    KeepSoon(OnIsland(c));
                },
                WoodOf(cl != null ? cl.id : null) ?? "oak");
        }

        private void ShowSign(Vector3Int c)
        {
            // Each side's old texture is destroyed before a new one is made; a side with no lines,
            // or only empty ones, loses its child object.
            if (!cells.TryGetValue(c, out Cell cl) || cl.go == null || !IsSign(cl.id))
            {
                return;
            }
            SignText s;
            signs.TryGetValue(c, out s);
            bool wall = IsWallSign(cl.id);
            float rot;
            if (wall)
            {
                rot = YRotOf(Prop(cl.state, "facing"));
            }
            else
            {
                int r;
                rot = (int.TryParse(Prop(cl.state, "rotation"), out r) ? r : 0) * 22.5f; // sixteenths
            }
            // These are block-space offsets for the text: height zy, front depth zf, and zw, the
            // plane that the back side is mirrored across.
            float zy = wall ? 0.541875f : 0.833125f;
            float zw = wall ? 0.9583125f : 0.5f;
            float zf = wall ? 0.9116875f : 0.45331252f;
            Vector3 origin = new Vector3(0.5f, 0f, 0.5f);
            Quaternion turn = Quaternion.AngleAxis(rot, Vector3.up);
            for (int side = 0; side < 2; side++)
            {
                string name = side == 0 ? "Front" : "Back";
                Transform t = cl.go.transform.Find(name);
                string[] lines = s == null ? null : (side == 0 ? s.front : s.back);
                if (s != null && s.tex[side] != null)
                {
                    Destroy(s.tex[side]);
                    s.tex[side] = null;
                }
                if (lines == null || Array.TrueForAll(lines, string.IsNullOrEmpty))
                {
                    if (t != null)
                    {
                        Destroy(t.gameObject);
                    }
                    continue;
                }
                if (t == null)
                {
                    GameObject go = new GameObject(name);
                    go.layer = layer;
                    go.transform.SetParent(cl.go.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = SignQuad();
                    Renderer r = go.AddComponent<MeshRenderer>();
                    // One material is made once and shared by all signs; each renderer gets its
                    // texture through a property block instead.
                    if (signTextMat == null)
                    {
                        signTextMat = new Material(Shader.Find("Sprites/Default")) { name = "hnr_dungeon_sign_text" };
                    }
                    r.sharedMaterial = signTextMat;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    t = go.transform;
                }
                s.tex[side] = SignTexture(lines);
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                mpb.SetTexture("_MainTex", s.tex[side]);
                t.GetComponent<MeshRenderer>().SetPropertyBlock(mpb);
                // The back side sits at 2*zw - zf. Example: a standing sign gives 1 - 0.45331252 =
                // 0.54668748, and the pair is then turned about the block centre.
                Vector3 p = new Vector3(0.5f, zy, side == 0 ? zf : 2f * zw - zf);
                t.localPosition = origin + turn * (p - origin);
                t.localRotation = side == 0 ? turn : turn * Quaternion.AngleAxis(180f, Vector3.up);
            }
        }

        /// <summary>
        /// Builds the unit-wide, half-tall quad once and caches it in signQuad for every sign to
        /// share.
        /// </summary>
        private static Mesh SignQuad()
        {
            if (signQuad != null)
            {
                return signQuad;
            }
            signQuad = new Mesh { name = "hnr_dungeon_sign_text" };
            signQuad.SetVertices(new List<Vector3>
            {
                new Vector3(-0.5f, -0.25f, 0f), new Vector3(0.5f, -0.25f, 0f),
                new Vector3(0.5f, 0.25f, 0f), new Vector3(-0.5f, 0.25f, 0f),
            });
            signQuad.SetUVs(0, new List<Vector2>
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
            });
            signQuad.SetColors(new List<Color> { Color.white, Color.white, Color.white, Color.white });
            signQuad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            signQuad.RecalculateBounds();
            return signQuad;
        }

        private static Texture2D SignTexture(string[] lines)
        {
            // Up to four lines are painted on a 96 by 48 buffer, each centred at x = 48 - width/2,
            // on rows 4, 14, 24 and 34.
            Color32[] buf = new Color32[96 * 48];
            for (int i = 0; i < 4 && i < lines.Length; i++)
            {
                if (!string.IsNullOrEmpty(lines[i]))
                {
                    MCFont.Paint(buf, 96, 48, lines[i], 48 - MCFont.Width(lines[i]) / 2,
                        24 + i * 10 - 20, new Color32(0, 0, 0, 255));
                }
            }
            Color32[] px = new Color32[96 * 48];
            // Rows are reversed because Texture2D stores its bottom row first, so buf's row 0 ends
            // up as the top of the texture.
            for (int r = 0; r < 48; r++)
            {
                Array.Copy(buf, r * 96, px, (47 - r) * 96, 96);
            }
            Texture2D t = new Texture2D(96, 48, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "hnr_dungeon_sign_text";
            t.SetPixels32(px);
            // Apply with makeNoLongerReadable true drops the CPU copy of the pixels once they are
            // uploaded.
            t.Apply(false, true);
            return t;
        }

        private static float Num(string s)
        {
            float v;
            // Uses the invariant culture, so "0.5" reads the same on every locale; text that
            // cannot be read gives 1.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 1f;
        }

        private MCSoundType SoundTypeOf(string id)
        {
            MCSoundType st;
            if (id == null)
            {
                return null;
            }
            // Safety uses Bedrock's sound type; a null or unknown id gives null.
            if (id == Safety)
            {
                id = Bedrock;
            }
            return blockSoundType.TryGetValue(id, out st) ? st : null;
        }

        /// <summary>
        /// Example: volume 1 and pitch 1 give volume 1 and pitch 0.8 by default, volume 0.25 and
        /// pitch 0.5 for case 1, and volume 0.15 and pitch 1 for case 2.
        /// </summary>
        private static void Scale(MCSoundType st, int what, out float vol, out float pitch)
        {
            switch (what)
            {
                case 1:
                    vol = (st.volume + 1f) / 8f;
                    pitch = st.pitch * 0.5f;
                    break;
                case 2:
                    vol = st.volume * 0.15f;
                    pitch = st.pitch;
                    break;
                case 4:
                    vol = st.volume * 0.5f;
                    pitch = st.pitch * 0.75f;
                    break;
                default:
                    vol = (st.volume + 1f) / 2f;
                    pitch = st.pitch * 0.8f;
                    break;
            }
        }

        /// <summary>
        /// Returns false only when the id has no sound type; an empty clip list, or a spot out of
        /// range, still counts as handled with nothing played.
        /// </summary>
        private bool PlayType(string id, int what, Vector3? at, float volMul)
        {
            MCSoundType st = SoundTypeOf(id);
            if (st == null)
            {
                return false;
            }
            List<OneSound> list = st.by[what];
            if (list.Count == 0)
            {
                return true;
            }
            OneSound s = list[UnityEngine.Random.Range(0, list.Count)];
            float v, f;
            Scale(st, what, out v, out f);
            v *= s.vol * volMul;
            f *= s.pitch;
            if (!at.HasValue)
            {
                PlayLoose(s.clip, v, f);
            }
            else
            {
                // Gain falls off straight to zero at 16 blocks from pos. Example: 4 blocks away
                // gives 0.75.
                float g = Mathf.Clamp01(1f - (at.Value - pos).magnitude / 16f);
                if (g > 0f)
                {
                    PlayLoose(s.clip, v * g, f);
                }
            }
            return true;
        }
    }
}
