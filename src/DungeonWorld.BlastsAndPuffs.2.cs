/*
 * Spawns, ages and poses camera-facing puff sprites, and builds the box-model parts, textures and
 * endermite meshes for the mobs. Puff creates a renderer under stage, adds it to puffs and gives
 * it a first material through Frame. PuffsTick runs once per tick: each entry in emitters sprays
 * smoke puffs for eight ticks, and every puff ages, moves and changes frame. PosePuffs then places
 * each puff between its last and current position using the fraction a, and turns it to face the
 * camera. The part builders feed PartsOf and BuildMite, and MobTex caches textures by name in the
 * static mobTexs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace HerobrineNotRemoved;

public partial class DungeonWorld
{
    /// <summary>
    /// Builds the names stem0 to stem(n-1); for example Frames("f", 3) gives f0, f1, f2.
    /// </summary>
    static string[] Frames(string stem, int n)
    {
        var names = new string[n];
        for (var i = 0; i < n; i++) names[i] = stem + i;
        return names;
    }

    /// <summary>
    /// Smoke puffs stay still and use v.x as their emitter's progress, so size shrinks from 2 at
    /// v.x 0 to 1.125 at v.x 0.875 and life is 6 to 9 ticks. Other puffs move. Without a tint they
    /// get random jitter and start LowestPitch steps back along v. With a tint they start at at
    /// with exactly v. They live 18 to 82 ticks, and their size is WinCrumbleEach times a value
    /// from 1 to 7.
    /// </summary>
    void Puff(Vector3 at, Vector3 v, bool smoke, Color? tint = null)
    {
        var gf = new PuffFx { smoke = smoke };
        float grey;
        if (smoke)
        {
            gf.life = 6 + UnityEngine.Random.Range(0, 4);
            grey = UnityEngine.Random.value * 0.6f + 0.4f;
            gf.size = 2 * (1 - v.x * 0.5f);
            gf.p = at;
            gf.v = Vector3.zero;
        }
        else
        {
            gf.v = v + (tint == null ? new Vector3(Rnd(.05f), Rnd(.05f), Rnd(.05f)) : Vector3.zero);
            gf.p = tint == null ? at - v * LowestPitch : at;
            grey = UnityEngine.Random.value * .3f + .7f;
            gf.size = WinCrumbleEach * (UnityEngine.Random.value * UnityEngine.Random.value * 6f + 1);
            gf.life = (int)(16 / (UnityEngine.Random.value * .8f + .2f)) + 2;
        }

        // Starting last at p keeps the first PosePuffs lerp from sweeping in from the origin.
        gf.last = gf.p;
        var col = tint ?? new Color(grey, grey, grey, 1);
        var go = new GameObject("Puff") { layer = layer };
        go.transform.SetParent(stage, false);
        go.transform.localScale = new Vector3(gf.size, gf.size, gf.size);
        go.AddComponent<MeshFilter>().sharedMesh = FleckQuad();
        gf.r = go.AddComponent<MeshRenderer>();
        gf.r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        if (puffBlock == null) puffBlock = new MaterialPropertyBlock(); // its set colour changes per puff
        puffBlock.SetColor("_Color", col);
        gf.r.SetPropertyBlock(puffBlock);
        gf.t = go.transform;
        puffs.Add(gf);
        // Assigns the material for the puff's starting age before it is ever rendered.
        Frame(gf);
    }

    void Frame(PuffFx u)
    {
        var n = u.smoke ? 16 : 8;
        // Integer progress through the animation; for a smoke puff with life 8 at age 4 this is
        // 4*15/8 = 7.
        var frame = Mathf.Clamp(u.age * (n - 1) / Mathf.Max(1, u.life), 0, n - 1);
        // Returning early when the frame has not changed avoids touching the renderer every tick.
        if (frame == u.frame) return;

        u.frame = frame;
        // Smoke plays ExplosionFrames forward, while other puffs play GenericFrames backwards from
        // index 7.
        var name = u.smoke ? ExplosionFrames[frame] : GenericFrames[7 - frame];
        // Materials are shared by frame name. A null entry, from a missing texture or a destroyed
        // material, is rebuilt on the next use.
        if (!puffMats.TryGetValue(name, out var m) || m == null)
        {
            var t = MobTex(name);
            m = t == null ? null : new Material(Shader.Find("Sprites/Default")) { name = "hnr_puff_" + name, mainTexture = t, renderQueue = 3000 };
            puffMats[name] = m;
        }

        u.r.sharedMaterial = m;
    }

    void PuffsTick()
    {
        // Walks backwards so RemoveAt does not skip an emitter; each one adds six smoke puffs per
        // tick.
        for (var i = emitters.Count - 1; i >= 0; i--)
        {
            var e = emitters[i];
            for (var k = 0; k < 6; k++)
            {
                // Each axis offset is a difference of two random values times 4, so it falls
                // between -4 and 4 and clusters near the centre.
                var at = e.Item1 + new Vector3(UnityEngine.Random.value - UnityEngine.Random.value, UnityEngine.Random.value - UnityEngine.Random.value, UnityEngine.Random.value - UnityEngine.Random.value) * 4f;
                Puff(at, new Vector3(e.Item2 / 8f, 0, 0), true);
            }

            // The tuple is a copy, so the advanced step must be written back; the emitter is
            // dropped once its step reaches 8, passing v.x values 0 to 7/8 to Puff.
            if (++e.Item2 >= 8) emitters.RemoveAt(i);
            else emitters[i] = e;
        }

        for (var i = puffs.Count - 1; i >= 0; i--)
        {
            var gf = puffs[i];
            // Saves the previous position before moving, for interpolation in PosePuffs.
            gf.last = gf.p;
            if (++gf.age >= gf.life)
            {
                Destroy(gf.t.gameObject);
                puffs.RemoveAt(i);
                continue;
            }

            // Only non-smoke puffs drift: they rise by .004 per tick and their velocity is scaled
            // by StormWide after each move.
            if (!gf.smoke)
            {
                gf.v.y += .004f;
                gf.p += gf.v;
                gf.v *= StormWide;
            }

            Frame(gf);
        }
    }

    /// <summary>
    /// The fraction a blends each puff from last to p, so motion looks smooth between ticks.
    /// </summary>
    void PosePuffs(float a)
    {
        if (puffs.Count == 0) return;
        // Every puff faces the camera.
        var face = Quaternion.Inverse(stage.rotation) * cam.transform.rotation;
        foreach (var gf in puffs)
        {
            gf.t.localPosition = Vector3.Lerp(gf.last, gf.p, a);
            gf.t.localRotation = face;
        }
    }

    void ClearMobStuff()
    {
        // Iterates over a copy so RemoveArrow can change arrows during the loop.
        foreach (var x in arrows.ToArray()) RemoveArrow(x);
        // Puffs whose transform is already destroyed are skipped, and the list is emptied anyway.
        foreach (var gf in puffs)
            if (gf.t != null)
                Destroy(gf.t.gameObject);

        puffs.Clear();
        emitters.Clear();
        chargeHits.Clear();
        TridentsHome();
        ClearPillars();
        ClearFalling();
    }

    /// <summary>
    /// Packs its ten arguments into an MBox in the same order; g and mirror default to 0 and false.
    /// </summary>
    static MBox B(float u, float v, float x, float y, float z, float w, float h, float d, float g = 0f,
        bool mirror = false)
    {
        return new MBox
        {
            u = u, v = v, x = x, y = y, z = z, w = w, h = h, d = d, g = g, mirror = mirror
        };
    }

    /// <summary>
    /// Creates a part whose pivot is (px, py, pz) and appends the given boxes in order.
    /// </summary>
    static MPart P(string name, float px, float py, float pz, params MBox[] boxes)
    {
        var part = new MPart { name = name, pivot = new Vector3(px, py, pz) };
        part.boxes.AddRange(boxes);
        return part;
    }

    /// <summary>
    /// Thin limbs are 2 units wide with pivots at x ±2 for the legs, and wide limbs are 4 units
    /// with leg pivots at ±1.9. Each left limb reuses its right limb's texture offset with mirror
    /// set. The hat is the head box taken from offset (32, 0) and inflated by .5.
    /// </summary>
    static List<MPart> HumanoidParts(bool thin)
    {
        var p = new List<MPart>
        {
            P("head", 0, 0, 0, B(0, 0, -4, -8, -4, 8, 8, 8, 0)),
            P("hat", 0, 0, 0, B(32, 0, -4, -8, -4, 8, 8, 8, .5f)),
            P("body", 0, 0, 0, B(16, 16, -4, 0, -2, 8, 12, 4))
        };
        if (thin)
        {
            p.Add(P("right_arm", -5, 2, 0, B(40, 16, -1, -2, -1, 2, 12, 2)));
            p.Add(P("left_arm", 5, 2, 0, B(40, 16, -1, -2, -1, 2, 12, 2, 0, true)));
            p.Add(P("right_leg", -2, 12, 0, B(0, 16, -1, 0, -1, 2, 12, 2)));
            p.Add(P("left_leg", 2, 12, 0, B(0, 16, -1, 0, -1, 2, 12, 2, 0, true)));
        }
        else
        {
            p.Add(P("right_arm", -5, 2, 0, B(40, 16, -3, -2, -2, 4, 12, 4)));
            p.Add(P("left_arm", 5, 2, 0, B(40, 16, -1, -2, -2, 4, 12, 4, 0, true)));
            p.Add(P("right_leg", -1.9f, 12, 0, B(0, 16, -2, 0, -2, 4, 12, 4)));
            p.Add(P("left_leg", 1.9f, 12, 0, B(0, 16, -2, 0, -2, 4, 12, 4, 0, true)));
        }

        return p;
    }

    /// <summary>
    /// The head has a 10-wide box plus three small boxes. The ears are children of head and are
    /// tilted ±30 degrees, given in radians. Each body part and limb carries a second, identical
    /// box inflated by .25 from its own texture offset.
    /// </summary>
    static List<MPart> PiglinParts()
    {
        var head = P("head", 0, 0, 0,
            B(0, 0, -5, -8, -4, 10, 8, 8), B(31, 1, -2, -4, -5, 4, 4, 1),
            B(2, 4, 2, -2, -5, 1, 2, 1), B(2, 0, -3, -2, -5, 1, 2, 1));
        var leftEar = P("left_ear", 4.5f, -6, 0, B(51, 6, 0, 0, -2, 1, 5, 4));
        leftEar.parent = "head";
        leftEar.rot = new Vector3(0, 0, -30 * MathF.PI / 180f);
        var rightEar = P("right_ear", -4.5f, -6, 0, B(39, 6, -1, 0, -2, 1, 5, 4));
        rightEar.parent = "head";
        rightEar.rot = new Vector3(0, 0, 30 * MathF.PI / 180f);
        return new List<MPart>
        {
            head, leftEar, rightEar,
            P("body", 0, 0, 0, B(16, 16, -4, 0, -2, 8, 12, 4), B(16, 32, -4, 0, -2, 8, 12, 4, .25f)),
            P("right_arm", -5, 2, 0, B(40, 16, -3, -2, -2, 4, 12, 4), B(40, 32, -3, -2, -2, 4, 12, 4, .25f)),
            P("left_arm", 5, 2, 0, B(32, 48, -1, -2, -2, 4, 12, 4), B(48, 48, -1, -2, -2, 4, 12, 4, .25f)),
            P("right_leg", -1.9f, 12, 0, B(0, 16, -2, 0, -2, 4, 12, 4), B(0, 32, -2, 0, -2, 4, 12, 4, .25f)),
            P("left_leg", 1.9f, 12, 0, B(16, 48, -2, 0, -2, 4, 12, 4), B(0, 48, -2, 0, -2, 4, 12, 4, .25f))
        };
    }

    /// <summary>
    /// Head and body pivot at y 6; the four legs are 6 tall, pivot at y 18 and sit at z ±4 and x
    /// ±2.
    /// </summary>
    static List<MPart> CreeperParts()
    {
        return new List<MPart>
        {
            P("head", 0, 6, 0, B(0, 0, -4, -8, -4, 8, 8, 8)),
            P("body", 0, 6, 0, B(16, 16, -4, 0, -2, 8, 12, 4)),
            P("right_hind_leg", -2, 18, 4, B(0, 16, -2, 0, -2, 4, 6, 4)),
            P("left_hind_leg", 2, 18, 4, B(0, 16, -2, 0, -2, 4, 6, 4)),
            P("right_front_leg", -2, 18, -4, B(0, 16, -2, 0, -2, 4, 6, 4)),
            P("left_front_leg", 2, 18, -4, B(0, 16, -2, 0, -2, 4, 6, 4))
        };
    }

    /// <summary>
    /// Even indices put a leg on the -x side, pivoting at -4 with its box reaching 15 units
    /// outward. Odd indices mirror this at +4. The z list places the legs in pairs at 2, 1, 0 and
    /// -1.
    /// </summary>
    static List<MPart> SpiderParts()
    {
        var p = new List<MPart>
        {
            P("head", 0, 15, -3, B(32, 4, -4, -4, -8, 8, 8, 8)),
            P("body0", 0, 15, 0, B(0, 0, -3, -3, -3, 6, 6, 6)),
            P("body1", 0, 15, 9, B(0, 12, -5, -4, -6, 10, 8, 12))
        };
        float[] z = { 2, 2, 1, 1, 0, 0, -1, -1 };
        for (var i = 0; i < 8; i++)
        {
            var side = i % 2 == 0;
            p.Add(P(SpiderLegs[i], side ? -4 : 4, 15, z[i],
                side
                    ? B(18, 0, -15, -1, -1, 16, 2, 2)
                    : B(18, 0, -1, -1, -1, 16, 2, 2)));
        }

        return p;
    }

    /// <summary>
    /// Textures are cached even when null, but a null entry fails the check here and is loaded
    /// again. Point filtering and clamping keep pixel edges sharp.
    /// </summary>
    static Texture2D MobTex(string name)
    {
        if (mobTexs.TryGetValue(name, out var t) && t != null) return t;
        t = MinerPickaxe.Load(Path.Combine(EndPortalFX.Dir, "mobs", name + ".png"));
        if (t != null)
        {
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
        }

        if (t != null && name == "spider")
        {
            // The eye texture, where opaque, is painted over the body sheet.
            var eyes = MinerPickaxe.Load(Path.Combine(EndPortalFX.Dir, "mobs", "spider_eyes.png"));
            // The eyes are fused only when both images have the same size. Any eye pixel with
            // alpha above 0 overwrites the body pixel at full opacity, and the new texture
            // replaces the loaded one in the cache.
            if (eyes != null && eyes.width == t.width && eyes.height == t.height)
            {
                var baseP = Readable(t).GetPixels32();
                var eyeP = Readable(eyes).GetPixels32();
                for (var j = 0; j < baseP.Length; j++)
                    if (eyeP[j].a > 0)
                    {
                        baseP[j] = new Color32(eyeP[j].r, eyeP[j].g, eyeP[j].b, 255);
                    }

                var fused = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false) { name = "hnr_spider" };
                fused.filterMode = FilterMode.Point;
                fused.wrapMode = TextureWrapMode.Clamp;
                fused.SetPixels32(baseP);
                fused.Apply();
                t = fused;
            }
        }

        mobTexs[name] = t;
        return t;
    }

    /// <summary>
    /// Any kind not listed, including unknown values, falls through to the spider layout.
    /// </summary>
    static List<MPart> PartsOf(MobKind k)
    {
        switch (k)
        {
            case MobKind.Zombie:
                return HumanoidParts(false);
            case MobKind.Skeleton:
            case MobKind.WitherSkeleton:
                return HumanoidParts(true);
            case MobKind.Piglin:
            case MobKind.ZombifiedPiglin:
                return PiglinParts();
            case MobKind.Creeper:
                return CreeperParts();
            case MobKind.Endermite:
                return EndermiteParts();
            case MobKind.Creaking:
                return CreakingParts();
            default:
                return SpiderParts();
        }
    }

    /// <summary>
    /// Each segment size is width, height, depth. Boxes are centred in x and z and pivoted at y 24
    /// minus height, so every segment rests on y 24.
    /// </summary>
    static List<MPart> EndermiteParts()
    {
        int[][] size =
            { new[] { 4, 3, 2 }, new[] { 6, 4, 5 }, new[] { 3, 3, 1 }, new[] { 1, 2, 1 } };
        int[][] uv = { new[] { 0, 0 }, new[] { 0, 5 }, new[] { 0, 14 }, new[] { 0, 18 } };
        var p = new List<MPart>();
        var z = -3.5f;
        for (var i = 0; i < 4; i++)
        {
            p.Add(P("segment" + i, 0, 24 - size[i][1], z,
                B(uv[i][0], uv[i][1], size[i][0] * -0.5f, 0, size[i][2] * -0.5f, size[i][0], size[i][1], size[i][2])));
            // Steps z by half this depth plus half the next: from -3.5 the segments land at -3.5,
            // 0, 3 and 4.
            if (i < 3) z += (size[i][2] + size[i + 1][2]) * 0.5f;
        }

        return p;
    }

    /// <summary>
    /// The material is created lazily and shared. If the shader is missing, null is returned and
    /// the next call tries again.
    /// </summary>
    internal static Material MiteEyeMat()
    {
        if (miteEyeMat == null)
        {
            var s = Shader.Find("Sprites/Default");
            if (s == null) return null;
            miteEyeMat = new Material(s) { name = "hnr_mite_eye", color = MiteEyeColor };
        }

        return miteEyeMat;
    }

    /// <summary>
    /// A 2 by 1 quad just in front of the head at z 1.12. Its triangles are listed in both
    /// windings, so it shows from either side.
    /// </summary>
    static Mesh MiteEye()
    {
        if (miteEye != null) return miteEye;
        var v = new List<Vector3>
            { new(-1, 0, 1.12f), new(1, 0, 1.12f), new(1, -1, 1.12f), new(-1, -1, 1.12f) };
        miteEye = new Mesh { name = "hnr_mite_eye" };
        miteEye.SetVertices(v);
        miteEye.SetColors(new List<Color> { Color.white, Color.white, Color.white, Color.white });
        miteEye.SetUVs(0, new List<Vector2>
            { new(0, 0), new(1, 0), new(1, 1), new(0, 1) });
        miteEye.SetTriangles(new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 }, 0);
        miteEye.RecalculateBounds();
        return miteEye;
    }

    internal static Texture2D MiteTex => MobTex("endermite");

    /// <summary>
    /// Returns null when the texture or the material is missing. Segment meshes are built once into
    /// the static miteSegs with their pivots and shared by every mite. Each call creates fresh
    /// objects, scaled 1/0.9375 at the root and Px per segment, and passes them to PoseMite with 0.
    /// </summary>
    internal static Transform[] BuildMite(Transform parent, int layer, Material mat,
        Material eye = null)
    {
        var tex = MobTex("endermite");
        if (tex == null || mat == null) return null;
        if (miteSegs == null)
        {
            var s = Readable(tex).GetPixels32();
            var parts = EndermiteParts();
            miteSegs = new (Mesh, Vector3)[parts.Count];
            for (var i = 0; i < parts.Count; i++)
            {
                var sh = new Sheet();
                // All of a part's boxes are merged into one Sheet using the texture's pixels and
                // size, giving one mesh per segment.
                foreach (var b in parts[i].boxes) MobBoxFaces(sh, b, s, tex.width, tex.height);

                var mesh = new Mesh { name = "hnr_mite_" + parts[i].name };
                mesh.SetVertices(sh.v);
                mesh.SetNormals(sh.n);
                mesh.SetUVs(0, sh.uv);
                mesh.SetTriangles(sh.t, 0);
                mesh.RecalculateBounds();
                miteSegs[i] = (mesh, parts[i].pivot);
            }
        }

        var go = new GameObject("Endermite") { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localScale = Vector3.one / 0.9375f;
        var segs = new Transform[miteSegs.Length];
        for (var i = 0; i < segs.Length; i++)
        {
            var so = new GameObject("segment" + i) { layer = layer };
            so.transform.SetParent(go.transform, false);
            so.transform.localScale = Vector3.one * Px;
            so.AddComponent<MeshFilter>().sharedMesh = miteSegs[i].Item1;
            var r = so.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            segs[i] = so.transform;
        }

        // Eye quad on the head segment
        if (eye != null)
        {
            var e = new GameObject("Eye") { layer = layer };
            e.transform.SetParent(segs[0], false);
            e.AddComponent<MeshFilter>().sharedMesh = MiteEye();
            var r = e.AddComponent<MeshRenderer>();
            r.sharedMaterial = eye;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        PoseMite(segs, 0);
        return segs;
    }
}
