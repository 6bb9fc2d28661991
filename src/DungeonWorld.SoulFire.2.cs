/*
 * Draws the flame overlay around pos, moves and wears down dropped items that stand in water, lava
 * or fire, and handles both kinds of flint and steel along with the soul-fire pillars the
 * enchanted one raises. A strike with the enchanted flint calls PillarBase to find a base cell,
 * then RaisePillar adds a Pillar with an unlit light to pillars. PillarsTick ages each pillar,
 * lights its foot through SoulAt at tick 8 and grows it upward, while PutOutSoul, WakeSoul and
 * EndPillar take cells away. soulFires maps each burning cell to its SoulCell, each Pillar lists
 * its cells in made, and SoulAt and RemoveSoulCell keep the two in step and raise fireDirty.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Keeps the two-sheet flame overlay in step with the burn state on each call. It builds
        /// the objects once, rebuilds the meshes only when stature changes, swaps the materials
        /// between ordinary and soul flames, and turns the overlay about the vertical axis toward
        /// the camera.
        /// </summary>
        void ShowBurning()
        {
            // Any one failing condition hides an existing overlay and returns before anything is
            // built, so no objects exist until the first burn.
            bool want = inside && !dying && (fireTicks > 0 || soulTicks > 0) && looksOk;
            if (!want)
            {
                if (burnGo != null && burnGo.activeSelf) burnGo.SetActive(false);
                return;
            }
            bool soul = soulTicks > 0;
            // Both children are created together and stored in burnParts, so the code below can
            // index burnParts[0] and [1] as soon as burnGo exists.
            if (burnGo == null)
            {
                burnGo = new GameObject("Burning") { layer = layer };
                burnGo.transform.SetParent(stage, false);
                for (int n = 0; n < 2; n++)
                {
                    var half = new GameObject("Flames" + n) { layer = layer };
                    half.transform.SetParent(burnGo.transform, false);
                    half.AddComponent<MeshFilter>();
                    var mr = half.AddComponent<MeshRenderer>();
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    burnParts[n] = half;
                }
            }
            // burnBuiltFor caches the stature the meshes were made for, so the geometry is rebuilt
            // only when stature changes, not on every call.
            if (burnBuiltFor != stature)
            {
                burnBuiltFor = stature;
                var build = new FluidSheet[] { new FluidSheet(), new FluidSheet() };
                // hw is the half-width in sheet units, dept scales every vertex, rise is the
                // bottom of the current quad, and squeeze moves each later quad 0.03 further along
                // z so overlapping quads do not share a plane.
                float hw = 0.5f, dept = Half * 2f * 1.4f, rise = 0f, squeeze = 0f;
                int joint = 0;
                float bottom = Height / dept;
                // One quad 1.4 units tall is added per step while the remaining height stays above
                // zero. Each step lifts rise by Outline, multiplies the width by StormWide and
                // moves on to the next joint. Quads alternate between the two sheets by joint
                // parity.
                for (; bottom > 0f; bottom -= Outline, rise += Outline, hw *= StormWide, squeeze -= 0.03f, joint++)
                {
                    float u0 = 0f, u1 = 1;
                    // The U coordinates are mirrored for joints 0–1, 4–5, 8–9 and so on. Each
                    // sheet therefore gets mirrored, plain, mirrored flames going up: sheet 0
                    // takes joints 0, 2 and 4.
                    if (joint / 2 % 2 == 0) { u0 = 1; u1 = 0; }
                    build[joint % 2].Quad(
                        new Vector3( hw, rise, squeeze) * dept, new Vector3(-hw, rise, squeeze) * dept,
                        new Vector3(-hw, rise + 1.4f, squeeze) * dept, new Vector3( hw, rise + 1.4f, squeeze) * dept,
                        new Vector2(u1, 1), new Vector2(u0, 1), new Vector2(u0, 0), new Vector2(u1, 0), Color.white);
                }
                for (int n = 0; n < 2; n++)
                {
                    var mf = burnParts[n].GetComponent<MeshFilter>();
                    // An existing mesh is cleared and refilled rather than replaced, so a rebuild
                    // does not leave a second mesh behind.
                    Mesh mesh = mf.sharedMesh != null ? mf.sharedMesh : new Mesh { name = "hnr_dungeon_flames" };
                    mesh.Clear();
                    mesh.SetVertices(build[n].v);
                    mesh.SetUVs(0, build[n].uv);
                    mesh.SetColors(build[n].col);
                    mesh.SetTriangles(build[n].t, 0);
                    mesh.RecalculateBounds();
                    mf.sharedMesh = mesh;
                }
            }
            if (!burnGo.activeSelf) burnGo.SetActive(true);
            for (int n = 0; n < 2; n++)
            {
                var r = burnParts[n].GetComponent<MeshRenderer>();
                // Entries 4 and 5 of anims are the ordinary flame materials for sheets 0 and 1,
                // and 6 and 7 the soul ones. The material is assigned only when it differs from
                // the current one.
                var want2 = anims[soul ? (n == 0 ? 6 : 7) : (n == 0 ? 4 : 5)].mat;
                if (r.sharedMaterial != want2) r.sharedMaterial = want2;
            }
            // face the camera
            Vector3 d = stage.InverseTransformPoint(cam.transform.position) - pos; d.y = 0;
            // The camera offset is flattened to the horizontal plane, so the overlay only yaws.
            // When the camera is almost straight above pos, normalising would be meaningless, so
            // the identity rotation is used instead.
            Quaternion rot = d.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(-d.normalized, Vector3.up) : Quaternion.identity;
            burnGo.transform.localRotation = rot;
            // The overlay sits at pos, shifted along its own facing axis by a distance derived
            // from Height, Half, WinShrink, MouseShare and FollowRun.
            burnGo.transform.localPosition = pos + rot * new Vector3(0f, 0f, -(MouseShare - (int)(Height / (Half * WinShrink)) * FollowRun) * Half * WinShrink);
        }

        
        /// <summary>
        /// Applies one tick of fluid and fire physics to a dropped item. Water and lava flows under
        /// its small box push it, deep fluid drags it and lifts it slightly, and otherwise it
        /// falls. Lava and fire also cost it hit points. Returns false only when its hp drops to
        /// zero or below, and true otherwise.
        /// </summary>
        bool LooseInFluid(Loose l)
        {
            // The box reaches 0.124 out on x and z and spans 0.001 to 0.249 above l.p on y.
            Vector3 lo = l.p - new Vector3(0.124f, -0.001f, 0.124f), hi = l.p + new Vector3(0.124f, 0.249f, 0.124f);
            const float winner = 0.014f, lava = 0.0023333333f;   // push per tick from water and from lava
            const float cap = 0.4f;                              // below this depth the push scales with depth
            float worstDeep = 0f, worstDeep1 = 0f;               // the deepest amount of water and lava this loose box stands in
            Vector3 sumWater = Vector3.zero, sumLava = Vector3.zero; bool nextHeat = false;
            // These ranges cover each cell the box overlaps. For l.p = (2.5, 4.0, 2.5), x runs
            // 2..2, y runs floor(4.001)=4..ceil(4.249)-1=4 and z runs 2..2, so a single cell is
            // checked.
            for (int x = Mathf.FloorToInt(lo.x); x <= Mathf.CeilToInt(hi.x) - 1; x++)
            for (int y = Mathf.FloorToInt(lo.y); y <= Mathf.CeilToInt(hi.y) - 1; y++)
            for (int z = Mathf.FloorToInt(lo.z); z <= Mathf.CeilToInt(hi.z) - 1; z++)
            {
                Vector3Int c = new Vector3Int(x, y, z);
                if (fires.ContainsKey(c)) nextHeat = true;
                if (!fluids.TryGetValue(c, out Fluid f)) continue;
                float top = y + FluidHeight(c);
                if (top < lo.y) continue;                         // only a pour standing high enough to reach it
                Vector3 pull = FlowOf(c);
                // Depth is measured from the fluid surface down to the item's base. Kind 1 counts
                // as water and every other kind as lava. Below cap the flow is weighted by the
                // deepest depth seen so far, and from cap on it counts in full.
                if (f.kind == 1) { worstDeep = Mathf.Max(worstDeep, top - l.p.y); sumWater += worstDeep < cap ? pull * worstDeep : pull; }
                else           { worstDeep1 = Mathf.Max(worstDeep1, top - l.p.y); sumLava += worstDeep1 < cap ? pull * worstDeep1 : pull; }
            }
            // Only the direction of the summed flow is used. Its length never changes the
            // strength, which is fixed by scale.
            void Push(Vector3 sum, float scale)
            {
                if (sum.sqrMagnitude < 1e-5f) return;            // flows that cancel out push nowhere
                Vector3 kick = sum.normalized * scale;
                // An item that is almost still on x and z gets at least 0.0045 of push, so a weak
                // current can still start it moving.
                if (Mathf.Abs(l.v.x) < 0.003f && Mathf.Abs(l.v.z) < 0.003f && kick.magnitude < 0.0045f)
                    kick = kick.normalized * 0.0045f;
                l.v += kick;
            }
            // With no fluid or fire anywhere in the world, only gravity applies and the item takes
            // no damage.
            if (fluids.Count == 0 && fires.Count == 0) { l.v.y -= 0.04f; return true; }
            if (worstDeep > 0f) Push(sumWater, winner);
            if (worstDeep1 > 0f) Push(sumLava, lava);
            // Deeper than WinCrumbleEach, water keeps 99% of horizontal speed per tick and lava
            // 95%. Both add 0.0005 upward while v.y is under 0.06, in place of the 0.04 gravity
            // step.
            if (worstDeep > WinCrumbleEach) { l.v.x *= 0.99f; l.v.y += l.v.y < 0.06f ? 0.0005f : 0f; l.v.z *= 0.99f; }
            else if (worstDeep1 > WinCrumbleEach) { l.v.x *= 0.95f; l.v.y += l.v.y < 0.06f ? 0.0005f : 0f; l.v.z *= 0.95f; }
            else l.v.y -= 0.04f;
            string id = l.item != null ? MCItems.IdOf(l.item) : null;
            // Netherite items are still pushed and dragged above, but are exempt from all damage.
            if (id != null && id.Contains("netherite")) return true;
            // Per tick, standing in lava costs 4 hp and overlapping a fire cell costs 1, so lava
            // next to fire costs 5.
            float dmg = (worstDeep1 > 0f ? 4f : 0f) + (nextHeat ? 1f : 0f);
            if (dmg <= 0f) return true;
            l.hp -= dmg;
            if (worstDeep1 > 0f) PlayAt(fizz, l.p, 0.4f, 2f + UnityEngine.Random.value * 0.4f);
            return l.hp > 0f;
        }
        #region The flint and steel
        /// A plain flint and steel lights the empty cell in front of the aimed face. The enchanted one, on a press, raises a
        /// soul-fire pillar where it is aimed and then cools down for five seconds; while cooling it only sputters.
        static bool IsJesseFlint(Item it) => FlintSteel.Is(it);
        static bool IsPlainFlint(Item it) => FlintSteel.IsPlain(it);
        /// <summary>
        /// Handles a use with either flint and steel. A return of false means the item was not one
        /// of them, or the plain one had nothing valid to light, and the click is left untaken. A
        /// return of true means the use was handled.
        /// </summary>
        bool UseFlint(Item it, int slot, bool press)
        {
            // The plain flint needs an aimed block whose cell exists. The fire goes in the
            // neighbouring cell across the aimed face, and only if that cell is empty and fire can
            // survive there.
            if (IsPlainFlint(it))
            {
                Cell hit = null;
                if (!aimBlock || !aimOk || !cells.TryGetValue(aimCell, out hit)) return false;
                Vector3Int o = aimCell + aimFace;
                if (!EmptyAt(o) || !FireCanSurvive(o)) return false;
                clickTaken = true;
                attackTime = 0f;
                SetFire(o, 0);
                if (FlintSteel.Ignite.Length > 0) PlayAt(FlintSteel.Ignite[0], (Vector3)o + Vector3.one * 0.5f, 1f, UnityEngine.Random.value * 0.4f + 0.8f);
                for (int k = 0; k < 4; k++) AddFleck(FleckKind.Spark, o + new Vector3(0.5f, WinCrumbleEach, 0.5f) + Rnd3(MouseShare),
                    new Vector3(Rnd(0.06f), 0.04f + UnityEngine.Random.value * 0.05f, Rnd(0.06f)), 6 + UnityEngine.Random.Range(0, 5), 0.06f, null, 0.96f);
                // Wear is applied only after a fire was actually set, so a failed strike costs no
                // durability.
                if (MCItems.Wear(it, 1, true))           // worn out
                {
                    PlayLoose(toolBreak, 0.8f, 0.8f + UnityEngine.Random.value * 0.4f);
                    // The item is removed from its slot only if it is still first in that slot.
                    // Any exception from Discard is ignored, so the break path still reaches Sync.
                    if (MinerInv.Slots[slot].Count > 0 && MinerInv.Slots[slot][0] == it) MinerInv.Slots[slot].RemoveAt(0);
                    try { MinerInv.Discard(it); } catch { }
                    Plugin.Log.LogInfo("[dungeon] the flint and steel broke");
                }
                MinerInv.Sync();
                return true;
            }
            if (!IsJesseFlint(it)) return false;
            // clickTaken is set before the press check, so holding the button with the enchanted
            // flint claims the click but does nothing.
            clickTaken = true;
            if (!press) return true;                     // only a press strikes
            attackTime = 0f;
            Vector3 at = HandPoint();
            // While the cooldown runs, a press only sputters with sound, sparks and smoke, and
            // neither searches for a base nor restarts the cooldown.
            if (ItemCooldowns.Cooling(it))
            {
                if (FlintSteel.Ignite.Length > 0) PlayLoose(FlintSteel.Ignite[0], 0.5f, UnityEngine.Random.value * MouseShare + 1.1f);   // muted
                PlayLoose(fizz, MouseShare, 2.4f + UnityEngine.Random.value * 0.5f);
                for (int k = 0; k < 3; k++) AddFleck(FleckKind.Spark, at + Rnd3(0.05f), new Vector3(Rnd(0.06f), FollowRun + UnityEngine.Random.value * 0.04f, Rnd(0.06f)), 4 + UnityEngine.Random.Range(0, 4), 0.04f, null, 0.96f);
                for (int k = 0; k < 2; k++) AddFleck(FleckKind.Smoke, at + Rnd3(0.05f), new Vector3(Rnd(0.01f), 0.025f, Rnd(0.01f)), MostGlows + UnityEngine.Random.Range(0, 6), 0.08f, null, 0.96f);
                return true;
            }
            if (FlintSteel.Ignite.Length > 0) PlayLoose(FlintSteel.Ignite[0], StormWide, UnityEngine.Random.value * 0.4f + 0.8f);
            for (int k = 0; k < 6; k++) AddFleck(FleckKind.Spark, at + Rnd3(0.05f), new Vector3(Rnd(0.08f), 0.03f + UnityEngine.Random.value * 0.06f, Rnd(0.08f)), 5 + UnityEngine.Random.Range(0, 5), 0.05f, null, 0.96f);
            for (int k = 0; k < 3; k++) AddFleck(FleckKind.Soul, at + Rnd3(0.05f), new Vector3(Rnd(0.01f), FollowRun, Rnd(0.01f)), 8 + UnityEngine.Random.Range(0, 6), 0.08f, null, 0.96f);
            // The sparks and soul flecks above play on every strike that is not cooling, whether
            // or not a base is found.
            if (!PillarBase(out Vector3Int b))
            {
                // nowhere to raise a pillar: only a fizzle
                PlayLoose(fizz, 0.4f, 2.2f + UnityEngine.Random.value * 0.5f);
                for (int k = 0; k < 4; k++) AddFleck(FleckKind.Smoke, at + Rnd3(0.08f), new Vector3(Rnd(0.01f), 0.03f, Rnd(0.01f)), 12 + UnityEngine.Random.Range(0, 8), 0.12f, null, 0.96f);
                return true;
            }
            RaisePillar(b);
            // The five-second cooldown starts whenever a base was found, including when
            // RaisePillar returns early because FluidLooks() is false or a fluid fills the base.
            ItemCooldowns.Set("Item_EnchantedFlintAndSteel", 5f);
            return true;
        }
        /// Where a use's sparks and smoke come off: the hand holding the enchanted steel, else the right hand, else the body.
        Vector3 HandPoint()
        {
            // The hand holding the enchanted flint wins, right before left. If neither holds it,
            // the right hand is used, and if that has no object either the point falls back to a
            // height of stature × WinSit above pos.
            GameObject hand = heldR.go != null && IsJesseFlint(heldR.item) ? heldR.go : heldL.go != null && IsJesseFlint(heldL.item) ? heldL.go : heldR.go;
            if (hand != null) return stage.InverseTransformPoint(hand.transform.position);
            return pos + Vector3.up * (stature * WinSit);
        }
        /// Where a pillar would stand: under the aimed mob's feet, else in front of the aimed face, dropped onto the floor below.
        bool PillarBase(out Vector3Int c)
        {
            c = default;
            Vector3Int a;
            // A live aimed mob takes priority: the cell just above its feet is used. Otherwise the
            // cell across the aimed face is used, and with neither there is no base.
            if (farMob != null && farMob.Alive) a = Vector3Int.FloorToInt(farMob.p + Vector3.up * WinCrumbleEach);
            else if (farHit) a = farCell + farFace;
            else return false;
            if (cells.ContainsKey(a)) a += Vector3Int.up;     // inside a block: one up
            // Drops at most six cells, and stops once there is floor below or MinY is reached.
            // Aiming at y=10 with floor at y=6 drops to y=7. With the floor eight cells down, the
            // search ends at y=4 with nothing below, and the base is rejected.
            for (int k = 0; k < 6 && !cells.ContainsKey(a + Vector3Int.down) && a.y > MinY; k++) a += Vector3Int.down;
            if (cells.ContainsKey(a) || !cells.ContainsKey(a + Vector3Int.down)) return false;   // blocked, or nothing to stand on
            // Reach is measured from Eye to the centre of the base cell.
            if ((a + new Vector3(0.5f, 0.5f, 0.5f) - Eye).magnitude > PillarRange) return false;   // out of reach
            foreach (Pillar p in pillars) if (p.c == a && !p.falling) return false;              // a fresh strike on a standing pillar's base does nothing
            c = a;
            return true;
        }
        /// Starts a pillar at c with its blue light; a fluid standing there only hisses and smokes.
        void RaisePillar(Vector3Int c)
        {
            // Nothing happens at all unless FluidLooks() is true.
            if (!FluidLooks()) return;
            if (fluids.TryGetValue(c, out Fluid under))
            {
                PlayAt(fizz, (Vector3)c + Vector3.one * 0.5f, 0.6f, 2f + UnityEngine.Random.value * 0.4f);
                for (int k = 0; k < 8; k++) AddFleck(FleckKind.Smoke,
                    (Vector3)c + new Vector3(0.5f, 0.6f, 0.5f) + Rnd3(0.4f),
                    new Vector3(Rnd(FollowRun), 0.05f, Rnd(FollowRun)), 14 + UnityEngine.Random.Range(0, 8), 0.2f, null, 0.96f);
                return;
            }
            // Pillars raised here are eternal, so the age-128 collapse in PillarsTick does not
            // apply to them. The light starts at zero intensity, and PillarsTick raises it during
            // the first eight ticks.
            Pillar p = new Pillar { c = c, seed = UnityEngine.Random.value * 100f, eternal = true };
            // a blue point light at the foot
            var go = new GameObject("SoulGlow") { layer = layer };
            go.transform.SetParent(stage, false);
            go.transform.localPosition = (Vector3)c + new Vector3(0.5f, WinSit, 0.5f);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.shadows = LightShadows.None; l.cullingMask = 1 << layer;   // the dungeon's own layer only
            l.color = new Color(EyePop, 0.75f, 1f); l.range = 7f; l.intensity = 0f;                // faded to nothing, then swells
            p.light = l;
            pillars.Add(p);
            PlayAt(FlintSteel.Crackle.Length > 0 ? FlintSteel.Crackle[0] : null, (Vector3)c + Vector3.one * 0.5f, 0.5f, 1.3f);
        }
        static bool Infiniburn(string id) => id == "netherrack" || id == "magma_block";
        #endregion
        #region Standing pillars: ticked soul-fire with a glowing tip
        /// Sets soul-fire belonging to pillar p at c, if the cell is free and inside the world.
        bool SoulAt(Vector3Int c, Pillar p)
        {
            // A cell is refused if it is solid, holds fluid, already burns with soul-fire, is
            // Reserved, or lies outside MinY..MaxY. Refusing it is what lets PillarsTick end a
            // pillar whose foot cannot catch.
            if (cells.ContainsKey(c) || fluids.ContainsKey(c) || soulFires.ContainsKey(c) || Reserved(c) || c.y < MinY || c.y > MaxY) return false;
            if (fires.Remove(c)) fireDirty = true;           // soul-fire replaces an ordinary fire
            // born records the tick of creation. InSoulCells ignores the cell until two ticks have
            // passed.
            soulFires[c] = new SoulCell { p = p, born = soulClock };
            // made keeps cells in the order they were set, and the falling step in PillarsTick
            // removes the last one added as the top.
            p.made.Add(c);
            FireSaveDirty(c);
            // lastBorn drives both the regrow puff and the 18-tick fireDirty window in
            // PillarsTick.
            p.lastBorn = soulClock; fireDirty = true;
            return true;
        }
        void RemoveSoulCell(Vector3Int c)
        {
            // Removing a cell that is not in soulFires does nothing, so callers can remove without
            // checking first.
            if (!soulFires.TryGetValue(c, out SoulCell sc)) return;
            soulFires.Remove(c);
            sc.p.made.Remove(c);
            fireDirty = true;
            FireSaveDirty(c);
        }
        void SmokeAt(Vector3Int c, int n)    // puffs of smoke where soul-fire went out
        {
            for (int k = 0; k < n; k++) AddFleck(FleckKind.Smoke, (Vector3)c + new Vector3(0.5f + Rnd(EyePop), UnityEngine.Random.value * StormWide + WinCrumbleEach, 0.5f + Rnd(EyePop)),
                new Vector3(Rnd(FollowRun), 0.05f + UnityEngine.Random.value * 0.03f, Rnd(FollowRun)), 16 + UnityEngine.Random.Range(0, 12), EyeBlink + UnityEngine.Random.value * WinCrumbleEach, new Color(MouseShare, 0.34f, 0.4f, 0.85f), 0.96f);
        }
        /// Puts out the soul-fire at c: the whole pillar when c is its foot, otherwise the one cell.
        bool PutOutSoul(Vector3Int c)
        {
            // The return value says whether c held soul-fire at all.
            if (!soulFires.TryGetValue(c, out SoulCell sc)) return false;
            PlayAt(fizz, (Vector3)c + Vector3.one * 0.5f, 0.6f, 2.2f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.6f);
            if (c == sc.p.c)
            {
                // made is copied first because EndPillar empties it while the loop would still be
                // reading it.
                foreach (Vector3Int m in sc.p.made.ToArray()) SmokeAt(m, 4);
                EndPillar(sc.p);
            }
            else
            {
                SmokeAt(c, 4);
                RemoveSoulCell(c);
            }
            return true;
        }
        /// After a change at c, puts out a pillar whose foot at c or just above it has lost its floor.
        void WakeSoul(Vector3Int c)
        {
            // Only the pillar's foot needs a floor, so the changed cell and the one above it are
            // the only candidates checked.
            if (soulFires.Count == 0) return;
            void Check(Vector3Int n)
            {
                if (soulFires.TryGetValue(n, out SoulCell sc) && sc.p.c == n && !cells.ContainsKey(n + Vector3Int.down))
                    PutOutSoul(n);
            }
            Check(c); Check(c + Vector3Int.up);
        }
        void EndPillar(Pillar p)
        {
            // Iterates a copy because RemoveSoulCell removes each cell from made during the loop.
            foreach (Vector3Int c in p.made.ToArray()) RemoveSoulCell(c);
            if (p.light != null) Destroy(p.light.gameObject);
            pillars.Remove(p);
        }
        /// Each pillar's tick: for eight ticks the light swells at a dry, grounded foot; then the foot erupts and soul-fire
        /// grows up to two cells above it, the light fades, and flecks and smoke rise. A pillar that is not eternal falls
        /// apart from the top down. The nearest pillar crackles now and then, and soul-fire contact is handled last.
        void PillarsTick(ENT_Player pl)
        {
            soulClock++;
            float near = float.MaxValue; Vector3 nearAt = Vector3.zero;
            // Runs backwards because EndPillar removes the current pillar from the list. An index
            // that has moved past the end is skipped.
            for (int k = pillars.Count - 1; k >= 0; k--)
            {
                if (k >= pillars.Count) continue;
                Pillar p = pillars[k];
                p.age++;
                Vector3 foot = (Vector3)p.c + new Vector3(0.5f, 0f, 0.5f);
                if (p.age < 8)
                {
                    // the foot must stay dry and on solid ground while the light swells
                    if (fluids.ContainsKey(p.c) || !cells.ContainsKey(p.c + Vector3Int.down)) { EndPillar(p); continue; }
                    // The light grows linearly while charging, e.g. age 4 gives 0.6 × 4 / 8 = 0.3.
                    p.light.intensity = 0.6f * p.age / 8f;
                    for (int n = 0; n < 2; n++)
                    {
                        float ang = UnityEngine.Random.value * Mathf.PI * 2f, dist = 0.15f + UnityEngine.Random.value * EyePop;
                        AddFleck(FleckKind.Soul, foot + new Vector3(Mathf.Cos(ang) * dist, 0.05f, Mathf.Sin(ang) * dist),
                            new Vector3(0, FollowRun + UnityEngine.Random.value * 0.03f, 0),
                            6 + UnityEngine.Random.Range(0, 6), 0.05f + UnityEngine.Random.value * 0.03f, null, 0.96f);
                    }
                    continue;
                }
                // The foot is lit on tick 8. If SoulAt refuses the cell, the whole pillar ends.
                if (p.grown == 0)                            // the foot catches
                {
                    if (!SoulAt(p.c, p)) { EndPillar(p); continue; }
                    Erupt(p, foot);
                    // growAt paces the growth. Lit at age 8 with growAt 10, the first cell above
                    // grows at age 10 and the second at age 12, each growth pushing growAt two
                    // ticks further.
                    p.grown = 1; p.growAt = p.age + 2;
                }
                if (!p.falling)
                {
                    // A cell above grows only while the cell below belongs to this pillar. A cell
                    // that has lost its support goes out with smoke. Because n=1 runs before n=2,
                    // a regrown lower cell is back in time to keep the one above it.
                    for (int n = 1; n < 3; n++)
                    {
                        Vector3Int fc = p.c + Vector3Int.up * n;
                        bool under = soulFires.TryGetValue(fc + Vector3Int.down, out SoulCell uc) && uc.p == p;
                        bool own = soulFires.TryGetValue(fc, out SoulCell oc) && oc.p == p;
                        // The burst plays only when a cell grows back after more than 20 quiet
                        // ticks on a pillar older than 18.
                        if (under && !own && p.age >= p.growAt) { bool puff = soulClock - p.lastBorn > 20 && p.age > 18; if (SoulAt(fc, p)) { p.growAt = p.age + 2; if (puff) RegrowPuff(fc); } }
                        else if (!under && own) { SmokeAt(fc, 4); RemoveSoulCell(fc); }
                    }
                }
                // A pillar left with no cells, for example after everything was put out, is
                // removed.
                if (p.made.Count == 0) { EndPillar(p); continue; }
                // fireDirty stays raised for 18 ticks after any cell is born.
                if (soulClock - p.lastBorn < 18) fireDirty = true;
                // Only a pillar that is not eternal starts falling, at age 128, and it does so
                // once.
                if (!p.eternal && !p.falling && p.age >= 128) { p.falling = true; PlayAt(fizz, foot + Vector3.up, 0.7f, 1.6f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.4f); }
                if (p.falling)
                {
                    if (p.light != null) p.light.intensity *= 0.85f;
                    // While falling, the light loses 15% per tick and one top cell goes out every
                    // third tick. The pillar ends when its last cell is gone.
                    if (++p.fallClock % 3 == 0) { Vector3Int top = p.made[p.made.Count - 1]; SmokeAt(top, 5); RemoveSoulCell(top); if (p.made.Count == 0) EndPillar(p); }
                }
                else
                {
                    p.flash *= 0.75f;
                    // flash starts at 1 at the eruption and decays by 0.75 per tick. The fade
                    // factor stays at 1 until rise passes MostGlows and reaches 0 fourteen ticks
                    // later. After rise 24 the light is destroyed.
                    if (p.light != null) { int rise = p.age - 8; p.light.intensity = (2.2f + p.flash * 4f) * Mathf.Clamp01(1f - (rise - MostGlows) / 14f); if (rise > 24) { Destroy(p.light.gameObject); p.light = null; } }
                    float d2 = (foot - pos).sqrMagnitude;
                    if (d2 < near) { near = d2; nearAt = foot; }
                    // Beyond 40 units (1600 squared) a pillar still counts toward the nearest
                    // crackle, but it spawns no flecks or smoke.
                    if (d2 > 1600f) continue;
                    Vector3Int topC = p.c; foreach (Vector3Int m in p.made) if (m.y > topC.y) topC = m;
                    // top is the height above the foot of the highest cell's upper face, plus
                    // MouseShare.
                    float top = topC.y + 1f - p.c.y + MouseShare;
                    if (UnityEngine.Random.value < 0.85f)
                        AddFleck(FleckKind.Soul, foot + new Vector3(Rnd(EyePop), top - 0.4f + UnityEngine.Random.value * 0.5f, Rnd(EyePop)), new Vector3(Rnd(FollowRun), 0.07f + UnityEngine.Random.value * 0.08f, Rnd(FollowRun)),
                            8 + UnityEngine.Random.Range(0, MostGlows), 0.08f + UnityEngine.Random.value * 0.06f, null, 0.96f);
                    if (UnityEngine.Random.value < 0.4f)     // flecks around the body
                    {
                        Vector3Int m = p.made[UnityEngine.Random.Range(0, p.made.Count)];
                        AddFleck(FleckKind.Soul, (Vector3)m + new Vector3(0.5f + Rnd(0.5f), UnityEngine.Random.value, 0.5f + Rnd(0.5f)),
                            new Vector3(Rnd(0.015f), 0.04f + UnityEngine.Random.value * 0.04f, Rnd(0.015f)), 6 + UnityEngine.Random.Range(0, 8), 0.06f, null, 0.96f);
                    }
                    if (UnityEngine.Random.value < 0.12f)    // smoke off the tip
                        AddFleck(FleckKind.Smoke, foot + new Vector3(Rnd(MouseShare), top + WinCrumbleEach, Rnd(MouseShare)), new Vector3(Rnd(0.01f), 0.04f, Rnd(0.01f)),
                            14 + UnityEngine.Random.Range(0, MostGlows), 0.14f, new Color(0.25f, MouseShare, 0.36f, 0.7f), 0.96f);
                }
            }
            // the nearest standing pillar crackles every 40 to 79 ticks
            if (near < float.MaxValue && soulClock >= nextCrackle)
            {
                nextCrackle = soulClock + 40 + UnityEngine.Random.Range(0, 40);
                if (FlintSteel.Crackle.Length > 0) PlayAt(FlintSteel.Crackle[0], nearAt + Vector3.up, Outline, 0.8f + UnityEngine.Random.value * MouseShare);
            }
            // Contact with soul-fire is handled after all pillar changes, so it sees this tick's
            // cells.
            SoulContact(pl);
        }
        void RegrowPuff(Vector3Int at)       // a burst when a cell grows back
        {
            for (int k = 0; k < 6; k++) AddFleck(FleckKind.Soul, (Vector3)at + new Vector3(0.5f + Rnd(MouseShare), WinCrumbleEach, 0.5f + Rnd(MouseShare)),
                new Vector3(Rnd(0.03f), 0.12f + UnityEngine.Random.value * 0.08f, Rnd(0.03f)), 8 + UnityEngine.Random.Range(0, 6), 0.09f, null, 0.96f);
            if (FlintSteel.Ignite.Length > 0) PlayAt(FlintSteel.Ignite[0], (Vector3)at + Vector3.one * 0.5f, 0.5f, 0.6f + UnityEngine.Random.value * 0.2f);
        }
        /// The foot catching: a flash, the ignite sound, now and then a roar, a shake that weakens with distance, a ring of
        /// soul flecks, a burst upward and a puff of smoke.
        void Erupt(Pillar p, Vector3 foot)
        {
            // The flash value set here feeds the light formula in PillarsTick.
            p.flash = 1f;
            PlayAt(soulIgnite, foot + Vector3.up, 1.6f, StormWide + UnityEngine.Random.value * 0.2f);
            // A roar plays only if SoulBurnEvery ticks have passed since the last one, so pillars
            // erupting close together roar once.
            if (blazeBreathe.Count > 0 && soulClock - lastRoar >= SoulBurnEvery) { lastRoar = soulClock; PlayAt(blazeBreathe[UnityEngine.Random.Range(0, blazeBreathe.Count)], foot + Vector3.up, 1f, 0.8f + UnityEngine.Random.value * 0.2f); }
            // The shake is EyeBlink at the foot and falls to zero at 14 units, e.g. half of
            // EyeBlink at 7 units. It never lowers a stronger shake already in progress.
            float d = (foot - pos).magnitude; quake = Mathf.Max(quake, Mathf.Lerp(EyeBlink, 0f, Mathf.Clamp01(d / 14f)));
            for (int k = 0; k < 18; k++)                 // a ring of soul flecks spreading from the foot
            {
                float ang = k / 18f * Mathf.PI * 2f + UnityEngine.Random.value * 0.2f, sp = 0.12f + UnityEngine.Random.value * 0.08f;
                AddFleck(FleckKind.Soul, foot + new Vector3(Mathf.Cos(ang) * MouseShare, WinCrumbleEach, Mathf.Sin(ang) * MouseShare),
                    new Vector3(Mathf.Cos(ang) * sp, 0.03f + UnityEngine.Random.value * 0.04f, Mathf.Sin(ang) * sp), 8 + UnityEngine.Random.Range(0, 6), WinCrumbleEach, null, 0.86f);
            }
            for (int k = 0; k < MostGlows; k++) AddFleck(FleckKind.Soul, foot + new Vector3(Rnd(MouseShare), 0.2f, Rnd(MouseShare)), new Vector3(Rnd(0.05f), 0.25f + UnityEngine.Random.value * 0.2f, Rnd(0.05f)), MostGlows + UnityEngine.Random.Range(0, 8), 0.12f, null, 0.88f);
            for (int k = 0; k < 8; k++) AddFleck(FleckKind.Smoke, foot + new Vector3(Rnd(0.5f), WinCrumbleEach, Rnd(0.5f)), new Vector3(Rnd(0.06f), 0.03f, Rnd(0.06f)), 14 + UnityEngine.Random.Range(0, 8), 0.2f, new Color(MouseShare, 0.34f, 0.4f, 0.8f), StormWide);
        }
        /// <summary>
        /// Tests the mob's box against soul-fire cells. The 1e-5 nudges keep a box that exactly
        /// touches a cell boundary out of the next cell: feet.x 3.0 with half 0.3 spans x cells 2
        /// and 3, and feet.y 5.0 with tall 1.8 spans y cells 5 and 6. Cells younger than two ticks
        /// do not count.
        /// </summary>
        bool InSoulCells(Vector3 feet, float half, float tall)   // a standing mob's box against any stem's cells
        {
            for (int x = Mathf.FloorToInt(feet.x - half + 1e-5f); x <= Mathf.FloorToInt(feet.x + half - 1e-5f); x++)
            for (int y = Mathf.FloorToInt(feet.y + 1e-5f); y <= Mathf.FloorToInt(feet.y + tall - 1e-5f); y++)
            for (int z = Mathf.FloorToInt(feet.z - half + 1e-5f); z <= Mathf.FloorToInt(feet.z + half - 1e-5f); z++)
                if (soulFires.TryGetValue(new Vector3Int(x, y, z), out SoulCell sc) && soulClock - sc.born >= 2) return true;
            return false;
        }
        #endregion
    }
}
