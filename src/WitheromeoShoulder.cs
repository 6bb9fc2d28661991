using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved;

/// The friend, in the corner of the eye.
///
/// A head at the corner of the view, resting against the shoulder - eight
/// frames of it, a mouth at each step - and a second part, the neck, carried
/// under it.
///
/// Each part keeps its own gait: it breathes on its own phase, rocks with its
/// own weight, and its reaction to the camera's turns is sprung, the way a
/// head's is. The neck fetches the world's tells a beat behind the jaw.
///
/// Off while the player is dead or in a dungeon.
internal static class WitheromeoShoulder
{
    // eight frames, Pivot between the chin and the back of the head - so the
    // swells scale around the pivot. The frames are
    // characters/witheromeo/shoulder_*.png; shoulder_neck.png is the neck.
    private const int Frames = 8;
    private const float Ppu = 100;
    private const float Height = 0.46f;          // of the view
    private const float Breath = 3.8f;           // seconds per breath
    private static readonly Vector2 At = new Vector2(0.85f, -0.01f);  // over the shoulder
    private static readonly Vector2 Pivot = new Vector2(0.50f, 0.12f);
    private static readonly Vector2 NeckPivot = new Vector2(0.25f, 0.62f / 1.5f);

    private sealed class Part
    {
        internal string name;
        internal SpriteRenderer sr;
        internal int order;               // under the hand
        internal float breathLag;         // its own inhale
        internal float swell;             // how its size answers the breath
        internal float rise;              // how far it goes up with the breath
        internal float rock;              // its tilt with the breath
        internal float lagK;              // how much of the turn it follows
        internal float spring, damp;      // its reaction to what the camera did
        internal Vector2 lag;
        internal Vector2 lagVel;
    }
    // the neck is a different joint: it follows more of the turn, swells more
    // with the breath, rises more with it, and rocks more.
    private static readonly Part neckPart = new Part { name = "HNR_WitheromeoShoulderNeck", order = 1,
        breathLag = 0, swell = 0.4f, rise = 0.45f, rock = 0.35f, lagK = 0.55f, spring = 110, damp = 16 };
    // breathLag 0.6: the head comes up a hair after the neck
    private static readonly Part head = new Part { name = "HNR_WitheromeoShoulder", order = 2,
        breathLag = 0.6f, swell = 0.15f, rise = 0.15f, rock = 0.15f, lagK = 0.15f, spring = 80, damp = 12 };
    private static Sprite[] frames;
    private static Sprite neck;
    internal static Vector2 Jerk;          // the song's bump, viewport
    internal static float JerkTurn;        // degrees - the head nods with the jolt
    internal static float Gulp;            // 0..1 - his throat with the song
    internal const float Round = 11.8f;     // seconds
    internal const float VoiceAt = 5.44f;   // seconds in: the singing starts
    private const float NeckShare = 0.45f; // how much of the bump and the nod the neck carries
    private const float NeckFollow = 16f;  // per second - the neck fetches the world's tells a beat behind the jaw
    private static Vector2 neckJerk;
    private static float neckTurn;
    private static float neckGulp;
    private const float Shut = 4.0f;        // held shut
    private const float Opening = 3.2f;
    private const float Open = 1.2f;        // held open
    private const float Closing = 3.4f;
    internal static float MouthWant = -1;  // the world's word, not the song's; below 0 the song's cycle drives it
    internal static float MouthRate = 2.5f; // per second
    private static float mouthNow;
    private static Vector2 headOff;        // where his head is, viewport
    internal static Vector2 EyeViewport(Camera c)
    {
        float aspect = c != null && c.pixelHeight > 0 ? (float)c.pixelWidth / c.pixelHeight : 16f / 9f;
        // Height is a share of the view's height. Dividing the x offset by the aspect keeps the
        // sprite's horizontal position right at any aspect ratio, with 16:9 assumed when there is
        // no camera or it has zero height.
        return new Vector2(At.x + headOff.x + (0.5f - Pivot.x) * Height / aspect,
                           At.y + headOff.y + (0.80f - Pivot.y) * Height);
    }

    // the mouth, where the sprite says it is: 0.55 across, 0.34 up, to the
    // pivot's reckoning
    internal static Vector2 MouthViewport(Camera c)
    {
        float aspect = c != null && c.pixelHeight > 0 ? (float)c.pixelWidth / c.pixelHeight : 16f / 9f;
        return new Vector2(At.x + headOff.x + (0.55f - Pivot.x) * Height / aspect,
                           At.y + headOff.y + (0.34f - Pivot.y) * Height);
    }

    /// <summary>
    /// ViewCam stays null until the frames have loaded and the head's renderer exists.
    /// </summary>
    internal static Camera ViewCam => frames != null && head.sr != null ? cam : null;
    internal static float ViewDepth => depth;
    internal static Material ViewMat => mat;
    internal static SpriteRenderer HeadSprite => head.sr;

    private static bool loaded;
    private static Camera cam;
    private static ENT_Player of;
    private static Vector3 lastFwd;
    private static float depth;
    private static Material mat;

    private static Sprite Make(string file, Vector2 pivot)
    {
        var tex = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", "witheromeo", file));
        if (tex == null) { Plugin.Log.LogWarning($"[witheromeo] shoulder: {file} missing - no side head in the view"); return null; }
        tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
        var s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, Ppu);
        s.name = "witheromeo_" + Path.GetFileNameWithoutExtension(file);
        return s;
    }

    private static void Load()
    {
        loaded = true;
        var arr = new Sprite[Frames];
        for (int i = 0; i < Frames; i++)
            if ((arr[i] = Make($"shoulder_{i}.png", Pivot)) == null) return;
        neck = Make("shoulder_neck.png", NeckPivot);
        frames = arr;
    }

    private static float Mouth(float t)
    {
        float cyc = Round;
        // Shut + Opening + Open + Closing = 4 + 3.2 + 1.2 + 3.4 = 11.8, so the four phases fill
        // exactly one Round. If one of them changes, Round must change with it, or the closing
        // never completes or the mouth sits open past the curve.
        t = Mathf.Repeat(t, cyc);
        if (t < Shut) return 0;
        t -= Shut;
        if (t < Opening) return Mathf.SmoothStep(0, 1, t / Opening);
        t -= Opening;
        if (t < Open) return 1;
        t -= Open;
        return Mathf.SmoothStep(1, 0, t / Closing);
    }

    /// <summary>
    /// The renderer is written only when its state changes, so hiding each frame costs nothing.
    /// </summary>
    private static void Hide(Part p) { if (p.sr != null && p.sr.enabled) p.sr.enabled = false; }

    internal static void Tick(ENT_Player pl, bool on)
    {
        var hand = on && pl != null && pl.hands != null && pl.hands.Length > 0 ? pl.hands[0].handSprite : null;
        // off without a hand, while dead and in any dungeon
        on = on && hand != null && !pl.dead && !Dungeon.Active;
        if (on && !loaded) Load();
        if (!on || frames == null) { Hide(head); Hide(neckPart); return; }

        // The binding is redone when the player changes, so the camera, depth and sorting follow
        // the new hand. The spring state is zeroed at the same time, so no leftover velocity
        // carries over.
        if (cam == null || of != pl)
        {
            of = pl;
            // the camera whose display the hand is in
            cam = hand.GetComponentInParent<Camera>() ?? Camera.main;
            if (cam == null) return;
            lastFwd = cam.transform.forward;
            // the hand's own distance from the camera, if it is a sane one
            float h = cam.WorldToViewportPoint(hand.transform.position).z;
            // The hand's depth is used only when it lies past the near plane and inside half the
            // far distance. Otherwise the parts go 0.3 past the near plane, so they are never
            // clipped.
            depth = h > cam.nearClipPlane + 0.02f && h < cam.farClipPlane * 0.5f ? h : cam.nearClipPlane + 0.3f;
            foreach (var pr in new[] { head, neckPart })
            {
                pr.lag = pr.lagVel = Vector2.zero;
                if (pr.sr == null) pr.sr = new GameObject(pr.name).AddComponent<SpriteRenderer>();
                // parented to the eye, so it rides along with the camera
                pr.sr.transform.SetParent(cam.transform, false);
                pr.sr.gameObject.layer = hand.gameObject.layer;
                pr.sr.sortingLayerID = hand.sortingLayerID;
                // below the hand
                pr.sr.sortingOrder = hand.sortingOrder - pr.order;
                pr.sr.color = Color.white;
            }
            Plugin.Log.LogInfo($"[witheromeo] shoulder: its side head in the view ({cam.name}, {(cam.orthographic ? "flat" : "perspective")}, {depth:0.###} in, near {cam.nearClipPlane:0.###}, order {head.sr.sortingOrder})");
        }

        if (mat == null)
        {
            // its own copy of the hand's material, else of Sprites/Default
            var handMat = hand.sharedMaterial;
            // Sprites/Default is looked up only when the hand has no material.
            var shader = handMat != null ? null : Shader.Find("Sprites/Default");
            if (handMat == null && shader == null) return;
            // The parts get a copy of the material, so changes to it don't reach the hand's shared
            // material.
            mat = handMat != null ? new Material(handMat) : new Material(shader);
            mat.name = "hnr_witheromeo_shoulder";
            Plugin.Log.LogInfo($"[witheromeo] shoulder: its own material ({(handMat != null ? "the hand's, " + handMat.shader.name : "Sprites/Default")})");
        }

        // dt is capped at 0.1 s, so a hitch can't kick the spring integration into overshoot.
        float now = Time.time, dt = Mathf.Min(Time.deltaTime, 0.1f);
        var fwd = cam.transform.forward;
        var spin = Vector2.zero;
        if (dt > 0)
        {
            // the turn the camera made this frame, as the head feels it: yaw
            // moves its x, pitch its y
            var turn = cam.transform.InverseTransformDirection(fwd - lastFwd) / dt;
            // The spin is clamped so a snap turn swings the head only a few hundredths of the
            // view, not off screen.
            spin = new Vector2(Mathf.Clamp(-turn.x * 0.02f, -0.035f, 0.035f), Mathf.Clamp(-turn.y * 0.02f, -0.03f, 0.03f));
        }
        lastFwd = fwd;

        // world units per viewport height at that depth, so the size holds as he walks
        float wpv = (cam.ViewportToWorldPoint(new Vector3(0, 1, depth)) -
                     cam.ViewportToWorldPoint(new Vector3(0, 0, depth))).magnitude;
        // This is the scale that makes a frame fill Height of the view at this depth. For example,
        // a 200 px frame at Ppu 100 is 2 world units tall; with wpv 0.5 that gives s = 0.5 * 0.46
        // / 2 = 0.115.
        float s = wpv * Height / (frames[0].rect.height / Ppu);

        // the neck first, then the head carried on it
        var nm = Move(neckPart, now, dt, spin);
        var m = Move(head, now, dt, spin);
        // The head rides on the neck: the offsets and turns add, and the swells multiply per axis.
        m.off += nm.off; m.turn += nm.turn;
        m.swell = new Vector2(m.swell.x * nm.swell.x, m.swell.y * nm.swell.y);
        // the mouth: the world's word while it has one, else the song's own
        // cycle - eased toward it rather than snapped
        float want = MouthWant >= 0f ? MouthWant : Mouth(now);
        // While the song's cycle drives the mouth it eases at 3 per second, so it moves from shut
        // to open in about a third of a second. A word from the world uses MouthRate instead.
        mouthNow = Mathf.MoveTowards(mouthNow, want, (MouthWant >= 0f ? MouthRate : 3f) * dt);
        m.off += Jerk;
        m.turn += JerkTurn;
        // the gulp swells the head, anchored on the pivot like the breath
        m.swell = new Vector2(m.swell.x * (1f + 0.05f * Gulp), m.swell.y * (1f + 0.09f * Gulp));
        headOff = m.off;

        // the neck fetches the world's tells a beat behind the jaw, carries a
        // share of them, and swells taller as it is jolted upward
        float fl = dt > 0 ? 1f - Mathf.Exp(-NeckFollow * dt) : 0;
        // The neck takes NeckShare, 45%, of the jolt and the nod. Its lagged jolt is added to the
        // neck's motion below, not to the head's.
        neckJerk = Vector2.Lerp(neckJerk, Jerk * NeckShare, fl);
        neckTurn = Mathf.Lerp(neckTurn, JerkTurn * NeckShare, fl);
        neckGulp = Mathf.Lerp(neckGulp, Gulp, fl);
        nm.off += neckJerk; nm.turn += neckTurn;
        nm.swell = new Vector2(nm.swell.x * (1f + 0.03f * neckGulp),
                               nm.swell.y * (1f + 0.07f * neckGulp + 0.6f * Mathf.Max(0, neckJerk.y)));

        // mouthNow runs 0..1 and maps onto frames 0..7. For example, 0.6 * 7 = 4.2 rounds to frame
        // 4.
        Place(head, frames[Mathf.Clamp(Mathf.RoundToInt(mouthNow * (Frames - 1)), 0, Frames - 1)], m, s);
        if (neck != null) Place(neckPart, neck, nm, s);
    }

    private struct Motion { internal Vector2 off; internal float turn; internal Vector2 swell; }

    private static Motion Move(Part p, float now, float dt, Vector2 want)
    {
        if (dt > 0)
        {
            // the spring: the part chases a target that is the turn, cut down
            p.lagVel += ((want * p.lagK - p.lag) * p.spring - p.lagVel * p.damp) * dt;
            p.lag += p.lagVel * dt;
        }
        // its own breath, on its own phase
        float breath = Mathf.Sin((now - p.breathLag) * 2 * Mathf.PI / Breath);
        // the roll slow and out of phase with the breath - a Lissajous the
        // breath alone wouldn't give, so the head doesn't trace a circle
        float roll = Mathf.Sin((now - p.breathLag) * 2 * Mathf.PI / 5.206f + 1.1f);
        return new Motion
        {
            off = new Vector2(p.lag.x, p.lag.y + breath * 0.007f * p.rise),
            turn = roll * 1.4f * p.rock + p.lag.x * 40,
            swell = new Vector2(1 - breath * 0.008f * p.swell, 1 + breath * 0.022f * p.swell),
        };
    }

    private static void Place(Part p, Sprite sprite, Motion m, float s)
    {
        // The material is assigned only when it differs, to avoid setting it every frame.
        if (p.sr.sharedMaterial != mat) p.sr.sharedMaterial = mat;
        var t = p.sr.transform;
        p.sr.sprite = sprite;
        t.position = cam.ViewportToWorldPoint(new Vector3(At.x + m.off.x, At.y + m.off.y, depth));
        t.rotation = cam.transform.rotation * Quaternion.Euler(0, 0, m.turn);
        t.localScale = new Vector3(s * m.swell.x, s * m.swell.y, 1);
        if (!p.sr.enabled) p.sr.enabled = true;
    }
}
