using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The Minecraft block look and rules of the dungeon: placing blocks, shaping stairs, fences,
    /// walls, doors, chests, signs and plants by what stands beside them, and the blocks' sounds.
    /// </summary>
    public partial class DungeonWorld : MonoBehaviour
    {
        // ============================================================ the Archie cast

        private void Hum(bool on)
        {
            AudioSource a = ArchieSrc(ref aHum, "HNR_DWriteHum");
            // With the hum off, or no loop clip to play, the source is only stopped.
            if (!on || ArchieWrite.SndLoop.Length == 0)
            {
                a.Stop();
                return;
            }
            a.clip = ArchieWrite.SndLoop[0];
            a.loop = true;
            a.volume = 0.1f;
            a.pitch = 0.6f;
            // A failed Play logs a warning instead of throwing out of the caller.
            try { a.Play(); } catch (Exception e) { Plugin.Log.LogWarning("[dungeon] write hum: " + e.Message); }
        }

        // the hum swells in volume and pitch with c
        private void HumAt(float c)
        {
            if (aHum == null || !aHum.isPlaying)
            {
                return;
            }
            // At c = 1 the pitch is 1.35 and the volume 0.1 + 0.4; at c = 0 both are back at
            // their base.
            aHum.volume = 0.1f + 0.4f * c;
            aHum.pitch = 0.6f + 0.75f * c;
        }

        private void ArchieOut()
        {
            // Any cast is ended before its pose and state are reset below.
            if (casting != StaffCast.None)
            {
                CastEnd(false);
            }
            Hum(false);
            staffSpin = orbFlare = chLift = dipY = dipV = writePump = writePumpV = offW = 0f;
            chArm = armShown = HoldArm;
            chYaw = HoldYaw;
            chRoll = HoldOut;
            gesture = DungeonWorld.StaffGesture.None;
            castPh = 0;
            staffFresh = true;
            pullTarget = pullLocked = null;
            ArchieSpells.DungeonBusy = false;
            DropStaff();
            // The loop walks a copy, so RemoveHex can change hexes while it runs.
            foreach (Hexling z in hexes.ToArray())
            {
                RemoveHex(z);
            }
            hexes.Clear();
            foreach (Wisp w in wisps)
            {
                if (w.t != null)
                {
                    UnityEngine.Object.Destroy(w.t.gameObject);
                }
            }
            wisps.Clear();
            if (souls.Count > 0)
            {
                // Each soul gives back one mana, before its object is destroyed.
                ArchieMana.Set(ArchieMana.Value + souls.Count); // what the room gave back is the player's again
            }
            foreach (SoulW s in souls)
            {
                if (s.t != null)
                {
                    UnityEngine.Object.Destroy(s.t.gameObject);
                }
            }
            souls.Clear();
            foreach (Writing b in writings)
            {
                BookDone(b, true);
            }
            writings.Clear();
            foreach (Pulled p in pulled)
            {
                Loose z = p.l; // a pulled loose thing is shown again where it was pulled to
                if (z.t != null)
                {
                    z.t.gameObject.SetActive(true);
                    z.t.localScale = Vector3.one;
                }
                // The thing is set 0.25 below the pull target, with last set alike so it carries
                // no motion.
                z.p = z.last = p.to - Vector3.up * 0.25f;
                z.held = false;
            }
            pulled.Clear();
        }

        // ============================================================ the block's own voice

        private IEnumerator LoadBlockSounds()
        {
            foreach ((string file, int alts, List<AudioClip> to) in new (string, int, List<AudioClip>)[]
            {
                ("wooden_door_open", 2, doorOpen), ("wooden_door_close", 3, doorClose),
                ("wooden_trapdoor_open", 5, trapOpen), ("wooden_trapdoor_close", 3, trapClose),
                ("fence_gate_open", 2, gateOpen), ("fence_gate_close", 2, gateClose),
                ("chest_close", 3, chestClose),
            })
            {
                // Alternatives are numbered from 1, so chest_close1 to chest_close3. A clip that
                // fails to load is skipped, so a set may hold fewer than alts, and PlayAt plays
                // nothing from an empty set.
                for (int i = 1; i <= alts; i++)
                {
                    // Each clip finishes loading before the next starts.
                    yield return ClipAt(MCData.SoundPath(file + i), (AudioClip c) =>
                    {
                        if (c != null)
                        {
                            to.Add(c);
                        }
                    }, false);
                }
            }
            yield return ClipAt(MCData.SoundPath("chest_open"), (AudioClip c) =>
            {
                if (c != null)
                {
                    chestOpen.Add(c);
                }
            }, false); // one file, no alts
        }

        // played at the thing's place, as loud as it is near the player
        private void PlayAt(List<AudioClip> set, Vector3 at, float vol, float pitch)
        {
            if (set.Count == 0)
            {
                return;
            }
            // The volume falls off linearly: halfway to 16 plays at half volume, and at
            // 16 or beyond nothing plays.
            float near = Mathf.Clamp01(1f - (at - pos).magnitude / 16f);
            if (near > 0f)
            {
                PlayLoose(set[UnityEngine.Random.Range(0, set.Count)], vol * near, pitch);
            }
        }

        private static float Pitch() { return UnityEngine.Random.value * 0.1f + 0.9f; }

        private static bool IsSign(string id) { return id != null && id.EndsWith("_sign", StringComparison.Ordinal); }

        private static string B(bool b) { return b ? "true" : "false"; }

        /// <summary>
        /// Any other value, null included, gives "y".
        /// </summary>
        private static string AxisOf(string f)
        {
            // the blocks' axis for a state facing: a gate, a wall, a fence joint
            return f == "east" || f == "west" ? "x" : f == "north" || f == "south" ? "z" : "y";
        }

        private static string With(string state, string name, string value)
        {
            // Only keys already present are replaced; an absent key leaves the state unchanged.
            // With("facing=north,open=false", "open", "true") gives "facing=north,open=true".
            string[] parts = (state ?? "").Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].StartsWith(name + "="))
                {
                    parts[i] = name + "=" + value;
                }
            }
            return string.Join(",", parts);
        }

        private string LookDir()
        {
            // the compass point the player is turned toward
            float yaw = aimYaw * Mathf.Deg2Rad;
            float ex = Mathf.Sin(yaw);
            float n = -Mathf.Cos(yaw);
            // yaw 0 gives north, 90 east, 180 south and 270 west. At exact diagonals the tie goes
            // to north or south.
            if (Mathf.Abs(ex) > Mathf.Abs(n))
            {
                return ex > 0f ? "east" : "west";
            }
            return n > 0f ? "south" : "north";
        }

        private static float YRotOf(string f)
        {
            return f == "west" ? 90f : f == "north" ? 180f : f == "east" ? 270f : 0f;
        }

        // ============================================================ the cells

        private Cell CellAt(Vector3Int c)
        {
            return cells.TryGetValue(c, out Cell r) ? r : null;
        }

        private bool IdAt(Vector3Int c, string id) => cells.TryGetValue(c, out Cell r) && r.id == id;

        // a top a door stands on: whole blocks, top slabs and upside-down stairs
        private bool SturdyTop(Vector3Int c)
        {
            return cells.TryGetValue(c, out Cell r) && (Full(r)
                || (IsSlab(r.id) && Prop(r.state, "type") == "top")
                || (IsStairs(r.id) && Prop(r.state, "half") == "top"));
        }

        private bool HoldsSign(Vector3Int c)
        {
            return cells.TryGetValue(c, out Cell r) && !IsSign(r.id);
        }

        private bool HitsBody(Vector3Int c, string id, string state)
        {
            Vector3 feetP = pos - new Vector3(Half, 0f, Half);
            // The player's box spans Half either side of pos on x and z. While sneaking its height
            // is crouchTall when positive, else 1.5 * stature.
            Vector3 headP = pos + new Vector3(Half, sneaking ? (crouchTall > 0f ? crouchTall : 1.5f * stature) : Tall * stature, Half);
            // only this cell's own pieces count
            Cell dummy = new Cell { id = id, state = state };
            foreach (Aabb r in CollisionOf(dummy))
            {
                Vector3 mn = r.min + c;
                Vector3 mx = r.max + c;
                // The comparisons are strict, so a block merely touching the player's box does not
                // count as a hit.
                if (headP.x > mn.x && feetP.x < mx.x
                    && headP.y > mn.y && feetP.y < mx.y
                    && headP.z > mn.z && feetP.z < mx.z)
                {
                    return true;
                }
            }
            return false;
        }

        private void SetState(Vector3Int c, string state)
        {
            if (!cells.TryGetValue(c, out Cell e))
            {
                return;
            }
            e.state = state;
            // A cell with its own object gets a new mesh, and a natural cell remeshes its chunk. A
            // non-natural cell without an object gets no new mesh here.
            if (e.go != null && MCData.Blocks.TryGetValue(e.id, out MCBlockDef cd))
            {
                // the cell's own mesh, cut again for the new state
                MeshFilter cf = e.go.GetComponent<MeshFilter>();
                if (cf != null)
                {
                    cf.sharedMesh = MCWorld.MeshFor(cd, state, PaletteAt(c));
                }
                if (e.id == "chest")
                {
                    DressChest(c, e);
                }
            }
            else if (e.natural)
            {
                Remesh(ChunkOf(c)); // a natural cell lives in its chunk's mesh
            }
            cutDirty = true;
            CutStale(c);
        }

        private void Dress(Vector3Int c, Cell cl)
        {
            if (cl.id == "chest")
            {
                DressChest(c, cl);
            }
            else if (IsSign(cl.id))
            {
                ShowSign(c);
            }
        }

        // ============================================================ the sandbox's own rules

        private void Place(Vector3Int clicked, Vector3Int face, string id, Item it, int slot)
        {
            // another one placed on a flower bed of the same kind adds a flower, up to four
            if (IsBed(id) && cells.TryGetValue(clicked, out Cell lain) && lain.id == id
                && int.TryParse(Prop(lain.state, "flower_amount"), out int stack) && stack < 4)
            {
                // A bed at 3 becomes 4. A bed already at 4, or with no readable amount, skips this
                // branch and the item is placed in the next cell as usual.
                SetState(clicked, With(lain.state, "flower_amount", "" + (stack + 1)));
                UpdateAround(clicked);
                Placed(clicked, id, it, slot);
                return;
            }
            // two halves of one slab fill it: no new cell, the state turns double
            if (IsSlab(id))
            {
                // The clicked slab is tried first, then the cell in front of the face. A y of
                // int.MinValue marks that neither takes the half.
                Vector3Int target = SlabTakes(clicked, face, true, id) ? clicked
                    : SlabTakes(clicked + face, face, false, id) ? clicked + face
                    : new Vector3Int(0, int.MinValue, 0);
                if (target.y != int.MinValue)
                {
                    if (HitsBody(target, id, "type=double"))
                    {
                        return;
                    }
                    SetState(target, "type=double");
                    UpdateAround(target);
                    Placed(target, id, it, slot);
                    return;
                }
            }
            Vector3Int p = clicked + face;
            if (id == "lily_pad") // the pad rises to the face of the water
            {
                // The pad climbs while the cell has no block and holds a fluid other than lava.
                // Rising past MaxY is refused by the bounds check below.
                while (p.y <= MaxY && !cells.ContainsKey(p) && fluids.TryGetValue(p, out Fluid f) && f.kind != LavaKind)
                {
                    p += Vector3Int.up;
                }
            }
            if (p.y < MinY || p.y > MaxY || cells.ContainsKey(p) || Reserved(p))
            {
                return;
            }
            // This is the height within the cell, 0..1. An aimPoint.y of 10.7 on a cell at y 10
            // gives 0.7, the top half.
            float aimY = aimPoint.y - p.y; // the cell's own aim: which half of a slab the player points at

            string wish = id;
            string state = null;
            string upperState = null;
            switch (KindOr(id))
            {
                case "furnace":
                case "blast_furnace":
                    state = FurnaceState(FurnaceFacing(), false);
                    break;
                case "stairs":
                {
                    string f0 = LookDir();
                    // Stairs are upside down when placed against a block's underside or aimed at
                    // the upper half of a side.
                    string half = face == Vector3Int.down || (face.y == 0 && aimY > 0.5f) ? "top" : "bottom";
                    state = "facing=" + f0 + ",half=" + half + ",shape=" + StairsShape(p, f0, half);
                    break;
                }
                case "stonecutter":
                    state = "facing=" + FurnaceFacing();
                    break;
                case "anvil":
                case "chipped_anvil":
                case "damaged_anvil":
                    state = "facing=" + AnvilFacing();
                    break;
                case HeartId: // a placed heart lies along the face it was placed against
                    string heartAxis = face.x != 0 ? "x" : face.y != 0 ? "y" : "z";
                    state = HeartState(p, heartAxis);
                    break;
                case "wall":
                    state = WallState(p); // joins the neighbouring walls and fences
                    break;
                case "fence":
                    state = FenceState(p, id); // joins its own kind and the walls around
                    break;
                case "fence_gate":
                    state = "facing=" + LookDir() + ",in_wall=false,open=false";
                    break;
                case "door":
                {
                    Vector3Int up = p + Vector3Int.up;
                    if (up.y > MaxY || cells.ContainsKey(up) || Reserved(up) || !SturdyTop(p + Vector3Int.down))
                    {
                        return; // a door needs room for both halves and a floor to stand on
                    }
                    string f2 = LookDir();
                    string hinge = DoorHinge(p, f2);
                    state = "facing=" + f2 + ",half=lower,hinge=" + hinge + ",open=false";
                    upperState = "facing=" + f2 + ",half=upper,hinge=" + hinge + ",open=false";
                    break;
                }
                case "trapdoor":
                    // On a top face the trapdoor lies at the bottom and faces away from the
                    // player; under a block it hangs at the top. On a side it faces out of the
                    // clicked face and takes the aimed half.
                    state = face.y != 0
                        ? "facing=" + Opposite(LookDir()) + ",half=" + (face == Vector3Int.up ? "bottom" : "top") + ",open=false"
                        : "facing=" + FacingOfDir(face) + ",half=" + (aimY > 0.5f ? "top" : "bottom") + ",open=false";
                    break;
                case "sign":
                    // It becomes a floor sign on a top or bottom face, or when the clicked cell
                    // can't hold one. Without support the state stays null, and a null state
                    // refuses the placement further down.
                    if (face.y != 0 || !HoldsSign(clicked))
                    {
                        if (HoldsSign(p + Vector3Int.down))
                        {
                            // sixteenths clockwise from north, rounded to the nearest point
                            int rot = (Mathf.RoundToInt(aimYaw / 22.5f) % 16 + 16) % 16;
                            state = "rotation=" + rot;
                        }
                        break; // with nothing under it there is no sign
                    }
                    wish = WallSignOf(id); // the wall-mounted block of the same sign, turned to the face
                    state = "facing=" + FacingOfDir(face);
                    break;
                case "slab":
                    state = face == Vector3Int.down || (face.y == 0 && aimY > 0.5f) ? "type=top" : "type=bottom";
                    break;
                case "chest":
                    state = ChestPlaced(p, face);
                    break;
                case "plant":
                    if (id == "vine") // hangs on the side or underside of a whole block
                    {
                        // A vine is refused on a top face, or when the clicked block is not whole.
                        if (face == Vector3Int.up || !FullAt(clicked))
                        {
                            return;
                        }
                        // A click on the underside hangs the vine from above.
                        state = TreeGen.VineState(face == Vector3Int.down ? "up" : FacingOfDir(-face));
                        break;
                    }
                    else if (IsDouble(id)) // tall grass: two cells, the upper one a mirror of the lower
                    {
                        Vector3Int up = p + Vector3Int.up;
                        // PlantPlaced only tests the footing here; the lower half's state is just
                        // half=lower.
                        if (up.y > MaxY || cells.ContainsKey(up) || Reserved(up) || PlantPlaced(p, id) == null)
                        {
                            return;
                        }
                        state = "half=lower";
                        upperState = "half=upper";
                        break;
                    }
                    else
                    {
                        state = PlantPlaced(p, id); // nothing, where there is no block to stand on
                        break;
                    }
                default:
                    state = "";
                    // The default is the def's first state, replaced by the axis state that
                    // matches the clicked face. A block with axis states clicked on an east face
                    // gets axis=x. EmeraldBlock, and blocks with no def or no states, keep the
                    // empty state.
                    if (id != EmeraldBlock && MCData.Blocks.TryGetValue(id, out MCBlockDef def) && def.states != null && def.states.Length > 0)
                    {
                        // an axial block lays along the face it is clicked against
                        state = def.states[0].key;
                        string axis = "axis=" + (face.x != 0 ? "x" : face.y != 0 ? "y" : "z");
                        foreach (MCState s in def.states)
                        {
                            if (s.key == axis)
                            {
                                state = axis;
                            }
                        }
                    }
                    break;
            }
            if (IsLeaves(wish)) // a placed leaf block is kept for good
            {
                // This overrides whatever the switch gave, so leaves are never refused for a null
                // state.
                state = "distance=" + DistanceFor(p) + ",persistent=true";
            }
            // A null state from any case above means the block can't stand here. Both halves must
            // also keep clear of the player's body.
            if (state == null || HitsBody(p, wish, state) || (upperState != null && HitsBody(p + Vector3Int.up, wish, upperState)))
            {
                return;
            }
            // Both cells of a two-high block lose their fluid and fire.
            foreach (Vector3Int at in upperState != null ? new[] { p, p + Vector3Int.up } : new[] { p })
            {
                if (fluids.Remove(at))
                {
                    fluidDirty = true; // the block takes the water's place
                }
                if (fires.Remove(at))
                {
                    fireDirty = true; // and puts out a fire there
                }
            }
            Raise(p, wish, state);
            if (IsFurnace(wish))
            {
                // The furnace takes its facing from the state just chosen.
                Adopt(new DungeonFurnace { cell = p, facing = FacingOf(state), blast = wish == "blast_furnace" });
            }
            else if (wish == "chest")
            {
                Adopt(new DungeonChest { cell = p });
            }
            // Both halves are raised before either is updated. The neighbour pass from the upper
            // half reshapes the lower door or plant, which would collapse if it found no twin
            // above it.
            if (upperState != null)
            {
                Raise(p + Vector3Int.up, wish, upperState);
                Record(p + Vector3Int.up);
                Wake(p + Vector3Int.up);
                UpdateAround(p + Vector3Int.up);
            }
            UpdateAround(p);
            Placed(p, wish, it, slot);
            if (IsSign(wish))
            {
                EditSign(p, true); // a fresh sheet opens under the player's finger
            }
        }

        private void Placed(Vector3Int c, string id, Item it, int slot)
        {
            placedAt = c + Vector3.one * 0.5f;
            placedClock = 1.2f;
            attackTime = 0f;
            BlockSound(id, SoundPlace); // the set's own place beat
            // one is taken from the stack; the last one leaves its slot
            int left = MinerInv.Count(it);
            if (left > 1)
            {
                MCItems.SetCount(it, left - 1);
            }
            else
            {
                MinerInv.Slots[slot].Remove(it);
                MinerInv.Discard(it);
            }
            MinerInv.Sync();
            Changed(c);
        }

        // whether the slab at s takes a second half: on the clicked slab only the aimed-at half does
        private bool SlabTakes(Vector3Int s, Vector3Int face, bool clickedOn, string id)
        {
            if (!cells.TryGetValue(s, out Cell cl) || cl.id != id)
            {
                return false;
            }
            string type = Prop(cl.state, "type");
            if (type == "double")
            {
                return false;
            }
            if (!clickedOn)
            {
                return true; // the block in front of where the click aimed: any half takes the second
            }
            // A bottom slab takes the second half from its top face, or from a side aimed at the
            // upper half. A top slab takes it from below, or from a side aimed at the lower half.
            // A slab of another id never merges.
            bool wantsTop = aimPoint.y - s.y > 0.5f;
            return type == "bottom" ? face == Vector3Int.up || (wantsTop && face.y == 0)
                                    : face == Vector3Int.down || (!wantsTop && face.y == 0);
        }

        private string DoorHinge(Vector3Int c, string f)
        {
            // a door beside it, or the fuller side, decides which post the hinge goes on
            Vector3Int right = Toward(CounterClockwise(f));
            Vector3Int left = Toward(Clockwise(f));
            int bulk = (FullAt(c + right) ? -1 : 0) + (FullAt(c + Vector3Int.up + right) ? -1 : 0)
                     + (FullAt(c + left) ? 1 : 0) + (FullAt(c + Vector3Int.up + left) ? 1 : 0);
            bool hugRight = LowerDoor(c + right);
            bool hugLeft = LowerDoor(c + left);
            // && binds before ||, so bulk > 0 gives "right" even with a lower door on the left.
            // Bulk counts whole blocks at both heights: two on the left and none on the right give
            // +2, so "right".
            if (hugRight && !hugLeft || bulk > 0)
            {
                return "right";
            }
            if (hugLeft && !hugRight || bulk < 0)
            {
                return "left";
            }
            // nothing beside it: the side of the cell the aim hit decides
            int tx = f == "east" ? 1 : (f == "west" ? -1 : 0);
            int tz = f == "south" ? 1 : (f == "north" ? -1 : 0);
            float px = Mathf.Clamp01(aimPoint.x - c.x);
            float pz = Mathf.Clamp01(1f - (aimPoint.z - c.z));
            if ((tx < 0 && pz < 0.5f) || (tx > 0 && pz > 0.5f) || (tz < 0 && px > 0.5f) || (tz > 0 && px < 0.5f))
            {
                return "right";
            }
            return "left";
        }

        private bool LowerDoor(Vector3Int c)
        {
            return cells.TryGetValue(c, out Cell r) && IsDoor(r.id) && Prop(r.state, "half") == "lower";
        }

        private string ChestPlaced(Vector3Int c, Vector3Int face)
        {
            string f = Opposite(LookDir()); // faces the player
            string kind = "single";
            string at = FacingOfDir(face);
            // a side click while sneaking joins the single chest behind the clicked face
            if (face.y == 0 && sneaking)
            {
                // at points out of the clicked face, so Opposite(at) steps back into the clicked
                // cell. Only a single chest there is joined, and only when its facing lies across
                // the click's axis.
                string join = LoneChestFacing(c + Toward(Opposite(at)));
                if (join != null && AxisOf(join) != AxisOf(at))
                {
                    f = join;
                    kind = CounterClockwise(join) == Opposite(at) ? "right" : "left";
                }
            }
            // The clockwise neighbour is checked first, so with matching lone chests on both sides
            // the new one becomes "left". Sneaking without a join stays single.
            if (kind == "single" && !sneaking)
            {
                // otherwise a single chest beside it facing the same way pairs up
                if (f == LoneChestFacing(c + Toward(Clockwise(f))))
                {
                    kind = "left";
                }
                else if (f == LoneChestFacing(c + Toward(CounterClockwise(f))))
                {
                    kind = "right";
                }
            }
            return "facing=" + f + ",type=" + kind;
        }

        private string LoneChestFacing(Vector3Int c)
        {
            return cells.TryGetValue(c, out Cell r) && r.id == "chest" && Prop(r.state, "type") == "single"
                ? Prop(r.state, "facing") : null;
        }

        private static string ChestPartnerSide(string state)
        {
            // This inverts the pairing rule: a "left" chest has its partner on the clockwise side,
            // a "right" one on the counter-clockwise side, and a single chest has none.
            return Prop(state, "type") == "left" ? Clockwise(Prop(state, "facing"))
                : Prop(state, "type") == "right" ? CounterClockwise(Prop(state, "facing")) : null;
        }

        private void UpdateAround(Vector3Int c)
        {
            // Each nested pass adds one. Beyond 64 levels the neighbours of c are left unshaped
            // for this change. The finally keeps the count right even when a reshape throws.
            if (shaping > 64)
            {
                return; // the passes walk into each other's cells; past this depth, stop
            }
            shaping++;
            try
            {
                foreach (Vector3Int d in Faces)
                {
                    Reshape(c + d);
                }
            }
            finally
            {
                shaping--;
            }
        }

        private void Reshape(Vector3Int c)
        {
            if (!cells.TryGetValue(c, out Cell cl) || (cl.natural && !IsPlant(cl.id) && cl.id != "grass_block"))
            {
                return; // natural cells other than plants and grass keep their state
            }
            string state = cl.state;
            string kind = KindOr(cl.id);
            switch (kind)
            {
                case "fence":
                    state = FenceState(c, cl.id);
                    break;
                case "wall":
                    state = WallState(c);
                    break;
                case "stairs":
                {
                    string f = Prop(cl.state, "facing");
                    string half = Prop(cl.state, "half");
                    state = "facing=" + f + ",half=" + half + ",shape=" + StairsShape(c, f, half);
                    break;
                }
                case "chest":
                {
                    state = ChestShape(c, cl.state);
                    break;
                }
                case "door":
                {
                    // a door no longer stands once the block under it gave or its other
                    // half is gone: both halves fall together
                    bool lower = Prop(cl.state, "half") == "lower";
                    Cell other = CellAt(c + (lower ? Vector3Int.up : Vector3Int.down));
                    // The twin must have the same id and the other half. A lower half also needs a
                    // sturdy top beneath it.
                    if (other == null || other.id != cl.id || Prop(other.state, "half") == Prop(cl.state, "half")
                        || (lower && !SturdyTop(c + Vector3Int.down)))
                    {
                        Collapse(c, lower);
                        return;
                    }
                    if (!lower)
                    {
                        state = With(other.state, "half", "upper"); // the twin's hinge and facing, their half ours
                    }
                    break;
                }
                case "sign":
                    if (!HoldsSign(c + Vector3Int.down))
                    {
                        Collapse(c, true); // a sign with nothing under it pops its item off
                        return;
                    }
                    break;
                case "wall_sign":
                    if (!HoldsSign(c + Toward(Opposite(Prop(cl.state, "facing")))))
                    {
                        Collapse(c, true);
                        return;
                    }
                    break;
                case "grass_block":
                    state = With(cl.state, "snowy", B(IdAt(c + Vector3Int.up, "snow")));
                    break;
                case "plant":
                {
                    if (cl.id == "vine")
                    {
                        state = VineHeld(c, cl.state); // what it hangs on changed: it holds on, or it falls
                        if (state == null)
                        {
                            Collapse(c, false); // a vine drops nothing
                            return;
                        }
                    }
                    else if (IsDouble(cl.id))
                    {
                        // A missing half counts as lower.
                        bool lower = Prop(cl.state, "half") != "upper";
                        Cell other = CellAt(c + (lower ? Vector3Int.up : Vector3Int.down));
                        bool whole = other != null && other.id == cl.id && Prop(other.state, "half") != Prop(cl.state, "half");
                        if (!whole || (lower && !PlantSurvives(c, cl.id, cl.state)))
                        {
                            Collapse(c, lower && whole); // only the lower half of a whole plant drops the item
                            return;
                        }
                    }
                    else if (!PlantSurvives(c, cl.id, cl.state))
                    {
                        Collapse(c, true);
                        return;
                    }
                    else if (cl.id == "pale_hanging_moss")
                    {
                        state = With(cl.state, "tip", B(!IdAt(c + Vector3Int.down, cl.id))); // only a moss's own stands under
                    }
                    break;
                }
            }
            // States are compared as whole strings, so only a real change spreads to the
            // neighbours. Together with the depth cap, this ends chains of reshaping.
            if (state == cl.state)
            {
                return;
            }
            SetState(c, state);
            Record(c);
            UpdateAround(c);
        }

        private void Collapse(Vector3Int c, bool drop)
        {
            if (!cells.TryGetValue(c, out Cell cl))
            {
                return;
            }
            Spill(c);
            Unraise(c);
            if (cl.natural)
            {
                RemeshAround(c);
            }
            BreakDust(c, cl.id);
            BlockSound(cl.id, SoundBreak);
            // drop is false for vines and for any half that doesn't give the item.
            if (drop)
            {
                foreach (Item it in Drops(cl.id, cl.state))
                {
                    Pop(it, c);
                }
            }
            Record(c);
            Wake(c);
            // Neighbours are reshaped only once the cell is gone, so the other half of a door or
            // tall plant finds its twin missing and falls too.
            UpdateAround(c);
        }

        // everything the block was holding comes loose where it stood, and a chest's slots are emptied
        private void Spill(Vector3Int c)
        {
            if (furnaces.TryGetValue(c, out DungeonFurnace f))
            {
                f.removed = true;
                // Items are popped from a copy of the contents, so changes made during Pop can't
                // upset the loop.
                foreach (Item it in new List<Item>(f.Contents()))
                {
                    Pop(it, c);
                }
            }
            if (chests.TryGetValue(c, out DungeonChest ch))
            {
                ch.removed = true;
                foreach (Item it in new List<Item>(ch.Contents()))
                {
                    Pop(it, c);
                }
                // The removed flag is set before popping, and the slots are emptied only after
                // every item has been popped.
                foreach (List<Item> s in ch.slots)
                {
                    s.Clear();
                }
            }
        }

        // ============================================================ the joining shapes

        private string FenceState(Vector3Int c, string id)
        {
            // This uses the same fixed key order as the wall state, for the same whole-string
            // comparison in Reshape.
            return "east=" + B(FenceJoins(c, "east", id)) + ",north=" + B(FenceJoins(c, "north", id))
                + ",south=" + B(FenceJoins(c, "south", id)) + ",west=" + B(FenceJoins(c, "west", id));
        }

        // wooden fences join each other, other fences only their own kind; gates across the
        // fence's line and whole blocks other than leaves join too
        private bool FenceJoins(Vector3Int c, string dir, string id)
        {
            if (!cells.TryGetValue(c + Toward(dir), out Cell r))
            {
                return false;
            }
            if (IsFence(r.id))
            {
                // Two wooden fences of different woods join. A non-wooden fence joins only a fence
                // of its own id, and never a wooden one.
                return (WoodOf(r.id) != null) == (WoodOf(id) != null) && (WoodOf(id) != null || r.id == id);
            }
            if (IsGate(r.id))
            {
                // A gate joins when its facing lies on the axis of the direction turned clockwise.
                return AxisOf(Prop(r.state, "facing")) == AxisOf(Clockwise(dir));
            }
            return Full(r) && !r.id.EndsWith("_leaves", StringComparison.Ordinal);
        }

        private string WallState(Vector3Int c)
        {
            string n = WallSide(c, "north");
            string e = WallSide(c, "east");
            string s = WallSide(c, "south");
            string w = WallSide(c, "west");
            // Keys are always written in one order: east, north, south, up, west. Reshape compares
            // whole strings, so any other order would count as a change every time.
            return "east=" + e + ",north=" + n + ",south=" + s + ",up=" + B(WallPost(c, n, e, s, w)) + ",west=" + w;
        }

        private string WallSide(Vector3Int c, string dir)
        {
            if (!cells.TryGetValue(c + Toward(dir), out Cell r))
            {
                return "none";
            }
            if (IsWall(r.id))
            {
                return "low";
            }
            if (IsGate(r.id))
            {
                return AxisOf(Prop(r.state, "facing")) == AxisOf(Clockwise(dir)) ? "low" : "none";
            }
            return Full(r) && !IsLeaves(r.id) ? "low" : "none";
        }

        // the wall raises its post at an end, a corner or a lone piece, under a raised wall,
        // a torch or a sign, and under anything that rests on the post's middle
        private bool WallPost(Vector3Int c, string n, string e, string s, string w)
        {
            Cell above = CellAt(c + Vector3Int.up);
            if (above != null && IsWall(above.id) && Prop(above.state, "up") == "true")
            {
                return true;
            }
            bool noN = n == "none";
            bool noS = s == "none";
            bool noE = e == "none";
            bool noW = w == "none";
            // A post stands on a lone piece, or where north and south differ, or east and west
            // differ. With north and south low and east and west none, the straight run needs
            // something above for a post. With all four low, there is none either.
            if ((noN && noS && noE && noW) || noN != noS || noW != noE)
            {
                return true;
            }
            if (above == null)
            {
                return false;
            }
            if (above.id == "torch" || IsSign(above.id))
            {
                return true;
            }
            foreach (Aabb r in CollisionOf(above))
            {
                // The box must reach the floor of the cell above and cover the middle band, 0.4375
                // to 0.5625, on both x and z.
                if (r.min.y <= 0.001f && r.min.x <= 0.4375f && r.max.x >= 0.5625f
                    && r.min.z <= 0.4375f && r.max.z >= 0.5625f)
                {
                    return true;
                }
            }
            return false;
        }

        // stairs turn a corner with the stairs of the same half in front of or behind them
        private string StairsShape(Vector3Int c, string f, string half)
        {
            Cell front = CellAt(c + Toward(f));
            if (front != null && IsStairs(front.id) && Prop(front.state, "half") == half)
            {
                string ff = Prop(front.state, "facing");
                // An outer corner needs the front stairs to run crosswise and the side opposite
                // their facing to not already run the same way.
                if (AxisOf(ff) != AxisOf(f) && TakesShape(c, f, half, Opposite(ff)))
                {
                    return ff == CounterClockwise(f) ? "outer_left" : "outer_right";
                }
            }
            Cell back = CellAt(c + Toward(Opposite(f)));
            if (back != null && IsStairs(back.id) && Prop(back.state, "half") == half)
            {
                string bf = Prop(back.state, "facing");
                // An inner corner needs the back stairs to run crosswise and the side they face to
                // not already run the same way.
                if (AxisOf(bf) != AxisOf(f) && TakesShape(c, f, half, bf))
                {
                    return bf == CounterClockwise(f) ? "inner_left" : "inner_right";
                }
            }
            return "straight";
        }

        // a corner is not taken where the stairs on that side already run the same way
        private bool TakesShape(Vector3Int c, string f, string half, string dir)
        {
            Cell r = CellAt(c + Toward(dir));
            // An empty cell, another block, or stairs of another facing or half all leave the
            // corner free.
            return r == null || !IsStairs(r.id) || Prop(r.state, "facing") != f || Prop(r.state, "half") != half;
        }
    }
}
