/*
 * Builds the dungeon's box-outline mesh, and runs the shield, the spear and a floating enchanting
 * book. The shield is raised from a hand slot, counts its raise in 20-per-second ticks, and only
 * blocks hits from the front half; a heavy blocked hit wears it and can break it out of the
 * inventory. Spear jabs and charges share attackTime and chargeTicks with the arm and held-item
 * poses, which build one matrix per held thing and split it into a transform. The book runs a
 * per-tick stage machine, Rising, Open, Binding, Sealed and Closing, over shared loose-item state,
 * with spentBooks keeping a finished book from starting again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using Newtonsoft.Json;

namespace HerobrineNotRemoved {
public partial class DungeonWorld : MonoBehaviour {
  /// <summary>
  /// Gathers every box face coordinate per axis, rounded to 1/64 (0.3 becomes 19/64 = 0.296875),
  /// into a sorted lattice and marks each cell whose centre lies strictly inside some box. It then
  /// walks every lattice line along each axis and checks the four cells around each segment. One or
  /// three filled cells, or two diagonal ones, make the segment a crease. Runs of crease segments
  /// merge into one thin bar.
  /// </summary>
  private static Mesh EdgeMesh(Aabb[] boxes) {
    var lines = new List<float>[3];
    for (int a=0; a<3; a++) {
      var set = new SortedSet<float>();
      foreach (var s in boxes) { set.Add(Mathf.Round(s.min[a]*64)/64); set.Add(Mathf.Round(s.max[a]*64)/64); }
      lines[a] = new List<float>(set);
    }
    var w = default(Lattice);
    w.nx = lines[0].Count-1;
    w.ny = lines[1].Count-1;
    w.nz = lines[2].Count-1;
    // With no boxes each count is -1, so the clamp keeps the array size legal and the result is an
    // empty mesh.
    w.inside = new bool[Mathf.Max(w.nx,0), Mathf.Max(w.ny,0), Mathf.Max(w.nz,0)];
    for (int i=0; i<w.nx; i++)
    for (int j=0; j<w.ny; j++)
    for (int k=0; k<w.nz; k++) {
      var c = new Vector3((lines[0][i]+lines[0][i+1])/2, (lines[1][j]+lines[1][j+1])/2, (lines[2][k]+lines[2][k+1])/2);
      foreach (var s in boxes) if (c.x>s.min.x && c.x<s.max.x && c.y>s.min.y && c.y<s.max.y && c.z>s.min.z && c.z<s.max.z) { w.inside[i,j,k] = true; break; }
    }
    int[] dim = { w.nx, w.ny, w.nz };
    var verts = new List<Vector3>();
    var idx = new List<int>();
    // every lattice edge where inside and outside meet at a crease: the outline of what the boxes fill
    for (int a=0; a<3; a++) {
      int b = (a+1)%3, c = (a+2)%3;
      for (int u=0; u<=dim[b]; u++)
      for (int v=0; v<=dim[c]; v++) {
        // run holds the lattice index where the current crease run began, or -1 when no run is
        // open.
        int run = -1;
        // i runs one past the last segment, where edge stays false, so a run reaching the
        // lattice's end is still closed and emitted.
        for (int i=0; i<=dim[a]; i++) {
          bool edge = false;
          if (i<dim[a]) {
            int ins=0; bool aFirst=false, aSecond=false;
            for (int s=-1; s<=0; s++)
            for (int t=-1; t<=0; t++) {
              var cell = new int[3];
              cell[a] = i; cell[b] = u+s; cell[c] = v+t;
              bool o = Inside(cell, ref w);
              if (o) ins++;
              if (s==-1 && t==-1) aFirst = o;
              if (s==0 && t==0) aSecond = o;
            }
            // With two filled cells, aFirst == aSecond means the (-1,-1) and (0,0) cells match, so
            // the filled pair is diagonal and the segment is a crease. An adjacent pair is a flat
            // face.
            edge = ins==1 || ins==3 || (ins==2 && aFirst==aSecond);
          }
          if (edge && run<0) run = i;
          else if (!edge && run>=0) {
            var p0 = Vector3.zero; var p1 = Vector3.zero;
            // Each bar is lengthened by 0.002 past both of its lattice ends.
            p0[a] = lines[a][run]-0.002f; p1[a] = lines[a][i]+0.002f;
            p0[b] = p1[b] = lines[b][u]; p0[c] = p1[c] = lines[c][v];
            // Widening both corners by 0.015 on every axis makes each bar a square rod 0.03
            // across.
            AddBox(verts, idx, Vector3.Min(p0,p1) - Vector3.one*0.015f, Vector3.Max(p0,p1) + Vector3.one*0.015f);
            run = -1;
          }
        }
      }
    }
    var m = new Mesh { name = "hnr_dungeon_outline_shape" };
    m.SetVertices(verts);
    var col = new List<Color>(); foreach (var _ in verts) col.Add(Color.white);
    m.SetColors(col);
    m.SetTriangles(idx, 0);
    m.RecalculateBounds();
    return m;
  }
  static bool IsShield(Item it) { return it != null && MCItems.IdOf(it) == "shield"; }
  /// <summary>
  /// Blocking starts only once the raise has lasted 5 ticks. shieldTicks grows by dt*20.
  /// </summary>
  bool ShieldBlocking { get { return shieldItem != null && shieldTicks >= ShieldDelay; } }
  /// <summary>
  /// The main hand is the left arm exactly when left-handed, so this asks whether the shield came
  /// from that arm's slot. For a right-handed player, the right arm shows a shield raised from the
  /// selected slot.
  /// </summary>
  bool ShieldRaisedIn(bool leftArm) { return shieldItem != null && shieldMain == (leftArm == HNRSettings.LeftHanded); }
  // the same key while holding the shield raises it instead of eating
  void RaiseShield(Item it, bool main) { shieldItem = it; shieldMain = main; shieldTicks = 0; sprinting = false; digging = false; }
  void ShieldTick(float dt, bool input) {
    if (shieldItem == null) return;
    shieldTicks += dt*20f;
    // The shield drops when input is off, the right button is up, the raising slot (selected, or
    // slot 40 for the other hand) no longer tops with this item, or the player starts eating or a
    // spear charge.
    if (!input || !Input.GetMouseButton(1) || Top(shieldMain ? MinerInv.Selected : 40) != shieldItem || eating != null || Charging) shieldItem = null;
  }
  // you can only block what you're facing
  bool ShieldBlocks(Vector3 from) {
    if (!ShieldBlocking || dying) return false;
    var d = from - pos; d.y = 0;
    // Only the horizontal direction counts. A source on the player's spot always blocks, and a dot
    // product of 0 or more covers the whole front half, so a hit exactly side-on is still blocked.
    return d.sqrMagnitude < 1e-6f || Vector3.Dot(d.normalized, LookFlat()) >= 0;
  }
  void ShieldTakes(float dmg, Mob src, bool melee) {
    // Block sound at a random pitch from 0.8 to 1.2; a live melee attacker is knocked 0.5 away
    // from the player.
    if (MCShield.Block.Length>0) PlayLoose(MCShield.Block[UnityEngine.Random.Range(0, MCShield.Block.Length)], 1, 0.8f+UnityEngine.Random.value*0.4f);
    if (melee && src!=null && src.Alive) Knock(src, 0.5f, pos-src.p);
    var s = shieldItem;
    // Blocked hits under 3 damage cost no durability; above that the wear is 1 + floor(dmg), so
    // 4.7 damage costs 5.
    if (s == null || dmg < 3) return;
    if (MCItems.Wear(s, 1 + (int)Mathf.Floor(dmg), true)) {
      shieldItem = null;
      if (toolBreak != null) PlayLoose(toolBreak, 0.8f, 0.8f+UnityEngine.Random.value*0.4f);
      // The broken item is removed from whichever slot still holds it on top, the selected one or
      // slot 40. It is removed only if it is still that slot's first entry.
      int sl = Top(MinerInv.Selected)==s ? MinerInv.Selected : 40;
      if (MinerInv.Slots[sl].Count>0 && MinerInv.Slots[sl][0]==s) MinerInv.Slots[sl].RemoveAt(0);
      try { MinerInv.Discard(s); } catch {}
      Plugin.Log.LogInfo("[dungeon] the shield broke");
    }
    MinerInv.Sync();
  }
  /// <summary>
  /// Built once and cached in dungeonShield. A missing or unreadable texture returns null without
  /// caching, so later calls try again. The mesh is two textured boxes.
  /// </summary>
  static Mesh ShieldMesh() {
    if (dungeonShield != null) return dungeonShield;
    var t = MCShield.Tex != null ? Readable(MCShield.Tex) : null;
    if (t == null) return null;
    var px = t.GetPixels32();
    var sh = new Sheet();
    MobBoxFaces(sh, B(0,0,-6, -0.5f-10.5f,-2,2*6, 22,1,0), px, t.width, t.height);
    MobBoxFaces(sh, B(26,0,-1, -3,-1,2, 6,6,0), px, t.width, t.height);
    dungeonShield = new Mesh { name = "hnr_dungeon_shield" };
    dungeonShield.SetVertices(sh.v); dungeonShield.SetNormals(sh.n); dungeonShield.SetUVs(0, sh.uv); dungeonShield.SetTriangles(sh.t, 0);
    dungeonShield.RecalculateBounds();
    return dungeonShield;
  }
  /// <summary>
  /// still forces the rest pose even while raised. The Scale flips x first, and T(-8,-8,-8) makes
  /// the rotation turn the model about its own point (8,8,8). Mirroring for the left arm negates
  /// both x and the yaw.
  /// </summary>
  Matrix4x4 ShieldDisplay(bool left, bool still = false) {
    // raised in front once the key's down, at rest a step out and down beside the arm;
    // the left arm mirrors it
    bool up = !still && ShieldRaisedIn(left);
    var at = up
      ? (left ? new Vector3(2.5f+9.01f,7,2.5f) : new Vector3(-3.49f,10+1,-2))
      : (left ? new Vector3(10,6,12) : new Vector3(10,6,-4));
    float pitch = up ? 45f : 0, continent = up ? 155 : 90f;
    if (left) { at.x = -at.x; continent = -continent; }
    return T(at.x, at.y, at.z) * R(Xyz(pitch, continent, 0)) * T(-8,-8,-8) * Matrix4x4.Scale(new Vector3(-1,1,1));
  }
  // the arm raised to block: half its swing, pitched forward and turned with the head
  static void BlockArm(bool rightArm, float headX, float headY, ref float x, ref float y) {
    // 0.9424779 rad is 54°, the forward pitch. Head pitch is clamped to -80°..25°, and head yaw to
    // ±30° on top of a fixed 30° turn to each arm's side.
    x = x*0.5f - 0.9424779f + Mathf.Clamp(headX, -80*Mathf.Deg2Rad, 25*Mathf.Deg2Rad);
    y = (rightArm ? -30 : 30)*Mathf.Deg2Rad + Mathf.Clamp(headY, -30*Mathf.Deg2Rad, 30*Mathf.Deg2Rad);
  }
  bool Charging { get { return chargeItem != null; } }
  /// <summary>
  /// Loads three numbered attack variants for each material, then the two use sounds, one clip at a
  /// time. n copies i for each lambda.
  /// </summary>
  IEnumerator LoadSpearSounds() {
    for (int i=1; i<=3; i++) {
      int n=i;
      yield return Clip("spear_attack"+n+".ogg", c => spearAttack.Add(c));
      yield return Clip("spear_wood_attack"+n+".ogg", c => spearWoodAttack.Add(c));
    }
    yield return Clip("spear_use.ogg", c => spearUse = c);
    yield return Clip("spear_wood_use.ogg", c => spearWoodUse = c);
  }
  // a stab takes as long as the spear allows; a flick with anything else
  float SwingSeconds { get { return mainSpear != null ? mainSpear.Swing : (storm ? 0.5f : 0.3f); } }
  void Jab() {
    // Only a fully recharged swing jabs. mainSpear must be set, since its wood flag picks the
    // sound set.
    if (Strength()<0.999f) return;
    attackTime = attackSince = 0;
    var ss = mainSpear.wood ? spearWoodAttack : spearAttack;
    if (ss.Count>0) PlayLoose(ss[UnityEngine.Random.Range(0, ss.Count)], 1, 1);
    JabHits();
  }
  // the spear lowered for a charge: what's charging, with which hand, and its use sound
  void Lower(Item it, bool main) {
    // Clears the previous charge's hit list and sets chargeSeen to -1 before the new charge
    // begins.
    chargeItem = it; chargeMain = main; chargeTicks = 0; chargeHits.Clear(); chargeSeen = -1;
    var te = MinerPickaxe.TierOf(it);
    // the tier's stats name before its material
    string src = te != null ? (te.stats ?? te.material) : null;
    var st = MCSpears.OfMaterial(src);
    // The wood use sound plays only when spear stats are found and are wood. Otherwise, including
    // with no tier, the normal use sound plays.
    var sfx = (st!=null && st.wood) ? spearWoodUse : spearUse;
    if (sfx!=null) PlayLoose(sfx, 1, 1);
  }
  void ChargeTick(float dt, bool input) {
    if (chargeItem == null) return;
    var st = MCSpears.Of(chargeItem);
    chargeTicks += dt*20f;
    // A charge ends at the spear's UseTicks or on any of the shield's release conditions. While it
    // lasts, ChargeHits runs every tick.
    if (!input || !Input.GetMouseButton(1) || st==null || Top(chargeMain ? MinerInv.Selected : 40)!=chargeItem || chargeTicks>=st.UseTicks) chargeItem = null;
    else ChargeHits(st);
  }
  bool ChargesWith(bool leftArm) { return chargeItem != null && chargeMain == (leftArm == HNRSettings.LeftHanded); }
  // SpearArm: the spear's rest pose, and its charge curve for the hand that's holding one
  void SpearArm(bool leftArm, float headX, float headY, ref float x, ref float y, ref float z) {
    float sgn = leftArm ? -1 : 1, he = 0.8f;
    // Angles are clamped in degrees: yaw to ±60, and pitch (after the 0.8 lift) to -120..30.
    y = Mathf.Clamp((-0.1f*sgn + headY)/Mathf.Deg2Rad, -60, 60)*Mathf.Deg2Rad;
    x = Mathf.Clamp((-Mathf.PI/2 + headX + he)/Mathf.Deg2Rad, -120, 30)*Mathf.Deg2Rad;
    if (!ChargesWith(leftArm)) return;
    var ch = MCSpears.ChargeAt(MCSpears.Of(chargeItem), chargeTicks);
    y += -sgn*ch.fast*Mathf.Deg2Rad*ch.intensity;
    z += -sgn*ch.slow*Mathf.Deg2Rad*ch.intensity*0.5f;
    // The raise phases are weighted -40, +30, -20, +20 and +10 degrees, and the slow sway adds 0.6
    // of its intensity-scaled value.
    x += Mathf.Deg2Rad*(-40*ch.raiseStart + 30*ch.raiseMiddle - 20*ch.raiseEnd + 20*ch.lower + 10*ch.raiseBack + 0.6f*ch.slow*ch.intensity);
  }
  // the held spear's mesh and texture: the trident's model, or one tier's own picture
  static bool SpearBody(Item it, out Mesh mesh, out Texture2D tex, out int kind) {
    // kind is 2 for the trident's model, and HeldEffigy.Spear for a tier drawn from its own
    // in-hand picture. True only when both a mesh and a texture were found.
    mesh = null; tex = null; kind = 0;
    var te = MinerPickaxe.TierOf(it);
    if (te == null || te.kind != MinerPickaxe.Kind.Spear) return false;
    if (Trident.IsKey(te.key)) { mesh = Trident.ModelMesh; tex = Trident.Model; kind = 2; }
    else { tex = MinerSpear.InHand(te); mesh = tex != null ? ItemMesh(tex) : null; kind = HeldEffigy.Spear; }
    return mesh != null && tex != null;
  }
  // one-axis rotations, and the matrices the held poses are built from
  static Quaternion Ax(float deg) { return Quaternion.AngleAxis(deg, Vector3.right); }
  static Quaternion Ay(float deg) { return Quaternion.AngleAxis(deg, Vector3.up); }
  /// <summary>
  /// The product turns a vector about z first, then y, then x; Around turns about point p and not
  /// the origin.
  /// </summary>
  static Quaternion Xyz(float x, float y, float z) { return Ax(x) * Ay(y) * Quaternion.AngleAxis(z, Vector3.forward); }
  static Matrix4x4 T(float x, float y, float z) { return Matrix4x4.Translate(new Vector3(x, y, z)); }
  static Matrix4x4 R(Quaternion q) { return Matrix4x4.Rotate(q); }
  static Matrix4x4 Around(Quaternion q, Vector3 p) { return Matrix4x4.Translate(p)*Matrix4x4.Rotate(q)*Matrix4x4.Translate(-p); }
  // the held thing's pose at the arm's end, decomposed into the transform
  void PoseHeld(ref Held h, bool left) {
    if (h.go==null || h.kind==0) return;
    float sgn = left?-1:1;
    // Held things drawn upper ignore the attack swing. f and s ease attackTime over two windows,
    // and f - s is the swing offset shared by the jab and the charge.
    float atk = (attackTime>0 && !h.upper) ? attackTime : 0;
    // the swing's wind-up and its extend, eased
    float f = MCSpears.InQuad(MCSpears.P(atk, 0.05f, 0.2f)), s = MCSpears.InOutExpo(MCSpears.P(atk, 0.4f, 1));
    var m = R(Ax(-90)) * R(Ay(180)) * T(sgn, 2, -10);
    if (h.kind == HeldEffigy.Spear) {
      // Only the main-hand arm's spear follows a jab, and only while mainSpear is set.
      if (!h.upper && left==HNRSettings.LeftHanded && attackTime>0 && mainSpear!=null)
        m = m * Around(Ax(-70*(f - s)), new Vector3(0,-2,2)) * T(0, 6.08f*(f - s), 0);
      if (!h.upper && ChargesWith(left)) {
        // the charge's rise, sink and sway
        var ch = MCSpears.ChargeAt(MCSpears.Of(chargeItem), chargeTicks);
        // OutBack on the remaining raise gives the charge's forward thrust a small overshoot
        // before it settles.
        float r = 1 - MCSpears.OutBack(1 - ch.raise);
        m = m*T(0,0,-6.08f*(r - ch.raiseBack)) * Around(Ax(-(70*(ch.raise - ch.raiseBack) - 40*(f - s))), new Vector3(0,-0.5f,2)) * Around(Ay(sgn*90*(ch.raise - ch.sway + 3*s + f)), new Vector3(0,0,2));
      }
      m = m*T(0,2,2) * R(Xyz(5,270,-40)) * Matrix4x4.Scale(new Vector3(1.7f,1.7f,0.85f)*h.size) * Matrix4x4.Scale(new Vector3(16,16,-16*h.zfix)) * T(h.grip.x,h.grip.y,0);
    } else if (h.kind == HeldEffigy.Shield) {
      m *= ShieldDisplay(left, h.upper);
    } else if (!h.upper && AimsWith(left)) {
      // the trident aimed
      m = m * T(left?-8:8,-17,left?-7:9) * R(Xyz(0,left?-90:90f,left?-180:180)) * T(-8,-8,-8) * Matrix4x4.Scale(new Vector3(1,-1,-1)) * TridentModel;
    } else {
      // the slung trident
      m = m * T(left?-3:11,17,left?12:-2) * R(Ay(left?-60:60)) * T(-8,-8,-8) * Matrix4x4.Scale(new Vector3(1,-1,-1)) * TridentModel;
    }
    var hd = HandFor(h, left);
    var pivot = -new Vector3(left ? 1 : -1, 10f, 0);
    // Scales about the hand pivot, (1,-10,0) for the right arm and (-1,-10,0) for the left, adds
    // the hand shift, then flips the whole pose through the origin.
    m = Matrix4x4.Translate(pivot + hd.shift) * Matrix4x4.Scale(Vector3.one * hd.scale) * Matrix4x4.Translate(-pivot) * Matrix4x4.Scale(-Vector3.one) * m;
    var bx = (Vector3)m.GetColumn(0); var by = (Vector3)m.GetColumn(1); var bz = (Vector3)m.GetColumn(2);
    float sx = bx.magnitude, sy = by.magnitude, sz = bz.magnitude;
    // A negative triple product means a mirrored basis. The sign goes onto x so LookRotation still
    // gets a proper rotation from z and y.
    if (Vector3.Dot(Vector3.Cross(bx, by), bz) < 0) sx = -sx;
    var t = h.go.transform;
    t.localPosition = (Vector3)m.GetColumn(3);
    t.localRotation = Quaternion.LookRotation(bz/sz, by/sy);
    t.localScale = new Vector3(sx, sy, sz);
  }
  static bool PlaysArchie() {
    var p = ENT_Player.playerObject;
    // is object checks the plain reference, without Unity's overloaded equality.
    return p is object && !p.dead && HNRCharacters.IdOf(p) == "archie";
  }
  /// <summary>
  /// Any item carrying an enchantment book counts unless it is tagged unpurchased.
  /// </summary>
  static bool IsTomeBook(Item it) { return it != null && Enchants.BookOf(it) != null && !it.HasTag("unpurchased"); }
  void TomeTick() {
    tomeTicks++;
    if (tome == null) { TomeLookForBook(); return; }
    var tm = tome;
    // If the book left the loose items, the book is released without being marked spent.
    if (!loose.Contains(tm.book)) { TomeLetGo(false); return; }
    if (tm.vessel != null && !loose.Contains(tm.vessel)) {
      tm.vessel = null;
      // Losing the vessel mid-bind returns the book to Open with its timer restarted.
      if (tm.stage == TomeStage.Binding) { tm.stage = TomeStage.Open; tm.t = 0; }
    }
    tm.t += 0.05f;
    tm.time++;
    // Previous open, turn and flip values are saved before this tick changes them.
    tm.oOpen = tm.open; tm.oRot = tm.rot; tm.oFlip = tm.flip;
    BookTurn(tm);
    switch (tm.stage) {
      case TomeStage.Rising: {
        // Smoothstep over t from 0 to 0.8, which is 16 ticks at 0.05 per tick: the book eases from
        // the ground to one unit above it.
        float k = Mathf.Clamp01(tm.t / 0.8f);
        k = k*k*(3 - 2*k);
        tm.book.p = Vector3.Lerp(tm.ground, tm.hover, k);
        tm.open = Mathf.Clamp01(tm.open + 0.1f);
        if (tm.t >= 0.8f) {
          tm.stage = TomeStage.Open; tm.t = 0;
          Plugin.Log.LogInfo("[archie] a book rises as his altar, in the dungeon");
        }
        break;
      }
      case TomeStage.Open:
        tm.life += 0.05f;
        tm.open = Mathf.Clamp01(tm.open + 0.1f);
        tm.book.p = tm.hover;
        // The altar closes once its life passes TomeOpenFor, the player stops playing that
        // character, or walks further than TomeWalkAway from it.
        if (tm.life > TomeOpenFor || !PlaysArchie() || (pos - tm.hover).magnitude > TomeWalkAway) {
          tm.stage = TomeStage.Closing; tm.t = 0;
          TomeSound(Enchants.Put, tm.hover, 0.6f, 1);
          break;
        }
        // Glyph strength stays 1 until life 25 and fades to 0 at 30; at life 27.5 it is 0.5.
        TomeRingGlyphs(tm, 1 - Mathf.Clamp01((tm.life - 25)/5));
        TomeLookInRing(tm);
        break;
      case TomeStage.Binding:
        TomeBind(tm);
        break;
      case TomeStage.Sealed:
        tm.open = Mathf.Clamp01(tm.open - 0.15f);
        if (tm.vessel != null) {
          float e = Mathf.Clamp01(tm.t / 0.7f);
          // The vessel's spin eases from 540 down to 30 over t 0.7 while it hops up to 0.06, then
          // drops free with a 10-tick delay.
          tm.vesselSpin = Mathf.Lerp(540, 30, e*e*(3 - 2*e));
          tm.vessel.p = tm.above + Vector3.up*(Mathf.Sin(e*Mathf.PI)*0.06f);
          if (tm.t >= 0.7f) {
            var v = tm.vessel;
            tm.vessel = null;
            v.held = false; v.delay = 10; v.v = Vector3.down*0.05f; v.last = v.p;
            Show(v);
          }
        }
        // At t 0.85 the spent book bursts into 12 puffs, is removed and discarded, and the save is
        // marked dirty. tome is cleared first.
        if (tm.t >= 0.85f) {
          for (int i=0; i<12; i++)
            Puff(tm.hover + new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), UnityEngine.Random.Range(-0.15f, 0.15f), UnityEngine.Random.Range(-0.2f, 0.2f)), new Vector3(Gauss()*0.02f, Gauss()*0.02f + 0.01f, Gauss()*0.02f), false, null);
          TomeSound(Enchants.Put, tm.hover, 0.5f, 1);
          var book = tm.book;
          tome = null;
          loose.Remove(book);
          if (book.t != null) Destroy(book.t.gameObject);
          try { MinerInv.Discard(book.item); } catch (Exception ex) { Plugin.Log.LogWarning("[archie] the spent book: " + ex.Message); }
          MCSave.MarkDirty();
        }
        break;
      case TomeStage.Closing:
        tm.open = Mathf.Clamp01(tm.open - 0.1f);
        // Closing shuts 0.1 per tick, so the book sinks for 10 ticks before TomeLetGo marks it
        // spent.
        tm.book.p = tm.hover + Vector3.down*(tm.t*0.3f);
        if (tm.open <= 0) TomeLetGo(true);
        break;
    }
    tm.jolt = Mathf.MoveTowards(tm.jolt, 0, 0.2f);
    tm.flash = Mathf.MoveTowards(tm.flash, 0, 0.11000001f);
  }
  void TomeLookForBook() {
    if (!PlaysArchie() || leaving || Winning) return;
    foreach (var l in loose) {
      // A book qualifies only when lying on the ground unheld, settled for TomeSettle, within
      // TomeNear of the player, and not already spent. The first match starts.
      if (l.fly < 0 && !l.held && l.mite == null && l.still >= TomeSettle && (l.p - pos).magnitude <= TomeNear && IsTomeBook(l.item) && !spentBooks.Contains(l.item)) {
        TomeBegin(l);
        return;
      }
    }
    // a spent book counts again once it's no longer lying in the dungeon
    if (spentBooks.Count > 0) spentBooks.RemoveWhere(it => !loose.Exists(o => o.item == it && o.fly < 0));
  }
  void TomeBegin(Loose l) {
    var tm = new Tome { book = l, stage = TomeStage.Rising, ground = l.p, hover = l.p + Vector3.up, flipTo = 0 };
    var d = pos - l.p;
    // Faces the player with the same atan2(-z, x) angle that BookTurn keeps following.
    tm.rot = tm.oRot = Mathf.Atan2(-d.z, d.x);
    l.held = true;
    l.v = Vector3.zero;
    // If no book model can be built, the item is freed and marked spent so it is not retried every
    // tick.
    if (!BuildTomeBook(tm)) {
      l.held = false;
      spentBooks.Add(l.item);
      Plugin.Log.LogWarning("[archie] no book model in the dungeon (enchanting_table_book.png)");
      return;
    }
    tome = tm;
    TomeSound(Enchants.Cast, l.p, 0.7f, 1);
    TomeSound(Enchants.Flip, l.p, 0.6f, 1);
  }
  void TomeLetGo(bool spend) {
    var tm = tome;
    // tome is cleared before anything is released, so nothing below sees a running altar.
    tome = null;
    if (tm == null) return;
    if (tm.vessel != null && loose.Contains(tm.vessel)) {
      tm.vessel.held = false;
      tm.vessel.delay = 10;
      tm.vessel.v = Vector3.zero;
      tm.vessel.last = tm.vessel.p;
      Show(tm.vessel);
    }
    if (loose.Contains(tm.book)) {
      tm.book.held = false;
      tm.book.v = Vector3.zero;
      tm.book.last = tm.book.p;
      // Resetting still makes the book settle again before TomeLookForBook can pick it up.
      tm.book.still = 0;
      if (spend) spentBooks.Add(tm.book.item);
      Show(tm.book);
      return;
    }
    // The model root is destroyed here only when the book is no longer among the loose items.
    if (tm.root != null) Destroy(tm.root.gameObject);
  }
  void TomeOut() {
    TomeLetGo(false);
    // Also forgets every push cooldown.
    tomePushed.Clear();
  }
  // the book turns toward the player and flips its pages, faster while binding
  void BookTurn(Tome tm) {
    var d = pos - tm.hover;
    // Wraps the gap into [-π, π) for the shorter way round: from rot 3.0 toward -3.0 it turns
    // +0.28, not -6. Each tick closes 40% of that gap.
    float turn = Mathf.Repeat(Mathf.Atan2(-d.z, d.x) - tm.rot + Mathf.PI, 2*Mathf.PI) - Mathf.PI;
    tm.rot += turn*0.4f;
    bool binding = tm.stage == TomeStage.Binding;
    // A new page target comes 1 tick in 4 while binding and 1 in 40 otherwise, and the loop
    // repeats until the target really moves.
    if (UnityEngine.Random.Range(0, binding ? 4 : 40) == 0) {
      float was = tm.flipTo;
      do tm.flipTo += UnityEngine.Random.Range(0, 4) - UnityEngine.Random.Range(0, 4);
      while (Mathf.Approximately(was, tm.flipTo));
    }
    // Page speed is capped at 0.2 per tick, or 0.45 while binding, and flipA smooths it.
    float pull = Mathf.Clamp((tm.flipTo - tm.flip)*0.4f, binding ? -0.45f : -0.2f, binding ? 0.45f : 0.2f);
    tm.flipA += (pull - tm.flipA)*0.9f;
    tm.flip += tm.flipA;
  }
  void TomeRingGlyphs(Tome tm, float life) {
    tm.ringTurn += 0.08f;
    // Chance goes with the square of life: at 0.5 it is 0.25 times a noise factor of 0.7 to 1.
    float chance = life*life*(0.7f + 0.3f*Mathf.PerlinNoise(tm.time*0.3f, 0.5f));
    for (int i=0; i<3; i++) {
      if (UnityEngine.Random.value > chance) continue;
      // Up to three glyphs spawn near the four quarter points of the turning ring and drift along
      // it, dimmer as life fades.
      float ang = tm.ringTurn + UnityEngine.Random.Range(0, 4)*(Mathf.PI/2) + UnityEngine.Random.value*0.4f;
      var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
      var at = tm.ground + dir*TomeRing + Vector3.up*(0.06f + UnityEngine.Random.value*0.1f);
      float shade = Mathf.Lerp(0.45f, 1, life);
      AddGlyph(at, Vector3.Cross(Vector3.up, dir)*0.05f + Vector3.up*0.004f, UnityEngine.Random.Range(10, 16), 0.06f, new Color(0.78f*shade, 0.78f*shade, shade), null, 0.98f);
    }
    if (UnityEngine.Random.value < 0.6f*life) {
      float spin = UnityEngine.Random.value*Mathf.PI*2;
      var from = tm.ground + new Vector3(Mathf.Cos(spin), 0, Mathf.Sin(spin))*(TomeRing + UnityEngine.Random.value*0.4f) + Vector3.up*UnityEngine.Random.value*0.5f;
      // With chance 0.6 × life, one more glyph starts at a random spot around the ring and is sent
      // toward the hovering book.
      AddGlyph(from, Vector3.zero, 30 + UnityEngine.Random.Range(0, 10), 0.1f*(UnityEngine.Random.value*0.5f + 0.2f)*1.6f, GlyphTint(), tm.hover, 0.96f);
    }
  }
  static Color GlyphTint() {
    // Brightness 0.4 to 1, with red and green at 0.9 of blue.
    float v = UnityEngine.Random.value*0.6f + 0.4f;
    return new Color(v*0.9f, v*0.9f, v);
  }
  void TomeLookInRing(Tome tm) {
    foreach (var l in loose) {
      if (l == tm.book || l.fly >= 0 || l.held || l.mite != null || l.item == null) continue;
      var d = l.p - tm.ground;
      // Items count when within TomeRing horizontally and 0.6 below to 1.6 above the book's ground
      // spot, and not still under a push cooldown.
      if (new Vector2(d.x, d.z).magnitude > TomeRing || d.y < -0.6f || d.y > 1.6f) continue;
      int until;
      if (tomePushed.TryGetValue(l, out until) && tomeTicks < until) continue;
      // The first item that CanTakeBook accepts with its default result starts binding and ends
      // the scan. Items before it that it does not accept are pushed away.
      if (Enchants.CanTakeBook(l.item, tm.book.item) == default) {
        TomeStartBind(tm, l);
        return;
      }
      TomePush(tm, l);
    }
  }
}
}
