/*
 * Runs piglin, creeper and crossbow-mob behaviour, and builds the block box shapes used for
 * collision, outlines and ray hits. Piglins pick up loved gold items and admire them on a
 * countdown driven by ThinkPiglin. Afterwards a gold ingot is bartered for a weighted random
 * reward, and breaking guarded blocks angers piglins that see the player. Block shapes come from
 * comma-separated name=value state strings, turned into pixel-unit boxes with z flipped. They are
 * cached per (id, state) in shared dictionaries, and CollidersIn, SolidAt, FloorBelow and RayBoxes
 * query them.
 */
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Eases the ratio ticks / DeathTicks with (d² + 2d) / 3 and caps it at 1; a ratio of 0.5
        /// gives (0.25 + 1) / 3 ≈ 0.417. Only the upper end is clamped, so a negative ratio passes
        /// through.
        /// </summary>
        static float BowPower(int ticks)
        {
            float d = ticks / DeathTicks;
            d = (d * d + d * 2f) / 3f;
            return Mathf.Min(d, 1f);
        }
        /// <summary>
        /// Drives a mob by forward/right input at a quarter of its speed. An input longer than 1 is
        /// scaled back to length 1, while shorter input keeps its size: (-0.75, 0) has length 0.75,
        /// so it moves at 0.75 of that quarter speed.
        /// </summary>
        void Strafe(Mob m, float forward, float right)
        {
            float spd = SpeedOf(m) * 0.25f;
            float len = Mathf.Max(1f, Mathf.Sqrt(forward * forward + right * right));
            float fx = forward * spd / len, rx = right * spd / len;
            float a = m.yaw * Mathf.Deg2Rad;
            Vector3 fwd = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
            // The right-hand vector is the yaw forward vector turned a quarter turn in the
            // horizontal plane, (fwd.z, 0, -fwd.x).
            Vector3 move = fwd * fx + new Vector3(fwd.z, 0f, -fwd.x) * rx;
            // Probes the cell the mob would occupy after one step, lifted by WinCrumbleEach. If
            // neither that cell nor the one below is standable, the input is replaced by plain
            // forward motion.
            Vector3Int ahead = Vector3Int.FloorToInt(m.p + move + Vector3.up * WinCrumbleEach);
            // The sqrMagnitude test skips the probe when there is effectively no movement.
            if (move.sqrMagnitude > 1e-8f && !Standable(m, ahead) && !Standable(m, ahead + Vector3Int.down))
            {
                forward = 1f;
                right = 0f;
            }
            // Strafing replaces path-following: the path and wanted target are cleared, and the
            // raw inputs go into zza/xxa with the strafing flag set.
            StopPath(m);
            m.wanted = null;
            m.wantedSpeed = 0.25f;
            m.speed = spd;
            m.zza = forward;
            m.xxa = right;
            m.strafing = true;
        }
        static float SpeedOf(Mob m)
        {
            // An angry zombified piglin gets +0.05 before the multiplier; a type speed of 0.2 with
            // speedMul 1.5 gives (0.2 + 0.05) × 1.5 = 0.375.
            return (m.type.speed + (m.type.kind == MobKind.ZombifiedPiglin && m.anger > 0 ? 0.05f : 0f)) * m.speedMul;
        }
        bool NetherHere()
        {
            // False without a mine. The theme index is clamped, so an out-of-range theme reads the
            // first or last entry instead of throwing.
            return mine != null && Themes[Mathf.Clamp(mine.theme, 0, Themes.Length - 1)].dig == 5;
        }
        void Zombify(Mob m)
        {
            // The replacement spawns at the same position and body yaw. It keeps the held item
            // unless that was null, in which case it gets a golden sword, and it inherits velocity
            // and the island flag.
            Mob z = SpawnMob(TypeOf("zombified_piglin"), m.p, m.bodyYaw);
            z.held = m.held == "golden_sword" || m.held == null ? "golden_sword" : m.held;
            HoldMob(z, z.body);
            z.onIsland = m.onIsland;
            z.v = m.v;
            MobSound(z, Snd("piglin_converted", 2), 1f, -1f);
            // Any admired item is popped at the old position before removal, so it is not lost
            // with the piglin.
            if (m.admiring != null)
            {
                PopAt(m.admiring, m.p);
                m.admiring = null;
            }
            RemoveMob(m);
            if (!z.onIsland) mineDirty = true;
        }
        void CreeperAttack(Mob m)
        {
            m.aggressive = true;
            Vector3 t = TargetPos(m);
            float dist = (t - m.p).sqrMagnitude;
            // Once swelling has started, or the target is within 3 blocks (squared distance 9),
            // the creeper stops chasing. It keeps swelling only while the target is within 7
            // blocks (squared 49) and visible; otherwise it shrinks. A visible target at 5 blocks
            // (25) keeps it swelling.
            if (m.swellDir > 0 || dist < 9f)
            {
                StopPath(m);
                m.swellDir = dist > 49f || !Sees(m, TargetEye(m)) ? -1 : 1;
                Look(m, TargetEye(m), 2);
            }
            else
            {
                Look(m, TargetEye(m), 2);
                MoveTo(m, t, 1f, 4 + MR(MostGlows - 3));
            }
            // Swell advances every tick in both branches, so a creeper that stops seeing its
            // target counts back down.
            CreeperSwell(m);
        }
        void CreeperSwell(Mob m)
        {
            // The fuse sound plays only on the tick swelling starts from zero.
            if (m.swellDir > 0 && m.swell == 0) MobSoundClip(m, "fuse", 1f, 0.5f);
            // Swell never drops below zero.
            m.swell = Mathf.Max(0, m.swell + m.swellDir);
            if (m.swell >= SoulBurnEvery)
            {
                m.swell = SoulBurnEvery;
                // The position is saved before RemoveMob, and the mob is marked dead with zero hp
                // before the power-3 explosion that names it as source.
                Vector3 at = m.p;
                m.dead = true;
                m.hp = 0f;
                RemoveMob(m);
                Explode(at, 3f, m, false);
            }
        }
        void ThinkPiglin(Mob m)
        {
            // While admiring, all other thinking is suspended. Each call pre-decrements the
            // counter, so 119 ticks set in TakeUp end on the 119th call.
            if (m.admiring != null)
            {
                StopPath(m);
                if (--m.admireTicks <= 0) FinishAdmiring(m);
                return;
            }
            // A calm piglin that is hunting the player calls Drop when WearsGold holds.
            if (m.anger <= 0 && m.huntsPlayer && WearsGold()) Drop(m);
            // Target search runs only without a target and when MR(MostGlows) returns zero. Wither
            // skeletons within 16 blocks are preferred, and the player is noticed only if the
            // piglin is angry or no gold is worn.
            if (!HasTarget(m) && MR(MostGlows) == 0)
            {
                Mob wi = NearestSeen(m, MobKind.WitherSkeleton, 16f);
                if (wi != null) m.foe = wi;
                else if (m.anger > 0 || !WearsGold())
                {
                    if (Notices(m)) m.huntsPlayer = true;
                }
            }
        }
        static bool Loved(string id)
        {
            // Null is never loved; the ordinal "golden_" prefix covers every golden item in one
            // test.
            return id != null && (id == "gold_ingot" || id == "gold_block" || id == "raw_gold" || id == "gold_ore" ||
                   id == "deepslate_gold_ore" || id == "nether_gold_ore" || id == "gilded_blackstone" ||
                   id.StartsWith("golden_", System.StringComparison.Ordinal));
        }
        void TakeUp(Mob m, Loose l)
        {
            Item it = l.item;
            string id = MCItems.IdOf(it);
            // From a stack, one item is split off and the rest stays on the ground: a stack of 5
            // leaves 4. A single item is taken whole, so its GameObject and list entry are
            // removed.
            int have = MCItems.Count(it);
            Item one = have > 1 ? MinerInv.Split(it, 1) : it;
            if (have <= 1)
            {
                if (l.t != null) Destroy(l.t.gameObject);
                loose.Remove(l);
            }
            m.wantsItem = null;
            m.admiring = one;
            m.admireTicks = 119;
            StopPath(m);
            MobSound(m, Snd("piglin_admire", 2), 1f, -1f);
            ShowAdmired(m, id);
        }
        void ShowAdmired(Mob m, string id)
        {
            // Each call first deletes any existing "Admired" child of the left arm. A null admired
            // item therefore only clears the display, which is how FinishAdmiring hides it.
            if (m.body == null || !m.body.parts.TryGetValue("left_arm", out var arm)) return;
            Texture2D tex = m.admiring != null ? MinerItems.Icon(m.admiring) : null;
            Mesh mesh = tex != null ? ItemMesh(tex) : null;
            var old = arm.t.Find("Admired");
            if (old != null) Destroy(old.gameObject);
            if (mesh == null) return;
            var pose = HeldPose(3);
            var go = new GameObject("Admired") { layer = layer };
            go.transform.SetParent(arm.t, false);
            // The x offset of held pose 3 is negated when the mesh is placed under the left arm.
            go.transform.localPosition = new Vector3(-pose.pos.x, pose.pos.y, pose.pos.z);
            go.transform.localRotation = pose.rot;
            go.transform.localScale = pose.scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mat(tex);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        void FinishAdmiring(Mob m)
        {
            // admiring is cleared before ShowAdmired so the arm icon is removed.
            Item gift = m.admiring;
            m.admiring = null;
            ShowAdmired(m, null);
            if (gift == null) return;
            // Only a gold ingot trades; other loved items are just discarded.
            bool traded = MCItems.IdOf(gift) == "gold_ingot";
            // Any exception from Discard is swallowed, so the barter below still runs.
            try
            {
                MinerInv.Discard(gift);
            }
            catch
            {
            }
            if (!traded) return;
            Item reward = Barter();
            if (reward == null) return;
            // The reward is thrown at the player's position, unless dying or the player is 16 or
            // more blocks away (squared 256). In that case it lands 2 blocks ahead of the piglin's
            // body yaw.
            Vector3 toss = (dying || (pos - m.p).sqrMagnitude >= 256f)
                ? m.p + new Vector3(Mathf.Sin(m.bodyYaw * Mathf.Deg2Rad), 0f, Mathf.Cos(m.bodyYaw * Mathf.Deg2Rad)) * 2f
                : pos;
            Throw(reward, m.Eye - Vector3.up * MouseShare, toss);
            MobSound(m, Snd("piglin_celebrate", 4), 1f, -1f);
        }
        static Item Barter()
        {
            // Only entries whose ids MCData knows join the pool, and total holds only their
            // weights. With no known entries it returns null.
            var pool = new List<(string id, int weight, int min, int max)>();
            int total = 0;
            foreach (var e in BarterTable)
                if (MCData.Def(e.id) != null)
                {
                    pool.Add(e);
                    total += e.weight;
                }
            if (total <= 0) return null;
            // Weighted pick: with weights 5, 3 and 2, a roll of 6 passes the first (6 − 5 = 1) and
            // lands on the second (1 − 3 < 0). The count uses max + 1 because the integer
            // Random.Range excludes its upper bound.
            int roll = UnityEngine.Random.Range(0, total);
            foreach (var e in pool)
            {
                if ((roll -= e.weight) < 0)
                    return MCItems.Create(e.id, UnityEngine.Random.Range(e.min, e.max + 1));
            }
            return null;
        }
        void CrossbowAttack(Mob m)
        {
            m.aggressive = true;
            Vector3 t = TargetPos(m);
            float dist = (t - m.p).sqrMagnitude;
            bool sees = Sees(m, TargetEye(m));
            // seeTime counts consecutive ticks with (positive) or without (negative) sight, and
            // resets to zero whenever sight changes. Three seen ticks give 3; losing sight then
            // gives −1.
            if (sees != m.seeTime > 0) m.seeTime = 0;
            m.seeTime += sees ? 1 : -1;
            Look(m, TargetEye(m), 2);
            // The mob closes in while farther than 8 blocks (squared 64) or until it has seen the
            // target for 5 ticks. Within 4 blocks (squared 16) it faces the target and strafes
            // backward.
            if (dist > 64f || m.seeTime < 5) MoveTo(m, t, 1f, MostGlows);
            else
            {
                StopPath(m);
                if (dist < 16f)
                {
                    m.yaw = Mathf.Atan2(t.x - m.p.x, t.z - m.p.z) * Mathf.Rad2Deg;
                    Strafe(m, -0.75f, 0f);
                }
            }
            // chargeTicks of −1 means idle, and loading starts only while the target is seen. Once
            // started it continues without sight, and at 25 ticks the bow is charged with a wait
            // of 20 + MR(20).
            if (!m.charged)
            {
                if (sees && m.chargeTicks < 0)
                {
                    m.chargeTicks = 0;
                    MobSoundClip(m, "crossbow_loading_start", 0.5f, 1f);
                }
                if (m.chargeTicks >= 0 && ++m.chargeTicks >= 25)
                {
                    m.chargeTicks = -1;
                    m.charged = true;
                    m.loadedWait = 20 + MR(20);
                    MobSoundClip(m, "crossbow_loading_end", 1f, 1f);
                }
            }
            else if (sees && --m.loadedWait <= 0)
            {
                m.charged = false;
                ShootArrow(m, 1f, 1.6f, false);
                MobSoundClip(m, "crossbow_shoot" + (1 + MR(3)), 1f, 1f);
            }
            // The held sprite follows load progress: 0–9 ticks pulling_0, 10–19 pulling_1, 20–24
            // pulling_2. The body is re-held only when the texture actually changes.
            m.held = m.charged ? "crossbow_arrow" : m.chargeTicks >= 0
                ? (m.chargeTicks >= 20 ? "crossbow_pulling_2" : m.chargeTicks >= 10 ? "crossbow_pulling_1" : "crossbow_pulling_0")
                : "crossbow_standby";
            if (m.body != null && m.body.heldTex != MobTex(m.held)) HoldMob(m, m.body);
        }
        internal void AngerPiglins(Vector3 at)
        {
            // Only live piglins within 16 blocks (squared 256) that see the player are angered.
            // Their foe is cleared so the player becomes the target, and any admiring ends at
            // once, which may still barter.
            foreach (Mob m in mobs)
                if (m.Alive && m.type.kind == MobKind.Piglin && (m.p - at).sqrMagnitude < 256f && SeesPlayer(m))
                {
                    m.anger = 600;
                    m.huntsPlayer = true;
                    m.foe = null;
                    if (m.admiring != null) FinishAdmiring(m);
                }
        }
        static bool Guarded(string id)
        {
            return id != null && (Loved(id) || id == "chest");
        }
        void NoteBroken(Vector3Int c, string id)
        {
            // The anger origin is the centre of the broken cell.
            if (Guarded(id)) AngerPiglins(c + Vector3.one * 0.5f);
        }
        static bool Shaped(string id)
        {
            return ShapeKind(id) != "";
        }
        static Aabb Pix(float x0, float y0, float z0, float x1, float y1, float z1)
        {
            // Converts pixel coordinates (0–16) to block units and flips z to 1 − z, swapping the
            // z ends so min stays below max. Pix(0, 0, 14, 16, 16, 16) spans z 0 to 0.125.
            return new Aabb(new Vector3(x0 / 16f, y0 / 16f, 1f - z1 / 16f), new Vector3(x1 / 16f, y1 / 16f, 1f - z0 / 16f));
        }
        static string Prop(string state, string name)
        {
            int b = PropAt(state, name, out int e);
            // Null when the property is absent; otherwise the text between '=' and the next comma.
            return b < 0 ? null : state.Substring(b, e - b);
        }
        /// <summary>
        /// Walks the comma-separated segments. A segment matches only if it is longer than the
        /// name, has '=' right after it and matches ordinally, so "facing2=x" never matches
        /// "facing". For "facing=north,open=true" and "open" it returns 18 with end 22.
        /// </summary>
        static int PropAt(string state, string name, out int end)
        {
            end = -1;
            if (state == null) return -1;
            int nl = name.Length;
            for (int p = 0; p <= state.Length; )
            {
                int comma = state.IndexOf(',', p);
                if (comma < 0) comma = state.Length;
                if (comma - p > nl && state[p + nl] == '=' && string.CompareOrdinal(state, p, name, 0, nl) == 0)
                {
                    end = comma;
                    return p + nl + 1;
                }
                p = comma + 1;
            }
            return -1;
        }
        static bool PropIs(string state, string name, string value)
        {
            int b = PropAt(state, name, out int e);
            // Compares in place without allocating a substring; a missing property is never equal.
            return b >= 0 && e - b == value.Length && string.CompareOrdinal(state, b, value, 0, value.Length) == 0;
        }
        static bool Full(Cell cl)
        {
            // && binds tighter than ||: a cell is full when unshaped, or when it is a slab whose
            // type is double.
            return !Shaped(cl.id) || IsSlab(cl.id) && PropIs(cl.state, "type", "double");
        }
        bool FullAt(Vector3Int c)
        {
            // A missing cell is not full.
            return cells.TryGetValue(c, out Cell cl) && Full(cl);
        }
        static Aabb[] ModelBoxes(string id, string state)
        {
            // Unknown ids, states without boxes and arrays shorter than six floats fall back to
            // FullBox.
            if (!MCData.AllBlocks.TryGetValue(id, out MCBlockDef def)) return FullBox;
            float[] f = MCData.StateByKey(def, state)?.boxes;
            if (f == null || f.Length < 6) return FullBox;
            // The floats come in groups of six (x0, y0, z0, x1, y1, z1) already in block units,
            // with z flipped as in Pix. A trailing group shorter than six is ignored.
            var bs = new Aabb[f.Length / 6];
            for (int i = 0; i < bs.Length; i++)
            {
                int j = i * 6;
                bs[i] = new Aabb(
                    new Vector3(f[j], f[j + 1], 1f - f[j + 5]),
                    new Vector3(f[j + 3], f[j + 4], 1f - f[j + 2]));
            }
            return bs;
        }
        static Aabb[] OutlineOf(Cell cl)
        {
            // A per-cell cache tagged with the id and state it was built for, so changing either
            // rebuilds it on the next call.
            if (cl.boxes != null && cl.boxesId == cl.id && cl.boxesState == cl.state) return cl.boxes;
            var r = OutlineOfState(cl);
            cl.boxes = r;
            cl.boxesId = cl.id;
            cl.boxesState = cl.state;
            return r;
        }
        static Aabb[] OutlineOfState(Cell cl)
        {
            // The same array is handed to every cell with this (id, state) pair, so mutating a
            // returned array would change all of them.
            if (Full(cl)) return FullBox;
            var key = (cl.id, cl.state);
            if (outlineShapes.TryGetValue(key, out Aabb[] cached)) return cached;
            string facing = Prop(cl.state, "facing");
            Aabb[] r;
            switch (KindOr(cl.id))
            {
                case "fence":
                    // A fence outline is a full-height post 4 pixels wide with a full-height arm
                    // toward each connected side.
                    r = Cross(cl.state, 2f, 2f, 16f, 0f, 16f);
                    break;
                case "wall":
                    r = WallBoxes(cl.state, 16f, 14f);
                    break;
                case "fence_gate":
                    r = new[] { AlongX(facing) ? Pix(0f, 0f, 6f, 16f, 16f, 10f) : Pix(6f, 0f, 0f, 10f, 16f, 16f) };
                    break;
                case "sign":
                    r = new[] { Pix(4f, 0f, 4f, 12f, 16f, 12f) };
                    break;
                case "plant":
                    r = PlantOutline(cl.id, cl.state);
                    break;
                case "wall_sign":
                    // A wall sign hugs the cell edge that the facing value selects. North and any
                    // unrecognised facing use the pixel z 14–16 box.
                    Aabb sign = facing switch
                    {
                        "south" => Pix(0f, Reach, 0f, 16f, 12.5f, 2f),
                        "east" => Pix(0f, Reach, 0f, 2f, 12.5f, 16f),
                        "west" => Pix(14f, Reach, 0f, 16f, 12.5f, 16f),
                        _ => Pix(0f, Reach, 14f, 16f, 12.5f, 16f),
                    };
                    r = new[] { sign };
                    break;
                case "chest":
                    r = new[] { ChestBox(cl.state) };
                    break;
                default:
                    r = ModelBoxes(cl.id, cl.state);
                    break;
            }
            outlineShapes[key] = r;
            return r;
        }
        static Aabb[] CollisionOf(Cell cl)
        {
            // Collision shapes use their own cache, separate from outlines. Open fence gates and
            // all signs collide with nothing.
            if (Full(cl)) return FullBox;
            var key = (cl.id, cl.state);
            if (collisionShapes.TryGetValue(key, out Aabb[] cached)) return cached;
            string facing = Prop(cl.state, "facing");
            Aabb[] r;
            switch (KindOr(cl.id))
            {
                case "fence":
                    r = Cross(cl.state, 2f, 2f, PillarRange, 0f, PillarRange);
                    break;
                case "wall":
                    r = WallBoxes(cl.state, PillarRange, PillarRange);
                    break;
                case "fence_gate":
                    r = Prop(cl.state, "open") == "true" ? NoBox :
                        new[] { AlongX(facing) ? Pix(0f, 0f, 6f, 16f, PillarRange, LowestPitch) : Pix(6f, 0f, 0f, LowestPitch, PillarRange, 16f) };
                    break;
                case "sign":
                case "wall_sign":
                    r = NoBox;
                    break;
                case "plant":
                    r = PlantCollision(cl.id);
                    break;
                case "chest":
                    r = new[] { ChestBox(cl.state) };
                    break;
                default:
                    r = ModelBoxes(cl.id, cl.state);
                    break;
            }
            collisionShapes[key] = r;
            return r;
        }
        static bool AlongX(string facing)
        {
            return facing == "north" || facing == "south";
        }
        static Aabb[] Cross(string state, float node, float ext, float nodeH, float extLow, float extH)
        {
            // node and ext are half-widths around the pixel centre 8: node 2 gives a post from 6
            // to 10. Arms run from the post to the cell edge between extLow and extH.
            float lo = 8f - node, hi = 8f + node, elo = 8f - ext, ehi = 8f + ext;
            var list = new List<Aabb> { Pix(lo, 0f, lo, hi, nodeH, hi) };
            // Pix's flip puts pixel z 0 at world +z, the direction Toward gives for north, so the
            // north arm reaches the +z face.
            if (Prop(state, "north") == "true") list.Add(Pix(elo, extLow, 0f, ehi, extH, ehi));
            if (Prop(state, "south") == "true") list.Add(Pix(elo, extLow, elo, ehi, extH, 16f));
            if (Prop(state, "west") == "true") list.Add(Pix(0f, extLow, elo, ehi, extH, ehi));
            if (Prop(state, "east") == "true") list.Add(Pix(elo, extLow, elo, 16f, extH, ehi));
            return list.ToArray();
        }
        static Aabb[] WallBoxes(string state, float postH, float sideH)
        {
            var list = new List<Aabb>();
            if (Prop(state, "up") == "true") list.Add(Pix(4f, 0f, 4f, 12f, postH, 12f));
            string n = Prop(state, "north");
            // A side counts as connected when present and not "none".
            if (n != null && n != "none") list.Add(Pix(5f, 0f, 0f, 11f, sideH, 11f));
            string s = Prop(state, "south");
            if (s != null && s != "none") list.Add(Pix(5f, 0f, 5f, 11f, sideH, 16f));
            string w = Prop(state, "west");
            if (w != null && w != "none") list.Add(Pix(0f, 0f, 5f, 11f, sideH, 11f));
            string e = Prop(state, "east");
            if (e != null && e != "none") list.Add(Pix(5f, 0f, 5f, 16f, sideH, 11f));
            // A state with no post and no sides still gets a lone post, so a wall is never empty.
            return list.Count > 0 ? list.ToArray() : new[] { Pix(4f, 0f, 4f, 12f, postH, 12f) };
        }
        static Aabb ChestBox(string state)
        {
            // A single chest is inset one pixel on the sides. With a partner, the loop over axes 0
            // and 2 extends x or z to the face toward it: an east partner gives (1, 0, 0) and
            // max.x = 1.
            Aabb b = Pix(1f, 0f, 1f, 15f, 14f, 15f);
            string partner = ChestPartnerSide(state);
            if (partner != null)
            {
                Vector3Int d = Toward(partner);
                for (int k = 0; k < 3; k += 2)
                {
                    if (d[k] > 0) b.max[k] = 1f;
                    else if (d[k] < 0) b.min[k] = 0f;
                }
            }
            return b;
        }
        static Vector3Int Toward(string facing)
        {
            switch (facing)
            {
                // North and any unrecognised value map to +z, south to −z.
                case "south": return new Vector3Int(0, 0, -1);
                case "east": return Vector3Int.right;
                case "west": return Vector3Int.left;
                case "up": return Vector3Int.up;
                case "down": return Vector3Int.down;
                default: return new Vector3Int(0, 0, 1);
            }
        }
        static string FacingOfDir(Vector3Int d)
        {
            if (d.x > 0) return "east";
            if (d.x < 0) return "west";
            if (d.z > 0) return "north";
            if (d.z < 0) return "south";
            // Inverse of Toward for unit axes; a zero vector yields "down".
            return d.y > 0 ? "up" : "down";
        }
        static string Clockwise(string f)
        {
            // Unrecognised values, including up and down, map to "north".
            return f switch { "north" => "east", "east" => "south", "south" => "west", _ => "north" };
        }
        static string CounterClockwise(string f)
        {
            return f switch { "north" => "west", "west" => "south", "south" => "east", _ => "north" };
        }
        static string Opposite(string f)
        {
            // Unrecognised values, including "down", map to "up".
            return f switch { "north" => "south", "south" => "north", "east" => "west", "west" => "east", "up" => "down", _ => "up" };
        }
        List<Aabb> CollidersIn(Vector3 min, Vector3 max)
        {
            // Reuses the shared boxesHere list, so each call overwrites the list a previous call
            // returned.
            boxesHere.Clear();
            for (int x = Mathf.FloorToInt(min.x); x <= Mathf.FloorToInt(max.x - 1e-4f); x++)
                for (int y = Mathf.FloorToInt(min.y) - 1; y <= Mathf.FloorToInt(max.y - 1e-4f); y++)
                    for (int z = Mathf.FloorToInt(min.z); z <= Mathf.FloorToInt(max.z - 1e-4f); z++)
                    {
                        var c = new Vector3Int(x, y, z);
                        if (!cells.TryGetValue(c, out Cell cl)) continue;
                        var o = (Vector3)c;
                        foreach (Aabb raw in CollisionOf(cl))
                        {
                            Vector3 bx = raw.min + o, bn = raw.max + o;
                            // The 1e-4 margins drop boxes that only touch the query volume.
                            if (bn.x > min.x + 1e-4f && bx.x < max.x - 1e-4f &&
                                bn.y > min.y + 1e-4f && bx.y < max.y - 1e-4f &&
                                bn.z > min.z + 1e-4f && bx.z < max.z - 1e-4f)
                                boxesHere.Add(new Aabb(bx, bn));
                        }
                    }
            return boxesHere;
        }
        bool SolidAt(Vector3 p, Vector3Int except)
        {
            // The excepted cell is treated as empty. Containment uses outline boxes with inclusive
            // bounds.
            var c = Vector3Int.FloorToInt(p);
            if (c == except || !cells.TryGetValue(c, out Cell cl)) return false;
            if (Full(cl)) return true;
            Vector3 rel = p - c;
            foreach (Aabb b in OutlineOf(cl))
                if (rel.x >= b.min.x && rel.x <= b.max.x && rel.y >= b.min.y && rel.y <= b.max.y
                    && rel.z >= b.min.z && rel.z <= b.max.z)
                    return true;
            return false;
        }
        float FloorBelow(float x, float z, float from)
        {
            int bx = Mathf.FloorToInt(x), bz = Mathf.FloorToInt(z);
            float fx = x - bx, fz = z - bz;
            // Scans downward from the lower of topY and the starting height, stopping at y −17. It
            // returns the highest box top under the point at or below from + 0.01, so standing
            // exactly on a surface counts. It returns float.MinValue when there is no floor.
            for (int y = Mathf.Min(topY, Mathf.FloorToInt(from + 0.01f)); y >= -17; y--)
            {
                if (!cells.TryGetValue(new Vector3Int(bx, y, bz), out Cell cl)) continue;
                float floor = float.MinValue;
                foreach (Aabb b in CollisionOf(cl))
                    if (fx >= b.min.x && fx <= b.max.x && fz >= b.min.z && fz <= b.max.z
                        && y + b.max.y <= from + 0.01f)
                        floor = Mathf.Max(floor, y + b.max.y);
                if (floor > float.MinValue) return floor;
            }
            return float.MinValue;
        }
        /// <summary>
        /// Slab test for each box. The axis that last raised the entry distance is the face hit,
        /// and its normal points against the ray. A ray from (0, 0.5, 0.5) along +x into a
        /// 0.25–0.75 box hits at 0.25 with normal (−1, 0, 0).
        /// </summary>
        static bool RayBoxes(Aabb[] boxes, Vector3 o, Vector3 d, out float t, out Vector3Int normal)
        {
            t = float.MaxValue;
            normal = default;
            bool hit = false;
            foreach (Aabb b in boxes)
            {
                float tmin = float.MinValue, tmax = float.MaxValue;
                int axis = -1;
                bool missed = false;
                for (int i = 0; i < 3 && !missed; i++)
                {
                    // A ray parallel to an axis misses unless its origin lies within the box on
                    // that axis.
                    if (Mathf.Abs(d[i]) < 1e-7f) { if (o[i] < b.min[i] || o[i] > b.max[i]) missed = true; continue; }
                    float a = (b.min[i] - o[i]) / d[i], c = (b.max[i] - o[i]) / d[i];
                    if (a > c) { float s = a; a = c; c = s; }
                    if (a > tmin) { tmin = a; axis = i; }
                    tmax = Mathf.Min(tmax, c);
                    if (tmin > tmax) missed = true;
                }
                // Boxes behind the origin or no nearer than the current hit are skipped. A start
                // inside a box clamps t to 0.
                if (missed || tmax < 0f || axis < 0 || tmin >= t) continue;
                t = Mathf.Max(tmin, 0f);
                normal = default;
                normal[axis] = d[axis] > 0f ? -1 : 1;
                hit = true;
            }
            return hit;
        }
        Mesh OutlineMesh(Cell cl)
        {
            Aabb[] boxes = OutlineOf(cl);
            // Reference equality with FullBox selects the shared full outline mesh. Other meshes
            // are cached per (id, state) and rebuilt when a cached Mesh has been destroyed and
            // compares equal to null.
            if (boxes == FullBox) return fullOutline;
            var key = (cl.id, cl.state);
            if (outlineMeshes.TryGetValue(key, out Mesh m) && m != null) return m;
            m = EdgeMesh(boxes);
            outlineMeshes[key] = m;
            return m;
        }
    }
}
