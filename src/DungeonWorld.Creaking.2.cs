/*
 * Builds and drives the creaking mob and its heart blocks, plus the cutaway's vertex folding and
 * rim mesh. Animation clips are parsed from a JSON file into a cache. Each frame, CreakingPose
 * adds the sampled clips into per-bone rotation, offset and growth dictionaries and writes the
 * results onto the part transforms. ThinkCreaking runs per tick: it freezes the creaking while
 * Watched sees it, and sends it through CreakingTear, CreakingTearTick and CreakingVanish once its
 * hearts entry is gone or points to another creaking. HeartsTick walks the shared hearts
 * dictionary, keeping each heart's block state in step with the logs around it and spawning or
 * dropping its creaking, while PlantHearts seeds hearts into generated pale trees. The cutaway
 * code collapses the vertex ranges of blocks in cutShown and rebuilds one rim mesh from their
 * faces that border uncut blocks.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved;

// Creakings and their creaking hearts in the pale garden, and the cutaway's folding and rim.
public partial class DungeonWorld : MonoBehaviour
{
    // --- creaking model ---
    private static List<MPart> CreakingParts()
    {
        // Sets a part's parent name and returns the part, so a P(...) call can be wrapped inline;
        // head, body and both arms hang under upper_body while the legs stay at the top level.
        MPart Under(MPart p, string parent) { p.parent = parent; return p; }
        // Parts are found by name: "head" is searched by BuildCreakingEyes and seeded in
        // CreakingPose, and animation channels address bones by these names, so renaming a part
        // breaks those lookups.
        return new List<MPart>
        {
            P("upper_body", -1f, 5f, 0f),
            Under(P("head", -3f, -11f, 0f,
                B(0, 0, -3f, -10f, -3f, 6, LowestPitch, 6), B(Gravity, 31, -3f, -13f, -3f, 6, 3, 6),
                B(12, 40, 3f, -13f, 0f, 9, 14), B(34, 12, -12f, -14f, 0f, 9, 14)), "upper_body"),
            Under(P("body", 0f, -7f, 1f, B(0, 16, 0f, -3f, -3f, 6, 13, 5), B(PillarRange, 0, -6f, -4f, -3f, 6, 7, 5)),
                "upper_body"),
            Under(P("right_arm", -7f, -9.5f, 1.5f, B(22, 13, -2f, -1.5f, -1.5f, 3, 21, 3), B(46, 0, -2f, 19.5f, -1.5f, 3, 4, 3)),
                "upper_body"),
            Under(P("left_arm", 6f, -9f, 0.5f, B(TomeOpenFor, 40, 0f, -1f, -1.5f, 3, 16, 3), B(52, 12, 0f, -5f, -1.5f, 3, 4, 3), B(52, 19, 0f, 15f, -1.5f, 3, 4, 3)),
                "upper_body"),
            P("left_leg", 1.5f, 8f, 0.5f, B(42, 40, -1.5f, 0f, -1.5f, 3, 16, 3), B(CreakTear, 55, -1.5f, 15.7f, -4.5f, 5, 0, 9)),
            P("right_leg", -1f, 6.5f, 0.5f, B(0, 34, -3f, -1.5f, -1.5f, 3, 19, 3), B(CreakTear, 46, -5f, 17.2f, -4.5f, 5, 0, 9),
                B(12, 34, -3f, -4.5f, -1.5f, 3, 3, 3)),
        };
    }

    // The creaking's glowing eyes: the head's boxes grown slightly, with the creaking_eyes
    // texture on an emissive material.
    private static void BuildCreakingEyes(MobBody b, List<MPart> parts)
    {
        // With no texture, no head part or no "head" transform on the body, nothing is built and
        // b.eyes stays null, which CreakingPose checks before toggling.
        Texture2D tex = MobTex("creaking_eyes");
        MPart head = parts.Find(p => p.name == "head");
        if (tex == null || head == null || !b.parts.TryGetValue("head", out var hp)) return;
        // The pixels are read once and shared by every head box's faces along with the texture's
        // size.
        Color32[] px = Readable(tex).GetPixels32();
        Sheet s = new Sheet();
        foreach (MBox box in head.boxes)
        {
            MBox e = box;
            // Each box's g is increased by FollowRun before its faces are built, giving the
            // slightly grown shell the comment above describes.
            e.g += FollowRun;
            MobBoxFaces(s, e, px, tex.width, tex.height);
        }
        // If no faces were produced, no eyes object is made.
        if (s.v.Count == 0) return;
        // The eyes take the head's layer and are parented with local coordinates kept, so they
        // follow the head's pose.
        GameObject go = new GameObject("eyes") { layer = ((Component)hp.Item1).gameObject.layer };
        go.transform.SetParent(hp.Item1, false);
        Mesh mesh = new Mesh { name = "hnr_mob_creaking_eyes" };
        mesh.SetVertices(s.v);
        mesh.SetNormals(s.n);
        mesh.SetUVs(0, s.uv);
        mesh.SetTriangles(s.t, 0);
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        Renderer r = go.AddComponent<MeshRenderer>();
        // A new material built from Mat(tex), so the emission changes below apply only to the
        // eyes.
        Material m = new Material(Mat(tex)) { name = "hnr_mob_creaking_eyes" };
        // Emission is set only when the shader exposes _EmissionColor; otherwise the eyes use the
        // plain material.
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.SetTexture("_EmissionMap", tex);
            m.SetColor("_EmissionColor", Color.white);
        }
        r.sharedMaterial = m;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        b.eyes = go;
        b.eyesMat = m;
        go.SetActive(false); // shown by CreakingPose
    }

    // The animation clips, parsed once: per bone, key times and rotation/position/scale values.
    private static Dictionary<string, KAnim> CreakAnims()
    {
        // The cache is assigned before parsing, so a failed parse leaves a partial or empty
        // dictionary that is returned from then on without another attempt.
        if (creakAnims != null) return creakAnims;
        creakAnims = new Dictionary<string, KAnim>();
        try
        {
            JObject all = JObject.Parse(File.ReadAllText(Path.Combine(EndPortalFX.Dir, "mobs", "creaking_anim.json")));
            foreach (JProperty clip in all.Properties())
            {
                KAnim a = new KAnim { length = (float)clip.Value["length"], loop = (bool)clip.Value["loop"] };
                foreach (JProperty bone in ((JObject)clip.Value["bones"]).Properties())
                    foreach (JToken ch in bone.Value)
                    {
                        string target = (string)ch["target"];
                        // Any target other than "rotation" or "position" is treated as scale (kind
                        // 2).
                        int kind = target == "rotation" ? 0 : target == "position" ? 1 : 2;
                        JArray keys = (JArray)ch["keys"];
                        float[] secs = new float[keys.Count];
                        Vector3[] vals = new Vector3[keys.Count];
                        for (int i = 0; i < keys.Count; i++)
                        {
                            // Each key is an array of [time, x, y, z].
                            secs[i] = (float)keys[i][0];
                            float x = (float)keys[i][1], y = (float)keys[i][2], z = (float)keys[i][3];
                            // rotations from degrees to radians, positions with y flipped,
                            // scales as growth over one
                            vals[i] = kind == 0 ? new Vector3(x, y, z) * Mathf.Deg2Rad
                                : kind == 1 ? new Vector3(x, -y, z)
                                : new Vector3(x - 1f, y - 1f, z - 1f);
                        }
                        a.ch.Add((bone.Name, kind, secs, vals));
                    }
                creakAnims[clip.Name] = a;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[dungeon] creaking animations: " + e.Message); }
        return creakAnims;
    }

    private static void CreakAnim(string name, float secs, float scale, Dictionary<string, Vector3> rot,
        Dictionary<string, Vector3> off, Dictionary<string, Vector3> grow)
    {
        // A missing clip, or one whose length is zero or less, leaves the dictionaries untouched.
        // Looping clips wrap the time into the clip's length; one-shot clips hold their last key
        // once time runs past it.
        if (!CreakAnims().TryGetValue(name, out KAnim a) || a.length <= 0f) return;
        float t = a.loop ? Mathf.Repeat(secs, a.length) : secs;
        foreach (var ch in a.ch)
        {
            int i = 0;
            while (i + 1 < ch.secs.Length && ch.secs[i + 1] < t) i++;
            int j = Mathf.Min(ch.secs.Length - 1, i + 1);
            // Before the first key, u clamps to 0 and the first value is used; past the last key,
            // j equals i and the last value holds. The 1e-5 floor guards against two keys with the
            // same time.
            float u = j == i ? 0f : Mathf.Clamp01((t - ch.secs[i]) / Mathf.Max(1e-5f, ch.secs[j] - ch.secs[i]));
            Vector3 v = Vector3.Lerp(ch.vals[i], ch.vals[j], u) * scale;
            ((ch.kind == 0) ? rot : ch.kind == 1 ? off : grow)[ch.bone] =
                ((ch.kind == 0) ? rot : ch.kind == 1 ? off : grow).TryGetValue(ch.bone, out Vector3 prev) ? prev + v : v;
        }
    }

    // The walk clip from distance travelled, with the attack, invulnerability and death
    // clips added on top.
    private void CreakingPose(Mob m, MobBody b, float a, float ls, float la, float headX, float headY)
    {
        // Time base for the one-shot clips. Their elapsed time is multiplied by 0.05, so 20 units
        // of age make one second of clip.
        float tt = m.age + a;
        var rot = creakRot; var off = creakOff; var grow = creakGrow;
        // These dictionaries are reused across calls and must be cleared first, or the previous
        // pose would be added in.
        rot.Clear(); off.Clear(); grow.Clear();
        // The head starts from the look angles, and clips add their head rotation on top.
        rot["head"] = new Vector3(headX, headY, 0f);
        // The walk clip is sampled from ls and scaled by la; a frozen or tearing creaking skips
        // it.
        if (!m.frozen && !m.tearing) CreakAnim("CREAKING_WALK", ls * 0.05f, la, rot, off, grow);
        if (m.attackAnimT > 0) CreakAnim("CREAKING_ATTACK", (tt - m.attackStart) * 0.05f, 1f, rot, off, grow);
        if (m.invulAnim > 0) CreakAnim("CREAKING_INVULNERABLE", (tt - m.invulStart) * 0.05f, 1f, rot, off, grow);
        if (m.tearing) CreakAnim("CREAKING_DEATH", (tt - m.tearStart) * 0.05f, 1f, rot, off, grow);
        foreach (var kv in b.parts)
        {
            // Each final value is the part's rest pose plus the summed clip values; growth is
            // stored as growth over one, so 1 is added back.
            Vector3 r = kv.Value.rest + (rot.TryGetValue(kv.Key, out Vector3 rr) ? rr : Vector3.zero);
            Vector3 o = kv.Value.offset + (off.TryGetValue(kv.Key, out Vector3 oo) ? oo : Vector3.zero);
            Vector3 g = Vector3.one + (grow.TryGetValue(kv.Key, out Vector3 gg) ? gg : Vector3.zero);
            Transform t = kv.Value.t;
            // Nested parts get the offset negated as their local position and a rotation applied X
            // first, then Y, then Z. Top-level parts go through Pose, with their scale multiplied
            // by Px.
            if (t.parent != b.model) // a part nested under another part
            {
                t.localPosition = -o;
                t.localRotation = Quaternion.AngleAxis(r.z * Mathf.Rad2Deg, Vector3.forward)
                    * Quaternion.AngleAxis(r.y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(r.x * Mathf.Rad2Deg, Vector3.right);
                t.localScale = g;
            }
            else
            {
                Pose(t, o.x, o.y, o.z, r.x, r.y, r.z);
                t.localScale = g * Px;
            }
        }
        if (b.eyes != null)
        {
            // While tearing, the eyes follow the flicker state in eyesOn; otherwise they show only
            // while the creaking is active.
            bool on = m.tearing ? m.eyesOn : m.active;
            if (b.eyes.activeSelf != on) b.eyes.SetActive(on);
        }
    }

    // --- creaking behaviour: bound to its heart, it freezes while the player watches it and
    // tears apart when the heart is gone ---
    private void ThinkCreaking(Mob m)
    {
        // These counters fall by one per tick; they gate the attack and invulnerable clips in
        // CreakingPose and repeat hits in CreakingStruck.
        if (m.invulAnim > 0) m.invulAnim--;
        if (m.attackAnimT > 0) m.attackAnimT--;
        // A creaking with no heart skips this check entirely.
        if (m.heart.HasValue && (!hearts.TryGetValue(m.heart.Value, out Heart h) || h.creaking != m))
        {
            CreakingTear(m); // its heart is gone or another creaking wears it now
            return;
        }
        float dd = (pos - m.p).sqrMagnitude;
        bool active;
        // When the player is dying or beyond follow range, the creaking is deactivated and treated
        // as unwatched, so it keeps moving.
        if (dying || dd > m.type.follow * m.type.follow)
        {
            if (m.active) CreakingActive(m, false);
            active = true; // too far to be watched: it never freezes
        }
        else
        {
            bool seen = Watched(m);
            // Activation needs the creaking to be seen within 12 blocks (144 = 12²). Once on, it
            // switches off only in the branch above.
            if (seen && !m.active && dd < 144f) CreakingActive(m, true);
            // Here active means free to move: true exactly when not seen.
            active = !seen;
        }
        // The frozen flag changes only on a transition, so each freeze or unfreeze sound plays
        // once.
        if (active == m.frozen)
        {
            m.frozen = !active;
            if (m.frozen)
            {
                StopPath(m);
                MobSound(m, Snd("creaking_creaking_freeze", 4), 1f);
            }
            else MobSound(m, Snd("creaking_creaking_unfreeze", 3), 1f);
        }
        if (m.frozen)
        {
            // While frozen, the target, the look target and all movement inputs are cleared before
            // returning.
            m.wanted = null;
            m.lookAt = null;
            m.zza = m.xxa = m.speed = 0;
            return;
        }
        if (m.active)
        {
            m.huntsPlayer = true;
            m.foe = null;
            m.unseen = 0;
            MeleeAttack(m, 1f);
        }
        else
        {
            m.huntsPlayer = false;
            m.aggressive = false;
            Idle(m);
        }
    }

    private void CreakingActive(Mob m, bool on)
    {
        m.active = on;
        m.huntsPlayer = on;
        // Both flags change together, and the sound matches the new state.
        MobSound(m, new[] { on ? "creaking_creaking_activate" : "creaking_creaking_deactivate" }, 1f);
    }

    // seen: in front of the player's view and unblocked from the player's eye to any of
    // three heights on it
    private bool Watched(Mob m)
    {
        if (dying) return false;
        // The view direction from pitch and yaw. A dot product above 0.5 means the target lies
        // within 60 degrees of it.
        Vector3 look = Quaternion.Euler(headPitch, aimYaw, 0f) * Vector3.forward;
        Vector3 eye = Eye;
        float top = m.p.y + m.type.eye;
        for (int i = 0; i < 3; i++)
        {
            // Heights tried in order: the eye height above the feet, 0.5 above the feet, then
            // midway between those two. The first clear one counts as seen.
            float y = i == 0 ? top : i == 1 ? m.p.y + 0.5f : (top + m.p.y) / 2f;
            Vector3 target = new Vector3(m.p.x, y, m.p.z);
            if (Vector3.Dot(look, (target - eye).normalized) > 0.5f && Clear(eye, target))
                return true;
        }
        return false;
    }

    // while its heart holds it only flinches and hurts the heart; without a heart it takes
    // the hit normally
    private int CreakingStruck(Mob m, Mob attacker, bool byPlayer)
    {
        if (m.tearing) return 0;
        if (!m.heart.HasValue) return -1;
        // Hits that don't come from the player count only when they come from a living attacker.
        if (m.invulAnim > 0 || (!byPlayer && (attacker == null || !attacker.Alive))) return 0;
        // invulAnim counts down in ThinkCreaking, and invulStart anchors the CREAKING_INVULNERABLE
        // clip.
        m.invulAnim = 8; // a short invulnerability window between hits
        m.invulStart = m.age;
        MobSound(m, m.type.hurt, 1f);
        // If the heart's entry is already gone, the strike only makes the creaking flinch.
        if (hearts.TryGetValue(m.heart.Value, out Heart h)) HeartHurt(m.heart.Value, h);
        return 1;
    }

    // it stops where it stands, its eyes flicker, then it crumbles into pale wood dust
    private void CreakingTear(Mob m)
    {
        // The guard makes repeat calls harmless, since both ThinkCreaking and HeartGone can start
        // a tear.
        if (m.tearing) return;
        m.tearing = true;
        m.tearStart = m.age;
        m.tearTime = 0;
        m.eyesOn = true;
        // CreakingTearTick raises tearTime to 1 before comparing it with flickerAt, so the first
        // toggle fires at once.
        m.flickerAt = 0; // fires on the next tick
        m.hp = 0;
        StopPath(m);
        m.wanted = null;
        m.zza = m.xxa = m.speed = 0;
        MobSound(m, new[] { "creaking_creaking_twitch" }, 1f);
        // Any mob targeting the tearing creaking drops it.
        foreach (Mob o in mobs)
            if (o.foe == m) Drop(o);
    }

    private void CreakingTearTick(Mob m)
    {
        m.tearTime++;
        if (m.tearTime > m.flickerAt)
        {
            // Range's upper bound is exclusive. While the eyes are on, they switch off for 2 to 8
            // ticks. While they are off, they switch back on for between a quarter and a half of
            // the elapsed time. Example: at tearTime 40 they stay lit for Range(10, 21) ticks, so
            // lit spells lengthen as the tear goes on.
            m.flickerAt = m.tearTime + (m.eyesOn ? UnityEngine.Random.Range(2, 9) : UnityEngine.Random.Range(m.tearTime / 4, Mathf.Max(m.tearTime / 4, m.tearTime / 2) + 1));
            m.eyesOn = !m.eyesOn;
        }
        // MobTravel still runs every tick, with the movement inputs already zeroed by
        // CreakingTear.
        MobTravel(m);
        if (m.tearTime > CreakTear) CreakingVanish(m);
    }

    private void CreakingVanish(Mob m)
    {
        // Dust is placed at the body's mid-height and 0.6 above it, each point shifted down by
        // half a block before flooring to a cell.
        Vector3 c = m.p + Vector3.up * (m.type.height * 0.5f);
        BreakDust(Vector3Int.FloorToInt(c - Vector3.one * 0.5f), "pale_oak_log");
        BreakDust(Vector3Int.FloorToInt(c + Vector3.up * 0.6f - Vector3.one * 0.5f), "pale_oak_log");
        MobSound(m, m.type.death, 1f);
        m.dead = true;
        m.hp = 0;
        RemoveMob(m);
    }

    // --- the creaking heart ---
    private void NoteHeart(Vector3Int c, string id)
    {
        // Only HeartId registers a heart, and an existing entry is kept so its link to its
        // creaking survives a repeat call.
        if (id == HeartId && !hearts.ContainsKey(c)) hearts[c] = new Heart();
    }

    // its block gone: a creaking bound to it tears apart where it stands
    private void HeartGone(Vector3Int c)
    {
        if (!hearts.TryGetValue(c, out Heart h)) return;
        // The entry is removed first, so the creaking's own ThinkCreaking would also find the
        // heart gone.
        hearts.Remove(c);
        if (h.creaking != null && mobs.Contains(h.creaking)) CreakingTear(h.creaking);
    }

    // both neighbours along the axis are pale oak logs or wood lying on that same axis
    private bool HeartLogs(Vector3Int c, string axis)
    {
        bool Log(Vector3Int q)
        {
            // A log or wood block with no axis property counts as axis "y".
            if (cells.TryGetValue(q, out Cell k) && (k.id == "pale_oak_log" || k.id == "pale_oak_wood"))
                return (Prop(k.state, "axis") ?? "y") == axis;
            return false;
        }
        // Any axis other than "x" or "z" checks the blocks above and below.
        Vector3Int d = axis == "x" ? Vector3Int.right : axis == "z" ? new Vector3Int(0, 0, 1) : Vector3Int.up;
        return Log(c + d) && Log(c - d);
    }

    private string HeartState(Vector3Int c, string axis)
    {
        // Example: a y-axis heart with a pale oak log above and air below becomes "uprooted".
        return "axis=" + axis + ",creaking_heart_state=" + (HeartLogs(c, axis) ? "awake" : "uprooted");
    }

    private static Vector3 HeartMid(Vector3Int c) => c + Vector3.one * 0.5f;

    // Every tick each heart draws out its damage trail; on its own 20-24 tick cadence it
    // keeps its state in step with the logs around it, lets a creaking that strayed too far
    // vanish, and spawns a new one when the player comes near.
    private void HeartsTick()
    {
        if (hearts.Count == 0) return;
        foreach (var kv in hearts)
        {
            Vector3Int c = kv.Key;
            Heart h = kv.Value;
            // The link is cleared when the creaking has been removed or is tearing, which lets a
            // new one spawn later.
            if (h.creaking != null && (!mobs.Contains(h.creaking) || h.creaking.tearing)) h.creaking = null;
            if (h.emitter > 0) // a trail drawn out after each strike
            {
                // emitter starts at 100 in HeartHurt and drops once per tick, so for 50 ticks one
                // fleck flies each way per tick.
                if (h.emitter > 50) { HeartTrail(c, h, 1, true); HeartTrail(c, h, 1, false); }
                if (h.emitter % MostGlows == 0)
                {
                    if (h.creaking != null)
                        h.target = h.creaking.p + Vector3.up * (h.creaking.type.height * 0.5f);
                    // The sound point moves from the creaking toward the heart: the lerp factor is
                    // 0.2 at emitter 100 and reaches 1.0, the heart itself, at emitter 0. The
                    // fourth argument falls from 1.0 toward 0.5 over the same span.
                    Vector3 p = Vector3.Lerp(h.target, HeartMid(c), 0.2f + 0.8f * (100 - h.emitter) / 100f);
                    SoundOf("heart_trail", 7, p, h.emitter / 2f / 100f + 0.5f, 1f);
                }
                h.emitter--;
            }
            // The rest of the loop runs only when the ticker drops below zero. It then resets to
            // 20, or to 20 to 24 while a creaking is bound.
            if (--h.ticker >= 0) continue;
            h.ticker = h.creaking == null ? 20 : 20 + UnityEngine.Random.Range(0, 5);
            if (!cells.TryGetValue(c, out Cell cell)) continue;
            string axis = Prop(cell.state, "axis") ?? "y";
            string want = HeartState(c, axis);
            // A heart that has just become uprooted skips the rest of this round. An unchanged
            // uprooted heart is held back by the "awake" check further down.
            if (cell.state != want)
            {
                SetState(c, want);
                if (!want.EndsWith("awake", StringComparison.Ordinal)) continue;
            }
            float pd = (pos - HeartMid(c)).sqrMagnitude;
            if (h.creaking != null)
            {
                // 1156 = 34², so a creaking more than 34 blocks from its heart's centre vanishes.
                if ((h.creaking.p - HeartMid(c)).sqrMagnitude > 1156f)
                {
                    Mob stray = h.creaking;
                    h.creaking = null; // too far from its heart: it vanishes
                    CreakingVanish(stray);
                }
            }
            else if (want.EndsWith("awake", StringComparison.Ordinal) && !dying)
            {
                // Within 16 blocks (256 = 16²) there is a 4% chance per check of an idle sound;
                // within 32 blocks (1024 = 32²) a spawn is attempted.
                if (pd < 256f && UnityEngine.Random.value < 0.04f) SoundOf("heart_idle", 4, HeartMid(c), 1f, 1f);
                if (pd <= 1024f) HeartSpawn(c, h);
            }
        }
    }

    private void HeartSpawn(Vector3Int c, Heart h)
    {
        MobType type = TypeOf("creaking");
        // Tries up to 5 random columns, offset from the heart by Range(MinY, 17) on x and z, and
        // scans each from 8 above the heart down to 8 below. The first spot that passes every test
        // wins; if none does, nothing spawns.
        for (int i = 0; i < 5; i++)
        {
            int x = c.x + UnityEngine.Random.Range(MinY, 17), z = c.z + UnityEngine.Random.Range(MinY, 17);
            for (int Y = c.y + 8; Y >= c.y - 8; Y--)
            {
                Vector3Int f = new Vector3Int(x, Y, z);
                // The floor must exist, not be leaves and block movement. The spot itself must not
                // block, hold fluid or be reserved.
                if (cells.TryGetValue(f + Vector3Int.down, out Cell g) && !IsLeaves(g.id) && Blocks(f + Vector3Int.down) && !Blocking(f) && !fluids.ContainsKey(f) && !Reserved(f))
                {
                    Vector3 at = new Vector3(x + 0.5f, Y, z + 0.5f);
                    if (FitsAt(type, at))
                    {
                        Mob m = SpawnMob(type, at, UnityEngine.Random.value * 360f);
                        // The link is set both ways; ThinkCreaking tears the creaking if
                        // h.creaking ever stops pointing back to it.
                        m.heart = c;
                        h.creaking = m;
                        // 20 puffs are scattered inside the new creaking's box.
                        for (int k = 0; k < 20; k++)
                            Puff(m.p + new Vector3((MR() * 2f - 1f) * m.Half, MR() * m.type.height, (MR() * 2f - 1f) * m.Half),
                                new Vector3(Gauss() * FollowRun, Gauss() * FollowRun, Gauss() * FollowRun), false);
                        MobSound(m, new[] { "creaking_creaking_spawn" }, 1f);
                        SoundAt("heart_spawnmob", HeartMid(c), 1f, 1f);
                        return;
                    }
                }
            }
        }
    }

    private void HeartHurt(Vector3Int c, Heart h)
    {
        // A strike is ignored while an earlier trail is still running or no creaking is bound, so
        // repeated hits don't restart it.
        if (h.emitter > 0 || h.creaking == null) return;
        // An immediate burst of 20 flecks back toward the heart, followed by the per-tick trail in
        // HeartsTick.
        HeartTrail(c, h, 20, false);
        h.emitter = 100;
        h.target = h.creaking.p + Vector3.up * (h.creaking.type.height * 0.5f);
    }

    // flecks flying between heart and creaking: orange toward the creaking, grey back
    // toward the heart
    private void HeartTrail(Vector3Int c, Heart h, int n, bool toCreaking)
    {
        Mob m = h.creaking;
        if (m == null) return;
        Color tone = toCreaking ? new Color32(252, (byte)PillarLife, 18, 255) : new Color32(95, 95, 95, 255);
        for (int i = 0; i < n; i++)
        {
            // A random point inside the creaking's box, paired with a random point inside the
            // heart's cell.
            Vector3 mo = m.p + new Vector3((MR() - 0.5f) * m.type.width, MR() * m.type.height, (MR() - 0.5f) * m.type.width);
            Vector3 ho = (Vector3)c + new Vector3(MR(), MR(), MR());
            Vector3 from = toCreaking ? ho : mo, to = toCreaking ? mo : ho;
            int before = flecks.Count;
            AddFleck(FleckKind.Trail, from, Vector3.zero, MostGlows + MR(40), 0.06f, tone, 1f);
            // The count is compared so that home is set only when AddFleck actually appended a
            // fleck.
            if (flecks.Count > before) flecks[flecks.Count - 1].home = to;
        }
    }

    // --- pale garden structure: one chosen tree, and each other tree at 10%, gets a
    // creaking heart in one of its upright pale oak logs ---
    private void PlantHearts(int seed, List<Vector3Int> paleTrees)
    {
        if (paleTrees.Count == 0) return;
        // A seeded generator, so the same seed and tree list pick the same trees and logs.
        System.Random r = new System.Random(seed ^ 0x68656172); // 'hear'
        int forced = r.Next(paleTrees.Count);
        int made = 0;
        for (int i = 0; i < paleTrees.Count; i++)
        {
            // The forced tree draws no random number because the check short-circuits, so this
            // order of draws must be kept for results to repeat.
            if (i != forced && r.NextDouble() >= 0.1) continue;
            Vector3Int b = paleTrees[i];
            List<Vector3Int> logs = new List<Vector3Int>();
            // Searches a 5x5 area of columns around the tree base, from one block above the base
            // up to MostGlows above it.
            for (int x = b.x - 2; x <= b.x + 2; x++)
                for (int z = b.z - 2; z <= b.z + 2; z++)
                    for (int y = b.y + 1; y <= b.y + MostGlows; y++)
                    {
                        Vector3Int c = new Vector3Int(x, y, z);
                        // Only natural, upright pale oak logs with matching upright logs directly
                        // above and below qualify, so every planted heart starts "awake".
                        if (cells.TryGetValue(c, out Cell k) && k.natural && k.id == "pale_oak_log"
                            && (Prop(k.state, "axis") ?? "y") == "y" && HeartLogs(c, "y")) logs.Add(c);
                    }
            // A chosen tree with no qualifying log gets no heart, so made can end at zero even
            // though one tree was forced.
            if (logs.Count == 0) continue;
            Vector3Int at = logs[r.Next(logs.Count)];
            Cell cell = cells[at];
            cell.id = HeartId;
            cell.state = HeartState(at, "y");
            NoteHeart(at, HeartId);
            made++;
        }
        if (made > 0) Plugin.Log.LogInfo($"[dungeon] pale garden: {made} creaking heart(s)");
    }

    // --- cutaway folding: cut blocks have their vertices collapsed onto their first
    // corner, and the cut's own faces are built as a separate rim mesh ---
    private ChunkDraw DrawOf(Vector3Int ch)
    {
        // Draw data is created on first request for a chunk.
        if (!chunkDraw.TryGetValue(ch, out ChunkDraw cd)) chunkDraw[ch] = cd = new ChunkDraw();
        return cd;
    }

    private void FoldCut(ChunkDraw cd, List<Vector3> verts)
    {
        // ranges maps a block to (first vertex, vertex count) within its chunk's vertex list.
        if (cutShown.Count == 0 || cd.ranges.Count == 0) return;
        foreach (Vector3Int c in cutShown.Keys)
            if (cd.ranges.TryGetValue(c, out Vector2Int e))
            {
                Vector3 v = verts[e.x];
                // Every vertex after the first is moved onto it, so all the block's triangles
                // shrink to nothing. Example: range (120, 24) sets vertices 121 through 143 to
                // vertex 120.
                for (int i = e.x + 1; i < e.x + e.y; i++) verts[i] = v;
            }
    }

    // rewrites the given blocks' vertices in the live mesh: cut blocks collapse onto their
    // first corner, the others get their positions back; skipped when the mesh's vertex
    // count no longer matches
    private void Refold(List<Vector3Int> some)
    {
        foreach (Vector3Int c in some)
        {
            // A missing chunk, a missing mesh or a vertex count that no longer matches the
            // recorded count skips the block, as does a range that runs past that count.
            if (!chunkDraw.TryGetValue(ChunkOf(c), out ChunkDraw cd) || cd.mesh == null || cd.mesh.vertexCount != cd.count) continue;
            if (!cd.ranges.TryGetValue(c, out Vector2Int e) || e.x + e.y > cd.count) continue;
            // The buffer grows to the next power of two, e.g. 24 vertices allocate 32, and is
            // reused across calls.
            if (foldBuf.Length < e.y) foldBuf = new Vector3[Mathf.NextPowerOfTwo(e.y)];
            bool folded = cutShown.ContainsKey(c);
            // cd.pos holds the unfolded positions, which is what lets an uncut block get its shape
            // back.
            for (int i = 0; i < e.y; i++) foldBuf[i] = folded ? cd.pos[e.x] : cd.pos[e.x + i];
            // The Vector3 values are written raw into vertex stream 0 from index e.x, and bounds
            // are not recalculated, so they stay as they were.
            cd.mesh.SetVertexBufferData(foldBuf, 0, e.x, e.y, 0,
                UnityEngine.Rendering.MeshUpdateFlags.DontValidateIndices | UnityEngine.Rendering.MeshUpdateFlags.DontResetBoneBounds
                | UnityEngine.Rendering.MeshUpdateFlags.DontNotifyMeshUsers | UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
        }
    }

    // the rim: every face of a cut block whose neighbour is not cut, gathered into one mesh
    private void BuildRim()
    {
        // The rim lists are reused; they are cleared so each call rebuilds the rim from scratch.
        rimV.Clear(); rimN.Clear(); rimUv.Clear(); rimCol.Clear(); rimT.Clear();
        foreach (Vector3Int c in cutShown.Keys)
        {
            if (!cells.TryGetValue(c, out Cell cell)) continue;
            CutPiece piece = PieceOf(c, cell);
            foreach (var f in piece.rim)
            {
                // A face toward another cut block is skipped, so no faces are drawn between two
                // cut blocks.
                if (cutShown.ContainsKey(f.nb)) continue;
                int b = rimV.Count;
                // f.q indexes the first of the face's four vertices in the piece's rim arrays.
                for (int i = 0; i < 4; i++) { rimV.Add(piece.rv[f.q + i]); rimUv.Add(piece.ruv[f.q + i]); rimN.Add(piece.rn[f.q + i]); rimCol.Add(piece.rcol[f.q + i]); }
                // tag reverses the winding, (0,1,2)(0,2,3) against (0,2,1)(0,3,2), which flips the
                // side the face shows on.
                if (!f.tag) { rimT.Add(b); rimT.Add(b + 1); rimT.Add(b + 2); rimT.Add(b); rimT.Add(b + 2); rimT.Add(b + 3); }
                else { rimT.Add(b); rimT.Add(b + 2); rimT.Add(b + 1); rimT.Add(b); rimT.Add(b + 3); rimT.Add(b + 2); }
            }
        }
        if (rimGo == null)
        {
            // The rim object is created only when there is something to draw and the atlas is
            // loaded; until then the call returns without a mesh.
            if (rimV.Count == 0 || MCData.Atlas == null) return;
            rimGo = new GameObject("Cutaway rim") { layer = layer };
            rimGo.transform.SetParent(stage, false);
            rimMesh = new Mesh { name = "hnr_dungeon_cut_rim" };
            // 32-bit indices let the rim exceed 65,535 vertices.
            rimMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            rimMesh.MarkDynamic();
            rimGo.AddComponent<MeshFilter>().sharedMesh = rimMesh;
            Renderer r = rimGo.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mat(MCData.Atlas);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
        // Clearing first drops the old triangles, so a smaller vertex list is not checked against
        // stale indices.
        rimMesh.Clear();
        rimMesh.SetVertices(rimV);
        rimMesh.SetUVs(0, rimUv);
        rimMesh.SetNormals(rimN);
        rimMesh.SetColors(rimCol);
        rimMesh.SetTriangles(rimT, 0);
        rimMesh.RecalculateBounds();
    }
}
