/*
 * Runs soul-fire pillars, burning, particle scraps and fluid helpers for the dungeon world. Soul
 * fires damage whatever stands in their cells and leave a burn counter, which SoulBurnTick and
 * MobSoulBurn spend one tick at a time. Fire and pillar state is written to per-region text lines
 * and read back, with saves held back to at most one every two seconds. Tick methods move flecks
 * and burns from `last` to `p`, and the Pose and Draw methods run each frame, blending between
 * those two points by the fraction `a`. The fluid helpers read and write the shared `fluids` map,
 * and writing fluid puts out any fire in that cell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Deals 3 damage to the player and to each live mob whose box overlaps a soul cell. It
        /// also raises their burn counter to at least SoulBurnTicks, so a longer burn already
        /// running is kept.
        /// </summary>
        private void SoulContact(ENT_Player pl)
        {
            // With no soul cells, no one can be touching one.
            if (soulFires.Count == 0) return;
            if (pl != null && !dying && InSoulCells(pos, Half, Height))
            {
                Hurt(pl, 3f, InFireDeath, fireHurtClips);
                // Standing in water gives the hit but no lasting burn.
                if (!InWater) soulTicks = Mathf.Max(soulTicks, SoulBurnTicks);
            }
            // Walks the list backwards and checks the index again, in case the list shrinks while
            // the loop runs.
            for (int i = mobs.Count - 1; i >= 0; i--)
            {
                if (i >= mobs.Count) continue;
                Mob m = mobs[i];
                if (!m.Alive || !InSoulCells(m.p, m.Half, m.type.height)) continue;
                HurtMob(m, 3f, null, true, m.p + Vector3.up, false, null, true);
                // Fire-immune mobs and mobs in water take the contact hit but get no burn counter.
                if (!m.type.fireImmune && !m.inWater) m.soulTicks = Mathf.Max(m.soulTicks, SoulBurnTicks);
            }
        }

        /// <summary>
        /// A damped wave that rises from near 0, overshoots 1 and settles. At t=0, f=0.6 and the
        /// value is 1 - 0.81*0.90 ≈ 0.27. At t=2, f=2.6, the cosine term is negative and the value
        /// is about 1.15. From t=18 on it is exactly 1, and it never drops below 0.04.
        /// </summary>
        private static float Spring(int t)
        {
            if (t >= 18) return 1f;
            float f = t + 0.6f;
            return Mathf.Max(0.04f, 1f - Mathf.Exp(-0.35f * f) * Mathf.Cos(0.75f * f));
        }

        /// <summary>
        /// Builds each soul cell's flames into the shared fluid sheets: four faces around the cell,
        /// then two crossing planes inside it.
        /// </summary>
        private void DrawSoulFires()
        {
            foreach (KeyValuePair<Vector3Int, SoulCell> kv in soulFires)
            {
                Vector3Int p = kv.Key;
                // Age of this cell in soul-clock ticks. It drives the spring height and the 4-tick
                // widening.
                int t = soulClock - kv.Value.born;
                // Floor index above the pillar's base cell. It varies the sheet and mirroring from
                // one stacked cell to the next.
                int floor = p.y - kv.Value.p.c.y;
                float r = Spring(t);
                float grow = Mathf.Lerp(WinFall, 1f, Mathf.Clamp01(t / 4f));
                // The top cell of a stack is drawn shorter. Lower cells stand 5% taller so they
                // overlap the cell above.
                bool crown = !soulFires.ContainsKey(p + Vector3Int.up);
                Vector3 c = p + new Vector3(0.5f, 0f, 0.5f);
                float h = 1.4f * r * (crown ? 1f : 1.05f);
                for (int i = 0; i < 4; i++)
                {
                    // Sheets 6 and 7 alternate by floor plus face, so neighbouring faces and
                    // stacked cells get different sheets.
                    FluidSheet s = fluidSheets[(floor + i) % 2 == 0 ? 6 : 7];
                    float a = i * Mathf.PI / 2f;
                    // Faces sit 0.44 from the centre, just inside the cell edge. They start at
                    // WinFall of full width and reach full width after 4 ticks.
                    Vector3 outward = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * (0.44f * grow);
                    Vector3 across = new Vector3(Mathf.Cos(a), 0f, -Mathf.Sin(a)) * (0.5f * grow);
                    // Flips the U coordinates every two steps, so the texture is mirrored on
                    // alternate face pairs.
                    bool side = (floor + i) / 2 % 2 == 0;
                    float u0 = side ? 1f : 0f, u1 = side ? 0f : 1f;
                    s.Quad(
                        c + outward - across + Vector3.up * h, c + outward + across + Vector3.up * h,
                        c + outward + across, c + outward - across,
                        new Vector2(u0, 0f), new Vector2(u1, 0f), new Vector2(u1, 1f), new Vector2(u0, 1f),
                        Color.white);
                }
                // Two inner planes at right angles, turned by SpQ. They are drawn slightly lower
                // than the outer faces.
                for (int i = 0; i < 2; i++)
                {
                    float a = SpQ + i * Mathf.PI / 2f;
                    Vector3 ride = new Vector3(Mathf.Cos(a), 0f, -Mathf.Sin(a)) * (0.36f * grow);
                    float ch = h * (crown ? 0.8f : 0.95f);
                    fluidSheets[8].Quad(
                        c - ride + Vector3.up * ch, c + ride + Vector3.up * ch, c + ride, c - ride,
                        new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                        Color.white);
                }
            }
        }

        /// <summary>
        /// Marks the island or mine region as holding unsaved fire changes. Nothing is marked while
        /// the world is settling.
        /// </summary>
        private void FireSaveDirty(Vector3Int c)
        {
            if (settling) return;
            if (OnIsland(c)) fireSaveIsland = true;
            else fireSaveMine = true;
        }

        /// <summary>
        /// Passes pending fire changes on to the region save flags, at most once every two unscaled
        /// seconds. Flags raised in between wait here until that time comes.
        /// </summary>
        private void FlushFireSave()
        {
            if (!fireSaveIsland && !fireSaveMine) return;
            if (Time.unscaledTime < fireSaveAt) return;
            islandDirty |= fireSaveIsland;
            mineDirty |= fireSaveMine;
            fireSaveIsland = fireSaveMine = false;
            fireSaveAt = Time.unscaledTime + 2f;
        }

        // * Each region keeps its own records.
        private List<string> FireLines(bool island)
        {
            // Ordinary fires become "x,y,z,FireLine,age". Each pillar becomes
            // "x,y,z,SoulLine,floors", with the floor offsets joined by ';'. For example, a pillar
            // at (3,10,4) with cells at y 10 and 11 writes "3,10,4,SoulLine,0;1".
            List<string> lines = new List<string>();
            foreach (KeyValuePair<Vector3Int, int> kv in fires)
            {
                if (OnIsland(kv.Key) != island) continue;
                lines.Add(kv.Key.x + "," + kv.Key.y + "," + kv.Key.z + "," + FireLine + "," + kv.Value);
            }
            foreach (Pillar p in pillars)
            {
                // Pillars with no cells, or that are falling, are left out, so they are not
                // restored.
                if (OnIsland(p.c) != island || p.made.Count == 0 || p.falling) continue;
                List<string> floors = new List<string>();
                foreach (Vector3Int m in p.made) floors.Add((m.y - p.c.y).ToString());
                lines.Add(p.c.x + "," + p.c.y + "," + p.c.z + "," + SoulLine + "," + string.Join(";", floors));
            }
            return lines;
        }

        /// <summary>
        /// Reads lines written by FireLines back into fires and pillars. Lines that fail to parse
        /// are skipped, and so are lines whose cell is already taken or can no longer hold a fire.
        /// </summary>
        private void LoadFireLines(List<string> lines)
        {
            if (lines == null) return;
            foreach (string line in lines)
            {
                if (!ParseBlock(line, out Vector3Int v, out string kind, out string arg)) continue;
                if (kind == FireLine)
                {
                    if (fires.ContainsKey(v) || !EmptyAt(v) || !FireCanSurvive(v)) continue;
                    // A bad age parses as 0, and the clamp keeps every age within 0..15.
                    int.TryParse(arg, out int age);
                    fires[v] = Mathf.Clamp(age, 0, 15);
                    // The first update comes 30 ticks out plus a random spread. tickSeq breaks
                    // ties between entries due on the same tick.
                    fireDue[v] = (worldTick + 30L + fireRng.Next(MostGlows), tickSeq++);
                    fireDirty = true;
                }
                else if (kind == SoulLine)
                {
                    // A soul pillar needs a solid cell beneath its base.
                    if (soulFires.ContainsKey(v) || !cells.ContainsKey(v + Vector3Int.down) || !FluidLooks()) continue;
                    // The restored pillar is made eternal and already grown, so it does not replay
                    // its growth.
                    Pillar p = new Pillar { c = v, seed = UnityEngine.Random.value * 100f, eternal = true,
                        age = 108, grown = 1, lastBorn = soulClock - 100 };
                    pillars.Add(p);
                    foreach (string part in (arg ?? "").Split(';'))
                    {
                        // Only floors 0, 1 and 2 are accepted. A higher floor is placed only once
                        // some cell is already placed.
                        if (!int.TryParse(part, out int dy) || dy < 0 || dy >= 3) continue;
                        if (dy > 0 && p.made.Count == 0) continue;
                        if (SoulAt(v + Vector3Int.up * dy, p))
                            soulFires[v + Vector3Int.up * dy].born = soulClock - 100;
                    }
                    p.lastBorn = soulClock - 100;
                    // If the base cell could not be placed, the pillar is ended rather than left
                    // floating.
                    if (p.made.Count == 0 || p.made[0] != v) EndPillar(p);
                }
            }
        }

        private void ClearPillars()
        {
            // Ends every pillar from a copy of the list, so the list can change while each one is
            // ended. The list is then cleared.
            foreach (Pillar p in pillars.ToArray()) EndPillar(p);
            pillars.Clear();
            if (soulFires.Count > 0) fireDirty = true;
            soulFires.Clear();
            // Each fleck owns its own GameObject, so each is destroyed before the list is emptied.
            foreach (Fleck f in flecks) if (f.t != null) Destroy(f.t.gameObject);
            flecks.Clear();
            foreach (GameObject g in mobFlames.Values) DropFlames(g);
            mobFlames.Clear();
            quake = 0f;
        }

        /// <summary>
        /// Spends one tick of the player's soul burn. Water ends the burn at once with a fizz
        /// pitched between 1.2 and 2.0.
        /// </summary>
        private void SoulBurnTick(ENT_Player pl, bool inWater)
        {
            if (soulTicks <= 0) return;
            if (inWater) { soulTicks = 0; PlayLoose(fizz, 0.7f, 1.6f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.4f); return; }
            // Deals 2 damage when the counter is a multiple of SoulBurnEvery. For example, with
            // SoulBurnEvery 20 and a counter of 60, hits land at 60, 40 and 20.
            if (soulTicks % SoulBurnEvery == 0)
                Hurt(pl, 2f, OnFireDeath, fireHurtClips);
            soulTicks--;
            // A soul burn replaces any ordinary burn that is running.
            if (fireTicks > 0) fireTicks = 0;
        }

        private void MobSoulBurn(Mob m)
        {
            if (m.soulTicks <= 0) return;
            // Fire immunity or water removes the remaining soul burn on the spot.
            if (m.type.fireImmune || m.inWater) { m.soulTicks = 0; return; }
            m.fireTicks = 0;
            if (m.soulTicks % SoulBurnEvery == 0)
                HurtMob(m, 2f, null, false, m.p, false, null, true);
            m.soulTicks--;
        }

        /// <summary>
        /// Builds a stack of flame quads sized to a mob. Each quad is 1.4 units tall, in steps of
        /// 2.8 times half the mob's width. Quads are added until the height is covered.
        /// </summary>
        private static void FlameSheets(FluidSheet[] sheets, float half, float height)
        {
            float size = half * 2f * 1.4f;
            float half2 = 0.5f, rise = 0f, turn = 0f;
            // Height left to cover, counted in size units. Each floor removes Outline.
            float top = height / size;
            for (int floor = 0; top > 0f; floor++)
            {
                float u0 = 0f, u1 = 1f;
                // Mirrors U every two floors. Floors alternate between the two sheets.
                if ((floor / 2) % 2 == 0) { u0 = 1f; u1 = 0f; }
                sheets[floor % 2].Quad(
                    new Vector3(half2, rise, turn) * size, new Vector3(-half2, rise, turn) * size,
                    new Vector3(-half2, 1.4f + rise, turn) * size,
                    new Vector3(half2, 1.4f + rise, turn) * size,
                    new Vector2(u1, 1f), new Vector2(u0, 1f), new Vector2(u0, 0f), new Vector2(u1, 0f),
                    Color.white);
                top -= Outline;
                rise += Outline;
                // Each higher floor is narrowed by StormWide and set 0.03 further back in z.
                half2 *= StormWide;
                turn -= 0.03f;
            }
        }

        private static Mesh SheetMesh(FluidSheet s, Mesh m)
        {
            // Clears the mesh first, so no old triangles point at vertices that are gone.
            m.Clear();
            m.SetVertices(s.v); m.SetUVs(0, s.uv); m.SetColors(s.col); m.SetTriangles(s.t, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Shows, builds and positions flame overlays on burning mobs each frame, then removes the
        /// overlays of mobs that have left.
        /// </summary>
        private void PoseMobFlames(float a)
        {
            if (!looksOk) return;
            Vector3 ce = stage.InverseTransformPoint(cam.transform.position);
            foreach (Mob m in mobs)
            {
                bool soul = m.soulTicks > 0;
                // Flames show only for a mob with a body that is burning from either source and
                // not in its death animation.
                bool any = m.body != null && (soul || m.fireTicks > 0) && m.deathTime == 0;
                mobFlames.TryGetValue(m, out GameObject fl);
                if (!any)
                {
                    if (fl != null && fl.activeSelf) fl.SetActive(false);
                    continue;
                }
                // The flame object is built once per mob. Its two meshes are sized from that mob's
                // half-width and height.
                if (fl == null)
                {
                    fl = new GameObject("MobFlames") { layer = layer };
                    fl.transform.SetParent(stage, false);
                    FluidSheet[] sh = { new FluidSheet(), new FluidSheet() };
                    FlameSheets(sh, m.Half, m.type.height);
                    for (int i = 0; i < 2; i++)
                    {
                        GameObject go = new GameObject("Flames" + i) { layer = layer };
                        go.transform.SetParent(fl.transform, false);
                        go.AddComponent<MeshFilter>().sharedMesh = SheetMesh(sh[i], new Mesh { name = "hnr_mob_flames" });
                        go.AddComponent<MeshRenderer>().shadowCastingMode =
                            UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                    mobFlames[m] = fl;
                }
                if (!fl.activeSelf) fl.SetActive(true);
                for (int i = 0; i < 2; i++)
                {
                    MeshRenderer r = fl.transform.GetChild(i).GetComponent<MeshRenderer>();
                    // Soul burning uses animation materials 6 and 7. Ordinary fire uses 4 and 5,
                    // one for each child.
                    Material want = anims[soul ? (i == 0 ? 6 : 7) : (i == 0 ? 4 : 5)].mat;
                    if (r.sharedMaterial != want) r.sharedMaterial = want;
                }
                Vector3 at = Vector3.Lerp(m.last, m.p, a);
                Vector3 away = ce - at; away.y = 0f;
                // Turns the flames about the vertical axis to face the camera. The zero check
                // covers a camera straight above, where no direction can be found.
                Quaternion rot = away.sqrMagnitude > 1e-6f
                    ? Quaternion.LookRotation(-away.normalized, Vector3.up) : Quaternion.identity;
                fl.transform.localRotation = rot;
                // Shifts the flames along their facing axis by an amount set by how many floors
                // fit in the mob's height.
                fl.transform.localPosition = at + rot * new Vector3(0f, 0f,
                    -(MouseShare - (int)(m.type.height / (m.Half * WinShrink)) * FollowRun) * m.Half * WinShrink);
            }
            // Gone mobs are collected first, because the dictionary cannot be changed while it is
            // being enumerated.
            flamesGone.Clear();
            foreach (KeyValuePair<Mob, GameObject> kv in mobFlames)
                if (kv.Key.body == null || !mobs.Contains(kv.Key)) flamesGone.Add(kv.Key);
            foreach (Mob m in flamesGone) { DropFlames(mobFlames[m]); mobFlames.Remove(m); }
        }

        /// <summary>
        /// Destroys each child's mesh before the object. Meshes made at runtime are not freed when
        /// their GameObject is destroyed.
        /// </summary>
        private static void DropFlames(GameObject g)
        {
            if (g == null) return;
            foreach (MeshFilter f in g.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh != null) Destroy(f.sharedMesh);
            Destroy(g);
        }

        private static Vector3 Rnd3(float r)
        { return new Vector3(Rnd(r), Rnd(r), Rnd(r)); }

        // * One plane, shared by every scrap.
        private static Mesh FleckQuad()
        {
            // The quad is built on first use and kept for every later fleck.
            if (fleckQuad != null) return fleckQuad;
            fleckQuad = new Mesh { name = "hnr_fleck" };
            // Corners run from -1 to 1, so a transform scale of s gives a square 2s wide.
            fleckQuad.SetVertices(new List<Vector3> {
                new Vector3(-1f, -1f, 0f), new Vector3(-1f, 1f, 0f),
                new Vector3(1f, 1f, 0f), new Vector3(1f, -1f, 0f) });
            fleckQuad.SetUVs(0, new List<Vector2> {
                new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) });
            fleckQuad.SetColors(new List<Color> { Color.white, Color.white, Color.white, Color.white });
            fleckQuad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            fleckQuad.RecalculateBounds();
            return fleckQuad;
        }

        /// <summary>
        /// Spawns one camera-facing scrap under the stage, unless the MostFlecks cap is reached or
        /// there is no stage.
        /// </summary>
        private void AddFleck(FleckKind kind, Vector3 at, Vector3 v, int life, float size,
                              Color? col = null, float drag = 0.96f)
        {
            if (flecks.Count >= MostFlecks || stage == null) return;
            GameObject go = new GameObject("Fleck") { layer = layer };
            go.transform.SetParent(stage, false);
            go.transform.localPosition = at;
            // Smoke starts at 0.8 of its size, the same as PoseFlecks at f = 0, so it does not
            // jump on its first frame.
            go.transform.localScale = Vector3.one * size * (kind == FleckKind.Smoke ? 0.8f : 1f);
            if (cam != null) go.transform.localRotation = Quaternion.Inverse(stage.rotation) * cam.transform.rotation;
            go.AddComponent<MeshFilter>().sharedMesh = FleckQuad();
            Fleck k = new Fleck { t = go.transform, r = go.AddComponent<MeshRenderer>(),
                p = at, last = at, v = v, life = Mathf.Max(1, life), size = size, kind = kind,
                col = col ?? Color.white, drag = drag };
            k.r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            k.r.receiveShadows = false;
            flecks.Add(k);
            FleckFrame(k);
        }

        // * A symbol that flies over somewhere and drops in rather than popping into being.
        private void AddGlyph(Vector3 at, Vector3 v, int life, float size, Color col, Vector3? to = null,
                              float drag = 0.96f)
        {
            // Without a usable glyph texture, no scrap is made.
            Sprite sp = Trident.Glyph();
            if (sp == null || sp.texture == null) return;
            int was = flecks.Count;
            AddFleck(FleckKind.Glyph, at, v, life, size, col, drag);
            // An unchanged count means AddFleck declined, so there is no new scrap to set up.
            if (flecks.Count == was) return;
            Fleck k = flecks[flecks.Count - 1];
            // In AddFleck, FleckFrame found frame 0 and returned early for this glyph. Setting -1
            // lets the next call apply the material and colour.
            k.glyph = sp.texture; k.frame = -1;
            if (to.HasValue)
            {
                Vector3 t = to.Value;
                k.seek = true;
                // The scrap lands at the target. It homes on a point WinSit above the target and
                // then drops by that same height.
                k.home = t + Vector3.up * WinSit;
                k.off = at - k.home;
            }
            FleckFrame(k);
        }

        /// <summary>
        /// Makes one transparent sprite material per glyph texture and caches it. Point filtering
        /// is set on the shared texture itself.
        /// </summary>
        private static Material GlyphMat(Texture2D tex)
        {
            if (tex == null) return null;
            if (glyphMats.TryGetValue(tex, out Material m) && m != null) return m;
            tex.filterMode = FilterMode.Point;
            m = new Material(Shader.Find("Sprites/Default"))
                { name = "hnr_glyph_" + tex.name, mainTexture = tex, renderQueue = 3000 };
            glyphMats[tex] = m;
            return m;
        }

        private static Material FleckMat(string name)
        {
            // A null entry fails this check, so a missing texture is looked up again on each call.
            if (fleckMats.TryGetValue(name, out Material m) && m != null) return m;
            Texture2D tex = MobTex(name);
            m = tex == null ? null : new Material(Shader.Find("Sprites/Default"))
                { name = "hnr_fleck_" + name, mainTexture = tex, renderQueue = 3000 };
            fleckMats[name] = m;
            return m;
        }

        /// <summary>
        /// Picks and applies the material for a fleck's current frame. It does nothing when that
        /// frame is already in place.
        /// </summary>
        private void FleckFrame(Fleck k)
        {
            int f = 0;
            string frame;
            switch (k.kind)
            {
                case FleckKind.Soul: frame = "soul_fire_flame"; break;
                case FleckKind.Flame: frame = "flame"; break;
                case FleckKind.Crit: frame = "critical_hit"; break;
                case FleckKind.Trail: frame = "generic_0"; break;
                // Runs through eight frames in reverse over the fleck's life. With life 8, age 0
                // uses GenericFrames[7] and age 7 uses GenericFrames[0].
                case FleckKind.Spark: f = Mathf.Clamp(k.age * 8 / k.life, 0, 7);
                    frame = GenericFrames[7 - f]; break;
                default: f = Mathf.Clamp(k.age * 8 / k.life, 0, 7);
                    frame = GenericFrames[7 - f]; break;
            }
            if (k.kind == FleckKind.Glyph)
            {
                // Glyphs are set up only once, and frame 0 marks that this has been done.
                if (k.frame == 0) return;
                k.frame = 0;
                Material gm = GlyphMat(k.glyph);
                if (gm != null) k.r.sharedMaterial = gm;
                if (fleckBlock == null) fleckBlock = new MaterialPropertyBlock();
                fleckBlock.SetColor("_Color", k.col);
                k.r.SetPropertyBlock(fleckBlock);
                return;
            }
            // Soul, flame, crit and trail kinds keep f at 0, so they set their material only once.
            if (f == k.frame && k.r.sharedMaterial != null) return;
            k.frame = f;
            Material m = FleckMat(frame);
            if (m != null) k.r.sharedMaterial = m;
            if (k.kind == FleckKind.Spark || k.kind == FleckKind.Smoke ||
                k.kind == FleckKind.Crit || k.kind == FleckKind.Trail)
            {
                if (fleckBlock == null) fleckBlock = new MaterialPropertyBlock();
                // Sparks get a fixed pale blue. The other tinted kinds use their own colour, or
                // the default tint when left white.
                Color c = k.kind == FleckKind.Spark ? new Color(0.75f, 0.95f, 1f)
                    : (k.col == Color.white ? new Color(EyePop, 0.37f, 0.42f, 0.85f) : k.col);
                fleckBlock.SetColor("_Color", c);
                k.r.SetPropertyBlock(fleckBlock);
            }
        }

        /// <summary>
        /// Queues a crit burst. CritsTick sprays it over three ticks.
        /// </summary>
        private void CritBurst(Mob m) { critBursts.Add((m, 0)); }
        private void CritsTick()
        {
            for (int i = critBursts.Count - 1; i >= 0; i--)
            {
                (Mob m, int done) = critBursts[i];
                // Sixteen tries per tick. Points outside the unit sphere are dropped, so fewer
                // scraps come out.
                for (int t = 0; t < 16; t++)
                {
                    Vector3 d = new Vector3(
                        UnityEngine.Random.value * 2f - 1f,
                        UnityEngine.Random.value * 2f - 1f,
                        UnityEngine.Random.value * 2f - 1f);
                    if (d.sqrMagnitude > 1f) continue;
                    // Points are spread within a quarter of the mob's width and height around its
                    // middle.
                    Vector3 at = m.p + new Vector3(
                        m.type.width * d.x / 4f,
                        m.type.height * (0.5f + d.y / 4f),
                        m.type.width * d.z / 4f);
                    Vector3 v = ((Rnd3(1f).normalized
                        * ((UnityEngine.Random.value + UnityEngine.Random.value + 1f) * 0.15f * 0.4f))
                        + new Vector3(0f, WinCrumbleEach, 0f)) * WinCrumbleEach
                        + new Vector3(d.x, d.y + 0.2f, d.z) * 0.4f;
                    float s = UnityEngine.Random.value * MouseShare + 0.6f;
                    // Life is 6 divided by a factor from 0.6 to 1.4, which gives 4 to 10 ticks.
                    int life = Mathf.Max(1, (int)(6f / (UnityEngine.Random.value * 0.8f + 0.6f)));
                    AddFleck(FleckKind.Crit, at, v, life,
                        WinCrumbleEach * (UnityEngine.Random.value * 0.5f + 0.5f) * 2f * 0.75f,
                        new Color(s, s, s, 1f), drag: 0.7f);
                }
                done++;
                if (done >= 3) critBursts.RemoveAt(i);
                else critBursts[i] = (m, done);
            }
        }

        /// <summary>
        /// Moves every fleck one tick and removes those that have aged out or lost their object.
        /// Queued crit bursts spawn first.
        /// </summary>
        private void FlecksTick()
        {
            if (critBursts.Count > 0) CritsTick();
            for (int i = flecks.Count - 1; i >= 0; i--)
            {
                Fleck k = flecks[i];
                // The old position is kept so PoseFlecks can blend between ticks.
                k.last = k.p;
                if (++k.age >= k.life || k.t == null)
                {
                    if (k.t != null) Destroy(k.t.gameObject);
                    flecks.RemoveAt(i);
                    continue;
                }
                if (k.seek)
                {
                    // * Slow to leave, then taken all the way in by the last stretch.
                    float along = 1f - (float)k.age / k.life;
                    // e is (1 - along) to the fourth power. Halfway through, the drop is 1/16 of
                    // WinSit. At the end, along is 0 and e is 1, so the scrap sits exactly on the
                    // target.
                    float e = 1f - along;
                    e *= e; e *= e;
                    k.p = k.home + k.off * along - Vector3.up * (e * WinSit);
                }
                else if (k.kind == FleckKind.Trail)
                {
                    // Closes 1/(ticks left) of the gap each tick, so the trail reaches home on its
                    // last tick.
                    k.p += (k.home - k.p) / Mathf.Max(1, k.life - k.age);
                }
                else
                {
                    k.p += k.v;
                    k.v *= k.drag;
                    if (k.kind == FleckKind.Spark) k.v.y -= FollowRun;
                    else if (k.kind == FleckKind.Crit)
                    {
                        // * Comes apart: pulled down and drifted red.
                        k.v.y -= FollowRun;
                        // Each tick, green fades by 0.96 and blue by StormWide, with the tint
                        // applied right away.
                        k.col = new Color(k.col.r, k.col.g * 0.96f, k.col.b * StormWide, 1f);
                        if (fleckBlock == null) fleckBlock = new MaterialPropertyBlock();
                        fleckBlock.SetColor("_Color", k.col);
                        k.r.SetPropertyBlock(fleckBlock);
                    }
                    else if (k.kind == FleckKind.Smoke) k.v.y += FollowWalk;
                    FleckFrame(k);
                }
            }
        }

        /// <summary>
        /// Places, turns and scales each scrap every frame, with `a` as the fraction of the way to
        /// the next tick.
        /// </summary>
        private void PoseFlecks(float a)
        {
            if (flecks.Count == 0) return;
            Quaternion look = Quaternion.Inverse(stage.rotation) * cam.transform.rotation;
            foreach (Fleck k in flecks)
            {
                if (k.t == null) continue;
                float f = (k.age + a) / k.life;
                // Smoke grows from 0.8 to 1.4 of its size. Sparks and glyphs keep their size.
                // Other kinds shrink to half at end of life.
                float s = k.kind == FleckKind.Smoke ? k.size * (0.8f + f * 0.6f)
                    : (k.kind == FleckKind.Spark || k.kind == FleckKind.Glyph ? k.size
                        : k.size * (1f - f * f * 0.5f));
                k.t.localPosition = Vector3.Lerp(k.last, k.p, a);
                k.t.localRotation = look;
                k.t.localScale = Vector3.one * s;
            }
        }
        /// <summary>
        /// Loads the four breathing clips in order, then the ignite clip, one yield per clip.
        /// </summary>
        private IEnumerator LoadFlintSounds()
        {
            for (int n = 1; n <= 4; n++)
                yield return Clip("blaze_breathe" + n + ".ogg", c => blazeBreathe.Add(c));
            yield return Clip("soul_ignite.ogg", c => soulIgnite = c);
        }

        /// <summary>
        /// A source is a fluid at the full amount of 8.
        /// </summary>
        private static Fluid SourceOf(byte kind)
        { return new Fluid { kind = kind, amount = 8, source = true }; }
        private static Fluid Flowing(byte kind, int amount, bool falling)
        { return new Fluid { kind = kind, amount = (byte)amount, falling = falling }; }

        /// <summary>
        /// Kind 2, which LaySource uses for lava, updates every SoulBurnEvery ticks and loses 2 per
        /// step. It searches slopes 2 cells out, where other fluids use 5 ticks, 1 and 4.
        /// </summary>
        private static int TickDelay(byte kind) { return kind == 2 ? SoulBurnEvery : 5; }
        private static int DropOff(byte kind) { return kind == 2 ? 2 : 1; }
        private static int SlopeFind(byte kind) { return kind == 2 ? 2 : 4; }

        /// <summary>
        /// A cell with no entry returns the default, empty fluid.
        /// </summary>
        private Fluid FluidAt(Vector3Int c)
        { return fluids.TryGetValue(c, out Fluid f) ? f : default; }
        private bool IsSourceOf(Vector3Int c, byte kind)
        { return fluids.TryGetValue(c, out Fluid f) && f.kind == kind && f.source; }

        /// <summary>
        /// Fluid is blocked by solid cells, by cells above MaxY and by reserved cells.
        /// </summary>
        private bool FluidWall(Vector3Int c)
        { return cells.ContainsKey(c) || c.y > MaxY || Reserved(c); }

        // * How tall its own face stands, from the fluid above it.
        private float FluidHeight(Vector3Int c)
        {
            if (!fluids.TryGetValue(c, out Fluid f)) return 0f;
            // With the same fluid above, the face is full height, so a column shows no gaps.
            return fluids.TryGetValue(c + Vector3Int.up, out Fluid up) && up.kind == f.kind
                ? 1f : f.Own;
        }

        private void LaySource(Vector3Int c, bool lava)
        {
            // No source is laid in a blocked cell or below MinY.
            if (FluidWall(c) || c.y < MinY) return;
            SetFluid(c, SourceOf(lava ? (byte)2 : (byte)1));
        }

        private void SetFluid(Vector3Int c, Fluid f)
        {
            if (c.y < MinY) return;
            if (f.Empty)
            {
                // Clearing a cell that holds no fluid changes nothing, so there is no dirty flag
                // and no wake.
                if (!fluids.Remove(c)) return;
            }
            else
            {
                // Writing the same fluid again is skipped, so neighbours are not woken for
                // nothing.
                if (fluids.TryGetValue(c, out Fluid old) && old.Equals(f)) return;
                fluids[c] = f;
                // * Fire meeting fluid is not allowed in, so whatever was there goes out.
                if (fires.Remove(c)) fireDirty = true;
                // Soul fire in the cell is put out as well.
                PutOutSoul(c);
            }
            fluidDirty = true;
            Wake(c);
        }
    }
}
