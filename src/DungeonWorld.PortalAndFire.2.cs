/*
 * Runs the end of a win and the world's fire. Swirl and PortalOpen draw smoke toward the player's
 * feet and build a tiled portal surface once; later calls widen its radius, and PortalSquares
 * reveals the tiles and removes island cells inside it. Arrive then resets the player home, tears
 * down the ring and saves. Fire lives in the fires map as age 0–15, with a schedule in fireDue
 * keyed by due world tick and a sequence number. SetFire, RunFireTicks and FireTick share that map
 * and the fireRng stream to spread flames, consume blocks and put them out, while lava and punches
 * add or remove fires from outside.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx;
using DG.Tweening;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        private void RingDrops()
        {
            // The list must not be empty. Columns come off the end, so Arrive's queue is dropped
            // in reverse order of ringCols.
            var c = ringDrops[^1];
            ringDrops.RemoveAt(ringDrops.Count - 1);
            DropRingCol(c);
        }

        /// <summary>Portal smoke drawn in around the player's feet, faster and tighter as the portal opens.</summary>
        void Swirl(float k, float dt)
        {
            var mid = new Vector3(pos.x, winFeetY + StormWide, pos.z);
            // At least one puff per call. The count scales with frame time, and full opening adds
            // 110 puffs per second over k = 0.
            int n = Mathf.Max(1, Mathf.RoundToInt(dt * (TomeOpenFor + k * 110f)));
            // The swirl angle advances with winT, turning at 2 rad/s at k = 0 and up to 8 rad/s at
            // k = 1.
            float turn = winT * (2f + k * 6f);
            for (int i = 0; i < n; i++)
            {
                float ang = turn + Random.value * Mathf.PI * 2f;
                // The ring radius is 3.2–3.7 at k = 0 and shrinks to 1.6–2.1 at k = 1.
                float r = 3.2f - k * 1.6f + Random.value * 0.5f;
                var at = mid + new Vector3(Mathf.Cos(ang) * r, (Random.value - 0.4f) * 2.2f, Mathf.Sin(ang) * r);
                int life = 8 + Random.Range(0, 6);
                // Life is 8–13 because Random.Range's int upper bound is exclusive. Each step
                // moves the puff 60% of its share of the distance to the middle, so it ends well
                // inside the ring.
                var inward = (mid - at) / life * 0.6f;
                // A horizontal tangent to the ring, so puffs circle as they close in; its speed is
                // 0.05 at k = 0 and 0.13 at k = 1.
                var around = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * (0.05f + k * 0.08f);
                AddFleck(FleckKind.Smoke, at, inward + around, life, 0.055f * (0.7f + Random.value * 0.6f), PortalTint(), 1f);
            }
        }

        /// <summary>The portal opening under the player: built once, then widened, taking the island's cells within its reach.</summary>
        void PortalOpen(float k)
        {
            // The surface is built on the first call only. Later calls skip straight to widening.
            if (!winOpened)
            {
                winOpened = true;
                winHeld = true;
                winHoldY = pos.y;
                winPortalMid = pos;
                // Seeding with the player's own column means the portal has at least one tile even
                // with no island below. The set merges cells stacked in one column.
                var cols = new HashSet<Vector2Int> { new(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.z)) };
                foreach (var c in IslandCells(winFeetY - 12, winFeetY - 1)) cols.Add(new Vector2Int(c.x, c.z));
                var verts = new List<Vector3>();
                var tris = new List<int>();
                winSquares.Clear();
                foreach (var col in cols)
                {
                    int first = verts.Count;
                    // Each column becomes a 3×3 grid of vertices at half-block spacing, so it is
                    // 2×2 quads and 8 triangles.
                    for (int z = 0; z <= 2; z++)
                    for (int x = 0; x <= 2; x++)
                        verts.Add(new Vector3(col.x + x * 0.5f, 0f, col.y + z * 0.5f));
                    for (int z = 0; z < 2; z++)
                    for (int x = 0; x < 2; x++)
                    {
                        // q is a sub-quad's corner: q+1 is its right neighbour, q+3 the one in the
                        // next row and q+4 the diagonal.
                        int q = first + z * 3 + x;
                        tris.AddRange(new[] { q, q + 3, q + 1, q + 1, q + 3, q + 4 });
                    }
                    // Each tile records its centre's distance from where the portal opened and its
                    // first vertex. Vertex first+4 is the grid's centre.
                    winSquares.Add((new Vector2(col.x + 0.5f - pos.x, col.y + 0.5f - pos.z).magnitude, first));
                }
                winSquareAt = verts.ToArray();
                // winSquareAt keeps the rest positions, and winSquareNow is the buffer
                // PortalSquares reshapes and hands to the surface.
                winSquareNow = new Vector3[winSquareAt.Length];
                winSquareOn = new bool[winSquares.Count];
                winPortal = EndPortalSurface.Make(stage, "WinPortal", winSquareAt, tris.ToArray(), layer);
                // Lifted 0.003 so the surface sits just above the feet plane.
                if (winPortal != null) winPortal.transform.localPosition = new Vector3(0f, winFeetY + 0.003f, 0f);
                winPortalR = 0f;
                // The radius is still 0, so forcing collapses every tile and pushes the fully
                // hidden shape once.
                PortalSquares(true);
                if (mobClips.TryGetValue("endportal", out var open)) PlayLoose(open, StormWide, 0.6f);
                quake = 0.2f;
            }
            if (winPortal == null || winClosing) return;
            // The radius only grows even if k falls back. At k = 1 it reaches 4.2.
            winPortalR = Mathf.Max(winPortalR, k * 4.2f);
            PortalSquares(false);
            // Cleared first so only entries gathered during this pass's removals are remeshed
            // below.
            winDirty.Clear();
            var mid = winPortalMid;
            // This uses winPortalMid, fixed at opening, so a moving player does not drag the hole
            // along.
            foreach (var c in IslandCells(winFeetY - 12, winFeetY - 1))
            {
                float d = new Vector2(c.x + 0.5f - mid.x, c.z + 0.5f - mid.z).magnitude;
                // A cell goes once its centre is 0.2 inside the radius, and never beyond 5.
                // Example: k = 0.5 gives radius 2.1, so centres nearer than 1.9 are removed.
                if (d < winPortalR - 0.2f && d <= 5f) Gone(c, false);
            }
            foreach (var c in winDirty) Remesh(c);
        }

        /// <summary>Each square the portal's radius has reached shows whole; the rest collapse onto their middle vertex.</summary>
        void PortalSquares(bool force)
        {
            if (winPortal == null || winSquareOn == null) return;
            bool changed = force;
            for (int i = 0; i < winSquares.Count; i++)
            {
                // The same 0.2 margin as the cell removal keeps tiles appearing where cells
                // vanish.
                bool on = winSquares[i].Item1 < winPortalR - 0.2f;
                if (on == winSquareOn[i] && !force) continue;
                winSquareOn[i] = on;
                changed = true;
                int first = winSquares[i].Item2;
                var middle = winSquareAt[first + 4];
                // A hidden tile folds all nine vertices onto its centre, leaving zero-area
                // triangles.
                for (int v = 0; v < 9; v++) winSquareNow[first + v] = on ? winSquareAt[first + v] : middle;
            }
            // The mesh is re-uploaded only when a tile flipped or on the forced build.
            if (changed) winPortal.Shape(winSquareNow);
        }

        /// <summary>Remeshes pending cells nearest the player first, until the time budget is spent.</summary>
        void RemeshSome(float budgetMs)
        {
            long t0 = ProfStart();
            // The budget is checked before each remesh, so one long remesh can overrun it. A
            // budget of zero or less remeshes nothing.
            while (winPending.Count > 0 && (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000f / System.Diagnostics.Stopwatch.Frequency < budgetMs)
            {
                var next = default(Vector3Int);
                float best = float.MaxValue;
                foreach (var c in winPending)
                {
                    // Each pending coordinate is taken as a 16-block section, and its centre is
                    // measured against the player on x and z only.
                    float d = new Vector2((c.x + 0.5f) * 16f - pos.x, (c.z + 0.5f) * 16f - pos.z).sqrMagnitude;
                    // This is a full scan per pick, so the cost grows with the queue length times
                    // the remeshes done. On ties the first found wins.
                    if (d < best) { best = d; next = c; }
                }
                winPending.Remove(next);
                Remesh(next);
            }
        }

        void RubbleTick(float dt)
        {
            // Walks backwards so RemoveAt does not skip the next piece.
            for (int j = rubble.Count - 1; j >= 0; j--)
            {
                var r = rubble[j];
                r.age += dt;
                // Gravity is 16 per second squared. The drag factor is 0.98 per twentieth of a
                // second, whatever the frame rate.
                r.v.y -= 16f * dt;
                r.v *= Mathf.Pow(0.98f, dt * 20f);
                r.p += r.v * dt;
                // A piece ends once its transform is gone, after 3 seconds, or below VoidY.
                if (r.t == null || r.age > 3f || r.p.y < VoidY)
                {
                    if (r.t != null) Destroy(r.t.gameObject);
                    rubble.RemoveAt(j);
                }
                else
                {
                    r.t.localPosition = r.p;
                    // Spin is in degrees per second, applied as a small rotation each frame ahead
                    // of the current one.
                    r.t.localRotation = Quaternion.Euler(r.spin * dt) * r.t.localRotation;
                }
            }
        }

        void ClearRubble()
        {
            // Used when the whole win is cleared. The rubble list is emptied even for pieces whose
            // object was already gone.
            foreach (var r in rubble) if (r.t != null) Destroy(r.t.gameObject);
            rubble.Clear();
        }

        /// <summary>An enderman blinking out: a burst of portal flecks, larger for the end pillar.</summary>
        void WarpOut(Mob m)
        {
            var at = m.p + Vector3.up * (m.type.height * 0.5f);
            // 40 flecks for the end pillar and 14 for any other mob, scattered across its width
            // and height.
            int n = m.type.kind == MobKind.EndPillar ? 40 : 14;
            for (int i = 0; i < n; i++)
            {
                PortalFleck(m.p + new Vector3(Rnd(m.Half), Random.value * m.type.height, Rnd(m.Half)),
                    new Vector3(Rnd(0.06f), Random.value * 0.06f, Rnd(0.06f)), m.type.kind == MobKind.EndPillar ? 0.08f : 0.06f);
            }
            SoundAt(Random.value < 0.5f ? "endermen_portal" : "endermen_portal2", at,
                1f, StormWide + Random.value * 0.2f);
            // Removed last, after its position and type have been read.
            RemoveMob(m);
        }

        // ================================================================================
        // Fire
        // ================================================================================
        static int IgniteOdds(string id)
        {
            if (IsLog(id) || Planky(id) || id == "mangrove_roots" || id == "moss_carpet" || id == "pale_moss_carpet") return 5;
            if (IsLeaves(id)) return SoulBurnEvery;
            if (id == "vine") return 15;
            if (id != null && GroundPlants.Contains(id)) return 60;
            return 0;
        }

        /// <summary>
        /// The chance, out of BurnOut's denominator, that the block is consumed. Logs last longest
        /// at 5, while vines, moss carpets and ground plants go at 100.
        /// </summary>
        static int BurnOdds(string id)
        {
            if (IsLog(id)) return 5;
            if (Planky(id) || id == "mangrove_roots") return 20;
            if (IsLeaves(id)) return 60;
            if (id == "vine" || id == "moss_carpet" || id == "pale_moss_carpet") return 100;
            if (id != null && GroundPlants.Contains(id)) return 100;
            return 0;
        }

        static bool Planky(string id)
        {
            // Only wood-made variants count, so a stone slab or fence fails on WoodOf.
            return WoodOf(id) != null && (id.EndsWith("_planks", System.StringComparison.Ordinal) || IsSlab(id) || IsStairs(id) || IsFence(id) || IsGate(id));
        }

        // Lava lights anything that can burn, plus the crafting table, wooden doors and
        // trapdoors, chests and signs.
        static bool LavaLights(string id)
        {
            // Anything fire can spread from, plus wooden blocks that fire alone would not light.
            if (IgniteOdds(id) > 0 || id == "crafting_table") return true;
            if (WoodOf(id) != null && (IsDoor(id) || IsTrapdoor(id))) return true;
            return id == "chest" || IsSign(id);
        }

        string BlockAt(Vector3Int c) { return cells.TryGetValue(c, out var cl) ? cl.id : null; }

        bool CanBurn(Vector3Int c) { return IgniteOdds(BlockAt(c)) > 0; }

        bool IsValidFireLocation(Vector3Int c)
        {
            foreach (var f in Faces)
                if (CanBurn(c + f)) return true;
            return false;
        }

        /// <summary>
        /// Any block below keeps a fire alive, burnable or not; otherwise it needs fuel on some
        /// face.
        /// </summary>
        bool FireCanSurvive(Vector3Int c) { return cells.ContainsKey(c + UnityEngine.Vector3Int.down) || IsValidFireLocation(c); }

        bool EmptyAt(Vector3Int c)
        {
            // Free of blocks, fluids, both fire kinds and reservations, and inside the world's
            // height range.
            return !cells.ContainsKey(c) && !fluids.ContainsKey(c) && !fires.ContainsKey(c) && !soulFires.ContainsKey(c) && !Reserved(c) && c.y >= MinY && c.y <= MaxY;
        }

        void SetFire(Vector3Int c, int age)
        {
            // Occupied, fluid, soul-fire, reserved or out-of-range cells silently refuse fire.
            if (cells.ContainsKey(c) || fluids.ContainsKey(c) || soulFires.ContainsKey(c) || Reserved(c) || c.y < MinY || c.y > MaxY)
            {
                return;
            }
            bool created = !fires.ContainsKey(c);
            // Relighting an existing fire overwrites its age but counts as no new fire for saving
            // and waking.
            fires[c] = Mathf.Clamp(age, 0, 15);
            if (created) FireSaveDirty(c);
            fireDirty = true;
            if (!FireCanSurvive(c))
            {
                // A fire placed where it cannot stand is removed at once, and RemoveFire marks the
                // save again.
                RemoveFire(c);
                return;
            }
            if (!fireDue.ContainsKey(c))
            {
                // The first tick comes 30–39 world ticks later. An existing schedule is kept so
                // repeated lighting does not postpone it; tickSeq breaks ties.
                fireDue[c] = (worldTick + 30L + fireRng.Next(10), tickSeq++);
            }
            if (created) Wake(c);
        }

        void RemoveFire(Vector3Int c)
        {
            if (!fires.Remove(c)) return;
            fireDirty = true;
            FireSaveDirty(c);
            Wake(c);
        }

        void RunFireTicks()
        {
            if (fireDue.Count == 0) return;
            fireNow.Clear();
            // Due entries are collected before any change, since FireTick rewrites fireDue.
            foreach (var due in fireDue)
                if (due.Value.Item1 <= worldTick) fireNow.Add((due.Value.Item1, due.Value.Item2, due.Key));
            if (fireNow.Count == 0) return;
            // Sorting by due tick, then sequence, gives a fixed order that does not depend on
            // dictionary enumeration.
            fireNow.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
            fireRun.Clear(); fireRun.AddRange(fireNow);
            foreach (var tick in fireRun)
            {
                var c = tick.Item3;
                // Removed before ticking, and FireTick reschedules live fires. Entries whose fire
                // is gone simply drop out.
                fireDue.Remove(c);
                if (fires.TryGetValue(c, out var age)) FireTick(c, age);
            }
        }

        void FireTick(Vector3Int c, int age)
        {
            // Rescheduled first, with the same 30–39 tick spacing as SetFire.
            fireDue[c] = (worldTick + 30L + fireRng.Next(10), tickSeq++);
            bool survived = FireCanSurvive(c);
            if (!survived) RemoveFire(c);
            // Next(3) / 2 is 0, 0 or 1, so age rises by one a third of the time, up to 15.
            int nextAge = Mathf.Min(15, age + fireRng.Next(3) / 2);
            if (nextAge != age && survived) fires[c] = nextAge;
            // Above infiniburn blocks these burnout checks are skipped and the fire only spreads.
            if (!Infiniburn(BlockAt(c + UnityEngine.Vector3Int.down)))
            {
                if (!IsValidFireLocation(c))
                {
                    // With no fuel beside it, a fire over nothing dies at once, and over a bare
                    // block it dies after age 3.
                    if (!cells.ContainsKey(c + UnityEngine.Vector3Int.down) || age > 3)
                    {
                        RemoveFire(c);
                    }

                    return;
                }

                // An old fire has a 1 in 4 chance each tick to die unless the block below still
                // burns.
                if (age == 15 && fireRng.Next(4) == 0 && !CanBurn(c + UnityEngine.Vector3Int.down))
                {
                    RemoveFire(c);
                    return;
                }
            }

            // Sides roll out of MaxAir and up or down out of 250. Example: a log below has odds 5,
            // so 5 in 250, or 2% a tick.
            BurnOut(c + East, MaxAir, age);
            BurnOut(c + West, MaxAir, age);
            BurnOut(c + UnityEngine.Vector3Int.down, 250, age);
            BurnOut(c + UnityEngine.Vector3Int.up, 250, age);
            BurnOut(c + North, MaxAir, age);
            BurnOut(c + South, MaxAir, age);
            for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
            for (int dy = -1; dy <= 4; dy++)
            {
                if (dx == 0 && dy == 0 && dz == 0) continue;
                // The roll is out of 100 up to one level above, then 100 more per level. So dy = 4
                // rolls out of 400, making upward spread rarer the higher it goes.
                int chance = 100 + (dy > 1 ? (dy - 1) * 100 : 0);
                var p = c + new Vector3Int(dx, dy, dz);
                int odds = IgniteOddsAt(p);
                if (odds <= 0) continue;
                // Integer division, so the chance drops as the fire ages. Passing needs
                // Next(chance) <= ignite, a (ignite + 1) / chance chance.
                int ignite = (odds + 40 + 14) / (age + SoulBurnEvery);
                // A new fire inherits the age, plus one a fifth of the time, since Next(5) / 4 is
                // 1 only for 4.
                if (ignite > 0 && fireRng.Next(chance) <= ignite) SetFire(p, Mathf.Min(15, age + fireRng.Next(5) / 4));
            }
        }

        /// <summary>The fire chance from a block's own faces, which is the only thing igniting it.</summary>
        int IgniteOddsAt(Vector3Int p)
        {
            // Only empty spaces can catch, and they take the strongest odds among their face
            // neighbours.
            if (!EmptyAt(p)) return 0;
            int o = 0;
            foreach (var f in Faces) o = Mathf.Max(o, IgniteOdds(BlockAt(p + f)));
            return o;
        }

        void BurnOut(Vector3Int p, int chance, int age)
        {
            int odds = BurnOdds(BlockAt(p));
            if (fireRng.Next(chance) >= odds) return;
            // Both rolls are drawn before the cell is checked. Relighting happens with chance 5 /
            // (age + 10): 50% at age 0 and 20% at age 15.
            bool alive = fireRng.Next(age + 10) < 5;
            int next = Mathf.Min(age + fireRng.Next(5) / 4, 15);
            // Hard and bedrock cells are never consumed, even when the roll passed.
            if (!cells.TryGetValue(p, out var cl) || cl.hard || IsBedrock(cl.id)) return;
            Unraise(p);
            if (cl.natural) RemeshAround(p);
            Record(p);
            Wake(p);
            UpdateAround(p);
            // The fire takes the consumed block's place only after the cell was cleared, since
            // SetFire refuses occupied cells.
            if (alive) SetFire(p, next);
        }

        void LavaRandomTick(Vector3Int c)
        {
            // Two times in three, lava sends a spark up 1–2 steps; otherwise it tries to light
            // three blocks at its own level.
            int n = fireRng.Next(3);
            if (n > 0)
            {
                var p = c;
                for (int j = 0; j < n; j++)
                {
                    // Each step rises one and drifts −1 to 1 on x and z.
                    p += new Vector3Int(fireRng.Next(3) - 1, 1, fireRng.Next(3) - 1);
                    if (EmptyAt(p))
                    {
                        // The first empty step beside a lava-lightable block catches at age 0 and
                        // ends the spark.
                        if (LavaLightsBeside(p)) { SetFire(p, 0); return; }
                    }
                    else if (cells.ContainsKey(p))
                    {
                        // A block stops the spark, while fluids, fires or reserved spaces are
                        // passed through.
                        return;
                    }
                }
            }
            else
            {
                for (int j = 0; j < 3; j++)
                {
                    var q = c + new Vector3Int(fireRng.Next(3) - 1, 0, fireRng.Next(3) - 1);
                    // Lights the air above a lightable block at lava level.
                    if (EmptyAt(q + UnityEngine.Vector3Int.up) && LavaLights(BlockAt(q)))
                        SetFire(q + UnityEngine.Vector3Int.up, 0);
                }
            }
        }
        bool LavaLightsBeside(Vector3Int p)
        {
            foreach (var f in Faces) if (LavaLights(BlockAt(p + f))) return true;
            return false;
        }
        bool PunchFire(Vector3Int at)
        {
            // When no ordinary fire is there, the punch is passed on to soul fire.
            if (!fires.ContainsKey(at)) return PutOutSoul(at);
            RemoveFire(at);
            // The last value is 2.6, varied by up to ±0.8, because Random.value − Random.value
            // spreads triangularly over −1 to 1.
            PlayAt(fizz, at + Vector3.one * 0.5f, 0.5f, 2.6f + (Random.value - Random.value) * 0.8f);
            return true;
        }

        bool InFire()
        {
            if (fires.Count == 0) return false;
            // The box is shrunk by 1e-5 so touching a block face does not count the next cell.
            // Example: Half 0.3 at x 5.7 reaches 5.99999, which floors to 5, not 6.
            UnityEngine.Vector3 min = pos - new Vector3(Half - 1e-5f, -1e-5f, Half - 1e-5f);
            UnityEngine.Vector3 max = pos + new Vector3(Half - 1e-5f, Height - 1e-5f, Half - 1e-5f);
            for (int x = Mathf.FloorToInt(min.x); x <= Mathf.FloorToInt(max.x); x++)
            for (int y = Mathf.FloorToInt(min.y); y <= Mathf.FloorToInt(max.y); y++)
            for (int z = Mathf.FloorToInt(min.z); z <= Mathf.FloorToInt(max.z); z++)
                if (fires.ContainsKey(new Vector3Int(x, y, z))) return true;
            return false;
        }

        /// <summary>Each fire as tilted planes on what it burns, or as sheets on the burnable sides beside it.</summary>
        void DrawFires()
        {
            DrawSoulFires();
            foreach (var kv in fires)
            {
                var c = kv.Key;
                // The hash parity picks sheet 4 or 5 per cell, so neighbouring fires vary in a way
                // that stays fixed between frames.
                var s = fluidSheets[(c.x * 73856093 ^ c.y * 19349663 ^ c.z * 83492791) % 2 == 0 ? 4 : 5];
                var down = c + UnityEngine.Vector3Int.down;
                // A fire standing on something is drawn as four leaning planes, two across each
                // axis. A fire hanging beside fuel is drawn as flat sheets on those sides instead.
                if (cells.ContainsKey(down) || CanBurn(down))
                {
                    FirePlane(s, c, WinFall, false, -Tilt);
                    FirePlane(s, c, Outline, false, Tilt);
                    FirePlane(s, c, WinFall, true, -Tilt);
                    FirePlane(s, c, Outline, true, Tilt);
                }
                else
                {
                    foreach (var h in Horizontal)
                        if (CanBurn(c + h))
                        {
                            Vector3 at = (Vector3)c + new Vector3(0.5f, 0f, 0.5f) + (Vector3)h * 0.49f;
                            // Swapping x and z gives a horizontal half-width perpendicular to the
                            // axis-aligned side h.
                            Vector3 d = new Vector3(h.z, 0f, h.x) * 0.5f;
                            s.Quad(at - d + Vector3.up * 1.4f, at + d + Vector3.up * 1.4f,
                                at + d, at - d,
                                new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), Color.white);
                        }
                }
            }
        }

        static void FirePlane(FluidSheet s, Vector3Int c, float at, bool alongZ, float angle)
        {
            float co = Mathf.Cos(angle), si = Mathf.Sin(angle);
            // Dividing by cos(Tilt) turns the rotation into a shear when angle is ±Tilt. Example:
            // at angle = Tilt, lat = lo − nr·tan and rise = nr + lo·tan, so the plane leans while
            // keeping its 1.4 height.
            float re = 1f / Mathf.Cos(Tilt);
            Vector3 P(float along, float y)
            {
                // lo is height about the block's middle, and nr is the plane's offset across the
                // block from its centre, set by at in 0–1.
                float lo = y - 0.5f, nr = at - 0.5f;
                float lat = (lo * co - nr * si) * re, rise = (lo * si + nr * co) * re;
                return alongZ
                    ? c + new Vector3(0.5f + rise, 0.5f + lat, along)
                    : c + new Vector3(along, 0.5f + lat, 0.5f + rise);
            }
            s.Quad(P(0, 1.4f), P(1, 1.4f), P(1, 0), P(0, 0),
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f), Color.white);
        }

        void Arrive()
        {
            ProfReport(winT);
            winPending.Clear();
            // The camera fade and any falling rubble are kept across the arrival.
            WinClear(false);
            pos = Spawn; vel = UnityEngine.Vector3.zero; camAt = pos + UnityEngine.Vector3.up * stature;
            winCam = 1f;
            for (int i = 0; i < 40; i++)
            {
                // Flecks burst in an upper hemisphere, flattened to 0.6 of their vertical reach.
                Vector3 d = Random.onUnitSphere; d.y = Mathf.Abs(d.y) * 0.6f;
                PortalFleck(Spawn + UnityEngine.Vector3.up * 0.4f + d * 0.2f,
                    d * (0.08f + Random.value * WinCrumbleEach), 0.07f);
            }
            if (mobClips.TryGetValue("endermen_portal", out var pc)) PlayLoose(pc, 1f, 0.5f);
            BlockSound(Bedrock, 0);
            quake = EyePop;
            // Every ring column is hidden and queued for RingDrops to drop later.
            ringOn = false; ringDrops.Clear(); foreach (var c in ringCols) { HideRingCol(c); ringDrops.Add(c); }
            var held = new List<Vector3Int>();
            // Collected first so Unraise can run without altering cells during the enumeration.
            foreach (var kv in cells)
                if (!kv.Value.natural && RingCell(kv.Key)) held.Add(kv.Key);
            foreach (var c in held) Unraise(c);
            var taken = new List<Vector3Int>();
            // Saved edits on the ring are dropped too, so the ring does not come back from saved
            // changes.
            foreach (var c in mineChanges.Keys) if (RingCell(c)) taken.Add(c);
            foreach (var c in taken) mineChanges.Remove(c);
            mineDirty = true; SaveChanges();
            Achievements.Announce("end_ring");
            Plugin.Log.LogInfo("[dungeon] home again, the ring gone");
        }

        /// <summary>Everything the win was: its body, the crumble, the drone and the portal.</summary>
        void WinClear(bool all = true)
        {
            // all = false keeps the camera value and the rubble.
            winT = -1f; winHeld = winClosing = false; winCells = null;
            if (all) winCam = 0f;
            // The body is removed only if it is still a mob.
            if (winBody != null) { if (mobs.Contains(winBody)) RemoveMob(winBody); winBody = null; }
            if (winPortal != null) { Destroy(winPortal.gameObject); winPortal = null; }
            if (winDrone != null) winDrone.Stop();
            if (all) ClearRubble();
        }

        /// <summary>A piece of end stone that came apart, falling and turning.</summary>
        void AddRubble(Vector3 at, Vector3 v, float size, float spin = 1f)
        {
            // The end-stone mesh is built once and shared. If the block is unknown, no rubble
            // appears.
            if (rubbleMesh == null)
            {
                if (!MCData.Blocks.TryGetValue("end_stone", out var b)) return;
                rubbleMesh = MCWorld.MeshFor(b, "", 0);
            }
            var p = new GameObject("Rubble") { layer = layer };
            p.transform.SetParent(stage, false);
            var b2 = new GameObject("Block") { layer = layer };
            b2.transform.SetParent(p.transform, false);
            // The child is offset by half a block so the mesh centres on the parent, and scale and
            // spin act about its middle.
            b2.transform.localPosition = new Vector3(-0.5f, -0.5f, -0.5f);
            b2.AddComponent<MeshFilter>().sharedMesh = rubbleMesh;
            var r = b2.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mat(MCData.Atlas);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            p.transform.localPosition = at;
            p.transform.localScale = Vector3.one * size;
            // Pieces with spin below 1 start square; others start at a random turn.
            p.transform.localRotation = spin < 1f ? Quaternion.identity : Random.rotation;
            rubble.Add(new Rubble { t = p.transform, p = at, v = v,
                spin = Rnd3(1).normalized * (40f + Random.value * 120f) * spin });
        }

        static long ProfStart() { return System.Diagnostics.Stopwatch.GetTimestamp(); }

        void Prof(int i, long t0)
        {
            float ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000f / System.Diagnostics.Stopwatch.Frequency;
            // Each slot keeps its worst time since the last report.
            if (ms > winProf[i]) winProf[i] = ms;
        }

        void ProfReport(float t)
        {
            var s = new System.Text.StringBuilder($"[dungeon] win {winProfAt:0.0}-{t:0.0}s: worst frame {winProfWorst:0} ms;");
            for (int i = 0; i < winProf.Length; i++) s.Append($" {ProfNames[i]} {winProf[i]:0.0}");
            s.Append($"; mobs {mobs.Count}, rubble {rubble.Count}, flecks {flecks.Count}, pending {winPending.Count}");
            Plugin.Log.LogInfo(s.ToString());
            // Starts the next reporting window at t and clears the worst-times.
            winProfAt = t; winProfWorst = 0f; System.Array.Clear(winProf, 0, winProf.Length);
        }
    }
}
