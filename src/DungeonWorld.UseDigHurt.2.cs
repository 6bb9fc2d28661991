using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved
{
 public partial class DungeonWorld : MonoBehaviour
 {
  private static Item DropOf(string id, string state = null) // what opening a block spills
  {
   if (IsWallSign(id)) return MCItems.Create(SignItemOf(id), 1);
   if (IsSlab(id)) return MCItems.Create(id, Prop(state, "type") == "double" ? 2 : 1);
   switch (id)
   {
    case "grass_block": return MCItems.Create("dirt", 1);
    case "stone": return MCItems.Create("cobblestone", 1);
    case Gravel: return MCItems.Create(
      UnityEngine.Random.value < WinCrumbleEach ? "flint" : Gravel, 1);
    case "deepslate": return MCItems.Create("cobbled_deepslate", 1);
    case "coal_ore": case "deepslate_coal_ore": return MCItems.Create("coal", 1);
    case "iron_ore": case "deepslate_iron_ore": return MCItems.Create("raw_iron", 1);
    case "copper_ore": case "deepslate_copper_ore":
     return MCItems.Create("raw_copper", UnityEngine.Random.Range(2, 6));
    case "diamond_ore": case "deepslate_diamond_ore": return MCItems.Create("diamond", 1);
    case "gold_ore": case "deepslate_gold_ore": return MCItems.Create("raw_gold", 1);
    // In the Nether these drop gold nuggets rather than raw gold.
    case "nether_gold_ore":
     return MCItems.Create("gold_nugget", UnityEngine.Random.Range(2, 7));
    case "gilded_blackstone":
     return UnityEngine.Random.value < WinCrumbleEach
      ? MCItems.Create("gold_nugget", UnityEngine.Random.Range(2, 6))
      : MCItems.Create("gilded_blackstone", 1);
    case HeartId: return MCItems.Create("resin_clump", UnityEngine.Random.Range(1, 4));
    default:
     if (id == EmeraldBlock)
     {
      // Mined back out as the article itself.
      if (Emeralds.Block == null) return null;
      var it = Emeralds.Block.itemData.GetClone(null, false);
      it.itemAsset = Emeralds.Block;
      MCItems.SetCount(it, 1);
      return it;
     }
     return MCItems.Create(id, 1);
   }
  }

  // ---------------- what opening a block gives the player -------------------

  /// <summary>A drop arcs out and waits a beat before the player can take it —
  /// no scooping back what you dug.</summary>
  private void Pop(Item it, Vector3Int c)
  {
   if (it == null) return;
   // Spilling from the block's middle, so the player is never pressed against it.
   Vector3 p = new Vector3(c.x + 0.5f + Rnd(0.25f),
    c.y + 0.5f + Rnd(0.25f) - 0.125f, c.z + 0.5f + Rnd(0.25f));
   Vector3 v = new Vector3(Rnd(WinCrumbleEach), 0.2f, Rnd(WinCrumbleEach));
   var l = new Loose { item = it, p = p, v = v, delay = MostGlows, bob = UnityEngine.Random.value * Mathf.PI * 2f };
   l.last = l.p;
   loose.Add(l);
   Show(l);
  }

  private void Wear(Item tool, MCItemDef bd)
  {
   var tier = MinerPickaxe.TierOf(tool);
   // A block struck by hand earns no wear; neither does an unbreakable tool.
   if (tier == null || tier.unbreakable || bd.hardness == 0F || tier.kind == MinerPickaxe.Kind.Spear) return;
   var td = MCData.Def(tier.mcId);
   int uses = td != null && td.durability > 0 ? td.durability : tier.material switch
   {
    "wooden" => 59,
    "stone" => 131,
    "copper" => 190,
    // Iron last 250 uses.
    "iron" => 250,
    // Brittle gold is easy to wear out in a long run.
    "golden" => EatTicks,
    "diamond" => 1561,
    "netherite" => 2031,
    _ => 250,
   };
   var pl = ENT_Player.playerObject;
   MinerPickaxe.Wear(tool, pl != null ? pl.transform.position : Vector3.zero,
    (tier.kind == MinerPickaxe.Kind.Sword ? 2F : 1F) * tier.maxUses / uses);
   // A tool may break with this strike, after the blow has been made.
   if (Top(MinerInv.Selected) != tool)
    PlayLoose(toolBreak, 0.8f, 0.8f + UnityEngine.Random.value * 0.4f);
   MinerInv.Sync();
  }

  /// <summary>Breaking a block puffs it into fragments (MCP's tileCrack
  /// particle grid): a 4x4x4 lattice over the cube, with a lift so they
  /// settle rather than drifting away.</summary>
  private void BreakDust(Vector3Int c, string id)
  {
   var t = FaceTex(id);
   if (t == null) return;
   for (int ix = 0; ix < 4; ix++)
    for (int iy = 0; iy < 4; iy++)
     for (int iz = 0; iz < 4; iz++)
     {
      Vector3 off = new Vector3((ix + 0.5f) / 4f, (iy + 0.5f) / 4f, (iz + 0.5f) / 4f);
      Vector3 vel = off - Vector3.one * 0.5f + new Vector3(Rnd(0.4f), Rnd(0.4f), Rnd(0.4f));
      // Speed is (r1 + r2 + 1) * 0.06, between 0.06 and 0.18, pointed outward from the cube's
      // centre and then given an upward lift.
      vel = vel.normalized * ((UnityEngine.Random.value + UnityEngine.Random.value + 1f) * 0.15f * 0.4f)
       + Vector3.up * WinCrumbleEach;
      Fling(t, c + off, vel,
       WinCrumbleEach * (UnityEngine.Random.value * 0.5f + 0.5f), 0.6f);
     }
  }

  /// <summary>Hit dust: the struck block's own texture, crumbled into a
  /// pixel shot off from the struck face — MCP's Block.Hit.</summary>
  private void HitDust(Vector3Int c, Vector3Int face, string id)
  {
   var t = FaceTex(id);
   if (t == null) return;
   Vector3 nv = face;
   // The two in-face axes must not be parallel to the normal; for an x face right would be
   // parallel, so up is used as the reference there.
   Vector3 ref1 = face.x != 0 ? Vector3.up : Vector3.right;
   Vector3 ref2 = Vector3.Cross(nv, ref1);
   // On the struck face itself, scattered over it.
   Vector3 origin = c + Vector3.one * 0.5f + nv * 0.6f
    + ref1 * Rnd(Outline) + ref2 * Rnd(Outline);
   Vector3 vel = new Vector3(Rnd(0.4f), Rnd(0.4f) + WinCrumbleEach, Rnd(0.4f)) * 0.2f * 0.4f;
   Fling(t, origin, vel, WinCrumbleEach * (UnityEngine.Random.value * 0.5f + 0.5f) * 0.6f, 0.6f);
  }

  /// <summary>The cooldown every attack is measured against — MCP's
  /// attackStrengthTicker. A weapon that finishes its cooldown swings at full power.</summary>
  private void CountAttack(float dt, bool input)
  {
   var held = Top(MinerInv.Selected);
   if (held != attackHeld)
   {
    attackHeld = held;
    attackSince = 0F;
   }
   // Capped at 99 so a long idle spell cannot grow this without bound; Strength clamps to 1 well
   // before that.
   attackSince = Mathf.Min(attackSince + dt, 99F);
   // A swing that hits no block restarts the charge.
   if (input && !dying && eating == null && mainSpear == null && !Charging && !Using
    && Input.GetMouseButtonDown(0) && (!aimBlock || !aimOk) && !aimCrack)
    attackSince = 0F;
  }

  // How charged the next strike is, by the held item's attack speed.
  internal float Strength() =>
   Mathf.Clamp01((attackSince + 0.025f) * CombatFatigue.SpeedOf(attackHeld));

  /// <summary>The void: MCP's fall-out-of-the-world kill.</summary>
  private void FallOut(ENT_Player pl)
  {
   dying = true;
   vel = Vector3.zero;
   digging = false;
   try { pl.Kill(VoidDeath); }
   catch (Exception e) { Plugin.Log.LogWarning($"[dungeon] the void: {e.Message}"); }
   // Kill may be refused or may throw; in that case the player goes back to spawn so the void does
   // not fire again every tick.
   if (!pl.dead) // something kept the player alive
   {
    dying = false;
    pos = Spawn; // back to spawn rather than falling again next tick
   }
   Plugin.Log.LogInfo("[dungeon] fell out of the world");
  }

  private IEnumerator LoadHurtSounds()
  {
   for (int i = 1; i <= 3; i++) // three hurt cries to vary between, as MCP has
   {
    yield return Clip($"hit{i}.ogg", c => hitClips.Add(c));
    yield return Clip($"fire_hurt{i}.ogg", c => fireHurtClips.Add(c));
   }
   for (int i = 1; i <= 4; i++) yield return Clip($"drown{i}.ogg", c => drownClips.Add(c));
   for (int i = 1; i <= 18; i++) yield return Clip($"swim{i}.ogg", c => swimClips.Add(c));
   yield return Clip("splash.ogg", c => splashClips.Add(c));
   yield return Clip("splash2.ogg", c => splashClips.Add(c));
   yield return Clip("fizz.ogg", c => fizz = c);
  }

  /// <summary>Start of a run: full air, no fire, no hurt window — and no
  /// lingering flash of red.</summary>
  private void ResetHurt()
  {
   invulnerable = hurtTime = 0;
   lastHurt = 0F;
   // A negative fireTicks is the resting value; -20 here matches the value the burn logic returns
   // to when it goes out.
   fireTicks = -20;
   soulTicks = 0;
   ClearPlayerEffects();
   air = MaxAir;
   wasInWater = false;
   Flush(false);
  }

  /// <summary>Everything that wears the player down, as the game loop's tick —
  /// air, fire and lava, MCP's order. A missing player stops before touching anything.</summary>
  private void HurtTick(ENT_Player pl)
  {
   if (dying || pl == null) return;
   if (invulnerable > 0) invulnerable--;
   // The red tint is cleared on the very tick the hurt countdown reaches zero, and never earlier.
   if (hurtTime > 0 && --hurtTime == 0) Flush(false);
   // Read before anything below moves the player.
   bool inLava = InLava;
   bool inWater = InWater;
   // Wetting makes its own sound, heavy if it fell from height — MCP's splash.
   if (inWater && !wasInWater)
   {
    var f = vel / DeathTicks;
    // Sideways speed counts for only a fifth, so the force comes mostly from falling speed; at or
    // above 0.25 the heavy splash plays.
    float force = Mathf.Min(1f, Mathf.Sqrt(f.x * f.x * 0.2f + f.y * f.y + f.z * f.z * 0.2f) * 0.2f);
    float rate = 1f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.4f;
    if (force >= 0.25f && heavySplash != null) PlayLoose(heavySplash, force, rate);
    else if (splashClips.Count > 0)
     PlayLoose(splashClips[UnityEngine.Random.Range(0, splashClips.Count)], Mathf.Max(force, 0.08f), rate);
   }
   wasInWater = inWater;
   if (fireTicks > 0)
   {
    // While in lava, the lava hit takes the place of the every-20-ticks burn, so the player is
    // never charged twice.
    if (fireTicks % 20 == 0 && !inLava)
     Hurt(pl, 1f, OnFireDeath, fireHurtClips);
    fireTicks--;
   }
   SoulBurnTick(pl, inWater);
   // Hurt sets dying when the player dies, so every later step is skipped once a death has
   // happened.
   if (dying) return; // soul fire is the last of it
   if (EyeInWater())
   {
    // Air keeps dropping to -20, then resets to 0 with a hit, so after the first hit a drowning
    // player is hurt once every 20 ticks.
    if (--air <= -20)
    {
     air = 0;
     Hurt(pl, 2f, DrownDeath, drownClips);
    }
   }
   else if (air < MaxAir) air = Mathf.Min(air + 4, MaxAir); // surfacing: 4 ticks per tick
   if (dying) return; // drowning got there first — nothing left to ignite
   // Lit is a state with its own countdown; standing in fire only restarts it.
   bool wasLit = fireTicks > 0;
   int burnTicks = fireTicks;
   if (InFire())
   {
    // MCP's Entity.setFire: a tick or two more of alight, raised to 8 seconds,
    // and it never shortens a longer one still burning.
    if (fireTicks < 0) fireTicks++;
    else fireTicks += UnityEngine.Random.Range(1, 3);
    // Never less than 160 once alight, and Max keeps a longer burn that is already running.
    if (fireTicks >= 0) fireTicks = Mathf.Max(fireTicks, 160);
    Hurt(pl, 1f, InFireDeath, fireHurtClips);
   }
   if (inLava)
   {
    fireTicks = Mathf.Max(fireTicks, MaxAir); // setFire(15)
    if (Hurt(pl, 4f, LavaDeath, fireHurtClips))
     PlayLoose(fizz, 0.4f, 2f + UnityEngine.Random.value * 0.4f);
   }
   // Water only ever lowers fireTicks to 0 or below; it never raises it.
   if (inWater) fireTicks = Mathf.Min(0, fireTicks); // extinguish() once the body is wet
   if (wasLit && fireTicks <= 0)
    PlayLoose(fizz, 0.7f, 1.6f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.4f);
   // If nothing relit the player this tick, a burn that has run out drops back to the -20 resting
   // value.
   if (fireTicks <= 0 && fireTicks <= burnTicks) fireTicks = -20;
  }

  /// <summary>Hurt with MCP's resistance window — for a while after a hit, only
  /// the part of a stronger hit that exceeds the last one gets through.</summary>
  private bool Hurt(ENT_Player pl, float amount, string type, List<AudioClip> clips)
  {
   if (dying || Winning || pl == null || pl.dead) return false;
   float over = amount;
   // invulnerable starts at 20 and counts down; while it stays above MostGlows, only the part of
   // the damage above the last hit gets through.
   if (invulnerable > MostGlows) // still settling from the last thing — MCP's leniency
   {
    // A hit no stronger than the last one in the window is dropped completely and does not update
    // lastHurt.
    if (amount <= lastHurt) return false;
    over = amount - lastHurt;
   }
   else
   {
    invulnerable = 20;
    hurtTime = MostGlows;
    Flush(true);
    var pool = clips != null && clips.Count > 0 ? clips : hitClips;
    if (pool.Count > 0)
     PlayLoose(pool[UnityEngine.Random.Range(0, pool.Count)], 1f,
      (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f + 1f);
   }
   // The full amount is stored, not the part that got through, so the next comparison is made
   // against the whole of this hit.
   lastHurt = amount;
   try
   {
    pl.Damage(new Damageable.DamageInfo
     {
      amount = over * pl.maxHealth / DeathTicks,
      type = type,
      tags = new List<string> { "NoEffects" }
     });
   }
   catch (Exception e) { Plugin.Log.LogWarning($"[dungeon] hurt: {e.Message}"); }
   if (pl.dead)
   {
    dying = true;
    vel = Vector3.zero;
    digging = false;
    Plugin.Log.LogInfo($"[dungeon] died: {type}");
   }
   // True whenever the hit was accepted, even if Damage threw an exception.
   return true;
  }

  // ---------------- the hurt flash: tint every hide red ---------------------

  /// <summary>One tint for every creature in here, on or off.</summary>
  private void Flush(bool on)
  {
   // Repainting every material is skipped when the tint is already in the state asked for.
   if (flushed == on) return;
   flushed = on;
   var c = on ? new Color(1f, WinFall, WinFall) : Color.white;
   foreach (var m in climberMats.Values) if (m != null) m.color = c;
  }

  private void DrawAir()
  {
   // Hidden while any inventory is open; otherwise shown underwater, or above water until the
   // meter has refilled.
   if (Event.current.type != EventType.Repaint || MinerInvUI.AnyOpen || !EyeInWater() && air >= MaxAir)
    return;
   if (airTex == null) airTex = Tex("air");
   if (airBurstTex == null) airBurstTex = Tex("air_bursting");
   if (airTex == null) return;
   // Drawn in real pixels, like MCP's scaled 2D matrix.
   float s = Mathf.Max(1, MinerInvUI.HudScaleNow);
   var save = GUI.matrix;
   GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1));
   float w = Mathf.Floor(Screen.width / s);
   float h = Mathf.Floor(Screen.height / s);
   // The meter is anchored 91 scaled pixels right of screen centre and bubbles are laid out
   // leftward, 8 pixels apart.
   int mid = (int)w / 2 + 91;
   float y = h - 39f + 7f - LowestPitch
    - (WitheromeoBar.On(ENT_Player.playerObject) ? 8 : 0);
   int a = Mathf.Clamp(air, 0, MaxAir);
   // The -2 makes the last bubble turn to its bursting form slightly before it empties, so partial
   // is 0 or 1.
   int full = Mathf.CeilToInt((a - 2) * LowestPitch / 300f);
   int partial = Mathf.CeilToInt(a * LowestPitch / 300f) - full;
   for (int i = 0; i < full + partial; i++)
   {
    // The bursting bubble, in the slot air runs out of, once breathing is lost.
    var t = i >= full ? airBurstTex ?? airTex : airTex;
    MCAssets.Blit(t, mid - i * 8 - 9, y, 9f, 9f);
   }
   GUI.matrix = save;
  }

  // ---------------- the scanning walk ---------------------------------------

  /// <summary>Scan, glance, do. Settles as it turns, never snaps, so it reads as a
  /// person looking around rather than a turret.</summary>
  private void Wander(float dt, bool hasMouse, float mouseYaw)
  {
   // The scan stays slow; faster read as a twitch.
   float a = 1f - Mathf.Pow(Winning ? 0.88f : 0.75f, dt * DeathTicks); // settle speed
   // Moving means horizontal speed above 0.5, compared as squared speed so no square root is
   // needed.
   bool moving = vel.x * vel.x + vel.z * vel.z > 0.25f;
   float faceYaw = moving ? Mathf.Atan2(vel.x, vel.z) * Mathf.Rad2Deg : bodyYaw;

   float wantYaw = faceYaw, wantPitch = 0f;
   placedClock = Mathf.Max(0f, placedClock - dt);
   if (WinLook(out var at) || Interest(faceYaw, moving ? LayerOff : 110f, out at))
   {
    // Looking at a thing, not past it.
    Vector3 d = at - Eye;
    float horiz = new Vector2(d.x, d.z).magnitude;
    wantYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
    wantPitch = Mathf.Clamp(
     Mathf.Atan2(-d.y, Mathf.Max(horiz, 0.01f)) * Mathf.Rad2Deg, -25f, CreakTear);
    glanceLeft = 0f; // a real interest overrules the glance
   }
   else
   {
    if (moving) glanceLeft = 0f; // heading somewhere on purpose
    else if (glanceLeft > 0f) glanceLeft -= dt;
    else if ((glanceClock -= dt) <= 0f)
    {
     glanceClock = UnityEngine.Random.Range(3f, 8f);
     glanceLeft = UnityEngine.Random.Range(0.8f, 2f);
     glanceYaw = UnityEngine.Random.Range(25f, CreakTear) * (UnityEngine.Random.value < 0.5f ? -1 : 1);
     glancePitch = UnityEngine.Random.Range(-8f, 15f);
    }
    if (glanceLeft > 0f) { wantYaw = bodyYaw + glanceYaw; wantPitch = glancePitch; }
    else if (hasMouse)
    {
     // A little of the player's own view, so watching the world matters.
     wantYaw = faceYaw + Mathf.Clamp(Mathf.DeltaAngle(faceYaw, mouseYaw) * MouseShare, -40f, 40f);
    }
    if (!grounded)
     wantPitch += vel.y > 0f ? -12f : 12f;
    else if (sneaking)
     wantPitch += 15f;
    else if (moving)
    {
     // Looks where it is about to step.
     bool ahead = Footing(pos + new Vector3(vel.x, 0f, vel.z).normalized * 0.8f);
     if (!ahead) wantPitch += 25f;
    }
   }

   // Shortest way round — DeltaAngle, or facing 350 walks through 180.
   aimYaw += Mathf.DeltaAngle(aimYaw, wantYaw) * a;
   // Pitch never wraps around, so plain subtraction is enough here.
   headPitch += (wantPitch - headPitch) * a;
  }

  /// <summary>While winning, look at the winning body's raised hip; nothing
  /// while the run is alive.</summary>
  private bool WinLook(out Vector3 at)
  {
   at = Vector3.zero;
   if (!Winning || winBody == null || !mobs.Contains(winBody)) return false;
   at = winBody.p + Vector3.up * (winBody.relicHipY
    + winBody.relicHip * Mathf.Cos(winBody.relicLean * Mathf.Deg2Rad));
   return true;
  }

  /// <summary>The closest thing worth turning to in the direction it is already
  /// facing, paying no notice to anything behind.</summary>
  private bool Interest(float ahead, float cone, out Vector3 at)
  {
   at = Vector3.zero;
   Vector3 eye = Eye;
   // Inside the cone, about the direction he is actually facing.
   bool InCone(Vector3 p)
   {
    Vector3 dd = p - eye;
    return Mathf.Abs(Mathf.DeltaAngle(ahead, Mathf.Atan2(dd.x, dd.z) * Mathf.Rad2Deg)) <= cone;
   }

   // The stone just put down: it came from the hand, so he saw it going.
   if (placedClock > 0f && InCone(placedAt)) { at = placedAt; return true; }

   // Loose stones shining nearby, and the crack — the closest wins.
   float best = float.MaxValue;
   foreach (var l in loose)
   {
    float d = (l.p - pos).magnitude;
    // A loose item must be within 5 units and inside the cone, and the closest one wins.
    if (d > 5f || d >= best || !InCone(l.p)) continue;
    best = d;
    at = l.p;
   }
   // The crack's seam, on the centre column.
   var cc = new Vector3(0.5f, CrackY, 0.5f);
   float cd = new Vector2(cc.x - pos.x, cc.z - pos.z).magnitude;
   // The crack is ignored when nearer than 0.6, the player standing on it, or farther than 2.5.
   if (crack != null && cd <= 2.5f && cd < best && cd > 0.6f && InCone(cc))
   { best = cd; at = cc; }
   return best < float.MaxValue;
  }

  private bool OnIsland(Vector3Int c) => islandCols.Contains(new Vector2Int(c.x, c.z));

  // ---------------- the furnished base: several places, one memory ----------

  /// <summary>Go furnished as one person at one place. The needed hub and mine
  /// are raised if they are not already up.</summary>
  private void Furnish(ENT_Player pl, string fracture)
  {
   // Pending edits are written against the hub and mine still shown, before those change.
   SaveNow(); // the save we left, onto the right one

   string who = HNRCharacters.HubKey(pl);
   string chapter = HNRCharacters.RunId();
   string spot = fracture ?? "here";
   clockIn = HNRCharacters.RunClock();
   HNRCharacters.ClockReached(clockIn);
   bool newRun = chapter != runShown;
   bool newHub = who != hubShown;
   if (newRun || newHub)
   {
    ClearLoose();
    ClearIsland();
    LoadIsland(who);
    hubShown = who;
   }
   // A new run or a new hub always reloads the mine as well, even at the same spot.
   bool newMine = newRun || newHub;
   if (newRun || newHub || spot != mineShown)
   {
    ClearMine();
    LoadMine(spot);
    mineShown = spot;
    newMine = true;
   }
   // The fire lines of both places are loaded again here, because fires was just cleared for both.
   if (newMine) // the new places' kindling alight, not the old place's
   {
    fires.Clear();
    fireDue.Clear();
    Settle();
    LoadFireLines(HNRCharacters.HubOf(who).fires);
    LoadFireLines(mine?.fires);
    SettleLeaves(); // the new places' groves, not the old place's
    SaveChanges();
   }
   runShown = chapter;

   // Every place that went unvisited since it was last left catches up
   // with time. Rebuilt, not replayed — the seconds spent gone never happen.
   var hub = HNRCharacters.HubOf(who);
   foreach (var f in furnaces.Values)
   {
    // A place with no leftAt, such as no mine or -1, gets no catch-up.
    double left = f.onIsland ? hub.leftAt : mine?.leftAt ?? -1;
    if (left >= 0) CatchUp(f, clockIn - left);
   }
   // And the groves.
   CatchUpGrowth(hub.leftAt, mine?.leftAt ?? -1);
  }

  /// <summary>Unfurnish before leaving a character: note when each place was
  /// left and save both.</summary>
  private void LeaveFurnished()
  {
   try
   {
    // Each place gets the same leave time, which Furnish later subtracts from clockIn.
    if (hubShown != null) HNRCharacters.HubOf(hubShown).leftAt = clockIn;
    if (mine != null) mine.leftAt = clockIn; // the mine's own clock, place by place
    fireSaveIsland = fireSaveMine = false;
    // Both are marked dirty so SaveNow writes them whatever state they were in.
    islandDirty = mineDirty = true; // both written now
    SaveNow();
   }
   catch (Exception e) { Plugin.Log.LogWarning($"[dungeon] keeping the island and the mine: {e.Message}"); }
  }

  private void ClearIsland() // the island's own cells, bedrock excepted
  {
   var gone = new List<Vector3Int>();
   // Only built cells on the island are removed; natural cells and bedrock stay.
   foreach (var kv in cells) if (!kv.Value.natural && !IsBedrock(kv.Value.id) && OnIsland(kv.Key)) gone.Add(kv.Key);
   foreach (var c in gone) Unraise(c);
   // The island's own springs and their channels.
   ClearFluids(true);
   ClearMobs(true);
  }

  private void LoadIsland(string who) // this player's build, laid fresh
  {
   var hub = HNRCharacters.HubOf(who);
   int built = 0;
   foreach (string line in hub.blocks)
    if (ParseBlock(line, out var c, out string id, out string st))
    {
     // A saved line is skipped if it has moved off the island, clashes with an existing cell or
     // falls on a reserved cell.
     if (!OnIsland(c) || cells.ContainsKey(c) || Reserved(c)) continue;
     if (id == WaterLine || id == LavaLine)
     {
      LaySource(c, id == LavaLine); // a spring, not a block to look through
      continue;
     }
     if (!Placeable(id)) continue;
     Raise(c, id, st);
     built++;
    }
   // Furnace records must be present before MakeFurnaces builds their models.
   foreach (string line in hub.furnaces) LoadFurnace(line, onIsland: true); // before the model
   MakeFurnaces(true);
   foreach (string line in hub.chests) LoadChest(line, onIsland: true); // before the chests' models, and the signs'
   foreach (string line in hub.signs) LoadSign(line, onIsland: true);
   MakeChests(true);
   Plugin.Log.LogInfo($"[dungeon] {who}'s island: {built} built, {hub.furnaces.Count} furnaces");
  }

  private void SaveIsland() // what the player built on it, and what it remembers
  {
   if (hubShown == null) return; // nothing furnished — there is no record to write
   var hub = HNRCharacters.HubOf(hubShown);
   hub.blocks = new List<string>();
   // Only cells that were edited are walked; a cell dug out to empty writes no line.
   foreach (var c in islandBuilt) // built or dug; the fixture is rebuilt, not saved
    if (cells.TryGetValue(c, out var b) && !b.natural && !IsBedrock(b.id))
     hub.blocks.Add(BlockLine(c, b.id, b.state));
   foreach (var kv in fluids) // a source is living state
    if (kv.Value.source && OnIsland(kv.Key)) hub.blocks.Add(FluidLine(kv.Key, kv.Value.kind));
   hub.furnaces = new List<string>();
   foreach (var f in furnaces.Values)
    if (f.onIsland) hub.furnaces.Add(f.Save());
   hub.chests = new List<string>();
   foreach (var ch in chests.Values)
    if (ch.onIsland) hub.chests.Add(ch.Save());
   hub.signs = new List<string>();
   foreach (var kv in signs) // wall signs live here too
    if (OnIsland(kv.Key)) hub.signs.Add(kv.Value.Save(kv.Key));
   hub.fires = FireLines(true);
   HNRCharacters.SaveHub(hubShown);
  }

  private static string BlockLine(Vector3Int c, string id, string state) =>
   $"{c.x},{c.y},{c.z},{id},{state}";

  private static bool ParseBlock(string line, out Vector3Int c, out string id,
   out string state)
  {
   c = default;
   id = state = null;
   // The split is capped at 5 parts so that commas inside the state stay in the state.
   var p = (line ?? "").Split(new[] { ',' }, 5);
   if (p.Length < 3 || !int.TryParse(p[0], out int x) || !int.TryParse(p[1], out int y)
    || !int.TryParse(p[2], out int z)) return false;
   c = new Vector3Int(x, y, z);
   // A line that has only coordinates reads back with an empty id, which marks a cell dug out.
   id = p.Length > 3 ? p[3] : "";
   state = p.Length > 4 ? p[4] : "";
   return true;
  }

  private static MineSave ReadMines() // the place-keyed store, read fresh
  {
   string json = "";
   try { json = CL_GameManager.GetGameFlag(MineFlag)?.data ?? ""; } catch { }
   MineSave ms = null;
   if (!string.IsNullOrEmpty(json))
    try { ms = JsonConvert.DeserializeObject<MineSave>(json); }
    catch (Exception e) { Plugin.Log.LogWarning($"[dungeon] the mines' save unreadable: {e.Message}"); }
   // Both a missing flag and an unreadable one fall back to an empty store, so callers never get
   // null.
   ms ??= new MineSave();
   ms.mines ??= new Dictionary<string, MineRecord>();
   return ms;
  }

  /// <summary>The player's edited mine, whole — every place in the one flag.</summary>
  private void SaveMine()
  {
   if (mine == null || mineSave == null) return;
   mine.changes = new List<string>();
   foreach (var kv in mineChanges) mine.changes.Add(kv.Value);
   mine.furnaces = new List<string>();
   foreach (var f in furnaces.Values)
    if (!f.onIsland) mine.furnaces.Add(f.Save());
   mine.chests = new List<string>();
   foreach (var ch in chests.Values)
    if (!ch.onIsland) mine.chests.Add(ch.Save());
   mine.signs = new List<string>(); // signs off the island
   foreach (var kv in signs)
    if (!OnIsland(kv.Key)) mine.signs.Add(kv.Value.Save(kv.Key));
   if (mine.peopled) mine.mobs = SaveMobs(); // the mine's creatures, if it has any
   mine.fires = FireLines(false);
   try
   {
    CL_GameManager.SetGameFlag(MineFlag, true, JsonConvert.SerializeObject(mineSave),
     autoSave: false, updateFlagData: false);
   }
   catch (Exception e) { Plugin.Log.LogWarning($"[dungeon] the mines' save: {e.Message}"); }
  }

  private void Changed(Vector3Int c) { Record(c); Wake(c); SaveChanges(); }

  private void Record(Vector3Int c)
  {
   cutDirty = true;
   CutStale(c);
   if (OnIsland(c)) { islandDirty = true; return; }
   // Later edits to the same cell replace earlier ones, keyed by position, so each cell keeps only
   // its final state.
   mineChanges[c] = cells.TryGetValue(c, out var b) ? BlockLine(c, b.id, b.state)
    : fluids.TryGetValue(c, out var f) && f.source ? FluidLine(c, f.kind)
    : $"{c.x},{c.y},{c.z}"; // empty cell = dug out
   mineDirty = true;
  }

  /// <summary>A spring's line. Only source cells are ever saved.</summary>
  private static string FluidLine(Vector3Int c, byte kind) =>
   $"{c.x},{c.y},{c.z},{(kind == 2 ? LavaLine : WaterLine)},";

  private void SaveChanges()
  {
   FlushFireSave(); // pending lit flags first
   // Only island saves are put on the half-second timer; mine saves wait for KeepMine or SaveNow.
   if (islandDirty && saveDue < 0) saveDue = Time.unscaledTime + 0.5f;
  }
  private void KeepSoon(bool island)
  {
   if (island) islandDirty = true; else mineDirty = true;
   SaveChanges();
  }

  private void SaveDue()
  {
   if (fireSaveIsland || fireSaveMine) FlushFireSave();
   if (islandDirty && saveDue < 0) saveDue = Time.unscaledTime + 0.5f;
   // saveDue of -1 means no save is scheduled.
   if (saveDue >= 0f && Time.unscaledTime >= saveDue)
   {
    saveDue = -1f;
    if (islandDirty) SaveIsland();
    islandDirty = false;
   }
  }

  /// <summary>Store the mine's edits if any are owed, immediately.</summary>
  internal void KeepMine()
  {
   // A pending fire change on the mine side counts as a mine edit that must be written.
   if (fireSaveMine)
   {
    fireSaveMine = false;
    mineDirty = true;
   }
   if (!mineDirty) return;
   SaveMine();
   mineDirty = false;
  }

  internal void SaveNow()
  {
   saveDue = -1f;
   if (islandDirty) SaveIsland();
   if (mineDirty) SaveMine();
   islandDirty = mineDirty = false;
  }
 }
}
