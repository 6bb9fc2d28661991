using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace HerobrineNotRemoved {
public partial class DungeonWorld : MonoBehaviour {

    // draws the stack: a block mesh or a flat item card, with up to five
    // copies scattered a little for a bigger pile
    void Show(Loose l) {
        if (l.t != null) Destroy(l.t.gameObject);
        var go = new GameObject("Loose") { layer = layer };
        go.transform.SetParent(stage, false);
        l.t = go.transform;
        if (Endermite.Is(l.item)) {
            EndermiteLife.Seen(l.item);
            l.idle ??= new MiteIdle();
            l.mite = BuildMite(go.transform, layer, MiteMat(), MiteEyeMat());
            if (l.mite != null) return;
        }
        int n = MinerInv.Count(l.item);
        l.shown = n;
        var tex = MinerItems.Icon(l.item);
        bool block = BlockOf(l.item, out var mesh, out var skin);
        // a block is drawn at scale 0.25, a card at 0.5
        float s = block ? 0.25f : 0.5f;
        if (!block) { skin = tex; mesh = tex != null ? ItemMesh(tex) : null; }
        if (mesh == null || skin == null) return;
        // The pile size follows the stack count through fixed thresholds, from one copy for a
        // single item up to five above MaxY; a count of 17 and up gives at least three.
        int copies = n > MaxY ? 5 : n > EatTicks ? 4 : n > 16 ? 3 : n > 1 ? 2 : 1;
        // Seeded from the item's hash, so each redraw of the same item scatters its copies the
        // same way instead of jumping about.
        var rng = new System.Random(l.item.GetHashCode());
        float R() => (float)rng.NextDouble() * 2f - 1f;
        for (int i = 0; i < copies; i++) {
            var c = new GameObject("Copy") { layer = layer };
            c.transform.SetParent(go.transform, false);
            c.transform.localScale = Vector3.one * s;
            // The first copy sits at the centre. Blocks scatter in all three axes, while cards
            // only step back in z by 0.09375 of their scale per copy, so they stack like a deck.
            c.transform.localPosition = i == 0         ? Vector3.zero
                : block ? new Vector3(R(), R(), R()) * 0.15f * s * 2f
                        : new Vector3(R() * 0.075f, R() * 0.075f, i * 0.09375f) * s;
            c.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = c.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mat(skin);
            r.shadowCastingMode = ShadowCastingMode.Off;
        }
    }

    // ---- the items on the floor, stepped in ticks -----------------------------
    void Floor(float dt) {
        // Resetting the clock on an empty floor stops a backlog of ticks from running all at once
        // when the next item drops.
        if (loose.Count == 0) { looseClock = 0; return; }
        // This accumulates fractional ticks. Every whole tick runs the loop once, and the
        // remainder is left in looseClock to interpolate the drawing.
        looseClock += dt * DeathTicks;
        while (looseClock >= 1) {
            looseClock -= 1f;
            // The loop runs backwards because items are removed with RemoveAt while iterating.
            for (int i = loose.Count - 1; i >= 0; i--) {
                var l = loose[i];
                if (l.fly >= 0) {       // picked up, flying to him
                    // A picked-up stack stays visible for three ticks while it flies, then is
                    // removed. Its item was already cleared in Take, so nothing is discarded here.
                    if (++l.fly >= 3) { if (l.t != null) Destroy(l.t.gameObject); loose.RemoveAt(i); }
                    continue;
                }
                if (l.held) {
                    // held by the hand: it stays where it is and cannot be
                    // picked up for a while after
                    l.last = l.p;
                    // The delay is raised to at least 40 and never lowered, so a longer delay
                    // already set is kept.
                    l.delay = Mathf.Max(l.delay, 40);
                    continue;
                }
                if (l.p.y < VoidY) {    // fell out of the world
                    if (l.t != null) Destroy(l.t.gameObject);
                    // Discard failures are swallowed so that one bad item cannot stop the tick for
                    // the rest of the floor.
                    try { MinerInv.Discard(l.item); } catch { }
                    loose.RemoveAt(i);
                    continue;
                }
                l.last = l.p;
                l.age++;
                if (l.delay > 0) l.delay--;
                // When LooseInFluid returns false the stack is destroyed and its item discarded,
                // the same way as falling out of the world.
                if (!LooseInFluid(l)) { if (l.t != null) Destroy(l.t.gameObject); try { MinerInv.Discard(l.item); } catch { } loose.RemoveAt(i); continue; }
                Fall(l);
                // This counts ticks spent resting on the ground with horizontal speed under 0.01.
                // Any movement resets it to zero.
                l.still = l.ground && new Vector2(l.v.x, l.v.z).sqrMagnitude < 1e-4f ? l.still + 1 : 0;
                // On the ground the combined factor is 0.588 per tick, and in the air it is 0.98.
                // Vertical speed always decays by 0.98.
                float d = l.ground ? 0.6f * 0.98f : 0.98f;   // slipperiness*friction, then air
                l.v.x *= d; l.v.z *= d; l.v.y *= 0.98f;
                // picked up when in reach and the pickup delay is over
                if (l.delay == 0 && !leaving &&
                    l.p.x + 0.125f > pos.x - Half - 1f && l.p.x - 0.125f < pos.x + Half + 1f &&
                    l.p.z + 0.125f > pos.z - Half - 1f && l.p.z - 0.125f < pos.z + Half + 1f &&
                    l.p.y + 0.25f > pos.y - 1f * 0.5f && l.p.y < pos.y + Height + 1f * 0.5f) Take(l);
            }
            // TomeTick runs once per whole tick, inside the tick loop, while TomePose runs once
            // per frame.
            TomeTick();
        }
        TomePose(dt);
        foreach (var l in loose) {
            if (l.t == null || l.held) continue;
            if (l.fly >= 0) {      // three ticks, easing in toward him
                // q runs from 0 to 1 over the three fly ticks, including the fraction of a tick,
                // and squaring it makes the flight ease in.
                float q = Mathf.Clamp01((l.fly + looseClock) / 3f);
                l.t.localPosition = Vector3.Lerp(l.from, pos + Vector3.up * 0.81f, q * q);
            } else if (l.mite != null) {
                // A mite is not a card: it walks and turns on its own, and
                // makes its sounds.
                int b = l.idle.Update(dt);
                // The drawing is interpolated between the last and current tick positions by the
                // fractional clock, so motion stays smooth between ticks.
                l.t.localPosition = Vector3.Lerp(l.last, l.p, looseClock);
                l.t.localRotation = Quaternion.Euler(0, l.idle.yaw, 0);
                PoseMite(l.mite, l.idle.Wag);
                // Bit 0 of the idle update's result asks for a voice sound and bit 1 asks for a
                // step sound. Both can fire on the same frame.
                if ((b & 1) != 0) PlayAt(EndRot.Clip("say", 4), l.p, EyePop, UnityEngine.Random.Range(1.05f, 1.35f));
                if ((b & 2) != 0) PlayAt(EndRot.Clip("step", 4), l.p, 0.2f, UnityEngine.Random.Range(1.1f, 1.3f));
            } else {
                float t = l.age + looseClock;
                // The bob offset always stays at or above zero, running between 0 and twice
                // WinCrumbleEach. Each item's bob phase keeps its bob and spin out of step with
                // the others.
                float y = Mathf.Sin(t / LowestPitch + l.bob) * WinCrumbleEach + WinCrumbleEach;
                l.t.localPosition = Vector3.Lerp(l.last, l.p, looseClock) + Vector3.up * (y + 0.25f);
                l.t.localRotation = Quaternion.Euler(0, (t / DeathTicks + l.bob) * Mathf.Rad2Deg, 0);
            }
        }
    }

    // ---- a mite dying on the floor ------------------------------------------
    internal bool VanishLoose(Item it) {
        for (int i = 0; i < loose.Count; i++) {
            var l = loose[i];
            // Reference equality picks the exact stack. Stacks already flying to the player are
            // skipped, so they cannot die on the way.
            if (ReferenceEquals(l.item, it) && l.fly < 0) {
                for (int n = 0; n < 12; n++)
                    Puff(l.p + new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), UnityEngine.Random.Range(0f, MouseShare), UnityEngine.Random.Range(-0.2f, 0.2f)),
                         new Vector3(Gauss() * FollowRun, Gauss() * FollowRun, Gauss() * FollowRun));
                PlayAt(EndRot.Clip("kill", 1), l.p, 0.6f, UnityEngine.Random.Range(1.1f, 1.3f));
                if (l.t != null) Destroy(l.t.gameObject);
                loose.RemoveAt(i);
                // its item is discarded, so the save does not bring it back
                try { MinerInv.Discard(it); } catch { }
                MCSave.MarkDirty();
                Plugin.Log.LogInfo("[endermite] one died on the dungeon's floor");
                return true;
            }
        }
        return false;
    }

    // ---- falling: vertical first, then x and z --------------------------------
    void Fall(Loose l) {
        // Vertical motion is resolved before horizontal motion, so a stack landing against a wall
        // still settles on its top.
        var up = l.p + new Vector3(0, l.v.y, 0);
        l.ground = false;
        if (Blocked(up - new Vector3(0.125f, 0, 0.125f), up + new Vector3(0.125f, 0.25f, 0.125f))) {
            if (l.v.y < 0) {
                // lands on the highest top it hit, unless that top is above it
                float top = float.MinValue;
                foreach (var b in CollidersIn(up - new Vector3(0.125f, 0, 0.125f), up + new Vector3(0.125f, 0.25f, 0.125f)))
                    top = Mathf.Max(top, b.max.y);
                // The stack only snaps to a top that is at or below it, with 0.001 of slack. This
                // keeps it from being lifted up onto a ledge.
                if (top <= l.p.y + 0.001f) l.p.y = top;
                l.ground = true;
            }
            l.v.y = 0;
        } else l.p = up;
        // This loop visits only axes 0 and 2, x and z. Each axis is tried separately, so a stack
        // blocked in x can still slide in z.
        for (int a = 0; a < 3; a += 2) {
            var q = l.p;
            q[a] += l.v[a];
            if (Blocked(q - new Vector3(0.125f, 0, 0.125f), q + new Vector3(0.125f, 0.25f, 0.125f))) l.v[a] = 0;
            else l.p = q;
        }
    }

    // ---- being picked up ------------------------------------------------------
    void Take(Loose l) {
        int before = MinerInv.Count(l.item);
        int left;
        try { left = MinerInv.Insert(l.item, -1, true); }
        catch (Exception e) { Plugin.Log.LogWarning("[dungeon] take " + l.item.prefabName + ": " + e.Message); return; }
        // A partly full inventory may take only part of the stack. If nothing was taken, no sound
        // plays and nothing changes.
        if (left >= before) return;
        PlayLoose(pop, 1 * 0.2f, ((UnityEngine.Random.value - UnityEngine.Random.value) * 0.7f + 1f) * 2f);
        MCSave.MarkDirty();
        // Only part was taken, so the stack stays on the floor and is redrawn with its smaller
        // pile.
        if (left > 0) { Show(l); return; }
        l.from = l.t != null ? l.t.localPosition : l.p;
        l.fly = 0;
        l.item = null;          // gone from the queue, not the scene
    }

    void ClearLoose() {
        TomeOut();
        foreach (var l in loose) {
            if (l.t != null) Destroy(l.t.gameObject);
            // Flying stacks have no item left, and the item was already taken into the inventory,
            // so they are not discarded here.
            if (l.item != null && l.fly < 0) { try { MinerInv.Discard(l.item); } catch { } }
        }
        loose.Clear();
        looseClock = 0;
    }

    void OnGUI() {
        if (!inside) return;
        // A negative depth puts this GUI above GUI drawn at higher depths.
        GUI.depth = -1100;
        DrawEye();       // drawn first, so the fade below goes over it
        DrawEffectsHud();
        DrawRingBar();
        DrawAir();
        if (fade <= 0.001f) return;
        var prev = GUI.color;
        GUI.color = new Color(0, 0, 0, fade);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = prev;
    }

    IEnumerator LoadBlockSounds() {
        var sets = new (string K, int Count, List<AudioClip> To)[] {
            ("wooden_door_open", 2, doorOpen), ("wooden_door_close", 3, doorClose),
            ("wooden_trapdoor_open", 5, trapOpen), ("wooden_trapdoor_close", 3, trapClose),
            ("fence_gate_open", 2, gateOpen), ("fence_gate_close", 2, gateClose),
            ("chest_close", 3, chestClose),
        };
        foreach (var (name, count, to) in sets)
            for (int i = 1; i <= count; i++)
                yield return ClipAt(MCData.SoundPath(name + i), c => { if (c != null) to.Add(c); });
        yield return ClipAt(MCData.SoundPath("chest_open"), c => { if (c != null) chestOpen.Add(c); });
    }

    void PlayAt(List<AudioClip> set, Vector3 at, float vol, float pitch) {
        if (set.Count == 0) return;
        // The volume falls off linearly and reaches silence at 16 blocks. For example, a sound 8
        // blocks away plays at half volume.
        float k = Mathf.Clamp01(1 - (at - pos).magnitude / 16f);
        if (k > 0) PlayLoose(set[UnityEngine.Random.Range(0, set.Count)], vol * k, pitch);
    }

    static float Pitch() => UnityEngine.Random.value * WinCrumbleEach + StormWide;
    static bool IsSign(string id) => id != null && id.EndsWith("_sign", StringComparison.Ordinal);
    static string B(bool b) => b ? "true" : "false";     // real Minecraft, not .NET's "True"

    static string AxisOf(string f) => f == "east" || f == "west" ? "x" : f == "north" || f == "south" ? "z" : "y";
    static string With(string state, string name, string value) {
        var p = (state ?? "").Split(',');
        // The key is matched with its "=" so that a property name cannot match a longer name that
        // starts with it. A missing key leaves the state unchanged.
        for (int i = 0; i < p.Length; i++) if (p[i].StartsWith(name + "=")) p[i] = name + "=" + value;
        return string.Join(",", p);
    }

    // the look direction as one of the four
    string LookDir() {
        float a = aimYaw * Mathf.Deg2Rad;
        // Yaw 0 faces negative z, which is north, and yaw 90 faces east. When both parts are
        // equal, z wins and the answer is north or south.
        float fx = Mathf.Sin(a), fz = -Mathf.Cos(a);
        return Mathf.Abs(fx) > Mathf.Abs(fz) ? (fx > 0 ? "east" : "west") : (fz > 0 ? "south" : "north");
    }
    // the y-rotation that puts a block's front on the named horizontal facing
    static float YRotOf(string f) => f switch { "west" => LayerOneAt, "north" => 180f, "east" => 270f, _ => 0f };
    DungeonWorld.Cell CellAt(Vector3Int c) => cells.TryGetValue(c, out var x) ? x : null;
    bool IdAt(Vector3Int c, string id) => cells.TryGetValue(c, out var x) && x.id == id;

    // a cell with a full top: a full block, a top slab or a top stair
    bool SturdyTop(Vector3Int c) =>
        !cells.TryGetValue(c, out var x) ? false
        : Full(x) || IsSlab(x.id) && Prop(x.state, "type") == "top" || IsStairs(x.id) && Prop(x.state, "half") == "top";

    // any block but a sign can hold a sign
    bool HoldsSign(Vector3Int c) => cells.TryGetValue(c, out var x) && !IsSign(x.id);

    // would the block overlap the player's body
    bool HitsBody(Vector3Int c, string id, string state) {
        var min = pos - new Vector3(Half, 0f, Half);
        // The body's height is the crouch height when sneaking, falling back to 1.5 times stature
        // if none is set. Otherwise it is Tall times stature.
        var max = pos + new Vector3(Half, sneaking ? crouchTall > 0 ? crouchTall : 1.5f * stature : Tall * stature, Half);
        foreach (var bx in CollisionOf(new Cell() { id = id, state = state })) {
            var a = bx.min + c; var b = bx.max + c;
            if (max.x > a.x && min.x < b.x && max.y > a.y && min.y < b.y && max.z > a.z && min.z < b.z) return true;
        }
        return false;
    }

    // ---- states on an existing block ----------------------------------------
    void SetState(Vector3Int c, string state) {
        if (!cells.TryGetValue(c, out var cl)) return;
        cl.state = state;
        if (cl.go != null && MCData.Blocks.TryGetValue(cl.id, out var def)) {
            var mf = cl.go.GetComponent<MeshFilter>();
            if (mf != null) mf.sharedMesh = MCWorld.MeshFor(def, state, PaletteAt(c));
            if (cl.id == "chest") DressChest(c, cl);
        } else if (cl.natural) Remesh(ChunkOf(c));
        cutDirty = true; CutStale(c);
    }

    void Dress(Vector3Int c, Cell cl) {
        if (cl.id == "chest") DressChest(c, cl);
        else if (IsSign(cl.id)) ShowSign(c);
    }

    // ---- placing -------------------------------------------------------------
    void Place(Vector3Int clicked, Vector3Int face, string id, Item it, int slot) {
        int n;
        // one more on a partly filled cell of the same block, up to four
        if (IsBed(id) && cells.TryGetValue(clicked, out var have) && have.id == id &&
            int.TryParse(Prop(have.state, "flower_amount"), out n) && n < 4) {
            SetState(clicked, With(have.state, "flower_amount", (n + 1).ToString()));
            UpdateAround(clicked);
            Placed(clicked, id, it, slot); return;
        }
        // slabs: a click into a matching half slab, or aiming into its cell
        // from outside, makes it double
        if (IsSlab(id) && (SlabTakes(clicked, face, true, id) ? clicked :
            SlabTakes(clicked + face, face, false, id) ? clicked + face : new Vector3Int(0, int.MinValue, 0)) is Vector3Int d
            && d.y != int.MinValue) {
            if (HitsBody(d, id, "type=double")) return;
            SetState(d, "type=double");
            UpdateAround(d);
            Placed(d, id, it, slot); return;
        }
        var c = clicked + face;
        // a lily pad goes on top of the fluid it was aimed into
        if (id == "lily_pad") {
            // The search climbs through fluid cells, stopping at kind 2 fluid, at an occupied cell
            // or above MaxY.
            while (c.y <= MaxY && !cells.ContainsKey(c) &&
                   fluids.TryGetValue(c, out var above) && above.kind != 2)
                c += Vector3Int.up;
        }
        if (c.y < MinY || c.y > MaxY || cells.ContainsKey(c) || Reserved(c)) return;
        float my = aimPoint.y - c.y;
        string kind = id, state = "", upper = null;
        MCBlockDef def;
        switch (KindOr(id)) {
            case "slab": state = face == Vector3Int.down || (face.y == 0 && my > 0.5f) ? "type=top" : "type=bottom"; break;
            case "wall": state = WallState(c); break;
            case "door": {
                // needs room for the upper half and a sturdy top below
                var above2 = c + Vector3Int.up;
                if (above2.y > MaxY || cells.ContainsKey(above2) || Reserved(above2) ||
                    !SturdyTop(c + Vector3Int.down)) return;
                string f = LookDir(), h = DoorHinge(c, f);
                state = "facing=" + f + ",half=lower,hinge=" + h + ",open=false";
                upper = "facing=" + f + ",half=upper,hinge=" + h + ",open=false"; break;
            }
            case "sign":             // a wall sign on a side face, else a standing sign turned with the look
                if (face.y == 0 && HoldsSign(clicked)) {
                    kind = WallSignOf(id); state = "facing=" + FacingOfDir(face);
                } else if (HoldsSign(c + Vector3Int.down)) {
                    // The look yaw is turned into one of 16 steps of 22.5 degrees. The double
                    // modulo keeps a negative yaw in the range 0 to 15; for example, -30 degrees
                    // rounds to -1 and becomes 15.
                    state = "rotation=" + ((Mathf.RoundToInt(aimYaw / 22.5f) % 16 + 16) % 16);
                } else state = null;
                break;
            case "fence": state = FenceState(c, id); break;
            case "chest": state = ChestPlaced(c, face); break;
            case "plant": {
                // a vine hangs on the block it was put against, never on a top face
                if (id == "vine") {
                    if (face == Vector3Int.up || !FullAt(clicked)) return;
                    state = TreeGen.VineState(face == Vector3Int.down ? "up" : FacingOfDir(-face));
                    break;
                }
                if (IsDouble(id)) {          // a double plant takes two cells
                    var above3 = c + Vector3Int.up;
                    if (above3.y > MaxY || cells.ContainsKey(above3) || Reserved(above3) || PlantPlaced(c, id) == null) return;
                    state = "half=lower"; upper = "half=upper";
                } else state = PlantPlaced(c, id);
                break;
            }
            case "furnace":
            case "blast_furnace": state = FurnaceState(FurnaceFacing(), false); break;
            case "stairs": {
                string f2 = LookDir();
                string half = face == Vector3Int.down || (face.y == 0 && my > 0.5f) ? "top" : "bottom";
                state = "facing=" + f2 + ",half=" + half + ",shape=" + StairsShape(c, f2, half); break;
            }
            case "stonecutter": state = "facing=" + FurnaceFacing(); break;
            case HeartId: { string ax = face.x != 0 ? "x" : face.y != 0 ? "y" : "z"; state = HeartState(c, ax); break; }
            case "fence_gate": state = "facing=" + LookDir() + ",in_wall=false,open=false"; break;
            case "trapdoor":   // on a side face it faces that way, else back at the player
                state = face.y == 0 ? "facing=" + FacingOfDir(face) + ",half=" + (my > 0.5f ? "top" : "bottom") + ",open=false"
                                    : "facing=" + Opposite(LookDir()) + ",half=" + (face == Vector3Int.up ? "bottom" : "top") + ",open=false"; break;
            default:
                // orientable cubes take the axis of the face clicked
                state = "";
                if (id != EmeraldBlock && MCData.Blocks.TryGetValue(id, out def) && def.states != null && def.states.Length > 0) {
                    state = def.states[0].key;
                    string axed = "axis=" + (face.x != 0 ? "x" : face.y != 0 ? "y" : "z");
                    foreach (var s in def.states) if (s.key == axed) state = axed;
                }
                break;
        }
        if (IsLeaves(kind)) state = $"distance={DistanceFor(c)},persistent=true";
        // Both halves of a two-cell block must be clear of the body before anything is changed.
        if (state == null || HitsBody(c, kind, state) || (upper != null && HitsBody(c + Vector3Int.up, kind, upper))) return;
        // the block puts out fluid and fire in its cells
        foreach (var water in upper == null ? new[] { c } : new[] { c, c + Vector3Int.up }) {
            if (fluids.Remove(water)) fluidDirty = true;
            if (fires.Remove(water)) fireDirty = true;
        }
        Raise(c, kind, state);
        if (IsFurnace(kind)) Adopt(new DungeonFurnace { cell = c, facing = FacingOf(state), blast = kind == "blast_furnace" });
        else if (kind == "chest") Adopt(new DungeonChest { cell = c });
        if (upper != null) {
            Raise(c + Vector3Int.up, kind, upper);
            Record(c + Vector3Int.up); Wake(c + Vector3Int.up);
            UpdateAround(c + Vector3Int.up);
        }
        UpdateAround(c);
        Placed(c, kind, it, slot);
        if (IsSign(kind)) EditSign(c, true);     // straight into the editor, as it is in Minecraft
    }

    void Placed(Vector3Int c, string id, Item it, int slot) {
        placedAt = c + Vector3.one * 0.5f; placedClock = WinSit; attackTime = 0; BlockSound(id, 3);
        int n = MinerInv.Count(it);
        // Placement always takes exactly one item. When the last one is used, it is removed from
        // its slot and discarded.
        if (n > 1) MCItems.SetCount(it, n - 1);
        else { MinerInv.Slots[slot].Remove(it); MinerInv.Discard(it); }
        MinerInv.Sync(); Changed(c);
    }

    // only the same slab takes another half: a click on its open half, or
    // aiming into its cell from outside
    bool SlabTakes(Vector3Int s, Vector3Int face, bool clickedOn, string id) {
        if (!cells.TryGetValue(s, out var cl) || cl.id != id) return false;
        string t = Prop(cl.state, "type");
        if (t == "double") return false;
        if (!clickedOn) return true;     // aimed into it from outside, as onto the face
        bool near = aimPoint.y - s.y > 0.5f;
        return t == "bottom" ? (face == Vector3Int.up || (near && face.y == 0))
                             : (face == Vector3Int.down || (!near && face.y == 0));
    }

    // which side the hinge goes: by the walls and doors beside the cell,
    // else by where the click landed
    string DoorHinge(Vector3Int c, string f) {
        var left = Toward(CounterClockwise(f));
        var right = Toward(Clockwise(f));
        var up = Vector3Int.up;
        // Full blocks beside the door vote for a side, -1 for the left and +1 for the right, at
        // both heights. A lone lower door beside it takes priority over the count.
        int n = (FullAt(c + left) ? -1 : 0) + (FullAt(c + up + left) ? -1 : 0)
              + (FullAt(c + right) ? 1 : 0) + (FullAt(c + up + right) ? 1 : 0);
        if ((LowerDoor(c + left) && !LowerDoor(c + right)) || n > 0) return "right";
        if ((LowerDoor(c + right) && !LowerDoor(c + left)) || n < 0) return "left";
        int fx = f == "east" ? 1 : f == "west" ? -1 : 0;
        int fz = f == "south" ? 1 : f == "north" ? -1 : 0;
        // The hinge falls back to which half of the cell was clicked. z is flipped so that p and q
        // are measured the same way for each facing.
        float p = Mathf.Clamp01(aimPoint.x - c.x), q = Mathf.Clamp01(1 - (aimPoint.z - c.z));
        bool eastClick = fx < 0 && q < 0.5f || fx > 0 && q > 0.5f || fz < 0 && p > 0.5f || fz > 0 && p < 0.5f;
        return eastClick ? "right" : "left";
    }
    bool LowerDoor(Vector3Int c) => cells.TryGetValue(c, out var x) && IsDoor(x.id) && Prop(x.state, "half") == "lower";

    string ChestPlaced(Vector3Int c, Vector3Int face) {
        // faces opposite the look
        string f = Opposite(LookDir()), type = "single";
        string sideways = FacingOfDir(face);
        // sneaking against the side of a lone chest joins it
        if (face.y == 0 && sneaking) {
            string other = LoneChestFacing(c + Toward(Opposite(sideways)));
            // A chest is only joined from the side. A chest facing along the click's axis would
            // put the two halves front to back.
            if (other != null && AxisOf(other) != AxisOf(sideways)) {
                f = other;
                type = CounterClockwise(other) == Opposite(sideways) ? "right" : "left";
            }
        }
        // otherwise it joins a lone chest beside it facing the same way
        if (type == "single" && !sneaking) {
            if (f == LoneChestFacing(c + Toward(Clockwise(f)))) type = "left";
            else if (f == LoneChestFacing(c + Toward(CounterClockwise(f)))) type = "right";
        }
        return "facing=" + f + ",type=" + type;
    }

    string LoneChestFacing(Vector3Int c) =>
        cells.TryGetValue(c, out var x) && x.id == "chest" && Prop(x.state, "type") == "single" ? Prop(x.state, "facing") : null;

    // the side a double chest's other half is on
    static string ChestPartnerSide(string state) => Prop(state, "type") switch {
        "left" => Clockwise(Prop(state, "facing")), "right" => CounterClockwise(Prop(state, "facing")), _ => null };

    // the six neighbours can all change when a cell does; the depth cap
    // stops the reshaping from running away
    void UpdateAround(Vector3Int c) {
        // Reshaping can call UpdateAround again on the neighbours. Past a depth of 64, further
        // updates are dropped, and the finally block restores the counter even if a reshape
        // throws.
        if (shaping > 64) return;
        shaping++;
        try { foreach (var d in Faces) Reshape(c + d); }
        finally { shaping--; }
    }
}
}
