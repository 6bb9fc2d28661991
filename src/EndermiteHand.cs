/*
 * Builds a four-segment sprite creature under the hand's "Slub_Root" bone and animates it in
 * LateUpdate: idle wriggling, a charge-up while aiming, a timed crush with crack overlays, and a
 * pop that sends each segment out as two halves into an EndermiteSpill. While aiming, each frame
 * sphere-casts from the player camera to find a blink target, notifying any blinkable component
 * through Endermite.Call with OnBlinkStart and OnBlinkEnd. External code drives it through
 * StartAim, Release, Squash and Pop. The crushT, popT and squirmT timers hold -1 while inactive,
 * and each entry point checks them so a crush or pop blocks aiming, and a pop ends a crush.
 */
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>
/// A high execution order makes Unity run this LateUpdate after scripts with lower orders, so the
/// creature follows the bone's final pose for the frame.
/// </summary>
[DefaultExecutionOrder(9000)]
public class EndermiteHand : MonoBehaviour
{
  /// <summary>
  /// Place, Lean and Size set the local position, the Z rotation in degrees and the uniform scale
  /// of the creature root under Slub_Root.
  /// </summary>
  static readonly Vector2 Place = new Vector2(.17f, -.085f);
  const float Ppu = 84f;
  const float Lean = -40f;
  const float Size = 1.2f;

  /// <summary>
  /// Charge reaches 1 after ChargeTime seconds of aiming, and the crush progress k reaches 1 after
  /// CrushTime seconds.
  /// </summary>
  const float ChargeTime = .6f;
  const float CrushTime = .85f;

  /// <summary>
  /// Sprite caches are static, so every instance shares one load. crackS is indexed by [segment,
  /// stage - 1] and halfS by [segment, side].
  /// </summary>
  static Sprite[] segS = new Sprite[4];
  static Sprite[,] crackS = new Sprite[4, 3];
  static Sprite[,] halfS = new Sprite[4, 2];
  static Vector2[] centres = new Vector2[4];
  static Sprite glowS, moteS;
  static bool loaded;
  static Material GlowMat;
  /// <summary>
  /// These are sorting offsets from the fingers' order. With fingers at f, segments draw at f+3,
  /// f+1, f-3 and f-5, and each crack overlay draws one above its segment.
  /// </summary>
  static int[] SegOrder = new int[] { 3, 1, -3, -5 };
  SpriteRenderer[] segs = new SpriteRenderer[4];
  SpriteRenderer[] cracks = new SpriteRenderer[4];
  int fingers = -3;

  HandItem grub;
  Transform slub, root, body;
  EndermiteSpill spill;
  ParticleSystem gibBlood;
  SpriteRenderer glow;
  int sortLayer, layer;
  Material mat;
  float scale = .45f, scaleVel, charge;
  float phase, flash, tilt, tiltVel, sink, dripDebt;
  float squirmAt, squirmT = -1f, crushT = -1f, popT = -1f;
  Vector2[] segPos = new Vector2[4];
  float[] segRot = new float[4];
  System.Collections.Generic.List<Bit> motes = new();
  bool built, aiming;
  float holdT;
  Vector3 target;
  Component hitB, lastB;
  float lastBTime;
  Vector3 lastBPos;
  AimMarks aim;
  int squeals;
  int crackStage;
  float moteDebt;

  /// <summary>
  /// Returns null when the texture cannot be loaded. The pivot is normalised to the sprite rect,
  /// and point filtering keeps the pixel art sharp.
  /// </summary>
  static Sprite Load(string name, float ppu, Vector2 pivot)
  {
    Texture2D t = MinerPickaxe.Load(Path.Combine(Endermite.Dir, name + ".png"));
    if (t == null) return null;
    t.filterMode = FilterMode.Point;
    t.wrapMode = TextureWrapMode.Clamp;
    Sprite s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), pivot, ppu);
    s.name = $"Endermite_{name}";
    return s;
  }

  /// <summary>
  /// The loaded flag is set before any work, so a failed load is not retried. If segments.json is
  /// missing or broken, pivots default to the centre and segment centres to zero.
  /// </summary>
  static void LoadAll()
  {
    if (loaded) return;
    loaded = true;
    Layout lay = null;
    string lp = Path.Combine(Endermite.Dir, "segments.json");
    if (File.Exists(lp))
      try { lay = Newtonsoft.Json.JsonConvert.DeserializeObject<Layout>(File.ReadAllText(lp)); }
      catch (System.Exception e) { Plugin.Log.LogWarning("[endermite] its segments: " + e.Message); }
    for (int s = 0; s < 4; s++)
    {
      SegInfo inf = lay?.segments != null && s < lay.segments.Count ? lay.segments[s] : null;
      Vector2 pv = inf?.pivot != null ? new Vector2(inf.pivot[0], inf.pivot[1]) : new Vector2(.5f, .5f);
      segS[s] = Load($"seg_{s}", Ppu, pv);
      for (int k = 0; k < 3; k++) crackS[s, k] = Load($"crack_{s}_{k + 1}", Ppu, pv);
      halfS[s, 0] = Load($"half_{s}_a", Ppu, pv);
      halfS[s, 1] = Load($"half_{s}_b", Ppu, pv);
      // JSON centres are in source pixels scaled by lay.scale. With scale 1, a centre of (42, 0)
      // gives (42/84, 0) = (0.5, 0) units. When lay is null, inf is also null, so lay.scale is
      // never read.
      centres[s] = inf?.centre != null ? new Vector2(inf.centre[0], inf.centre[1]) * (lay.scale / Ppu) : Vector2.zero;
    }
    glowS = Load("m_glow", 48 * 1.4f, new Vector2(.5f, .5f));
    moteS = Load("m_mote", Ppu, new Vector2(.5f, .5f));
  }

  /// <summary>
  /// These are the JSON shapes for segments.json. An omitted scale stays 1.
  /// </summary>
  class SegInfo { public float[] centre, pivot; public int[] size; }
  class Layout { public int scale = 1; public System.Collections.Generic.List<SegInfo> segments; }

  class Bit
  {
    public Transform t;
    public SpriteRenderer sr;
    public Vector3 pos, vel;
    public float age, life;
    public float angle, spin, radius;
    public float size;
    public bool inward;
  }

  /// <summary>
  /// The sorting order is relative to the finger sprite's order, so Build must copy fingers,
  /// sortLayer and layer before calling this.
  /// </summary>
  SpriteRenderer Renderer(string name, Transform parent, Material m, int order)
  {
    GameObject g = new GameObject(name) { layer = layer };
    g.transform.SetParent(parent, false);
    SpriteRenderer r = g.AddComponent<SpriteRenderer>();
    r.sharedMaterial = m;
    r.sortingLayerID = sortLayer;
    r.sortingOrder = fingers + order;
    return r;
  }

  /// <summary>
  /// A depth-first search that checks t itself first and returns the first match in child order.
  /// </summary>
  static Transform Find(Transform t, string name)
  {
    if (t.name == name) return t;
    foreach (Transform c in t)
    {
      Transform f = Find(c, name);
      if (f != null) return f;
    }
    return null;
  }

  /// <summary>
  /// built is set at the start, so a failed setup is not repeated every frame. An early return
  /// leaves root null, which makes LateUpdate exit at once.
  /// </summary>
  void Build()
  {
    built = true;
    LoadAll();
    grub = GetComponent<HandItem>();
    slub = Find(transform, "Slub_Root");
    Transform hands = Find(transform, "Slub_Fingers");
    SpriteRenderer fingerSr = hands != null ? hands.GetComponent<SpriteRenderer>() : null;
    // Segment 1 is the fixed anchor of the chain, so its sprite is treated as the required one.
    if (slub == null || fingerSr == null || segS[1] == null)
    {
      Plugin.Log.LogWarning($"[endermite] the fist: its root {slub != null}, its fingers {fingerSr != null}, its sprites {segS[1] != null}");
      return;
    }
    fingers = fingerSr.sortingOrder;
    sortLayer = fingerSr.sortingLayerID;
    layer = fingerSr.gameObject.layer;
    mat = Endermite.PartMat != null ? Endermite.PartMat : fingerSr.sharedMaterial;
    if (GlowMat == null)
      GlowMat = new Material(Shader.Find("Sprites/Default")) { name = "Endermite_Glow" };
    root = new GameObject("Endermite").transform;
    root.gameObject.layer = layer;
    root.SetParent(slub, false);
    root.localPosition = new Vector3(Place.x, Place.y, 0f);
    root.localRotation = Quaternion.Euler(0, 0, Lean);
    root.localScale = Vector3.one * Size;
    glow = Renderer("Glow", root, GlowMat, -6);
    glow.sprite = glowS;
    glow.color = new Color(1, 1, 1, 0);
    body = new GameObject("Body").transform;
    body.gameObject.layer = layer;
    body.SetParent(root, false);
    for (int s = 0; s < 4; s++)
    {
      segs[s] = Renderer("Segment" + s, body, mat, SegOrder[s]);
      segs[s].sprite = segS[s];
      cracks[s] = Renderer("Cracks", segs[s].transform, mat, SegOrder[s] + 1);
      cracks[s].enabled = false;
    }
    // A fixed pool of 16 mote renderers. Spark reuses finished ones instead of creating objects.
    for (int i = 0; i < 16; i++)
    {
      SpriteRenderer m = Renderer("Mote", root, GlowMat, 5);
      m.sprite = moteS;
      m.enabled = false;
      motes.Add(new Bit { t = m.transform, sr = m, age = 1, life = 0 });
    }
    GameObject pool = new GameObject("Spill");
    pool.layer = layer;
    pool.transform.SetParent(transform, false);
    spill = pool.AddComponent<EndermiteSpill>();
    spill.mat = mat;
    spill.layer = layer;
    spill.sortLayer = sortLayer;
    spill.order = fingers + 5;
    gibBlood = Find(transform, "Gib_Blood")?.GetComponent<ParticleSystem>();
    aim = new AimMarks(Endermite.Purple, new Color(.95f, .82f, 1f));
    // The first idle squirm comes 0.8 to 2 seconds after setup.
    squirmAt = Time.time + Random.Range(.8f, 2f);
  }

  /// <summary>
  /// Resets the animation state for a fresh appearance and re-enables segments that Break hid.
  /// scale restarts at 0.45, so the scale spring grows the creature back to 1.
  /// </summary>
  void OnEnable()
  {
    scale = .45f;
    scaleVel = 0;
    charge = 0;
    crushT = popT = -1;
    flash = tilt = tiltVel = sink = 0;
    squeals = 0;
    crackStage = 0;
    aiming = false;
    if (root != null)
      for (int s = 0; s < 4; s++) { segs[s].enabled = true; cracks[s].enabled = false; }
  }

  /// <summary>
  /// Ignored while crushing, after a pop, or while already aiming.
  /// </summary>
  internal void StartAim()
  {
    if (crushT >= 0 || popT >= 0 || aiming) return;
    aiming = true;
    holdT = 0;
    EndRot.Play("say", 4, .3f, Size, 1.4f);
  }

  void CancelAim()
  {
    aiming = false;
    if (hitB != null) Endermite.Call(hitB, "OnBlinkEnd");
    hitB = null;
  }

  /// <summary>
  /// Returns false when not aiming, or when the hold was under 0.2 seconds, which counts as a
  /// cancel. A blinkable seen within the last 0.5 seconds wins, together with its recorded
  /// position, even if the cast has since moved off it. lastB is cleared so that grace is used
  /// once.
  /// </summary>
  internal bool Release(out Vector3 to, out Component blinkable)
  {
    to = target;
    blinkable = null;
    if (!aiming) return false;
    aiming = false;
    if (holdT < .2f) { CancelAim(); return false; }
    blinkable = hitB;
    if (lastB != null && Time.time - lastBTime < .5f)
    {
      to = lastBPos;
      blinkable = lastB;
      lastB = null;
    }
    hitB = null;
    return true;
  }

  /// <summary>
  /// Runs only while aiming. Pressing Inventory cancels. The blink point defaults to full
  /// BlinkDistance along the camera's forward direction.
  /// </summary>
  void Aim(float dt)
  {
    holdT += dt;
    ENT_Player pl = ENT_Player.playerObject;
    if (pl == null || pl.cam == null) return;
    if (InputManager.GetButton("Inventory").Down) { CancelAim(); return; }
    Transform c = pl.cam.transform;
    Vector3 o = c.position, fwd = c.forward;
    float blinkDistance = Endermite.BlinkDistance;
    target = o + fwd * blinkDistance;
    // Back-face hits are enabled so a cast starting inside a collider still reports it. The
    // previous setting is restored at the end, and both early returns come before it is changed.
    bool bf = Physics.queriesHitBackfaces;
    Physics.queriesHitBackfaces = true;
    if (Physics.SphereCast(o, pl.cCon != null ? pl.cCon.radius : .3f, fwd,
        out RaycastHit hit, blinkDistance, Endermite.BlinkMask))
    {
      target = o + fwd * hit.distance;
      // OnBlinkStart is called again on every frame the cast stays on a blinkable, and that hit's
      // position and time are recorded for Release.
      Component b = Endermite.BlinkableType != null ? hit.collider.GetComponent(Endermite.BlinkableType) : null;
      if (b != null)
      {
        hitB = b;
        Endermite.Call(b, "OnBlinkStart");
        lastB = b;
        lastBPos = target;
        lastBTime = Time.time;
      }
      else if (hitB != null)
      {
        Endermite.Call(hitB, "OnBlinkEnd");
        hitB = null;
      }
    }
    else if (hitB != null)
    {
      Endermite.Call(hitB, "OnBlinkEnd");
      hitB = null;
    }
    Physics.queriesHitBackfaces = bf;
  }

  /// <summary>
  /// Starts the crush timeline and kicks the tilt spring for a lurch. It has no effect before Build
  /// succeeds, during a crush or after a pop.
  /// </summary>
  internal void Squash()
  {
    if (root == null || crushT >= 0 || popT >= 0) return;
    crushT = 0;
    squeals = 0;
    crackStage = 0;
    tiltVel += 420f;
  }

  /// <summary>
  /// Can interrupt a crush. Break runs only once, because popT stays at zero or above until
  /// OnEnable resets it.
  /// </summary>
  internal void Pop()
  {
    if (root == null || popT >= 0) return;
    popT = 0;
    Break();
  }

  void LateUpdate()
  {
    if (!built) Build();
    if (root == null) return;
    // dt is capped at 0.05 so the springs and accumulators do not jump after a frame hitch.
    float dt = Mathf.Min(Time.deltaTime, .05f);
    float now = Time.time;
    if (aiming) Aim(dt);
    bool crush = crushT >= 0 && popT < 0;
    bool charging = aiming && !crush && popT < 0;
    // Charge rises over 0.6 seconds and falls at 3.5 per second. The smoothstep c maps a charge of
    // 0.25 to about 0.156 and a charge of 0.5 to 0.5.
    charge = charging ? Mathf.Min(charge + dt / ChargeTime, 1f) : Mathf.Max(charge - dt * 3.5f, 0f);
    float c = charge * charge * (3 - 2 * charge);
    // Idle squirms play only when nothing else is happening. Each lasts 0.75 seconds as a sine
    // hump, and the next is scheduled 2.2 to 4.8 seconds later.
    if (!charging && !crush && popT < 0 && squirmT < 0 && now >= squirmAt)
    {
      squirmT = 0;
      EndRot.Play("say", 4, .16f, 1.05f, 1.25f);
    }
    float squirm = 0;
    if (squirmT >= 0)
    {
      squirmT += dt;
      squirm = Mathf.Sin(Mathf.Clamp01(squirmT / .75f) * 3.14159f);
      if (squirmT >= .75f) { squirmT = -1; squirmAt = now + Random.Range(2.2f, 4.8f); }
    }
    float k = 0;
    if (crush)
    {
      crushT += dt;
      k = Mathf.Clamp01(crushT / CrushTime);
      // Up to three squeals, at crushT 0, 0.27 and 0.54 seconds, each higher in pitch.
      if (squeals < 3 && crushT >= squeals * .27f)
      {
        EndRot.Play("hit", 3, .45f, 1.25f + squeals * .12f, 1.4f + squeals * .12f);
        squeals++;
      }
      // Crack stages switch at k above 0.38, 0.62 and 0.85, which is crushT of about 0.32, 0.53
      // and 0.72 seconds. A skipped stage still loads the sprite for the stage reached.
      int stage = k > CrushTime ? 3 : k > .62f ? 2 : k > .38f ? 1 : 0;
      if (stage > crackStage)
      {
        crackStage = stage;
        for (int s = 0; s < 4; s++)
        {
          cracks[s].sprite = crackS[s, stage - 1];
          cracks[s].enabled = cracks[s].sprite != null;
        }
        EndRot.Play("rot", 3, .3f, 1.3f + stage * .1f, 1.45f + stage * .1f);
        EndRot.Play("gloop", 5, .45f, CrushTime, 1.05f);
        EndRot.Play("mud", 6, .3f, 1.1f, 1.3f);
        flash = Mathf.Max(flash, .3f);
        tiltVel += (stage % 2 == 0 ? -1f : 1f) * 160f;
        Drip(1 + stage);
      }
      if (k > .45f)
      {
        // Past k of 0.45, drips accumulate at 9k per second. The fractional remainder carries
        // between frames.
        dripDebt += dt * 9f * k;
        while (dripDebt >= 1f) { dripDebt -= 1f; Drip(1); }
      }
    }
    float w = Mathf.Max(squirm, c);
    // w takes the larger of squirm and charge to speed up the wave, from 4.5 to 13 radians per
    // second, plus 26k during a crush.
    phase += dt * (Mathf.Lerp(4.5f, 13f, w) + k * 26f);
    float amp = Mathf.Lerp(6f, 15f, w) + k * 8f;
    float th0 = amp * ChargeTime * Mathf.Sin(phase) + squirm * (10f + 14f * Mathf.Sin(now * 19f));
    float th2 = amp * Mathf.Sin(phase - 1.1f);
    float th3 = amp * 1.45f * Mathf.Sin(phase - 2.2f);
    if (k > 0)
    {
      th0 += k * 18f * (Mathf.PerlinNoise(now * 9f, 1.7f) - .5f) * 2f + k * 8f;
      th3 += k * 22f * (Mathf.PerlinNoise(4.2f, now * 11f) - .5f) * 2f;
    }
    // press reaches 0.22 at full crush, pulling the other segment centres 22% of the way toward
    // segment 1.
    Chain(th0, th2, th3, k * k * .22f);
    for (int s = 0; s < 4; s++)
    {
      segs[s].transform.localPosition = new Vector3(segPos[s].x, segPos[s].y, 0);
      segs[s].transform.localRotation = Quaternion.Euler(0, 0, segRot[s]);
      segs[s].transform.localScale = Vector3.one;
    }
    // A damped spring for scale toward 1, followed by one for tilt toward 0. Squash and the crack
    // stages push tiltVel.
    scaleVel += (1f - scale) * 340f * dt;
    scaleVel *= Mathf.Exp(-13f * dt);
    scale += scaleVel * dt;
    tiltVel += (-tilt) * 260f * dt;
    tiltVel *= Mathf.Exp(-9f * dt);
    tilt += tiltVel * dt;
    // sink moves toward at most 0.035 units during a crush, at 0.25 units per second.
    sink = Mathf.MoveTowards(sink, crush ? k * k * .035f : 0f, dt * .25f);
    float jitter = c * c * .006f + k * k * .016f;
    Vector3 shake = new Vector3(
      (Mathf.PerlinNoise(now * 38f, .3f) - .5f) * 2f,
      (Mathf.PerlinNoise(.7f, now * 41f) - .5f) * 2f, 0) * jitter;
    Vector3 breathe = new Vector3(Mathf.Sin(now * 1.3f) * .002f, Mathf.Sin(now * 2.1f) * .004f, 0) * (1f - c) * (1f - k);
    body.localPosition = breathe + shake + Vector3.down * sink;
    body.localRotation = Quaternion.Euler(0, 0,
      Mathf.Sin(now * 1.3f) * 3f * (1f - c) * (1f - k) + tilt + k * 6f * Mathf.Sin(now * 23f));
    body.localScale = new Vector3(scale, scale, 1);
    flash = Mathf.Max(0, flash - dt * 4f);
    float beat = Mathf.Pow(Mathf.Max(0, Mathf.Sin(now * Mathf.Lerp(7f, 30f, Mathf.Max(c, k)))), 6f);
    // After a pop, only flash lights the glow. Break sets flash to 1, and it fades out in 0.25
    // seconds.
    float gl = popT >= 0 ? flash : c * (.5f + .35f * beat) + k * (.3f + .3f * beat) + flash;
    glow.color = new Color(1, 1, 1, Mathf.Clamp01(gl));
    float gs = (.8f + c * .45f + k * .35f + flash * .9f) * scale;
    glow.transform.localScale = new Vector3(gs, gs, 1);
    glow.transform.localPosition = body.localPosition;
    if (charging)
    {
      // While charging, motes spawn at 5 to 22 per second.
      moteDebt += dt * Mathf.Lerp(5f, 22f, c);
      while (moteDebt >= 1f) { moteDebt -= 1f; Spark(true, Vector3.zero); }
    }
    foreach (Bit m in motes)
    {
      if (m.age >= m.life) { m.sr.enabled = false; continue; }
      m.age += dt;
      float p = Mathf.Clamp01(m.age / m.life);
      if (m.inward)
      {
        m.angle += dt * m.spin;
        float rr = m.radius * (1f - p * p);
        m.t.localPosition = body.localPosition + new Vector3(Mathf.Cos(m.angle) * rr, Mathf.Sin(m.angle) * rr, 0);
      }
      else
      {
        m.vel *= Mathf.Exp(-4f * dt);
        m.pos += m.vel * dt;
        m.t.localPosition = new Vector3(m.pos.x, m.pos.y, 0);
      }
      m.t.localScale = new Vector3(scale, scale, 1);
      // Alpha rises over the first 20% of a mote's life and falls over its last third.
      m.sr.color = new Color(1, 1, 1, Mathf.Clamp01(Mathf.Min(p * 5f, (1f - p) * 3f)));
      m.sr.enabled = true;
    }
    aim.Update(charging ? target : (Vector3?)null, c, dt);
  }

  static Vector2 Rot(Vector2 v, float deg)
  {
    float r = deg * Mathf.Deg2Rad;
    float ca = Mathf.Cos(r), sa = Mathf.Sin(r);
    return new Vector2(v.x * ca - v.y * sa, v.x * sa + v.y * ca);
  }

  /// <summary>
  /// Segment 1 stays at its centre unrotated. Segments 0 and 2 swing about the midpoints between
  /// their centres and c1. Segment 3 hangs from the c2–c3 midpoint, which is carried by segment 2's
  /// rotation, so segment 3 turns by th2 + th3.
  /// </summary>
  void Chain(float th0, float th2, float th3, float press)
  {
    Vector2 c1 = centres[1];
    Vector2 c0 = c1 + (centres[0] - c1) * (1f - press);
    Vector2 c2 = c1 + (centres[2] - c1) * (1f - press);
    Vector2 c3 = c1 + (centres[3] - c1) * (1f - press);
    Vector2 j0 = (c0 + c1) * .5f, j01 = (c1 + c2) * .5f, j12 = (c2 + c3) * .5f;
    segPos[1] = c1; segRot[1] = 0;
    segPos[0] = j0 + Rot(c0 - j0, th0); segRot[0] = th0;
    segPos[2] = j01 + Rot(c2 - j01, th2); segRot[2] = th2;
    Vector2 b = j01 + Rot(j12 - j01, th2);
    segPos[3] = b + Rot(c3 - j12, th2 + th3); segRot[3] = th2 + th3;
  }

  /// <summary>
  /// Reuses the first finished mote. If all 16 are busy, nothing spawns. Inward motes spiral toward
  /// the body, their radius shrinking by 1 − p². Outward motes burst from the given point with
  /// damped velocity.
  /// </summary>
  void Spark(bool inward, Vector3 from)
  {
    foreach (Bit m in motes)
    {
      if (m.age < m.life) continue;
      m.inward = inward;
      m.age = 0;
      if (inward)
      {
        m.life = Random.Range(.28f, .42f);
        m.angle = Random.Range(0f, Mathf.PI * 2f);
        m.radius = Random.Range(.25f, .38f);
        m.spin = Random.Range(4f, 7f) * (Random.value < .5f ? -1f : 1f);
      }
      else
      {
        m.life = Random.Range(.25f, .4f);
        float a = Random.Range(0f, Mathf.PI * 2f);
        m.pos = from;
        m.vel = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * Random.Range(.6f, 1.4f);
      }
      return;
    }
  }

  /// <summary>
  /// Converts positions and angles into the spill's space so each half starts where its segment was
  /// drawn.
  /// </summary>
  Vector3 InSpill(Transform tr)
  {
    return spill.transform.InverseTransformPoint(tr.position);
  }

  float AngleInSpill(Transform tr)
  {
    return (Quaternion.Inverse(spill.transform.rotation) * tr.rotation).eulerAngles.z;
  }

  /// <summary>
  /// The creature's current size factor, passed to the spill so halves match the on-screen scale.
  /// </summary>
  float Unit => Size * scale;

  void Drip(int n)
  {
    if (gibBlood != null) gibBlood.Emit(n);
    if (Random.value < .45f) EndRot.Play("drip", 6, .3f, .95f, Size);
  }

  /// <summary>
  /// Does nothing once spill has been released. Each segment's halves fly away from the body
  /// centre, one to each side, falling back to the +X direction when a segment sits on the centre.
  /// </summary>
  void Break()
  {
    if (spill == null) return;
    Vector3 c = InSpill(body);
    float unit = Unit;
    for (int s = 0; s < 4; s++)
    {
      Transform seg = segs[s].transform;
      Vector3 o = InSpill(seg);
      float ang = AngleInSpill(seg);
      Vector3 d = (o - c);
      d = d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.right;
      for (int h = 0; h < 2; h++)
      {
        float side = h == 0 ? -1f : 1f;
        spill.Spawn(halfS[s, h], 3, o,
          new Vector3(d.x * .3f + side * Random.Range(.12f, .28f), Random.Range(.05f, .3f), 0),
          3.2f, Random.Range(.75f, .95f), unit, ang,
          side * Random.Range(70f, 200f), 0);
      }
      segs[s].enabled = false;
      cracks[s].enabled = false;
    }
    flash = 1f;
    for (int i = 0; i < 12; i++) Spark(false, body.localPosition);
    CL_CameraControl.Shake(.04f);
    EndRot.Play("squelch", 4, CrushTime, .62f, .74f);
    EndRot.Play("honey", 5, .7f, .8f, .95f);
    EndRot.Play("mud", 6, .55f, .78f, .92f);
    // The spill is handed off and the reference dropped, so a later Break returns at its first
    // check.
    spill.Free(transform.parent);
    spill = null;
  }

  /// <summary>
  /// Clears any blink highlight and hides the aim marks when the hand is disabled.
  /// </summary>
  void OnDisable()
  {
    CancelAim();
    aim?.Hide();
  }

  void OnDestroy() { aim?.Clear(); }
}
