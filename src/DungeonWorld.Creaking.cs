using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
public partial class DungeonWorld : MonoBehaviour
{
    // The creaking's eyes are a separate layer of the same head model: a mesh of
    // its own on the head, lit by its own emission where the material allows it.
    private static void BuildCreakingEyes(MobBody b, System.Collections.Generic.List<MPart> parts)
    {
        var t = MobTex("creaking_eyes");
        var head = parts.Find(p => p.name == "head");
        if (t == null || head == null || !b.parts.TryGetValue("head", out var hp)) return;
        var px = Readable(t).GetPixels32();
        var sh = new Sheet();
        foreach (var bx in head.boxes)
        {
            var run = bx; run.g = bx.g + 0.02f;
            MobBoxFaces(sh, run, px, t.width, t.height);
        }
        // With no eye pixels, b.eyes stays null and CreakingPose leaves the eyes alone.
        if (sh.v.Count == 0) return;
        // Parented to the head, it follows the head's pose; it starts hidden, and CreakingPose
        // switches it on.
        var go = new GameObject("eyes") { layer = hp.t.gameObject.layer };
        go.transform.SetParent(hp.t, false);
        var mesh = new Mesh { name = "hnr_mob_creaking_eyes" };
        mesh.SetVertices(sh.v);
        mesh.SetNormals(sh.n);
        mesh.SetUVs(0, sh.uv);
        mesh.SetTriangles(sh.t, 0);
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        Renderer r = go.AddComponent<MeshRenderer>();
        // A copy, so enabling emission doesn't change the material Mat returns for this texture.
        var m = new Material(Mat(t)) { name = "hnr_mob_creaking_eyes" };
        // A material that takes an emission map lights itself; one that doesn't
        // isn't fudged.
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.SetTexture("_EmissionMap", t);
            m.SetColor("_EmissionColor", Color.white);
        }
        r.sharedMaterial = m;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        b.eyes = go;
        b.eyesMat = m;
        go.SetActive(false);
    }

    /// <summary>creaking_anim.json's clips — their key times and values per bone,
    /// parsed once.</summary>
    private static System.Collections.Generic.Dictionary<string, KAnim> CreakAnims()
    {
        // The cache is set before parsing, so a file that fails is not read again. Clips parsed
        // before the failure stay, and a missing clip makes CreakAnim do nothing.
        if (creakAnims != null) return creakAnims;
        creakAnims = new System.Collections.Generic.Dictionary<string, KAnim>();
        try
        {
            var root = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(
                System.IO.Path.Combine(EndPortalFX.Dir, "mobs", "creaking_anim.json")));
            foreach (var clip in root.Properties())
            {
                var ka = new KAnim { length = (float)clip.Value["length"], loop = (bool)clip.Value["loop"] };
                foreach (var bone in ((Newtonsoft.Json.Linq.JObject)clip.Value["bones"]).Properties())
                {
                    foreach (Newtonsoft.Json.Linq.JToken ch in bone.Value)
                    {
                        string tg = (string)ch["target"];
                        // Any target other than rotation or position is read as scale.
                        int kind = tg == "rotation" ? 0 : tg == "position" ? 1 : 2;
                        var keys = (Newtonsoft.Json.Linq.JArray)ch["keys"];
                        float[] tt = new float[keys.Count];
                        Vector3[] vv = new Vector3[keys.Count];
                        for (int k = 0; k < keys.Count; k++)
                        {
                            tt[k] = (float)keys[k][0];
                            float x = (float)keys[k][1], y = (float)keys[k][2], z = (float)keys[k][3];
                            // Rotation is degrees; a position's Y is flipped; a scale is
                            // a factor, stored as its offset from one.
                            vv[k] = kind == 0 ? new Vector3(x, y, z) * Mathf.Deg2Rad
                                : kind == 1 ? new Vector3(x, -y, z)
                                : new Vector3(x - 1f, y - 1f, z - 1f);
                        }
                        ka.ch.Add((bone.Name, kind, tt, vv));
                    }
                }
                creakAnims[clip.Name] = ka;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("[dungeon] creaking animations: " + e.Message);
        }
        return creakAnims;
    }

    /// <summary>Plays a clip into the accumulating maps, scaled by <paramref name="scale"/>.</summary>
    private static void CreakAnim(string name, float secs, float scale,
        System.Collections.Generic.Dictionary<string, Vector3> rot,
        System.Collections.Generic.Dictionary<string, Vector3> off,
        System.Collections.Generic.Dictionary<string, Vector3> grow)
    {
        if (!CreakAnims().TryGetValue(name, out KAnim a) || a.length <= 0f) return;
        // A looping clip wraps, so 2.3 s into a 1 s clip plays at 0.3 s. A one-shot clip runs on
        // and holds its last key.
        float t = a.loop ? Mathf.Repeat(secs, a.length) : secs;
        foreach (var (bone, kind, tt, vv) in a.ch)
        {
            int i = 0;
            while (i + 1 < tt.Length && tt[i + 1] < t) i++;
            int j = Mathf.Min(tt.Length - 1, i + 1);
            float u = j != i ? Mathf.Clamp01((t - tt[i]) / Mathf.Max(1e-5f, tt[j] - tt[i])) : 0f;
            Vector3 v = Vector3.Lerp(vv[i], vv[j], u) * scale;
            var map = kind == 0 ? rot : kind == 1 ? off : grow;
            // Clips add rather than replace, so the walk, attack and death clips stack on one
            // bone.
            map[bone] = (map.TryGetValue(bone, out Vector3 o) ? o : Vector3.zero) + v;
        }
    }

    /// <summary>The creaking's pose: the head's look, the walk loop, and the
    /// attack, invulnerable and death clips on top of it.</summary>
    private void CreakingPose(Mob m, MobBody b, float a, float ls, float la, float headX, float headY)
    {
        float tickT = m.age + a;
        var rot = creakRot; var off = creakOff; var grow = creakGrow;
        rot.Clear(); off.Clear(); grow.Clear();
        rot["head"] = new Vector3(headX, headY, 0f);
        if (!m.frozen && !m.tearing) CreakAnim("CREAKING_WALK", ls * 0.05f, la, rot, off, grow);
        // 0.05 turns ticks into clip seconds: 40 ticks after the attack started is 2 s into the
        // clip.
        if (m.attackAnimT > 0) CreakAnim("CREAKING_ATTACK", (tickT - m.attackStart) * 0.05f, 1f, rot, off, grow);
        if (m.invulAnim > 0) CreakAnim("CREAKING_INVULNERABLE", (tickT - m.invulStart) * 0.05f, 1f, rot, off, grow);
        if (m.tearing) CreakAnim("CREAKING_DEATH", (tickT - m.tearStart) * 0.05f, 1f, rot, off, grow);
        // Each clip adds onto the bind.
        foreach (var nm in b.parts.Keys)
        {
            Vector3 e = b.parts[nm].rot + (rot.TryGetValue(nm, out Vector3 rv) ? rv : Vector3.zero);
            Vector3 o = b.parts[nm].pivot + (off.TryGetValue(nm, out Vector3 ov) ? ov : Vector3.zero);
            // Scale keys are stored as offsets from one, so stacked clips sum them: two clips each
            // at 1.2 give 1.4, not 1.44.
            Vector3 g = Vector3.one + (grow.TryGetValue(nm, out Vector3 gv) ? gv : Vector3.zero);
            // Every part but the model root moves on its own transform; the root is
            // posed through Pose and keeps the model's pixel scale.
            Transform pt = b.parts[nm].t;
            if (pt.parent != b.model)
            {
                pt.localPosition = -o;
                // Applied X first, then Y, then Z about the part's own axes; changing the order
                // changes every posed limb.
                pt.localRotation = Quaternion.AngleAxis(e.z * Mathf.Rad2Deg, Vector3.forward)
                                 * Quaternion.AngleAxis(e.y * Mathf.Rad2Deg, Vector3.up)
                                 * Quaternion.AngleAxis(e.x * Mathf.Rad2Deg, Vector3.right);
                pt.localScale = g;
            }
            else
            {
                Pose(pt, o.x, o.y, o.z, e.x, e.y, e.z);
                // The root keeps the model's pixel scale under the clip's scale.
                pt.localScale = g * Px;
            }
        }
        // The eyes show while it is active, or flicker while it tears down.
        if (b.eyes != null)
        {
            // While tearing down, the eyes follow the flicker, not the active flag.
            bool on = m.tearing ? m.eyesOn : m.active;
            if (b.eyes.activeSelf != on) b.eyes.SetActive(on);
        }
    }

    /// <summary>The creaking's state machine, once a tick.</summary>
    private void ThinkCreaking(Mob m)
    {
        if (m.invulAnim > 0) m.invulAnim--;
        if (m.attackAnimT > 0) m.attackAnimT--;
        bool freeze;
        if (m.heart != null)
        {
            // The link is checked both ways; a heart that is gone or now owns another creaking
            // tears this one down.
            if (!hearts.TryGetValue(m.heart.Value, out Heart hx) || hx.creaking != m)
            {
                CreakingTear(m);
                return;
            }
        }
        float distSq = (pos - m.p).sqrMagnitude;
        if (dying || distSq > m.type.follow * m.type.follow)
        {
            if (m.active) CreakingActive(m, false);
            freeze = true;
        }
        else
        {
            bool seen = Watched(m);
            // Activating needs being watched within 12 blocks, but only dying or leaving follow
            // range deactivates it, so an active creaking stays active while unwatched nearby.
            if (seen && !m.active && distSq < 12f * 12f) CreakingActive(m, true);
            freeze = !seen;
        }
        // The local is the opposite of the new state: m.frozen ends up true exactly when the
        // player watches it, and false when dying or out of range. The branch runs only on a
        // change, so each sound plays once per switch.
        if (freeze == m.frozen)
        {
            m.frozen = !freeze;
            if (m.frozen)
            {
                StopPath(m);
                MobSound(m, Snd("creaking_creaking_freeze", 4), 1f);
            }
            else MobSound(m, Snd("creaking_creaking_unfreeze", 3), 1f);
        }
        if (m.frozen)
        {
            m.wanted = null;
            m.lookAt = null;
            m.zza = m.xxa = m.speed = 0f;
            return;
        }
        if (m.active)
        {
            m.huntsPlayer = true; m.foe = null; m.unseen = 0;
            MeleeAttack(m, 1f);
        }
        else
        {
            m.huntsPlayer = false; m.aggressive = false;
            Idle(m);
        }
    }

    /// <summary>Activates or deactivates the creaking, with its sound.</summary>
    private void CreakingActive(Mob m, bool on)
    {
        m.active = on;
        m.huntsPlayer = on;
        MobSound(m, new[] { on ? "creaking_creaking_activate" : "creaking_creaking_deactivate" }, 1f);
    }

    /// <summary>Whether the player faces the creaking and has a clear line from
    /// his eye to it at one of three heights.</summary>
    private bool Watched(Mob m)
    {
        if (dying) return false;
        Vector3 look = Quaternion.Euler(headPitch, aimYaw, 0f) * Vector3.forward;
        Vector3 eye = Eye;
        float topEye = m.p.y + m.type.eye;
        for (int it = 0; it < 3; it++)
        {
            // The eyes, half a block up, and halfway between the feet and the eyes.
            float h = it == 0 ? topEye : it == 1 ? m.p.y + 0.5f : (topEye + m.p.y) / 2f;
            var pt = new Vector3(m.p.x, h, m.p.z);
            // A dot above 0.5 means the point lies within 60 degrees of where the player looks.
            if (Vector3.Dot(look, (pt - eye).normalized) <= 0.5f) continue; // barely glanced
            if (Clear(eye, pt, new Vector3Int(int.MinValue, 0, 0))) return true;
        }
        return false;
    }

    /// <summary>A hit on the creaking: its own short lockout, the hurt sound, and
    /// its heart's reaction.  1 when the hit counted, 0 when it was ignored, -1
    /// when the creaking has no heart.</summary>
    private int CreakingStruck(Mob m, Mob attacker, bool byPlayer)
    {
        if (m.tearing) return 0;
        if (m.heart == null) return -1;
        // Non-player hits count only from a live attacker; a hit within 8 ticks of the last is
        // ignored.
        if (m.invulAnim > 0 || (!byPlayer && (attacker == null || !attacker.Alive))) return 0;
        m.invulAnim = 8;
        m.invulStart = m.age;
        MobSound(m, m.type.hurt, 1f);
        // The heart may already be gone, and then it doesn't react.
        if (hearts.TryGetValue(m.heart.Value, out Heart h)) HeartHurt(m.heart.Value, h);
        return 1;
    }

    /// <summary>Starts the creaking's tear-down once its heart is gone.</summary>
    private void CreakingTear(Mob m)
    {
        // A second call changes nothing, so the tear-down timer and sounds start once.
        if (m.tearing) return;
        m.tearing = true;
        m.tearStart = m.age;
        m.tearTime = 0;
        m.eyesOn = true;
        m.flickerAt = 0;
        m.hp = 0f;
        StopPath(m);
        m.wanted = null;
        m.zza = m.xxa = m.speed = 0f;
        MobSound(m, new[] { "creaking_creaking_twitch" }, 1f);
        // Mobs that had it as their foe let go of it.
        foreach (Mob other in mobs) if (other.foe == m) Drop(other);
    }

    /// <summary>The tear-down tick: the flickering eyes, the stumbling walk, and
    /// the vanishing once its time is up.</summary>
    private void CreakingTearTick(Mob m)
    {
        m.tearTime++;
        if (m.tearTime > m.flickerAt)
        {
            // Eyes going dark stay off for 2 to 8 ticks. Eyes coming back stay on for a span that
            // grows with tearTime: at tearTime 40 that is 10 to 20 ticks.
            m.flickerAt = m.tearTime + (m.eyesOn
                ? Random.Range(2, 2 * 4 + 1)
                : Random.Range(m.tearTime / 4, Mathf.Max(m.tearTime / 4, m.tearTime / 2) + 1));
            m.eyesOn = !m.eyesOn;
        }
        MobTravel(m);
        if (m.tearTime > CreakTear) CreakingVanish(m);
    }

    private void CreakingVanish(Mob m)
    {
        // Log dust at the middle and just above it.
        var mid = m.p + Vector3.up * (m.type.height * 0.5f);
        BreakDust(Vector3Int.FloorToInt(mid - Vector3.one * 0.5f), "pale_oak_log");
        BreakDust(Vector3Int.FloorToInt(mid + Vector3.up * 0.6f - Vector3.one * 0.5f), "pale_oak_log");
        MobSound(m, m.type.death, 1f);
        m.dead = true;
        m.hp = 0f;
        RemoveMob(m);
    }

    // ------ notify / onRemove / tick ------

    /// <summary>Registers a creaking heart at a cell once.</summary>
    private void NoteHeart(Vector3Int c, string id)
    {
        if (id != HeartId) return;
        // Keeps the existing entry and its creaking link.
        if (hearts.ContainsKey(c)) return; // a rewrite's arrival is not a second one
        hearts[c] = new Heart();
    }

    /// <summary>A heart removed: its creaking, if still there, starts tearing down.</summary>
    private void HeartGone(Vector3Int c)
    {
        if (!hearts.TryGetValue(c, out Heart h)) return;
        // Removed before the tear-down starts, so ThinkCreaking's lookup also fails from then on.
        hearts.Remove(c);
        if (h.creaking != null && mobs.Contains(h.creaking)) CreakingTear(h.creaking);
    }

    private bool HeartLogs(Vector3Int c, string axis)
    {
        bool Log(Vector3Int q)
        {
            if (cells.TryGetValue(q, out Cell x) && (x.id == "pale_oak_log" || x.id == "pale_oak_wood"))
                return (Prop(x.state, "axis") ?? "y") == axis;
            return false;
        }
        Vector3Int s = axis == "x" ? Vector3Int.right : axis == "z" ? new Vector3Int(0, 0, 1) : Vector3Int.up;
        // Both neighbours along the axis must be pale oak logs or wood lying the same way; for
        // axis x that is c plus and minus (1, 0, 0).
        return Log(c + s) && Log(c - s);
    }

    private string HeartState(Vector3Int c, string axis) =>
        "axis=" + axis + ",creaking_heart_state=" + (HeartLogs(c, axis) ? "awake" : "uprooted");

    private static Vector3 HeartMid(Vector3Int c) => (Vector3)c + Vector3.one * 0.5f;

    private void HeartsTick()
    {
        if (hearts.Count == 0) return;
        foreach (var kv in hearts)
        {
            Vector3Int c = kv.Key;
            Heart h = kv.Value;
            // Forget a creaking that is gone or tearing down.
            if (h.creaking != null && (!mobs.Contains(h.creaking) || h.creaking.tearing))
                h.creaking = null;
            if (h.emitter > 0)
            {
                // Trails flow both ways, one fleck each per tick, only in the first half of the
                // 100 emitting ticks.
                if (h.emitter > 50)
                {
                    HeartTrail(c, h, 1, true);
                    HeartTrail(c, h, 1, false);
                }
                if (h.emitter % 10 == 0)
                {
                    if (h.creaking != null) h.target = h.creaking.p + Vector3.up * (h.creaking.type.height * 0.5f);
                    // The sound point slides toward the heart as emitting runs down. At emitter
                    // 100 the factor is 0.2; at 60 it is 0.2 plus 0.4 of 0.8. Pitch
                    // runs from 1.0 at 100 to 0.5 near 0.
                    var hm = Vector3.Lerp(h.target, HeartMid(c),
                        0.2f + 0.8f * (100 - h.emitter) / 100f);
                    SoundOf("heart_trail", 7, hm, h.emitter / 2f / 100f + 0.5f);
                }
                h.emitter--;
            }
            // The scan: every 20 ticks, or 20 to 24 while a creaking belongs to it.
            if (--h.ticker >= 0) continue;
            h.ticker = h.creaking == null ? 20 : 20 + Random.Range(0, 5);
            if (!cells.TryGetValue(c, out Cell cl)) continue;
            string axis = Prop(cl.state, "axis") ?? "y";
            string want = HeartState(c, axis);
            // The state string is compared whole, so the order written by HeartState must match
            // the stored state. An uprooted heart is rewritten and spawns nothing this scan.
            if (cl.state != want) { SetState(c, want); if (!want.EndsWith("awake", System.StringComparison.Ordinal)) continue; }
            float distSq = (pos - HeartMid(c)).sqrMagnitude;
            if (h.creaking != null)
            {
                // A creaking that has wandered too far from its heart vanishes.
                if ((h.creaking.p - HeartMid(c)).sqrMagnitude > 34f * 34f) { var gone = h.creaking; h.creaking = null; CreakingVanish(gone); }
            }
            else if (want.EndsWith("awake", System.StringComparison.Ordinal) && !dying)
            {
                if (distSq < 16f * 16f && Random.value < 0.04f)
                    SoundOf("heart_idle", 4, HeartMid(c), 1f);
                // Spawning is tried on every scan while no creaking belongs to the heart, the
                // player is alive and within 32 blocks.
                if (distSq <= 32f * 32f) HeartSpawn(c, h);
            }
        }
    }

    /// <summary>Tries five spots around the heart for a creaking to stand on —
    /// open air above a solid, non-leaf floor — and spawns it there with its
    /// particles and sounds.</summary>
    private void HeartSpawn(Vector3Int c, Heart h)
    {
        MobType ty = TypeOf("creaking");
        // Five failed tries spawn nothing; the next scan tries again.
        for (int n = 0; n < 5; n++)
        {
            // Range's upper bound is exclusive, so the offset reaches at most 16.
            int x = c.x + Random.Range(-16, 17);
            int z = c.z + Random.Range(-16, 17);
            // Scans the column top-down and takes the first floor that passes, so the highest
            // fitting spot in a column wins.
            for (int y = c.y + 8; y >= c.y - 8; y--)
            {
                var f = new Vector3Int(x, y, z);
                if (!cells.TryGetValue(f + Vector3Int.down, out Cell floor)) continue;
                if (IsLeaves(floor.id) || !Blocks(f + Vector3Int.down)) continue;
                if (Blocking(f) || fluids.ContainsKey(f) || Reserved(f)) continue;
                var spot = new Vector3(x + 0.5f, y, z + 0.5f);
                if (FitsAt(ty, spot))
                {
                    Mob m = SpawnMob(ty, spot, Random.value * 360f);
                    // Linked both ways; ThinkCreaking and HeartsTick both drop the creaking once
                    // either side stops matching.
                    m.heart = c;
                    h.creaking = m;
                    for (int i = 0; i < 20; i++)
                        Puff(m.p + new Vector3((MR() * 2f - 1f) * m.Half, MR() * m.type.height, (MR() * 2f - 1f) * m.Half),
                            new Vector3(Gauss() * 0.02f, Gauss() * 0.02f, Gauss() * 0.02f));
                    MobSound(m, new[] { "creaking_creaking_spawn" }, 1f);
                    SoundAt("heart_spawnmob", HeartMid(c), 1f);
                    return;
                }
            }
        }
    }

    /// <summary>The heart's reaction to its creaking being hurt: a trail burst and
    /// a hundred ticks of emitting, unless it is already emitting.</summary>
    private void HeartHurt(Vector3Int c, Heart h)
    {
        // Hits while it is still emitting neither restart the burst nor move the target.
        if (h.emitter > 0 || h.creaking == null) return;
        HeartTrail(c, h, 20, false);
        h.emitter = 100;
        h.target = h.creaking.p + Vector3.up * (h.creaking.type.height * 0.5f);
    }

    /// <summary>Trail particles between the heart and its creaking: toward the
    /// creaking in orange, toward the heart in gray.</summary>
    private void HeartTrail(Vector3Int c, Heart h, int n, bool toCreaking)
    {
        Mob cr = h.creaking;
        if (cr == null) return;
        // Despite its name, this holds the orange colour when the trail runs toward the creaking.
        Color gray = toCreaking
            ? new Color32(252, 120, 18, 0xFF)
            : new Color32(95, 95, 95, 255);
        for (int i = 0; i < n; i++)
        {
            Vector3 mob = cr.p + new Vector3((MR() - 0.5f) * cr.type.width,
                MR() * cr.type.height, (MR() - 0.5f) * cr.type.width);
            Vector3 blk = c + new Vector3(MR(), MR(), MR());
            Vector3 src = toCreaking ? blk : mob;
            Vector3 dst = toCreaking ? mob : blk;
            // Only a fleck AddFleck actually appended gets its home; the element is read, changed
            // and stored back.
            int before = flecks.Count;
            AddFleck(FleckKind.Trail, src, Vector3.zero, 10 + MR(40),
                0.06f, gray);
            if (flecks.Count > before)
            {
                var tail = flecks[flecks.Count - 1];
                tail.home = dst;
                flecks[flecks.Count - 1] = tail;
            }
        }
    }

    /// <summary>Plants creaking hearts in the generated pale oak trees: one chosen
    /// tree always gets one, every other tree with a one-in-ten chance.</summary>
    private void PlantHearts(int seed, System.Collections.Generic.List<Vector3Int> paleTrees)
    {
        if (paleTrees.Count == 0) return;
        // Hearts draw from their own seeded stream, so a seed always plants the same hearts.
        // NextDouble is drawn only for trees other than the seated one; reordering those draws
        // moves every heart.
        var rng = new System.Random(seed ^ unchecked((int)0x68656172));
        int seated = rng.Next(paleTrees.Count);
        int placed = 0;
        for (int i = 0; i < paleTrees.Count; i++)
        {
            if (i != seated && rng.NextDouble() >= 0.1) continue;
            Vector3Int t = paleTrees[i];
            // Upright natural logs above the tree's base, each between two more
            // upright logs.
            var warren = new System.Collections.Generic.List<Vector3Int>();
            for (int x = t.x - 2; x <= t.x + 2; x++)
                for (int z = t.z - 2; z <= t.z + 2; z++)
                    for (int y = t.y + 1; y <= t.y + 10; y++)
                    {
                        var f = new Vector3Int(x, y, z);
                        if (!cells.TryGetValue(f, out Cell lo) || !lo.natural || lo.id != "pale_oak_log") continue;
                        if ((Prop(lo.state, "axis") ?? "y") != "y") continue;
                        if (HeartLogs(f, "y")) warren.Add(f);
                    }
            // A tree with no qualifying log gets no heart, even the seated one.
            if (warren.Count > 0)
            {
                var f = warren[rng.Next(warren.Count)];
                var cl = cells[f];
                cl.id = HeartId;
                // Awake, since the chosen log passed HeartLogs with both neighbours upright.
                cl.state = HeartState(f, "y");
                NoteHeart(f, HeartId);
                placed++;
            }
        }
        if (placed > 0) Plugin.Log.LogInfo("[dungeon] pale garden: " + placed + " creaking heart(s)");
    }

    private DungeonWorld.ChunkDraw DrawOf(Vector3Int ch)
    {
        if (!chunkDraw.TryGetValue(ch, out ChunkDraw d)) chunkDraw[ch] = d = new ChunkDraw();
        return d;
    }

    /// <summary>Collapses the vertices of every shown cell's range in a chunk's
    /// mesh onto its first vertex.</summary>
    private void FoldCut(ChunkDraw cd, List<Vector3> verts)
    {
        if (cutShown.Count == 0 || cd.ranges.Count == 0) return;
        foreach (var n in cutShown.Keys)
            if (cd.ranges.TryGetValue(n, out Vector2Int r))
            {
                var v = verts[r.x];
                // Every triangle of the range collapses onto one point and vanishes without
                // touching the indices. A range (120, 24) sets vertices 121 to 143 to vertex 120.
                for (int i = r.x + 1; i < r.x + r.y; i++) verts[i] = v;
            }
    }

    /// <summary>Writes the given cells' vertex ranges again into their chunk
    /// meshes, folded or restored.</summary>
    private void Refold(List<Vector3Int> some)
    {
        foreach (var c in some)
        {
            if (!chunkDraw.TryGetValue(ChunkOf(c), out ChunkDraw cd)) continue;
            if (cd.mesh == null || cd.mesh.vertexCount != cd.count) continue; // mid-rebuild
            if (!cd.ranges.TryGetValue(c, out Vector2Int r)) continue;
            if (r.x + r.y > cd.count) continue;
            // The buffer only grows, to a power of two: a range of 24 makes it 32.
            if (foldBuf.Length < r.y) foldBuf = new Vector3[Mathf.NextPowerOfTwo(r.y)];
            bool hid = cutShown.ContainsKey(c);
            // Restored vertices come from cd.pos, the unfolded positions, so folding can be
            // undone.
            for (int i = 0; i < r.y; i++) foldBuf[i] = hid ? cd.pos[r.x] : cd.pos[r.x + i];
            // Bounds aren't recalculated: folded vertices sit on a vertex already inside them, and
            // restored ones return to cd.pos.
            cd.mesh.SetVertexBufferData(foldBuf, 0, r.x, r.y, 0,
                MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds
                | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds);
        }
    }

    /// <summary>The cut's walls: each shown cell's rim quads toward neighbours
    /// that are not shown, written as one more mesh.</summary>
    private void BuildRim()
    {
        rimV.Clear(); rimN.Clear(); rimUv.Clear(); rimCol.Clear(); rimT.Clear();
        foreach (var c in cutShown.Keys)
        {
            if (!cells.TryGetValue(c, out Cell cl)) continue;
            var p = PieceOf(c, cl);
            foreach (var (s, nei, cull) in p.rim)
            {
                if (cutShown.ContainsKey(nei)) continue; // that wall is shown face
                int b = rimV.Count;
                for (int k = 0; k < 4; k++)
                {
                    rimV.Add(p.rv[s + k]); rimUv.Add(p.ruv[s + k]);
                    rimN.Add(p.rn[s + k]); rimCol.Add(p.rcol[s + k]);
                }
                if (!cull)
                {
                    rimT.Add(b); rimT.Add(b + 1); rimT.Add(b + 2);
                    rimT.Add(b); rimT.Add(b + 2); rimT.Add(b + 3);
                }
                else
                {
                    // A culled rim quad is wound the other way, so it faces the opposite side.
                    rimT.Add(b); rimT.Add(b + 2); rimT.Add(b + 1);
                    rimT.Add(b); rimT.Add(b + 3); rimT.Add(b + 2);
                }
            }
        }
        if (rimGo == null)
        {
            // Nothing is created until there is a rim to draw and the atlas is loaded.
            if (rimV.Count == 0 || MCData.Atlas == null) return;
            rimGo = new GameObject("Cutaway rim") { layer = layer };
            rimGo.transform.SetParent(stage, false);
            rimMesh = new Mesh { name = "hnr_dungeon_cut_rim" };
            // Many shown cells can push the rim past the 65535 vertices a 16-bit index reaches.
            rimMesh.indexFormat = IndexFormat.UInt32;
            rimMesh.MarkDynamic();
            rimGo.AddComponent<MeshFilter>().sharedMesh = rimMesh;
            Renderer r = rimGo.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mat(MCData.Atlas);
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
        rimMesh.Clear();
        rimMesh.SetVertices(rimV);
        rimMesh.SetUVs(0, rimUv);
        rimMesh.SetNormals(rimN);
        rimMesh.SetColors(rimCol);
        rimMesh.SetTriangles(rimT, 0);
        rimMesh.RecalculateBounds();
    }

    /// <summary>Forgets the memoized cut pieces of a cell and its face neighbours.</summary>
    private void CutStale(Vector3Int c)
    {
        cutPieces.Remove(c);
        // Neighbours go too: a piece drops flat quads toward natural neighbours and builds rim
        // quads toward them, so it depends on them.
        foreach (var d in Faces) cutPieces.Remove(c + d);
    }

    /// <summary>A cell's memoized cut piece, built once — rock quads and rim for a
    /// natural cell, the built object's piece otherwise.</summary>
    private DungeonWorld.CutPiece PieceOf(Vector3Int c, Cell cl)
    {
        if (cutPieces.TryGetValue(c, out CutPiece p)) return p;
        p = new CutPiece();
        if (cl.natural)
        {
            RockPiece(c, cl, p);
            if (Occludes(cl)) RimPiece(c, p);
        }
        else if (cl.go != null) BuiltPiece(cl.go, p);
        // Memoized even when empty, as for a built cell with no object.
        cutPieces[c] = p;
        return p;
    }

    /// <summary>The quads a natural cell would draw at <c>c</c>, with its tint
    /// and shade; a flat quad facing another natural cell is left out.</summary>
    private void RockPiece(Vector3Int c, Cell cl, CutPiece pc)
    {
        if (MCData.Atlas == null || !MCData.Blocks.TryGetValue(cl.id, out MCBlockDef def)) return;
        MCState st = MCData.StateByKey(def, cl.state);
        if (st?.quads == null) return;
        RockQuads rq = QuadsOf(st);
        float shift = MCData.TintShift(PaletteAt(c));
        pc.tex = MCData.Atlas;
        for (int q = 0; q < rq.n.Length; q++)
        {
            // A flat quad against a natural neighbour is hidden in the cut, so it is skipped.
            if (rq.flat[q] && cells.TryGetValue(c + rq.face[q], out Cell nb) && nb.natural) continue;
            int b = pc.v.Count;
            float sh = rq.tint[q] ? shift : 0f;
            Vector3 sum = Vector3.zero;
            for (int k = 0; k < 4; k++)
            {
                Vector3 lv = rq.v[q * 4 + k] + (Vector3)c;
                sum += lv;
                pc.v.Add(lv);
                var uv = rq.uv[q * 4 + k];
                // A tinted quad is shifted down the atlas by the palette's tint shift instead of
                // being recoloured.
                uv.y -= sh;
                pc.uv.Add(uv);
            }
            // The face's centre is the mean of its four corners; its shade is 85% of the quad's
            // red shade.
            pc.faces.Add((b, 4, rq.n[q], sum / 4f, 0.85f * rq.shade[q].r));
        }
    }
}
}
