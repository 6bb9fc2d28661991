/*
 * Resolves explosions and drives the short-lived particles and mob model rigs around them. Explode
 * casts strength-limited rays from the blast centre through the cells to collect the ones it can
 * break. It then scales damage and knockback for the player, mobs and loose items by distance and
 * by how much of each body the blast can see. Once those hits are done, BreakBlown removes the
 * collected cells, and the blast registers an emitter that PuffsTick turns into smoke. Puffs share
 * the puffs, emitters and puffMats state: Puff creates them, PuffsTick ages and moves them and
 * picks their frames, and PosePuffs and PoseArrows place them between ticks. The rest builds
 * box-and-pivot part lists for mob models and loads their textures into a name-keyed cache.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Keeps a RayAabb hit only when its parameter is at most 1, which with d as the full
        /// offset limits the hit to the segment from o to o + d.
        /// </summary>
        private static bool SegmentHits(Vector3 o, Vector3 d, Vector3 min, Vector3 max,
            out float t)
        {
            // The out value is zeroed first because it must be assigned on the miss path too; on a
            // hit past the segment t still holds u while the result is false.
            t = 0.0f; if (!RayAabb(o, d, min, max, out float u)) return false;
            t = u; return u <= 1.0f;
        }

        // Arrows between frames, settled where their flight ended. An arrow embedded
        // during this frame keeps its terminal position until the next one.
        private void PoseArrows(float a)
        {
            foreach (Arrow arr in arrows)
            {
                if (arr.t == null) continue;
                // An embedded arrow sits exactly at p; a flying one blends from its previous tick
                // position to the current one by the frame fraction a.
                arr.t.localPosition = arr.inGround ? arr.p : Vector3.Lerp(arr.last, arr.p, a);
                // Embedded arrows keep their current facing, while flying ones face along their
                // velocity.
                Vector3 fly = arr.inGround ? arr.t.localRotation * Vector3.forward : arr.v;
                // A near-zero direction cannot feed LookRotation, so the arrow keeps whatever
                // rotation it had.
                if (fly.sqrMagnitude <= 1e-8f) continue;
                Quaternion rot = Quaternion.LookRotation(fly.normalized);
                // The wobble runs about the arrow's own axis while shake minus a stays positive,
                // and shrinks with it; with shake 2 and a 0.5, sh is 1.5 and the roll is
                // -sin(4.5)·1.5, about 1.47 degrees.
                float sh = arr.shake - a;
                if (sh > 0.0f)
                    rot *= Quaternion.AngleAxis(-Mathf.Sin(sh * 3.0f) * sh, Vector3.forward);
                arr.t.localRotation = rot;
            }
        }

        // How much of a blast ray's strength a block soaks up.
        private static float Resistance(string id)
        {
            // Each value is charged against a ray as (value + 0.3) · 0.3 per step in Explode, so
            // dirt at 0.5 costs 0.24 and obsidian stops any ray of ordinary strength.
            switch (id)
            {
                case "obsidian":        return 1200.0f;
                case "netherrack":      return 0.4f;
                case "basalt":          return 4.2f;
                case "calcite":         return 0.75f;
                case "dripstone_block": return 1.0f;
                case "chest":
                case "crafting_table":
                case "smithing_table":  return 2.5f;
                case "anvil":
                case "chipped_anvil":
                case "damaged_anvil":   return 1200.0f;
                case "iron_block":      return 6.0f;
                case "furnace":
                case "blast_furnace":   return 3.5f;
                case "moss_block":
                case "pale_moss_block":
                case "moss_carpet":
                case "snow":
                case "pale_moss_carpet": return 0.1f;
                case "mangrove_roots":
                case "muddy_mangrove_roots": return 0.7f;
                case "vine":            return 0.2f;
                case "grass_block":     return 0.6f;
                case "dirt":
                case "mud":             return 0.50f;
                // A null id costs nothing extra and falls through to the per-step loss alone.
                case null:              return 0.0f;
                default:
                    // The checks run in order and the first match wins, so a log is 2 even if
                    // WoodOf would also recognise it, and anything unmatched gets 6.
                    if (IsLog(id))       return 2.0f;
                    if (IsSign(id))      return 1.0f;
                    if (IsLeaves(id))    return 0.2f;
                    if (IsPlant(id))     return 0.0f;
                    if (id.EndsWith("_ore", StringComparison.Ordinal)) return 3.0f;
                    if (WoodOf(id) != null) return 3.0f;
                    return 6.0f;
            }
        }

        // Casts the blast rays when the blast breaks blocks, then hurts and pushes the
        // player, the mobs and the loose items within twice the radius.
        private void Explode(Vector3 c, float r, Mob src, bool breaks = false)
        {
            // The same generator feeds the ray strengths here and the shuffle and drop rolls in
            // BreakBlown.
            System.Random rng = new System.Random();
            // A set, so a cell reached by many rays is broken once.
            HashSet<Vector3Int> nearHit = new HashSet<Vector3Int>();
            // With breaks false the outer condition fails at once and no rays are cast at all.
            for (int i = 0; breaks && i < 16; i++)
                for (int j = 0; j < 16; j++)
                    for (int k = 0; k < 16; k++)
                    {
                        // Only grid points on the faces of the 16-cube are kept: 4096 minus the
                        // 2744 interior points leaves 1352 ray directions.
                        if (i > 0 && i < 15 && j > 0 && j < 15 && k > 0 && k < 15) continue;
                        // Maps each index 0 to 15 onto -1 to 1, so i = 0 gives -1 and i = 15 gives
                        // 1, before normalising.
                        Vector3 d = new Vector3(i / 15f * 2f - 1f, j / 15f * 2f - 1f,
                                                k / 15f * 2f - 1f).normalized;
                        // Each ray's strength is the radius times a random factor from 0.7 to 1.3.
                        float p = r * (0.7f + (float)rng.NextDouble() * 0.6f);
                        Vector3 pt = c;
                        while (p > 0.0f)
                        {
                            Vector3Int bc = Vector3Int.FloorToInt(pt);
                            // Rays that leave the band from y -18 to two above topY stop there.
                            if (bc.y < -18 || bc.y > topY + 2) break;
                            // -1 marks no cell and no fluid, so empty space costs only the fixed
                            // loss per step.
                            float hard = -1.0f;
                            if (cells.TryGetValue(bc, out Cell cl))
                                hard = IsBedrock(cl.id) || cl.hard ? 3600000.0f : Resistance(cl.id);
                            // Fluid raises the cost to at least 100 even when a cell is also
                            // present.
                            if (fluids.ContainsKey(bc)) hard = Mathf.Max(hard, 100.0f);
                            // Worked case in open air: strength 3 loses 0.225 per 0.3 step, so the
                            // ray lasts about 13 steps and reaches about 4 units.
                            if (hard >= 0.0f) p -= (hard + 0.3f) * 0.3f;
                            // A cell is marked only if the ray still has strength after paying for
                            // it; fluid without a cell is never marked because cl is null then.
                            if (p > 0.0f && cl != null) nearHit.Add(bc);
                            pt += d * 0.3f;
                            p -= 0.22500001f;
                        }
                    }
            // Bodies and items are affected out to twice the radius, not just the radius.
            float range = r * 2.0f;
            // None for a player who is already dying.
            if (ENT_Player.playerObject != null && !dying)
            {
                // d is 0 at the centre and 1 at the edge of range.
                float d = (pos - c).magnitude / range;
                if (d <= 1.0f)
                {
                    // The player's box spans Half on x and z around pos and Height upward; f is
                    // the visible fraction of it.
                    float f = Seen(c, pos - new Vector3(Half, 0.0f, Half),
                                    pos + new Vector3(Half, Height, Half));
                    float fall = (1.0f - d) * f;
                    // For r 3 (range 6) and fall 0.5: (0.25 + 0.5) / 2 = 0.375, times 7 times 6 is
                    // 15.75, plus 1 gives 16.75; at the edge of range it is 1.
                    float dmg = ((fall * fall + fall) / 2.0f) * 7.0f * range + 1.0f;
                    // Tagged with the mob's id, creeper when there is no mob.
                    if (HurtPlayer(src, dmg, "hnr_blown_" + (src?.type.id ?? "creeper"),
                                   c, null, false, true)
                        || !ShieldBlocks(c))
                    {
                        Vector3 dir = (Eye - c).normalized;
                        // Pushes away from the blast along the line to the eyes, 20 times harder
                        // than a mob's push; any upward component clears grounded.
                        vel += dir * fall * 20f;
                        if (vel.y > 0) grounded = false;
                    }
                }
            }
            // Loops over a snapshot, so the loop stays valid if the list changes while mobs are
            // hurt.
            foreach (Mob m in mobs.ToArray())
            {
                if (!m.Alive) continue;
                float d = (m.p - c).magnitude / range;
                if (d > 1.0f) continue;
                float f = Seen(c, m.p - new Vector3(m.Half, 0.0f, m.Half),
                                m.p + new Vector3(m.Half, m.type.height, m.Half));
                float fall = (1.0f - d) * f;
                float dmg = ((fall * fall + fall) / 2.0f) * 7.0f * range + 1.0f;
                HurtMob(m, dmg, src, false, c, false, null, false);
                // The mob's push is fall alone, without the player's factor of 20.
                m.v += (m.Eye - c).normalized * fall;
            }
            HexBlast(c, range);
            // Loose items on the ground take the blast too and are lost when it breaks them.
            for (int li = loose.Count - 1; li >= 0; li--)
            {
                Loose ln = loose[li];
                // Only items whose fly is negative take blast damage.
                if (ln.fly >= 0) continue;
                float d = (ln.p - c).magnitude / range;
                if (d > 1.0f) continue;
                // Items use distance alone, with no visibility test.
                float f = 1.0f - d;
                ln.hp -= ((f * f + f) / 2.0f) * 7.0f * range + 1.0f;
                if (ln.hp <= 0.0f)
                {
                    if (ln.t != null) Destroy(ln.t.gameObject);
                    // A failing Discard is swallowed so the item is still removed from the list.
                    try { MinerInv.Discard(ln.item); } catch { }
                    loose.RemoveAt(li);
                }
            }
            // Blocks break only after every body has been hit, so Seen judged cover against the
            // terrain before the blast.
            if (nearHit.Count > 0) BreakBlown(nearHit, r, rng);
            // Pitch is 0.7 times 1 ± 0.2, so it ranges from 0.56 to 0.84.
            SoundOf("explode", 4, c, 4.0f,
                    (1.0f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f) * 0.7f);
            // The counter starts at 0; PuffsTick counts it up to 8.
            emitters.Add((c, 0));
        }

        // Breaks the cells the rays reached in random order, each dropping its loot with
        // a chance of one in the blast radius, then updates around them and saves.
        private void BreakBlown(HashSet<Vector3Int> hitCells, float r, System.Random rng)
        {
            List<Vector3Int> hit = new List<Vector3Int>(hitCells);
            // Fisher–Yates shuffle, so the break order is uniformly random.
            for (int i = hit.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (hit[i], hit[j]) = (hit[j], hit[i]);
            }
            foreach (Vector3Int bc in hit)
            {
                // Re-checks each cell, so cells that are gone, bedrock or hard are skipped here.
                if (!cells.TryGetValue(bc, out Cell cl) || IsBedrock(cl.id) || cl.hard) continue;
                // Kept in locals for the drop step, which runs after Spill and Unraise.
                string id = cl.id, st = cl.state;
                bool nat = cl.natural;
                Spill(bc);
                Unraise(bc);
                if (nat) RemeshAround(bc);
                // Drops happen with chance 1/r: for r 4 a quarter of the cells drop, and for r at
                // or below 1 every cell does.
                if (rng.NextDouble() >= 1.0 / r
                    // A door drops from its lower half only.
                    || IsDoor(id) && Prop(st, "half") == "upper") continue;
                foreach (Item it in Drops(id, st)) Pop(it, bc);
            }
            // Neighbour updates, records and wakes run only after every cell is broken, so they
            // see the final state.
            foreach (Vector3Int bc in hit)
            {
                UpdateAround(bc);
                Record(bc);
                Wake(bc);
            }
            SaveChanges();
        }

        // Fraction of the sample points in the box [min, max] that have a clear line to c.
        private float Seen(Vector3 c, Vector3 min, Vector3 max)
        {
            Vector3 s = max - min;
            // About two samples per unit of size plus one: a width of 0.6 gives step 1/2.2 ≈
            // 0.4545 and samples at 0, 0.45 and 0.91.
            float stepX = 1.0f / (s.x * 2.0f + 1.0f);
            float stepY = 1.0f / (s.y * 2.0f + 1.0f);
            float stepZ = 1.0f / (s.z * 2.0f + 1.0f);
            // Centres the sample grid on x and z by half the leftover; for width 0.6 that is (1 -
            // 2 · 0.4545) / 2 ≈ 0.045. The y axis is not shifted.
            float nudge = (1.0f - Mathf.Floor(1.0f / stepX) * stepX) / 2.0f;
            float shrink = (1.0f - Mathf.Floor(1.0f / stepZ) * stepZ) / 2.0f;

            int exposed = 0, sampled = 0;
            for (float xf = 0.0f; xf <= 1.0f; xf += stepX)
                for (float yf = 0.0f; yf <= 1.0f; yf += stepY)
                    for (float zf = 0.0f; zf <= 1.0f; zf += stepZ)
                    {
                        Vector3 p = new Vector3(Mathf.Lerp(min.x, max.x, xf) + nudge,
                                                Mathf.Lerp(min.y, max.y, yf),
                                                Mathf.Lerp(min.z, max.z, zf) + shrink);
                        Vector3 off = c - p;
                        float m = off.magnitude;
                        var step = off / m;
                        bool clear = true;
                        // Marches from the sample toward c from 0.05 in steps of 0.2, and any
                        // colliding point blocks that sample.
                        for (float s2 = 0.05f; s2 < m; s2 += 0.2f)
                            if (Collides(p + step * s2)) { clear = false; break; }
                        if (clear) exposed++;
                        sampled++;
                    }
            // An empty sample set counts as fully hidden.
            return sampled == 0 ? 0.0f : (float)exposed / sampled;
        }

        // Names of a frame sequence: the stem followed by each frame's index.
        private static string[] Frames(string stem, int n)
        {
            string[] f = new string[n];
            // For example, a stem "a" with n 3 gives a0, a1, a2.
            for (int i = 0; i < n; i++) f[i] = stem + i;
            return f;
        }

        // One particle: blast smoke at rest, or a grey or tinted fleck with its own
        // drift. Drawn unlit on a quad that faces the camera.
        private void Puff(Vector3 at, Vector3 v, bool smoke = false,
                          Color? tint = null)
        {
            PuffFx q = new PuffFx { smoke = smoke };
            float gray;
            if (smoke)
            {
                // Smoke lives 6 to 9 ticks, because the integer Range excludes its upper bound.
                q.life = 6 + UnityEngine.Random.Range(0, 4);
                gray = UnityEngine.Random.value * 0.6f + 0.4f;
                // For smoke, v.x only sets the size: 0 gives 2 and 1 gives 1; the puff itself does
                // not move.
                q.size = 2.0f * (1.0f - v.x * 0.5f);
                q.p = at; q.v = Vector3.zero;
            }
            else
            {
                // Untinted flecks add a Rnd(0.05) jitter on each axis, while tinted ones keep v
                // exactly.
                q.v = v + (!tint.HasValue ? new Vector3(Rnd(0.05f), Rnd(0.05f), Rnd(0.05f))
                                          : Vector3.zero);
                // An untinted fleck starts ten ticks' worth of velocity behind at; a tinted one
                // starts at at.
                q.p = tint.HasValue ? at : at - v * 10.0f;
                gray = UnityEngine.Random.value * 0.3f + 0.7f;
                // Size runs from 0.1 to 0.7, skewed small because two randoms are multiplied.
                q.size = 0.1f * (UnityEngine.Random.value * UnityEngine.Random.value * 6.0f + 1.0f);
                // Life is 16 divided by a value from 0.2 to 1.0, plus 2, so roughly 18 to 82
                // ticks.
                q.life = (int)(16f / (UnityEngine.Random.value * 0.8f + 0.2f)) + 2;
            }
            // Starting last at p keeps the first interpolated pose from jumping.
            q.last = q.p;

            Color c = tint ?? new Color(gray, gray, gray, 1.0f);
            var go = new GameObject("Puff") { layer = layer };
            go.transform.SetParent(stage, false);
            go.transform.localScale = new Vector3(q.size, q.size, q.size);
            go.AddComponent<MeshFilter>().sharedMesh = FleckQuad();
            q.r = go.AddComponent<MeshRenderer>();
            // Casts no shadow. The colour is per puff, so it rides in a property block
            // rather than a material of its own.
            q.r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // One property block is reused; its colour is set again before each SetPropertyBlock.
            puffBlock ??= new MaterialPropertyBlock();
            puffBlock.SetColor("_Color", c);
            q.r.SetPropertyBlock(puffBlock);
            q.t = go.transform;
            // Frame runs at once so the new puff has a material before it is first drawn.
            puffs.Add(q); Frame(q);
        }

        // Picks the sheet frame for the puff's age and hangs the material for it; one
        // material per frame texture, shared by every puff.
        private void Frame(PuffFx q)
        {
            int count = q.smoke ? 16 : 8;
            // Maps age onto frames: smoke with life 8 at age 4 gives 4 · 15 / 8 = 7; Max keeps a
            // life of 0 from dividing by zero.
            int f = Mathf.Clamp(q.age * (count - 1) / Mathf.Max(1, q.life), 0, count - 1);
            if (f == q.frame) return;
            q.frame = f;
            // Generic flecks play their eight frames in reverse, from 7 down to 0.
            string tex = q.smoke ? ExplosionFrames[f] : GenericFrames[7 - f];
            // A missing or destroyed material is rebuilt; when the texture is absent, null is
            // cached and tried again on the next call.
            if (!puffMats.TryGetValue(tex, out Material mat) || mat == null)
            {
                Texture2D t = MobTex(tex);
                Material made = null;
                if (t != null)
                {
                    made = new Material(Shader.Find("Sprites/Default")) { name = "hnr_puff_" + tex };
                    made.mainTexture = t;
                    // 3000 is Unity's transparent render queue.
                    made.renderQueue = 3000;
                }
                mat = made;
                puffMats[tex] = made;
            }
            q.r.sharedMaterial = mat;
        }

        // Starts the sparkle around the player that a used totem gives.
        internal void TotemGlitter()
        {
            glitterTicks = 30;
        }

        // The strongest quake asked for wins.
        internal void Shake(float q) { quake = Mathf.Max(quake, q); }

        // A bag bursting: smoke in front of the eyes and a small shake.
        internal void BagBurst()
        {
            // Offsets are turned by head pitch and yaw, so the smoke lands 0.7 to 1.0 in front of
            // the view.
            Quaternion fwd = Quaternion.Euler(headPitch, aimYaw, 0.0f);
            Vector3 c = pos + Vector3.up * EyeHeight;
            for (int i = 0; i < 7; i++)
                Puff(c + fwd * new Vector3(UnityEngine.Random.Range(-0.45f, 0.45f),
                                           UnityEngine.Random.Range(-0.3f, 0.35f),
                                           UnityEngine.Random.Range(0.7f, 1.0f)),
                     new Vector3(UnityEngine.Random.value, 0.0f, 0.0f), true);
            Shake(0.12f);
        }

        // Four gold or green flecks a tick around the player while the sparkle lasts.
        private void GlitterTick()
        {
            if (glitterTicks <= 0 || dying) return;
            glitterTicks--;
            float w = Half, h = Height;
            for (int i = 0; i < 4; i++)
            {
                Vector3 dir = UnityEngine.Random.insideUnitSphere;
                float k = UnityEngine.Random.value;
                // One fleck in four is gold-toned and the rest are green.
                Color tint = UnityEngine.Random.Range(0, 4) == 0
                    ? new Color(0.6f + k * 0.2f, 0.6f + k * 0.3f, k * 0.2f)
                    : new Color(0.1f + k * 0.2f, 0.4f + k * 0.3f, k * 0.2f);
                // Spreads flecks through an ellipsoid around the body centred at 55% of its
                // height.
                Vector3 at = pos + new Vector3(dir.x * w * 1.4f, h * 0.55f + dir.y * h * 0.45f,
                                               dir.z * w * 1.4f);
                // Gives a slight upward bias and a speed of 0.1 to 0.22 per tick.
                Puff(at, new Vector3(dir.x, dir.y + 0.2f, dir.z).normalized
                         * (UnityEngine.Random.Range(0.5f, 1.1f) * 0.2f), false, tint);
            }
        }

        /// <summary>
        /// Advances all particle state by one tick; PosePuffs later blends between the positions
        /// recorded here.
        /// </summary>
        private void PuffsTick()
        {
            GlitterTick();
            // Each blast sends six smoke puffs a tick for eight ticks, smaller as it goes.
            for (int i = emitters.Count - 1; i >= 0; i--)
            {
                var e = emitters[i];
                for (int n = 0; n < 6; n++)
                {
                    var at = e.Item1 + new Vector3(UnityEngine.Random.value - UnityEngine.Random.value,
                                                   UnityEngine.Random.value - UnityEngine.Random.value,
                                                   UnityEngine.Random.value - UnityEngine.Random.value) * 4.0f;
                    // The tick count over 8 goes into v.x, so Puff makes each later wave of smoke
                    // smaller.
                    Puff(at, new Vector3(e.Item2 / 8.0f, 0.0f, 0.0f), true);
                }
                // The tuple is a copy, so the advanced counter must be written back or the emitter
                // removed.
                e.Item2++;
                if (e.Item2 >= 8) emitters.RemoveAt(i); else emitters[i] = e;
            }
            for (int i = puffs.Count - 1; i >= 0; i--)
            {
                // Stores the pre-move position as the start of the next interpolation.
                PuffFx q = puffs[i]; q.last = q.p;
                if (++q.age >= q.life)
                {
                    // A puff is removed on the tick its age reaches life.
                    Object.Destroy(q.t.gameObject); puffs.RemoveAt(i); continue;
                }
                if (!q.smoke)
                {
                    // Flecks rise and slow down; smoke holds still.
                    q.v.y += 0.004f;
                    q.p += q.v;
                    q.v *= 0.9f;
                }
                Frame(q);
            }
        }

        private void PosePuffs(float a)
        {
            if (puffs.Count == 0) return;
            // Every puff faces the camera.
            Quaternion inv = Quaternion.Inverse(stage.rotation) * cam.transform.rotation;
            foreach (PuffFx q in puffs)
            {
                q.t.localPosition = Vector3.Lerp(q.last, q.p, a);
                q.t.localRotation = inv;
            }
        }

        // Clears arrows, particles, blast hits, tridents, pillars and falling blocks.
        private void ClearMobStuff()
        {
            // Iterates a copy, so removing arrows during the loop is allowed.
            foreach (Arrow a in arrows.ToArray()) RemoveArrow(a);
            foreach (PuffFx q in puffs) if (q.t != null) Destroy(q.t.gameObject);
            puffs.Clear(); emitters.Clear(); chargeHits.Clear();
            TridentsHome();
            ClearPillars(); ClearFalling();
        }

        /// <summary>
        /// Builds one box from a texture offset u, v, an origin x, y, z and a size w, h, d; g and
        /// mirror default to 0 and false.
        /// </summary>
        private static MBox B(float u, float v, float x, float y, float z,
                              float w, float h, float d, float g = 0.0f,
                              bool mirror = false)
            => new MBox { u = u, v = v, x = x, y = y, z = z, w = w, h = h, d = d,
                          g = g, mirror = mirror };

        /// <summary>
        /// A named part with its pivot and any number of boxes.
        /// </summary>
        private static MPart P(string name, float px, float py, float pz, params MBox[] boxes)
        {
            MPart pt = new MPart { name = name, pivot = new Vector3(px, py, pz) };
            pt.boxes.AddRange(boxes); return pt;
        }

        private static List<MPart> HumanoidParts(bool thin)
        {
            List<MPart> parts = new List<MPart>
            {
                P("head", 0, 0, 0, B(0, 0, -4, -8, -4, 8, 8, 8)),
                P("hat", 0, 0, 0, B(32, 0, -4, -8, -4, 8, 8, 8, 0.5f)),
                P("body", 0, 0, 0, B(16, 16, -4, 0, -2, 8, 12, 4)),
            };
            // The thin rig gives arms and legs 2-wide boxes with legs at ±2, while the other uses
            // 4-wide limbs with legs at ±1.9.
            if (thin)
            {
                parts.Add(P("right_arm", -5, 2, 0, B(40, 16, -1, -2, -1, 2, 12, 2)));
                parts.Add(P("left_arm", 5, 2, 0, B(40, 16, -1, -2, -1, 2, 12, 2, 0, true)));
                parts.Add(P("right_leg", -2, 12, 0, B(0, 16, -1, 0, -1, 2, 12, 2)));
                parts.Add(P("left_leg", 2, 12, 0, B(0, 16, -1, 0, -1, 2, 12, 2, 0, true)));
            }
            else
            {
                parts.Add(P("right_arm", -5, 2, 0, B(40, 16, -3, -2, -2, 4, 12, 4)));
                parts.Add(P("left_arm", 5, 2, 0, B(40, 16, -1, -2, -2, 4, 12, 4, 0, true)));
                parts.Add(P("right_leg", -1.9f, 12, 0, B(0, 16, -2, 0, -2, 4, 12, 4)));
                parts.Add(P("left_leg", 1.9f, 12, 0, B(0, 16, -2, 0, -2, 4, 12, 4, 0, true)));
            }
            return parts;
        }

        private static List<MPart> PiglinParts()
        {
            List<MPart> parts = new List<MPart>();
            // The head carries three further boxes besides its 10-wide block.
            MPart head = P("head", 0, 0, 0,
                B(0, 0, -5, -8, -4, 10, 8, 8), B(31, 1, -2, -4, -5, 4, 4, 1),
                B(2, 4, 2, -2, -5, 1, 2, 1), B(2, 0, -3, -2, -5, 1, 2, 1));
            MPart lEar = P("left_ear", 4.5f, -6, 0, B(51, 6, 0, 0, -2, 1, 5, 4));
            // Ears are parented to the head and tilted ±30 degrees, stored in radians.
            lEar.parent = "head"; lEar.rot = new Vector3(0, 0, -30 * MathF.PI / 180);
            MPart rEar = P("right_ear", -4.5f, -6, 0, B(39, 6, -1, 0, -2, 1, 5, 4));
            rEar.parent = "head"; rEar.rot = new Vector3(0, 0, 30 * MathF.PI / 180);
            parts.Add(head); parts.Add(lEar); parts.Add(rEar);
            // Each body part and limb has a second box of the same size with g 0.25.
            parts.Add(P("body", 0, 0, 0, B(16, 16, -4, 0, -2, 8, 12, 4), B(16, 32, -4, 0, -2, 8, 12, 4, 0.25f)));
            parts.Add(P("right_arm", -5, 2, 0, B(40, 16, -3, -2, -2, 4, 12, 4), B(40, 32, -3, -2, -2, 4, 12, 4, 0.25f)));
            parts.Add(P("left_arm", 5, 2, 0, B(32, 48, -1, -2, -2, 4, 12, 4), B(48, 48, -1, -2, -2, 4, 12, 4, 0.25f)));
            parts.Add(P("right_leg", -1.9f, 12, 0, B(0, 16, -2, 0, -2, 4, 12, 4), B(0, 32, -2, 0, -2, 4, 12, 4, 0.25f)));
            parts.Add(P("left_leg", 1.9f, 12, 0, B(16, 48, -2, 0, -2, 4, 12, 4), B(0, 48, -2, 0, -2, 4, 12, 4, 0.25f)));
            return parts;
        }

        private static List<MPart> CreeperParts()
        {
            List<MPart> parts = new List<MPart>
            {
                P("head", 0, 6, 0, B(0, 0, -4, -8, -4, 8, 8, 8)),
                P("body", 0, 6, 0, B(16, 16, -4, 0, -2, 8, 12, 4)),
                P("right_hind_leg", -2, 18, 4, B(0, 16, -2, 0, -2, 4, 6, 4)),
                P("left_hind_leg", 2, 18, 4, B(0, 16, -2, 0, -2, 4, 6, 4)),
                P("right_front_leg", -2, 18, -4, B(0, 16, -2, 0, -2, 4, 6, 4)),
                P("left_front_leg", 2, 18, -4, B(0, 16, -2, 0, -2, 4, 6, 4)),
            };
            return parts;
        }

        private static List<MPart> SpiderParts()
        {
            List<MPart> parts = new List<MPart>
            {
                P("head", 0, 15, -3, B(32, 4, -4, -4, -8, 8, 8, 8)),
                P("body0", 0, 15, 0, B(0, 0, -3, -3, -3, 6, 6, 6)),
                P("body1", 0, 15, 9, B(0, 12, -5, -4, -6, 10, 8, 12)),
            };
            // Even indices are left legs at x -4 whose boxes reach toward -x; odd ones mirror them
            // to the right.
            float[] legZ = new[] { 2f, 2f, 1f, 1f, 0f, 0f, -1f, -1f };
            for (int i = 0; i < 8; i++)
            {
                bool left = i % 2 == 0;
                parts.Add(P(SpiderLegs[i], left ? -4 : 4, 15, legZ[i], left
                    ? B(18, 0, -15, -1f, -1f, 16, 2, 2)
                    : B(18, 0, -1f, -1f, -1f, 16, 2, 2)));
            }
            return parts;
        }

        // Textures from the mobs folder, cached by name. The spider gets its eyes sheet
        // painted over its body.
        private static Texture2D MobTex(string name)
        {
            // A null or destroyed entry is loaded again.
            if (mobTexs.TryGetValue(name, out var cached) && cached != null) return cached;
            Texture2D t = MinerPickaxe.Load(Path.Combine(EndPortalFX.Dir, "mobs", name + ".png"));
            if (t != null) { t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp; }
            if (t != null && name == "spider")
            {
                Texture2D eyes = MinerPickaxe.Load(
                    Path.Combine(EndPortalFX.Dir, "mobs", "spider_eyes.png"));
                // Painting happens only when both sheets share a size; any eye pixel with alpha
                // above 0 replaces the body pixel as fully opaque.
                if (eyes != null && eyes.width == t.width && eyes.height == t.height)
                {
                    Color32[] body = Readable(t).GetPixels32();
                    Color32[] its = Readable(eyes).GetPixels32();
                    for (int px = 0; px < body.Length; px++)
                        if (its[px].a > 0) body[px] = new Color32(its[px].r, its[px].g, its[px].b, 255);
                    Texture2D m = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false)
                        { name = "hnr_spider" };
                    m.filterMode = FilterMode.Point; m.wrapMode = TextureWrapMode.Clamp;
                    m.SetPixels32(body); m.Apply(); t = m;
                }
            }
            mobTexs[name] = t; return t;
        }

        /// <summary>
        /// Any kind not listed gets the spider rig.
        /// </summary>
        private static List<MPart> PartsOf(MobKind k) => k switch
        {
            MobKind.Zombie => HumanoidParts(false),
            // The wither skeleton shares the skeleton's rig.
            MobKind.Skeleton or MobKind.WitherSkeleton => HumanoidParts(true),
            MobKind.Piglin or MobKind.ZombifiedPiglin => PiglinParts(),
            MobKind.Creeper => CreeperParts(),
            MobKind.Endermite => EndermiteParts(),
            MobKind.Creaking => CreakingParts(),
            _ => SpiderParts(),
        };

        // Four segments in a row along z, each centred on its pivot; neighbouring pivots
        // lie half of both segments' depths apart.
        private static List<MPart> EndermiteParts()
        {
            // Each entry is width, height and depth; uv gives each segment's texture offset.
            int[][] seg = { new[] { 4, 3, 2 }, new[] { 6, 4, 5 }, new[] { 3, 3, 1 }, new[] { 1, 2, 1 } };
            int[][] uv = { new[] { 0, 0 }, new[] { 0, 5 }, new[] { 0, 14 }, new[] { 0, 18 } };
            List<MPart> parts = new List<MPart>();
            // Traced with depths 2, 5, 1, 1, the z pivots are -3.5, 0, 3 and 4, and the y pivots,
            // 24 minus height, are 21, 20, 21 and 22.
            float pivot = -7f / 2;
            for (int i = 0; i < 4; i++)
            {
                parts.Add(P("segment" + i, 0f, 24 - seg[i][1], pivot,
                    B(uv[i][0], uv[i][1], seg[i][0] * -0.5f, 0f, seg[i][2] * -0.5f,
                      seg[i][0], seg[i][1], seg[i][2])));
                if (i < 3) pivot += (seg[i][2] + seg[i + 1][2]) * 0.5f;
            }
            return parts;
        }
    }
}
