/*
 * Dresses the End scene around the player. It draws a black sky cube and a pixel-built moon that
 * follow the camera, occasionally glitches the moon through its other frames, plays music and
 * flash sounds, pushes a black fog zone, and runs lava bubbles, lava and void damage, and a
 * nearest-lamp limit. Awake builds the objects and materials and fills the static moon caches.
 * OnEnable starts coroutines that load clips and loop the music and flashes. Update handles the
 * climb lines, the arena break, lava and lamps; LateUpdate places the sky and moon, animates lava
 * frames and enqueues the fog. Break reaches the component through the static instance that Update
 * sets.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved;

public class EndDimensionFX : MonoBehaviour
{
    /// <summary>
    /// Paired by index with moonFrames: mesh i is built from frame i. Both are static, so later
    /// instances reuse them unless Awake finds them out of step.
    /// </summary>
    static readonly List<Mesh> moonMeshes = [];
    static readonly List<Texture2D> moonFrames = [];

    /// <summary>
    /// Builds one quad per horizontal run of opaque pixels (alpha 128 or more) in each row, so
    /// transparent pixels get no geometry. Positions are the UVs minus 0.5, so the mesh spans -0.5
    /// to 0.5 in XY around the origin. For example, in a 4-pixel row where only pixels 1 and 2 are
    /// opaque, one quad runs from u 0.25 to 0.75, at x -0.25 to 0.25. GetPixels32 requires a
    /// readable texture.
    /// </summary>
    internal static Mesh MoonMesh(Texture2D t)
    {
        var v = new List<Vector3>();
        var u = new List<Vector2>();
        var tris = new List<int>();
        Color32[] px = t.GetPixels32();
        int w = t.width, h = t.height;
        for (int y = 0; y < h; y++)
        {
            int x = 0;
            while (x < w)
            {
                if (px[y * w + x].a < 128) { x++; continue; }
                // A run starts here; the loop below moves x to the first transparent pixel or the
                // row's end, so x ends exclusive.
                int x0 = x;
                while (x < w && px[y * w + x].a >= 128) x++;
                // Index of this quad's first vertex; the triangle indices below are offsets from
                // it.
                int b = v.Count;
                float u0 = (float)x0 / w, u1 = (float)x / w;
                float v0 = (float)y / h, v1 = (float)(y + 1) / h;
                v.Add(new Vector3(u0 - 0.5f, v0 - 0.5f, 0f));
                v.Add(new Vector3(u1 - 0.5f, v0 - 0.5f, 0f));
                v.Add(new Vector3(u1 - 0.5f, v1 - 0.5f, 0f));
                v.Add(new Vector3(u0 - 0.5f, v1 - 0.5f, 0f));
                u.Add(new Vector2(u0, v0));
                u.Add(new Vector2(u1, v0));
                u.Add(new Vector2(u1, v1));
                u.Add(new Vector2(u0, v1));
                tris.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }
        }
        // Two sub-meshes match the two materials Awake assigns: index 0 for the depth material and
        // index 1 for the art.
        var m = new Mesh { name = "hnr_end_moon_" + t.name, subMeshCount = 2 };
        m.SetVertices(v);
        m.SetUVs(0, u);
        m.SetTriangles(tris, 0);               // depth sub-mesh...
        m.SetTriangles(tris, 1);               // ...then the asset art
        // Bounds 100000 units across, so the renderer is not culled by bounds as LateUpdate moves
        // and scales the moon.
        m.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
        return m;
    }

    Transform sky, moon;
    Material moonMat, moonDepthMat, skyMat;   // mine - destroyed again
    /// <summary>
    /// -1 matches no frame index, so the first LateUpdate with frames assigns frame 0.
    /// </summary>
    int moonFrame = -1;
    MeshFilter moonFilter;
    /// <summary>
    /// Built once by SkyMesh and shared by all instances.
    /// </summary>
    static Mesh skyMesh;

    /// <summary>
    /// Times on SceneClock: when the next glitch starts, and when the running glitch picks its next
    /// frame.
    /// </summary>
    float nextGlitchFrame, nextGlitch;
    AudioSource music, flashSource;
    static AudioClip theEnd;

    /// <summary>
    /// Builds a unit cube from six quads, one per axis direction, with UVs running 0 to 16 on each
    /// face, and caches it in skyMesh.
    /// </summary>
    static Mesh SkyMesh()
    {
        if (skyMesh != null) return skyMesh;
        var m = new Mesh { name = "hnr_end_sky" };
        var vs = new List<Vector3>();
        var us = new List<Vector2>();
        var ts = new List<int>();
        Vector3[] dir =
        {
            Vector3.up, Vector3.down, Vector3.right, Vector3.left,
            Vector3.forward, Vector3.back
        };
        foreach (var d in dir)
        {
            // The side axis must not be parallel to the face normal, or the cross product below
            // would be zero; up and down faces use right, the rest use up.
            Vector3 right = Mathf.Abs(d.y) > 0.5f ? Vector3.right : Vector3.up;
            Vector3 beside = Vector3.Cross(d, right);
            int b = vs.Count;
            // Face centre, half a unit out along its normal, so the cube spans -0.5 to 0.5.
            Vector3 c = d * 0.5f;
            vs.Add(c - right * 0.5f - beside * 0.5f);
            vs.Add(c + right * 0.5f - beside * 0.5f);
            vs.Add(c + right * 0.5f + beside * 0.5f);
            vs.Add(c - right * 0.5f + beside * 0.5f);
            us.Add(new Vector2(0f, 0f));
            us.Add(new Vector2(16f, 0f));
            us.Add(new Vector2(16f, 16f));
            us.Add(new Vector2(0f, 16f));
            // Wound to face inwards.
            if (Vector3.Dot(Vector3.Cross(vs[b + 1] - vs[b],
                vs[b + 2] - vs[b]), -d) > 0f)
                ts.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            else ts.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
        }
        m.SetVertices(vs);
        m.SetUVs(0, us);
        m.SetTriangles(ts, 0);
        m.RecalculateBounds();
        // Overrides the recalculated bounds with huge ones, like the moon mesh, because the cube
        // is rescaled to the camera's far plane.
        m.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
        return skyMesh = m;
    }

    void Awake()
    {
        var tagSky = new GameObject("End Sky");
        tagSky.transform.SetParent(transform, false);
        sky = tagSky.transform;
        tagSky.AddComponent<MeshFilter>().sharedMesh = SkyMesh();
        // Queue 1000 is Unity's Background queue, drawn before opaque geometry at 2000.
        skyMat = new Material(Shader.Find("Sprites/Default"))
        {
            name = "hnr_end_sky", renderQueue = 1000,
            color = Color.black
        };
        var rendSky = tagSky.AddComponent<MeshRenderer>();
        rendSky.sharedMaterial = skyMat;
        rendSky.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // Reloads when the cache is empty, its first frame or mesh has been destroyed, or the two
        // lists differ in length.
        if (moonFrames.Count == 0 || moonFrames[0] == null
            || moonMeshes.Count != moonFrames.Count
            || moonMeshes[0] == null)
        {
            moonFrames.Clear();
            moonMeshes.Clear();
            // Loads moon_0, moon_1 and so on until a file fails to load, so a gap in the numbering
            // ends the list.
            for (int i = 0; ; i++)
            {
                var frame = MinerPickaxe.Load(
                    Path.Combine(EndDimension.Dir, $"moon_{i}.png"));
                if (frame == null) break;
                moonFrames.Add(frame);
            }
            foreach (var tagFrame in moonFrames)
                moonMeshes.Add(MoonMesh(tagFrame));
        }
        var tagMoon = new GameObject("End Moon");
        tagMoon.transform.SetParent(transform, false);
        moon = tagMoon.transform;
        moonFilter = tagMoon.AddComponent<MeshFilter>();
        if (moonMeshes.Count > 0) moonFilter.sharedMesh = moonMeshes[0];
        // Falls back to WorldMat when CutoutMat is null. Queues 2450 and 2451 draw the black depth
        // pass immediately before the art.
        moonDepthMat = new Material(MCItems.CutoutMat ?? MCItems.WorldMat)
        {
            name = "hnr_end_moon_depth", renderQueue = 2450,
            color = Color.black
        };
        moonMat = new Material(Shader.Find("Sprites/Default"))
        {
            name = "hnr_end_moon", renderQueue = 2451,
            color = Color.white
        };
        // Both materials share the current frame; LateUpdate keeps them in step on every swap.
        if (moonFrames.Count > 0)
            moonMat.mainTexture = moonDepthMat.mainTexture = moonFrames[0];
        // Two sub-meshes: the depth material's, then the art's.
        var rendMoon = tagMoon.AddComponent<MeshRenderer>();
        // Order must match the sub-mesh indices set in MoonMesh.
        rendMoon.sharedMaterials = new[] { moonDepthMat, moonMat };
        rendMoon.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // The first moon glitch comes 9 to 25 seconds after Awake.
        nextGlitch = SceneClock.Now + Random.Range(9f, 25f);
        // olr is null when no FXManager exists; the look then uses white tint, zero gamma and zero
        // invert.
        var olr = FXManager.fxMan != null
            ? FXManager.fxMan.defaultLook : null;
        // Only fog and colour are overridden: black fog with multiplier 0. Tint, gamma and invert
        // are copied from the default look.
        var look = new FXManager.FXData
        {
            affectGeneral = false, affectLighting = false,
            affectHSV = false, affectNoise = false,
            affectScreenWarp = false, affectDust = false,
            affectFog = true,
            fog = Color.black, fogTop = Color.black, fogMultiplier = 0f,
            fogDitherAmount = 0f, fogDitherLevels = 4,
            fogTwoToneDist = 1f,
            affectColor = true, minCol = Color.black, offset = 0f,
            // The game's own look.
            worldTint = olr != null ? olr.worldTint : Color.white,
            gamma = olr != null ? olr.gamma : 0f,
            invert = olr != null ? olr.invert : 0f
        };
        if (olr != null)
            Plugin.Log.LogInfo($"[end] the game's own look: minCol {olr.minCol}, offset {olr.offset}, gamma {olr.gamma}, tint {olr.worldTint}, fog {olr.fog} x{olr.fogMultiplier}");
        // Full-blend zone at priority 20, enqueued again every LateUpdate.
        fog = new FXManager.FXZoneStore
        {
            blend = 1f, priority = 20,
            data = look
        };

        // Non-spatial source; 0.35 is the same volume LateUpdate fades back to while the arena is
        // down.
        music = gameObject.AddComponent<AudioSource>();
        music.spatialBlend = 0f;
        music.volume = 0.35f;
        music.playOnAwake = false;

        // The flashes get a second source.
        flashSource = gameObject.AddComponent<AudioSource>();
        flashSource.spatialBlend = 0f;
        flashSource.playOnAwake = false;
    }

    /// <summary>
    /// Destroys only the per-instance materials; the meshes and textures are static and stay for
    /// later instances.
    /// </summary>
    void OnDestroy()
    {
        if (skyMat != null) Destroy(skyMat);
        if (moonMat != null) Destroy(moonMat);
        if (moonDepthMat != null) Destroy(moonDepthMat);
    }

    /// <summary>
    /// Each enable starts a new set of the three coroutines.
    /// </summary>
    void OnEnable()
    {
        StartCoroutine(Sounds());
        StartCoroutine(Music());
        StartCoroutine(Flashes());
    }

    /// <summary>
    /// Loads an Ogg file from the End folder and calls done only on success. A missing file or a
    /// failed request ends without a callback, so callers must allow for nothing being added.
    /// </summary>
    IEnumerator Load(string name, System.Action<AudioClip> done,
        bool stream = false)
    {
        var path = Path.Combine(EndDimension.Dir, name + ".ogg");
        // A clean install carries no sounds - the end plays in silence.
        if (!File.Exists(path)) yield break;
        // The using declaration disposes the request when the coroutine finishes.
        using var www = UnityWebRequestMultimedia.GetAudioClip(
            "file://" + path, AudioType.OGGVORBIS);
        // The long tracks stream.
        if (stream)
            ((DownloadHandlerAudioClip)www.downloadHandler).streamAudio = true;
        yield return www.SendWebRequest();
        if (www.result == UnityWebRequest.Result.Success)
            done(HnrClip.Named(www));
    }

    /// <summary>
    /// Empty arrays mean not yet loaded; Sounds tries again for any that are still empty.
    /// </summary>
    static AudioClip[] flashes = [], lavaAmbient = [], lavaPop = [];

    /// <summary>
    /// Loads each missing asset in turn; yielding a nested coroutine waits for it to finish. Flash
    /// files 1 to 8 that fail are skipped, so flashes can hold fewer than eight clips.
    /// </summary>
    IEnumerator Sounds()
    {
        if (theEnd == null)
            yield return Load("the_end", c => theEnd = c, stream: true);
        if (flashes.Length == 0)
        {
            var got = new List<AudioClip>();
            for (int i = 1; i <= 8; i++)
                yield return Load($"end_flash{i}", c => got.Add(c));
            flashes = got.ToArray();
        }
        if (lavaAmbient.Length == 0)
            yield return Load("lava", c => lavaAmbient = [c]);
        if (lavaPop.Length == 0)
            yield return Load("lavapop", c => lavaPop = [c]);
        // The lava particle sprite is built once and kept in a static field; without the image,
        // Pop shows no particles.
        if (lavaSprite == null)
        {
            var tex = MinerPickaxe.Load(Path.Combine(EndDimension.Dir,
                "lava_particle.png"));
            if (tex != null)
                lavaSprite = MCParticles.One(Sprite.Create(tex,
                    new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), tex.width));
        }
    }

    // The climb's lines, one per alcove row reached.
    int said;
    /// <summary>
    /// Time.time before which no further climb line is said.
    /// </summary>
    float nextSay;
    /// <summary>
    /// Says at most one line per call: the row at index said is reached when the feet are no more
    /// than 0.2 below Root.y + AlcoveRows[said] × 1.25. For example, with Root at y 10 and a row
    /// value of 4, the target is 15, and feet at 14.85 pass. Feet are the transform's y minus the
    /// scaled offset to the bottom of the CharacterController, or minus 1 without one.
    /// </summary>
    void Milestones(ENT_Player pl)
    {
        var climb = EndDimension.Climb;
        if (pl == null || pl.dead || climb?.lines == null
            || EndDimension.Root == null) return;
        // The player's feet against each row's top.
        int rows = Mathf.Min(climb.lines.Count, EndDimension.AlcoveRows.Count);
        // Every line up to the shorter of the two lists has been said.
        if (said >= rows) return;
        var cc = pl.cCon;
        float feet = pl.transform.position.y - (cc != null
            ? (cc.height * 0.5f - cc.center.y) * pl.transform.lossyScale.y
            : 1f);
        float t = EndDimension.Root.position.y
            + EndDimension.AlcoveRows[said] * 1.25f;
        // With the 4-second gap, a fast climber past several rows hears their lines one by one, 4
        // seconds apart.
        if (feet < t - 0.2f || Time.time < nextSay) return;
        nextSay = Time.time + 4f;
        MCChat.Add($"<Herobrine> {climb.lines[said]}", Color.white);
        Plugin.Log.LogInfo($"[end] milestone {said + 1}: \"{climb.lines[said]}\"");
        said++;
    }

    /// <summary>
    /// Ignored when no instance has run Update yet, a break is already running, or the arena is
    /// already up.
    /// </summary>
    internal static void Break(string why)
    {
        if (instance == null || instance.breaking
            || EndDimension.ArenaUp) return;
        Plugin.Log.LogInfo($"[end] the top breaks ({why})");
        instance.StartCoroutine(instance.BreakRun());
    }

    bool breaking;
    /// <summary>
    /// Sequence: optional top line and 2.6 s, a 1.8 datamosh and 0.6 s, the arena raised, then
    /// after 2 s the rage spawns and is released 3 s later. The breaking flag is cleared right
    /// after RaiseArena, even if it threw.
    /// </summary>
    IEnumerator BreakRun()
    {
        breaking = true;
        if (EndDimension.Climb != null
            && !string.IsNullOrEmpty(EndDimension.Climb.top))
        {
            MCChat.Add($"<Herobrine> {EndDimension.Climb.top}", Color.white);
            yield return SceneClock.Wait(2.6f);
        }
        Datamosh.Trigger(1.8f);
        yield return SceneClock.Wait(0.6f);
        // One throw must not silence the rest.
        try { EndDimension.RaiseArena(); }
        catch (System.Exception e) { Plugin.Log.LogError("[end] the arena: " + e); }
        breaking = false;

        yield return SceneClock.Wait(2f);
        Herobrine rage = null;
        try { rage = EndDimension.SpawnRage(); }
        catch (System.Exception e) { Plugin.Log.LogError("[end] herobrineRage: " + e); }
        // If the spawn threw or returned nothing, the release never runs.
        if (rage == null) yield break;
        // Unlike the SceneClock waits, WaitForSeconds runs on Unity's scaled time.
        yield return new WaitForSeconds(3f);
        if (rage != null)
        {
            try { rage.Release(); Plugin.Log.LogInfo("[end] herobrineRage: the fight begins"); }
            catch (System.Exception e) { Plugin.Log.LogError("[end] herobrineRage release: " + e); }
        }
    }

    static Sprite[] lavaSprite;
    /// <summary>
    /// popDebt carries fractional bubbles between frames; nextLavaAmbient is the Time.time of the
    /// next ambient sound.
    /// </summary>
    float popDebt, nextLavaAmbient;

    // Lava blebs popping around the player, and the lake's ambience now and
    // then, while the arena's up.
    void LavaTick(ENT_Player pl, float dt)
    {
        if (pl == null || EndDimension.Root == null) return;
        Vector3 tag = EndDimension.Root.position;
        float level = EndDimension.LavaY;
        // Thirty bubbles a second; the count carries between frames.
        popDebt += dt * 30f;
        // For example, dt 0.05 adds 1.5: one pop now, and 0.5 carries to the next frame.
        while (popDebt >= 1f)
        {
            popDebt -= 1f;
            // A random point within 50 units (40 × 1.25) of the player, at lava level.
            var ang = Random.insideUnitCircle * 40f * 1.25f;
            var p = new Vector3(pl.transform.position.x + ang.x, level,
                pl.transform.position.z + ang.y);
            // Only the lake - never over the island.
            var rel = new Vector2(p.x - tag.x, p.z - tag.z);
            // Points over the island are dropped rather than retried, so fewer bubbles show when
            // the player stands near it.
            if (rel.magnitude < EndDimension.ArenaRadius + 0.3f) continue;
            Pop(p);
        }

        // The lake's own ambience, now and then.
        if (Time.time >= nextLavaAmbient)
        {
            nextLavaAmbient = Time.time + Random.Range(1.5f, 4f);
            // A point on a ring around the root, from ArenaRadius + 1.25 to ArenaRadius + 10 out.
            var off = Random.insideUnitCircle.normalized
                * (EndDimension.ArenaRadius + Random.Range(1f, 8f) * 1.25f);
            if (lavaAmbient.Length > 0) HerobrineFX.PlayNear(lavaAmbient,
                new Vector3(tag.x + off.x, level, tag.z + off.y),
                Random.Range(0.2f, 0.4f), 6f, Random.Range(0.9f, 1.05f));
        }
    }

    /// <summary>
    /// Particles need the lava sprite; the pop sound plays 25% of the time, whether or not the
    /// sprite loaded.
    /// </summary>
    void Pop(Vector3 at)
    {
        if (lavaSprite != null)
        {
            var v = new Vector3(Random.Range(-0.05f, 0.05f), Random.value * 0.4f + 0.05f,
                Random.Range(-0.05f, 0.05f)) * 1.25f;
            // The size falls between 0.005 and 0.22; the lifetime below falls between 16 and 80.
            var r = 0.1f * (Random.value * 0.5f + 0.5f) * 2f * (Random.value * 2f + 0.2f) * 0.5f;
            MCParticles.Sprite(lavaSprite, at + Vector3.up * 0.05f,
                v, 0.75f, 0.999f, (int)(16f / (Random.value * 0.8f + 0.2f)), r, Color.white);
            var bloom = Random.Range(0.35f, 0.55f);
            MCSpriteParticle.Spawn(HerobrineFX.GenericFrames,
                at + v * 2f, v * 0.4f, -0.1f, 0.96f,
                (int)(8f / (Random.value * 0.8f + 0.2f)),
                0.1f * (Random.value * 0.5f + 0.5f) * 2f * 0.75f,
                new Color(bloom, bloom, bloom, 0.55f));
        }
        if (lavaPop.Length > 0 && Random.value < 0.25f)
            HerobrineFX.PlayNear(lavaPop, at, Random.Range(0.2f, 0.4f), 6f,
                Random.Range(0.9f, 1.05f));
    }

    // The climber falls into the lake.
    void LavaDeath(ENT_Player pl)
    {
        // Kills once the feet, measured as in Milestones, are no more than 0.02 above LavaY.
        if (pl == null || pl.dead) return;
        var cc = pl.cCon;
        float feet = pl.transform.position.y - (cc != null
            ? (cc.height * 0.5f - cc.center.y) * pl.transform.lossyScale.y : 1f);
        if (feet > EndDimension.LavaY + 0.02f) return;
        Plugin.Log.LogInfo("[end] the climber fell in the lava");
        pl.Kill("lava");
    }

    /// <summary>
    /// Starts 4 s in, then polls every second until the clip has loaded. A clip of 30 s or less is
    /// treated as 905 s long.
    /// </summary>
    IEnumerator Music()
    {
        yield return SceneClock.Wait(4f);
        while (true)
        {
            if (theEnd != null)
            {
                music.clip = theEnd;
                music.Play();
                // 15:05 of music, then a wait before it returns
                yield return SceneClock.Wait((theEnd.length > 30f
                    ? theEnd.length : 905f) + Random.Range(40f, 100f));
            }
            else yield return SceneClock.Wait(1f);
        }
    }

    /// <summary>
    /// Set by both Flashes and LateUpdate; while SceneClock.Now is before it, the moon shows glitch
    /// frames.
    /// </summary>
    float glitchUntil;
    /// <summary>
    /// Every 45 to 120 s a random flash plays, if any loaded. The moon glitch starts even when no
    /// sounds exist.
    /// </summary>
    IEnumerator Flashes()
    {
        while (true)
        {
            yield return SceneClock.Wait(Random.Range(45f, 120f));
            if (flashes.Length > 0)
                SafeAudio.OneShot(flashSource,
                    flashes[Random.Range(0, flashes.Length)], 0.6f);
            // The moon flickers with each of them.
            glitchUntil = SceneClock.Now + Random.Range(0.5f, 0.9f);
        }
    }


    /// <summary>
    /// Reused each sort to avoid allocating a list.
    /// </summary>
    readonly List<CL_Lamp> byDistance = [];
    /// <summary>
    /// 29 lamps stay lit once the arena is up, otherwise 20.
    /// </summary>
    static int LitLamps => EndDimension.ArenaUp ? 29 : 20;

    /// <summary>
    /// Sorts all lamps except the gift lamp by squared distance to the eye and enables the first
    /// limit of them. For example, with the arena down and a gift lamp present, 19 others stay on.
    /// </summary>
    void LightNearest(Vector3 eye)
    {
        byDistance.Clear();
        var giftLamp = EndDimension.GiftLamp;
        foreach (var l in EndDimension.Lamps)
            if (l != null && l != giftLamp) byDistance.Add(l);
        byDistance.Sort((a, b) =>
            (a.transform.position - eye).sqrMagnitude.CompareTo(
                (b.transform.position - eye).sqrMagnitude));
        int limit = LitLamps;
        if (giftLamp != null)
        {
            // The gift lamp stays on and takes one of the slots.
            limit--;
            if (!giftLamp.enabled) giftLamp.enabled = true;
        }
        for (int i = 0; i < byDistance.Count; i++)
        {
            bool on = i < limit;
            if (byDistance[i].enabled != on) byDistance[i].enabled = on;
        }
    }
    
    /// <summary>
    /// Refreshes the static instance each frame so Break can find it. It also keeps the death floor
    /// switched off.
    /// </summary>
    void Update()
    {
        instance = this;
        if (DEN_DeathFloor.instance != null)
            DEN_DeathFloor.instance.SetActive(false);

        var pl = ENT_Player.playerObject;
        if (!EndDimension.ArenaUp && !EndDimension.After
            && EndDimension.NearWaiting(pl)) Break("near");
        if (!EndDimension.ArenaUp && !EndDimension.After) Milestones(pl);
        // Lava kills and bubbles run only with the arena up and the scene not frozen.
        if (EndDimension.ArenaUp && !RhoScene.Frozen)
        {
            LavaDeath(pl);
            LavaTick(pl, Time.deltaTime);
        }
        // Only the nearest lamps are awake, re-sorted a few times a second.
        var cam = Camera.main;
        // Lamps are re-sorted every 0.3 s of SceneClock time rather than every frame.
        if (cam != null && SceneClock.Now >= nextLampSort)
        {
            nextLampSort = SceneClock.Now + 0.3f;
            LightNearest(cam.transform.position);
        }
        // The void still kills.
        var ply = ENT_Player.playerObject;
        // Below VoidY the player takes 1 damage every 0.5 s, 2 per second.
        if (ply != null && !ply.dead
            && ply.transform.position.y < EndDimension.VoidY
            && Time.time >= nextHurt)
        {
            nextHurt = Time.time + 0.5f;
            ply.Damage(Damageable.DamageInfo.CreateDamageInfo(1f, "void"));
        }
    }

    float nextHurt;
    FXManager.FXZoneStore fog;
    static EndDimensionFX instance;
    // The lava's shown frame - -1 so the first tick sets it.
    int lavaShown = -1;
    float nextLampSort;                 // see Update

    /// <summary>
    /// The music fades by half a unit per second: from 0.35 to silence in about 0.7 s once the
    /// arena rises.
    /// </summary>
    void LateUpdate()
    {
        if (music != null)
            music.volume = Mathf.MoveTowards(music.volume, EndDimension.ArenaUp
                ? 0f : 0.35f, SceneClock.Delta / 2f);
        // The lava's frames, ping-ponged (0 1 2 3 4 3 2 1...).
        if (EndDimension.ArenaUp && EndDimension.LavaFrames.Count > 1
            && !RhoScene.Frozen)
        {
            int count = EndDimension.LavaFrames.Count;
            // For 5 frames, span is 8 at 10 ticks a second: tickPos 6 gives frame 8 − 6 = 2. One
            // frame cannot ping-pong, hence the count above 1.
            int span = 2 * count - 2;
            int tickPos = (int)(Time.time / 0.1f) % span;
            int frame = tickPos < count ? tickPos : span - tickPos;
            if (frame != lavaShown)
            {
                lavaShown = frame;
                EndDimension.SetLavaFrame(frame);
            }
        }
        // The sky rides the camera.
        var cam = Camera.main;
        if (cam != null && sky != null)
        {
            // The unit cube scaled to 1.1 × the far clip puts its faces at 0.55 × the far clip
            // from the camera, inside the far plane.
            sky.position = cam.transform.position;
            sky.rotation = Quaternion.identity;
            sky.localScale = Vector3.one * (cam.farClipPlane * 1.1f);
        }
        // The moon, straight up, beyond any ceiling above the camera.
        if (cam != null && moon != null && EndDimension.Root != null)
        {
            var eye = cam.transform.position;
            var dir = Vector3.up;
            float dist = 40f;
            // Casts straight up 1000 units against all layers, ignoring triggers. A ceiling more
            // than 1 unit away pushes the moon 3 units past it, never closer than 40. For example,
            // a ceiling at 60 puts it at 63.
            if (Physics.Raycast(eye, dir, out RaycastHit hit, 1000f, -1,
                    QueryTriggerInteraction.Ignore) && hit.distance > 1f)
                dist = Mathf.Max(dist, hit.distance + 3f);
            moon.position = eye + dir * dist;
            // The mesh lives in the XY plane.
            moon.rotation = Quaternion.LookRotation(dir, Vector3.forward);
            // Scale grows with distance, so the moon keeps the same apparent size however far it
            // is pushed.
            moon.localScale = Vector3.one * (dist * 0.62f);

            // The glitch - one frame swapped for another.
            float now = SceneClock.Now;
            // Scheduled glitches last 0.15 to 0.4 s; the next one comes 9 to 25 s later.
            if (now >= nextGlitch)
            {
                glitchUntil = now + Random.Range(0.15f, 0.4f);
                nextGlitch = now + Random.Range(9f, 25f);
            }
            // Frame 0 is the still moon - any other frame only while the
            // glitch is on.
            int want = 0;
            // Picks a new frame in 1 to Count−1 every 1/14 s, or at once when the current frame is
            // still 0 or −1.
            if (now < glitchUntil && moonFrames.Count > 1)
            {
                want = moonFrame;
                if (now >= nextGlitchFrame || want <= 0)
                {
                    nextGlitchFrame = now + 1f / 14;
                    want = Random.Range(1, moonFrames.Count);
                }
            }
            // With no frames, want stays 0, which is not below a count of 0, so the materials and
            // mesh are never touched.
            if (want != moonFrame && want < moonFrames.Count)
            {
                moonFrame = want;
                moonMat.mainTexture = moonDepthMat.mainTexture = moonFrames[want];
                if (want < moonMeshes.Count)
                    moonFilter.sharedMesh = moonMeshes[want];
            }
        }
        // The fog zone is enqueued each frame at its priority when FXManager's zone queue exists.
        if (FXManager.fxZones != null)
            FXManager.fxZones.Enqueue(fog, fog.priority);
    }
}
