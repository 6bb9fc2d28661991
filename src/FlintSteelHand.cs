/*
 * Draws a hand-held flint and steel for the buddy by building an off-screen miniature (voxel steel
 * and flint, a fire sprite, a light and spark bits) on layer 31 far from the scene. A private
 * camera renders it into a render texture, which is shown on a quad parented to the buddy's own
 * item sprite while that sprite stays hidden. Use starts a timed strike sequence that Update
 * advances and LateUpdate turns into poses, and a completed sequence hands off to
 * FlintSteel.Launch. StopUse or a released fire button cancels it. The enchanted kit instead plays
 * endless dud strikes while ItemCooldowns reports it cooling.
 */
using System.Collections.Generic;
using Rewired;
using UnityEngine;

namespace HerobrineNotRemoved;

public class FlintSteelHand : HandItem
{
    /// <summary>Path of the buddy's item sprite, as "ChildName#Index/..." segments.</summary>
    public string itemPath;
    public bool plain; // Minecraft flint and steel
    /// <summary>
    /// Idle rests; Striking and Dud run while the button is held; Recoil and Cancel are short timed
    /// returns to rest that end in Idle.
    /// </summary>
    private enum Mode { Idle, Striking, Recoil, Cancel, Dud }
    private Mode mode = Mode.Idle;
    /// <summary>
    /// t is seconds spent in the current mode and is reset on each mode change; flame runs 0 to 1
    /// after the second strike; cancelFlame keeps the flame level at the moment of cancelling so it
    /// can fade out.
    /// </summary>
    private float t, flame, cancelFlame;
    /// <summary>
    /// These latch each strike so its sound and sparks fire once, even though t passes the
    /// threshold on every later frame.
    /// </summary>
    private bool struck1, struck2;

    private const float TRaise = 0.12f;   // raising to pose
    private const float TStrike1 = 0.22f; // first: sparks
    private const float TBack = 0.32f;
    private const float TStrike2 = 0.44f; // second: catches (flame)
    private const float TFire = 0.80f;    // letting go
    private const float TRecoil = 0.45f;
    private const float TCancel = 0.22f;

    private static readonly Vector3 Drawn = new(0.17f, -0.15f, -0.12f);
    private static readonly Vector3 Struck = new(-0.07f, 0.08f, 0.02f);
    private static readonly Vector3 Contact = new(-0.03f, -0.03f, -0.08f);

    // Dud: the enchanted kit is still cooling down - the hand strikes again and again,
    // each time with a fizz and a wisp of smoke. Nothing catches.
    private const float TDudIn = 0.15f;
    private const float TDudCycle = 0.42f;
    private const float TDudHit = 0.07f;
    private int dudStrikes;

    /// <summary>
    /// Room scales the quad to 1.7 times the larger side of the buddy's sprite; Lift raises it by
    /// 0.55 of that side, so a 0.5 by 0.3 sprite gives a 0.85-unit quad lifted 0.275 units.
    /// </summary>
    private const float Room = 1.7f;
    private const float Lift = 0.55f;
    /// <summary>
    /// Pose captured by Cancel, eased back to zero over TCancel.
    /// </summary>
    private Vector3 heldFlintPos, heldTilt;

    // --- the buddy's own item sprite, hidden while ours shows ---
    private SpriteRenderer target;

    // --- our own miniature ---
    private GameObject stage, quad;
    private Transform pivot, steel, flint, fireT;
    private SpriteRenderer fire;
    private Light glow;
    private Camera cam;
    private RenderTexture rt;
    private Material quadMat, itemMat;
    private static Material FireMat;
    /// <summary>
    /// Side length in pixels of the square render texture the miniature is drawn into.
    /// </summary>
    private const int Res = 192;
    private float side;
    /// <summary>
    /// phase offsets the idle sway per instance; nextRender is the unscaled time before which an
    /// idle, bit-free miniature skips its render.
    /// </summary>
    private float phase, nextRender;

    private AudioSource sfx, crackle;

    public override void Use()
    {
        base.Use();
        // A repeated Use during an active sequence is ignored, but Recoil or Cancel can be cut
        // short by a new press.
        if (mode == Mode.Striking || mode == Mode.Dud) return;
        if (!plain && ItemCooldowns.Cooling(item))
        {
            mode = Mode.Dud; t = 0f; dudStrikes = 0; // nothing in the kit to spend
        }
        else
        {
            mode = Mode.Striking; t = 0f; flame = 0f; struck1 = struck2 = false;
        }
    }

    public override void StopUse()
    {
        base.StopUse();
        if (mode == Mode.Striking || mode == Mode.Dud) Cancel();
    }

    public override void Update()
    {
        base.Update();
        var dt = Time.deltaTime;
        switch (mode)
        {
            case Mode.Striking:
                // Polling the button covers a release that arrives without StopUse; cancelling
                // here keeps the flame from finishing.
                if (hand != null && !InputManager.GetButton(hand.fireButton).Pressed) { Cancel(); break; }
                t += dt;
                if (!struck1 && t >= TStrike1) { struck1 = true; Strike(false); }
                if (!struck2 && t >= TStrike2) { struck2 = true; Strike(true); }
                // Example: at t = 0.62 the flame is (0.62 - 0.44) / 0.36 = 0.5, so the crackle
                // volume below becomes 0.25 + 0.55 * 0.5 = 0.525.
                flame = struck2 ? Mathf.Clamp01((t - TStrike2) / (TFire - TStrike2)) : 0f;
                if (crackle != null && crackle.isPlaying) crackle.volume = 0.25f + 0.55f * flame;
                if (t >= TFire) Fire();
                break;
            case Mode.Dud:
                if (hand != null && !InputManager.GetButton(hand.fireButton).Pressed) { Cancel(); break; }
                t += dt;
                // The nth dud strike falls at 0.15 + n * 0.42 + 0.07 seconds (0.22, 0.64, 1.06
                // ...), the moment the looping animation in LateUpdate reaches the Struck pose.
                if (t >= TDudIn + dudStrikes * TDudCycle + TDudHit) { dudStrikes++; Dud(); }
                break;
            case Mode.Recoil:
            case Mode.Cancel:
                t += dt;
                // Recoil lasts 0.45 s and Cancel 0.22 s before the hand counts as idle again.
                if (t >= (mode == Mode.Recoil ? TRecoil : TCancel)) mode = Mode.Idle;
                break;
        }
    }

    /// <summary>
    /// Live spark, flame and smoke bits; their renderers are pooled in spareSr and reused rather
    /// than destroyed.
    /// </summary>
    private readonly List<Bit> bits = new();
    private readonly Stack<SpriteRenderer> spareSr = new();

    /// <summary>One strike stroke: atlas-frame sparks (hot/blue) flying back at the user,
    /// a quiet metal strike sound, a small camera shake.</summary>
    private void Strike(bool catches)
    {
        // The second strike plays at full volume, the first at 0.85; pitch varies between 0.8 and
        // 1.2 each time.
        Play(sfx, FlintSteel.Ignite, catches ? 1f : 0.85f, Random.Range(0.8f, 1.2f));
        SparkBurst(catches ? 18 : 9, catches ? 1.25f : 1f);
        CL_CameraControl.Shake.Invoke(catches ? 0.008f : 0.004f);
        // the second strike catches and starts the crackle
        if (catches && crackle != null && FlintSteel.Crackle.Length > 0)
        {
            crackle.clip = FlintSteel.Crackle[0];
            crackle.volume = 0.25f;
            crackle.pitch = Random.Range(0.9f, 1.1f);
            crackle.time = 0f;
            crackle.Play();
        }
    }

    /// <summary>No fire: a high fizz and a wisp of smoke - it goes on till the buddy
    /// puts the hand down.</summary>
    private void Dud()
    {
        Play(sfx, FlintSteel.Fizz, 0.35f, Random.Range(2.2f, 2.9f));
        // Four grey smoke puffs rise from the contact point with slight upward gravity; no sparks
        // are made, so nothing suggests a catch.
        for (var i = 0; i < 4; i++) Emit(FlintSteel.Smoke, Contact + Random.insideUnitSphere * 0.03f,
            Vector3.up * Random.Range(0.25f, 0.5f) + Random.insideUnitSphere * 0.15f,
            Random.Range(0.35f, 0.6f), 0.05f, -0.3f, 1.5f, new Color(0.4f, 0.42f, 0.48f, 0.8f));
        CL_CameraControl.Shake.Invoke(0.003f);
    }

    private Sprite[] FlameSet => plain ? FlintSteel.Flame : FlintSteel.SoulFlame;

    private void Fire()
    {
        StopCrackle();
        // Launch decides whether the fireball spawns; on refusal nothing is spent and the hand
        // eases back through Cancel.
        if (!FlintSteel.Launch(hand, item, plain))
        {
            Cancel(); // launch refused - steel and kindling back in the hand
            return;
        }
        mode = Mode.Recoil; t = 0f; flame = 0f;
        // the item is spent only once the launch went through -
        // a refused spawn leaves it intact.
        if (plain) Spend(); else ItemCooldowns.Set("Item_EnchantedFlintAndSteel", 80f);
        Play(sfx, FlintSteel.Shoot, 1f, 1f + ((Random.value - Random.value) * 0.2f));
        CL_CameraControl.Shake.Invoke(0.05f);
        // Any exception from the view kick is ignored so the rest of the launch effects still run.
        try { ENT_Player.playerObject.AddRotationVelocity((Vector3.right * -9f) + (Vector3.up * Random.Range(-3f, 3f))); }
        catch { }
        // Eight flame bits burst forward from the steel tip as the fireball leaves.
        for (var i = 0; i < 8; i++) Emit(FlameSet, FirePoint() + Random.insideUnitSphere * 0.08f,
            Random.insideUnitSphere * 0.9f + Vector3.forward * 1.5f, 0.25f, 0.06f, 0f, 3f);
        Plugin.Log.LogInfo("[flint] fireball let go");
    }

    /// <summary>Uses up the plain item: break puff and sound, then the item is destroyed.</summary>
    private void Spend()
    {
        try
        {
            var c = Camera.main;
            // The break puff is placed 0.6 units in front of the main camera, or at this object
            // when there is none.
            MinerPickaxe.PlayBreak(c != null ? c.transform.position + (c.transform.forward * 0.6f) : transform.position);
            // The hasBeenDestroyed check keeps a second Spend from destroying the same item again.
            if (item != null && !item.hasBeenDestroyed) item.Destroy(true);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("[flint] spend: " + e.Message);
        }
    }

    private void Cancel()
    {
        StopCrackle();
        // Capturing the current flint position and tilt lets the Cancel animation start from where
        // the hand actually is.
        heldFlintPos = flint != null ? flint.localPosition : Vector3.zero;
        heldTilt = CurrentTilt(); // wherever the animation had got to - no snap on input release
        cancelFlame = flame;
        mode = Mode.Cancel; t = 0f; flame = 0f;
        // Only a visible flame, above 0.02, gets a fizz and smoke; at cancelFlame 0.5 that is 6 +
        // 4 = 10 puffs.
        if (cancelFlame > 0.02f)
        {
            Play(sfx, FlintSteel.Fizz, 0.5f, 2.6f + ((Random.value - Random.value) * 0.8f));
            for (var i = 0; i < 6 + (int)(cancelFlame * 8f); i++)
                Emit(FlintSteel.Smoke, FirePoint() + Random.insideUnitSphere * 0.06f,
                    Vector3.up * Random.Range(0.3f, 0.7f) + Random.insideUnitSphere * 0.2f, Random.Range(0.4f, 0.7f), 0.07f, -0.4f, 1.5f, new Color(0.35f, 0.37f, 0.45f, 0.9f));
        }
    }

    private void StopCrackle()
    {
        if (crackle != null && crackle.isPlaying) crackle.Stop();
    }

    /// <summary>
    /// Ignores a missing source or empty clip set; otherwise picks a random clip and plays it as a
    /// one-shot at the given pitch.
    /// </summary>
    private static void Play(AudioSource src, AudioClip[] set, float vol, float pitch)
    {
        if (src == null || set == null || set.Length == 0) return;
        src.pitch = pitch;
        SafeAudio.OneShot(src, set[Random.Range(0, set.Length)], vol);
    }

    /// <summary>
    /// Ending mid-sequence returns every live bit to the pool and stops both sounds, so re-enabling
    /// starts clean from Idle.
    /// </summary>
    private void OnDisable()
    {
        StopCrackle();
        if (sfx != null) sfx.Stop();
        mode = Mode.Idle;
        flame = 0f;
        for (var i = bits.Count - 1; i >= 0; i--) Drop(i);
    }

    // --- setup: the buddy's sprites, plus our miniature ---

    public override void Start()
    {
        base.Start();
        target = FindPath(itemPath)?.GetComponent<SpriteRenderer>();
        // Without the buddy sprite or the steel texture the setup stops here, leaving cam, pivot
        // and quad null so LateUpdate does nothing.
        if (target == null || (plain ? FlintSteel.PlainSteel : FlintSteel.SteelTex) == null)
        {
            Plugin.Log.LogWarning("[flint] no buddy sprite at '" + itemPath + "'");
            return;
        }
        target.enabled = false;
        phase = Random.value * 10f;

        const int layer = 31;
        stage = new GameObject("FlintSteelStage");
        // The low ten bits of the instance ID spread stages 8 units apart between x 7000 and
        // 15184, so separate hands' miniatures usually stand apart.
        stage.transform.position = new Vector3(7000f + ((GetInstanceID() & 1023) * 8f), -10000f, 0f);
        pivot = new GameObject("pivot").transform;
        pivot.SetParent(stage.transform, false);
        itemMat = new Material(MCItems.StageMat(plain ? FlintSteel.PlainTex : FlintSteel.Tex)) { name = "fs_glint" };
        steel = Piece("steel", plain ? FlintSteel.PlainSteel : FlintSteel.SteelTex);
        flint = Piece("flint", plain ? FlintSteel.PlainFlint : FlintSteel.FlintTex);

        var fo = new GameObject("fire");
        fo.transform.SetParent(pivot, false);
        fire = fo.AddComponent<SpriteRenderer>();
        fire.sprite = plain ? FlintSteel.PlainFire : FlintSteel.Fire;
        // FireMat is static, so every instance shares one sprite material for fire and bits.
        FireMat = FireMat != null ? FireMat : new Material(Shader.Find("Sprites/Default"));
        fire.sharedMaterial = FireMat;
        fire.enabled = false;
        fireT = fo.transform;
        glow = fo.AddComponent<Light>();
        glow.type = LightType.Point;
        // Restricting the light to layer 31 lights only the miniature, not the real scene.
        glow.cullingMask = 1 << layer;
        glow.color = plain ? new Color(1f, 0.6f, 0.25f) : new Color(0.3f, 0.5f, 1f);
        glow.range = 1.4f;
        glow.intensity = 0f;
        // Every stage object goes onto layer 31, the only layer the stage camera culls in.
        foreach (var tr in stage.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = layer;

        var co = new GameObject("FlintSteelCam");
        co.transform.SetParent(stage.transform, false);
        co.transform.localPosition = new Vector3(0f, 0f, -4f);
        cam = co.AddComponent<Camera>();
        // The camera stays disabled and renders only through the explicit cam.Render call in
        // LateUpdate.
        cam.enabled = false;
        cam.orthographic = true;
        cam.orthographicSize = 1.275f;
        cam.clearFlags = CameraClearFlags.SolidColor;
        // A transparent clear colour lets the buddy canvas show around the miniature on the quad.
        cam.backgroundColor = new Color(0, 0, 0, 0);
        cam.cullingMask = 1 << layer;
        cam.nearClipPlane = 0.01f;
        cam.farClipPlane = 8f;
        rt = new RenderTexture(Res, Res, 24, RenderTextureFormat.ARGB32) { filterMode = FilterMode.Point, name = "fs_hand" };
        cam.targetTexture = rt;
        MCHeldFX.EnsureStageLight();

        quad = new GameObject("FlintSteelHeld");
        // The quad takes the target's layer, sorting layer and order so it draws where the hidden
        // sprite would have.
        quad.layer = target.gameObject.layer;
        quad.transform.SetParent(target.transform, false);
        var sb = SpriteBounds();
        side = Mathf.Max(sb.size.x, sb.size.y);
        quad.transform.localScale = new Vector3(side * Room, side * Room, 1f);
        quad.AddComponent<MeshFilter>().sharedMesh = QuadMesh();
        var qr = quad.AddComponent<MeshRenderer>();
        quadMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = rt, name = "fs_held" };
        qr.sharedMaterial = quadMat;
        qr.sortingLayerID = target.sortingLayerID;
        qr.sortingOrder = target.sortingOrder;
        qr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        qr.receiveShadows = false;

        sfx = gameObject.AddComponent<AudioSource>();
        crackle = gameObject.AddComponent<AudioSource>();
        // Both sources play 2D and, when an AudioManager exists, route through the game mixer.
        foreach (var a in new[] { sfx, crackle })
        {
            a.playOnAwake = false;
            a.spatialBlend = 0f;
            if (AudioManager.instance != null) a.outputAudioMixerGroup = AudioManager.instance.gameMixer;
        }
    }

    /// <summary>
    /// Builds one voxel piece from a texture under pivot; all pieces share itemMat so the enchanted
    /// icon swap affects both.
    /// </summary>
    private Transform Piece(string name, Texture2D tex)
    {
        var p = new GameObject(name);
        p.transform.SetParent(pivot, false);
        p.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(tex, 0);
        var r = p.AddComponent<MeshRenderer>();
        r.sharedMaterial = itemMat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return p.transform;
    }

    /// <summary>Walks "ChildName#Index/..." from the buddy canvas (wearer-relative).</summary>
    private Transform FindPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var node = transform;
        foreach (var seg in path.Split('/'))
        {
            // For a segment such as "Hand#2" this gives index 2 and name "Hand".
            int h = seg.LastIndexOf('#'), idx = int.Parse(seg.Substring(h + 1));
            var name = seg.Substring(0, h);
            // The child at the given index is taken only when its name matches; otherwise the
            // lookup falls back to a search by name.
            var next = idx < node.childCount && node.GetChild(idx).name == name ? node.GetChild(idx) : node.Find(name);
            if (next == null) return null;
            node = next;
        }
        return node;
    }

    /// <summary>The bounds of the buddy's item sprite, or a half-unit box when it has none.</summary>
    private Bounds SpriteBounds()
    {
        return target != null && target.sprite != null
            ? target.sprite.bounds
            : new Bounds(Vector3.zero, Vector3.one * 0.5f);
    }

    private static Mesh quadMesh;

    /// <summary>
    /// Lazily builds one shared unit quad, centred on the origin with UVs covering the whole
    /// texture, and reuses it for every instance.
    /// </summary>
    private static Mesh QuadMesh()
    {
        if (quadMesh != null) return quadMesh;
        quadMesh = new Mesh { name = "fs_quad" };
        quadMesh.SetVertices(new List<Vector3> { new(-0.5f, -0.5f, 0), new(-0.5f, 0.5f, 0), new(0.5f, 0.5f, 0), new(0.5f, -0.5f, 0) });
        quadMesh.SetUVs(0, new List<Vector2> { new(0, 0), new(0, 1), new(1, 1), new(1, 0) });
        quadMesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
        quadMesh.RecalculateBounds();
        return quadMesh;
    }

    private Vector3 FirePoint() => new(0.03f, 0.20f, -0.35f); // steel's leading tip

    /// <summary>
    /// Cubic easing clamped to 0..1; EaseOut(0.5) = 0.875 and EaseIn(0.5) = 0.125.
    /// </summary>
    private static float EaseOut(float x) { x = Mathf.Clamp01(x); return 1f - ((1f - x) * (1f - x) * (1f - x)); }
    private static float EaseIn(float x) { x = Mathf.Clamp01(x); return x * x * x; }

    /// <summary>
    /// Tilt toward the striking pose, easing in over TRaise in Striking and Dud and zero in every
    /// other mode.
    /// </summary>
    private Vector3 CurrentTilt()
    {
        if (mode == Mode.Dud) return new Vector3(-14f, 8f, 10f) * EaseOut(t / TRaise);
        return mode != Mode.Striking ? Vector3.zero : new Vector3(-14f, 8f, 10f) * EaseOut(t / TRaise);
    }

    /// <summary>The flint's path over a strike: raise, first strike, back to Drawn,
    /// a short sway, second strike, then on towards the launch pose.</summary>
    private Vector3 FlintAt(float s)
    {
        if (s < TDudIn) return Vector3.Lerp(Vector3.zero, Drawn, EaseOut(s / TDudIn));
        if (s < TStrike1) return Vector3.Lerp(Drawn, Struck, EaseIn((s - TDudIn) / TDudHit));
        if (s < TBack) return Vector3.Lerp(Struck, Drawn, EaseOut((s - TStrike1) / (TBack - TStrike1)));
        if (s < 0.38f)
            return Drawn + new Vector3(0.012f, -0.01f, 0f) * Mathf.Sin(s * 60f);
        if (s < TStrike2) return Vector3.Lerp(Drawn, Struck, EaseIn((s - 0.38f) / 0.06f));
        return Vector3.Lerp(Struck, new Vector3(0.05f, -0.04f, -0.03f), EaseOut((s - TStrike2) / 0.18f));
    }

    public override void LateUpdate()
    {
        base.LateUpdate();
        // The buddy's sprite is hidden again on every frame, so only the miniature shows the item.
        if (target != null) target.enabled = false;
        if (cam == null || pivot == null || quad == null) return;
        var ph = Time.time + phase;
        var dt = Time.deltaTime;
        // For the enchanted kit the shared item material takes FlintSteel.IconNow's texture on
        // every frame.
        if (!plain) itemMat.mainTexture = FlintSteel.IconNow();

        var twist = Vector3.zero;
        var rise = Vector3.zero;
        var flintAt = Vector3.zero;
        var spin = 0f;
        var flameNow = 0f;
        switch (mode)
        {
            case Mode.Striking:
                twist = CurrentTilt();
                flintAt = FlintAt(t);
                // the flint turns while it rests in the Drawn pose
                spin = Vector3.Distance(flintAt, Drawn) < 0.05f ? 18f : 0f;
                flameNow = flame;
                // the hand trembles as the flame grows
                twist += new Vector3(Mathf.Sin(ph * 47f), Mathf.Sin(ph * 53f + 1f), 0f) * (flame * flame * 2.2f);
                rise = new Vector3(0f, 0.03f, 0f) * EaseOut(t / TRaise);
                break;
            case Mode.Dud:
                twist = CurrentTilt();
                if (t < TDudIn)
                    flintAt = Vector3.Lerp(Vector3.zero, Drawn, EaseOut(t / TDudIn));
                else
                {
                    // After the raise, the dud cycle repeats every 0.42 s, with 0.07 s in to the
                    // Struck pose and the rest easing back to Drawn.
                    var ts = (t - TDudIn) % TDudCycle;
                    flintAt = ts < TDudHit
                        ? Vector3.Lerp(Drawn, Struck, EaseIn(ts / TDudHit))
                        : Vector3.Lerp(Struck, Drawn, EaseOut((ts - TDudHit) / 0.35f));
                }
                spin = Vector3.Distance(flintAt, Drawn) < 0.05f ? 18f : 0f;
                rise = new Vector3(0f, 0.03f, 0f) * EaseOut(t / TRaise);
                break;
            case Mode.Recoil:
                // damped kick after the launch
                var k = Mathf.Exp(-t * 9f) * Mathf.Cos(t * 18f);
                twist = new Vector3(-30f, 0f, -12f) * k;
                rise = new Vector3(0f, 0.12f, 0f) * k;
                flintAt = new Vector3(0.05f, -0.04f, -0.03f) * (1f - EaseOut(t / TRecoil));
                break;
            case Mode.Cancel:
                var c = 1f - EaseOut(t / TCancel);
                twist = heldTilt * c;
                flintAt = heldFlintPos * c;
                flameNow = cancelFlame * Mathf.Max(0, 1f - EaseOut(t / TRaise));
                break;
        }
        var bob = Mathf.Sin(ph * 2f) * 0.04f; // tool bob
        // The quad sits at the sprite's centre, shifted inward by MCHeldFX.InwardX and lifted by
        // Lift plus a small bob, all scaled by side.
        quad.transform.localPosition = SpriteBounds().center
                                       + new Vector3(0.16f * MCHeldFX.InwardX(target.transform) * side, (Lift + bob) * side, 0f)
                                       + rise * side;
        var ls = quad.transform.localScale;
        // The x scale's sign comes from MCHeldFX.ScreenSide, which can mirror the miniature to
        // match the buddy's screen side.
        quad.transform.localScale = new Vector3(Mathf.Abs(ls.x) * MCHeldFX.ScreenSide(target.transform), ls.y, ls.z);
        pivot.localRotation = Quaternion.Euler(16f + (Mathf.Sin(ph * 0.9f) * 4f) + twist.x,
                                               -24f + (Mathf.Sin(ph * 0.7f) * 5f) + twist.y, -10f + (Mathf.Sin(ph * 1.3f) * 3f) + twist.z);
        flint.localPosition = flintAt;
        flint.localRotation = Quaternion.Euler(0, 0, spin);
        steel.localPosition = mode == Mode.Striking || mode == Mode.Dud ? -flintAt * 0.12f : Vector3.zero; // steel moves against the flint

        fire.enabled = flameNow > 0.01f;
        if (fire.enabled)
        {
            var flicker = 1f + (Mathf.PerlinNoise(ph * 12f, 0.5f) * 0.18f);
            fireT.localPosition = FirePoint();
            // Matching the stage camera's rotation keeps the flat fire sprite facing the render.
            fireT.rotation = cam.transform.rotation;
            fireT.localScale = Vector3.one * (0.62f * EaseOut(flameNow) * flicker);
            glow.intensity = 3.2f * flameNow * flicker;
            // The chance of a flame bit per frame is 0.5 plus the flame level, so above 0.5 one is
            // emitted every frame while striking.
            if (mode == Mode.Striking && Random.value < 0.5f + flameNow) Emit(FlameSet, FirePoint()
                + Random.insideUnitSphere * 0.12f * flameNow, Vector3.up * Random.Range(0.4f, 0.9f)
                + (Random.insideUnitSphere * 0.15f), Random.Range(0.25f, 0.45f), 0.05f + 0.03f * flameNow, 0f, 1.2f);
        }
        else glow.intensity = 0f;

        StepBits(dt);
        // An idle hand with no bits renders at most about 30 times a second; any active mode or
        // live bit renders on every frame.
        if (mode == Mode.Idle && bits.Count == 0 && Time.unscaledTime < nextRender) return; // idle: about 30 renders a second
        nextRender = Time.unscaledTime + (1f / 30f);
        var prevAmb = RenderSettings.ambientLight;
        var prevFog = RenderSettings.fog;
        RenderSettings.ambientLight = new Color(0.6f, 0.6f, 0.6f);
        RenderSettings.fog = false;
        // The scene's ambient light and fog are swapped for the miniature's render and restored in
        // finally, even if Render throws.
        try { cam.Render(); }
        finally
        {
            RenderSettings.ambientLight = prevAmb;
            RenderSettings.fog = prevFog;
        }
    }

    /// <summary>Atlas-frame bits flying from the contact point back at the user: hot, and
    /// (for the enchanted kit) blue.</summary>
    private void SparkBurst(int n, float power)
    {
        for (var i = 0; i < n; i++)
        {
            // Velocities point mostly toward positive x and negative z, then are scaled by power
            // and a 1.2 to 2.6 factor.
            var vel = new Vector3(Random.Range(0.2f, 1.6f), Random.Range(-0.6f, 1.4f), Random.Range(-1.4f, -0.2f))
                      * power * Random.Range(1.2f, 2.6f);
            var b = Random.Range(0.75f, 1f);
            // Sparks fall with gravity 6 and drag 2.5; they are tinted orange for the plain kit
            // and blue-white for the enchanted one.
            Emit(FlintSteel.Sparks, Contact + (Random.insideUnitSphere * 0.02f),
                vel, Random.Range(0.18f, 0.4f), Random.Range(0.035f, 0.06f), 6f, 2.5f,
                plain ? new Color(1f, b * 0.85f, b * 0.5f) : new Color(b * 0.8f, b * 0.92f, 1f));
        }
    }

    private void Emit(Sprite[] frames, Vector3 at, Vector3 vel, float life, float size, float gravity, float drag,
        Color? colour = null)
    {
        // Emission is skipped once more than 120 bits are live, or when there are no frames or no
        // stage.
        if (frames == null || frames.Length == 0 || stage == null || bits.Count > 120) return;
        // Pooled renderers are reused first; the null check also catches a pooled renderer whose
        // object was destroyed.
        var sr = spareSr.Count > 0 ? spareSr.Pop() : null;
        if (sr == null)
        {
            var go = new GameObject("bit") { layer = 31 };
            go.transform.SetParent(pivot, false);
            sr = go.AddComponent<SpriteRenderer>();
            sr.sharedMaterial = fire.sharedMaterial;
        }
        sr.gameObject.SetActive(true);
        sr.sprite = frames[0];
        sr.color = colour ?? Color.white;
        bits.Add(new Bit { sr = sr, pos = at, vel = vel, life = life, size = size, gravity = gravity, drag = drag, frames = frames });
    }

    /// <summary>
    /// Bits are walked backwards so that Drop's RemoveAt does not skip the next one.
    /// </summary>
    private void StepBits(float dt)
    {
        for (var i = bits.Count - 1; i >= 0; i--)
        {
            var b = bits[i];
            b.age += dt;
            if (b.age >= b.life || b.sr == null) { Drop(i); continue; }
            b.vel.y -= b.gravity * dt;
            // Drag decays velocity exponentially; with drag 2.5, one second keeps about 8 percent
            // of it.
            b.vel *= Mathf.Exp(-b.drag * dt);
            b.pos += b.vel * dt;
            var tr = b.sr.transform;
            tr.localPosition = b.pos;
            tr.rotation = cam.transform.rotation;
            var prog = b.age / b.life;
            // Each bit shrinks linearly to half its size by the end of its life.
            tr.localScale = Vector3.one * b.size * (1f - (prog * 0.5f));
            // Frames advance with age; at half its life a four-frame bit shows frame 2.
            if (b.frames.Length > 1) b.sr.sprite = b.frames[Mathf.Clamp((int)(prog * b.frames.Length), 0, b.frames.Length - 1)];
        }
    }

    /// <summary>
    /// Removes a bit and deactivates its renderer, pushing it onto spareSr for Emit to reuse.
    /// </summary>
    private void Drop(int i)
    {
        var b = bits[i];
        bits.RemoveAt(i);
        if (b.sr != null)
        {
            b.sr.gameObject.SetActive(false);
            spareSr.Push(b.sr);
        }
    }

    private void OnDestroy()
    {
        // Destroying the stage removes its children, including the camera, pieces and pooled bits.
        if (stage != null) Destroy(stage);
        if (quad != null) Destroy(quad);
        if (quadMat != null) Destroy(quadMat);
        if (itemMat != null) Destroy(itemMat);
        // per-instance meshes - nothing else owns them
        foreach (var p in new[] { steel, flint })
        {
            var mesh = p != null ? p.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (mesh != null) Destroy(mesh);
        }
        // The render texture is released before it is destroyed, freeing its GPU memory.
        if (rt != null) { rt.Release(); Destroy(rt); }
    }

    /// <summary>
    /// One moving sprite bit, with its position and velocity in pivot space, its age and lifetime
    /// in seconds, and its frame sequence.
    /// </summary>
    private sealed class Bit
    {
        public SpriteRenderer sr;
        public Vector3 pos, vel;
        public float age, life, size, gravity, drag;
        public Sprite[] frames;
    }
}
