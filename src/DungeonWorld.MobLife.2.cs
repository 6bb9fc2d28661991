/*
 * Simulates the dungeon's monsters: it poses humanoid and spider models, spawns, removes, saves
 * and loads mobs, and moves them on a fixed tick. TickMobs turns frame time into ticks at 20 per
 * second, at most four per frame. Each tick runs MobTick on every mob, pushes overlapping mobs
 * apart and steps the other effects. Afterwards every mob is posed with the leftover fraction of a
 * tick. MobTick first copies the current position, yaws and pitch into their last-tick fields,
 * which gives posing two states to blend between. SpawnMob and RemoveMob keep the shared mobs list
 * and the built bodies in step, and LoadMobs rebuilds saved lines through SpawnMob.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Writes rotations into rot, keyed by part name, and arm pivot offsets into off while
        /// attacking. ls sets the walk phase and la the swing amplitude. The walk swing is computed
        /// first. An attack swing is layered on top of it. Kind-specific arm poses then replace or
        /// adjust those values, and an idle sway is added last.
        /// </summary>
        private void HumanoidPose(Mob m, Dictionary<string, Vector3> rot, Dictionary<string, Vector3> off, float headX, float headY, float ls, float la, float age, float attack)
        {
            // Adding PI puts the right arm half a cycle behind the left, so the arms swing
            // opposite each other. The factor 2 * 0.5 leaves the amplitude at exactly la. At ls =
            // 0 the right arm is at -la and the left at +la.
            float rightArmX = Mathf.Cos(ls * 0.6662f + Mathf.PI) * 2f * la * 0.5f;
            float leftArmX = Mathf.Cos(ls * 0.6662f) * 2f * la * 0.5f;
            float rightArmY = 0f;
            float leftArmY = 0f;
            float rightArmZ = 0f;
            float leftArmZ = 0f;
            // The legs use amplitude 1.4 * la and mirror the arms: the right leg is in phase with
            // the left arm.
            float rightLegX = Mathf.Cos(ls * 0.6662f) * 1.4f * la;
            float leftLegX = Mathf.Cos(ls * 0.6662f + Mathf.PI) * 1.4f * la;
            float pitch = headX;
            float yaw = headY;
            bool holding = m.HeldTex() != null;
            MobKind kind = m.type.kind;
            bool skeletonLike = kind == MobKind.Skeleton || kind == MobKind.WitherSkeleton;
            float bodyTurn = 0f;

            // attack comes from attackAnim, which MobTick sets to swingTime / 6, so it runs from 0
            // up to 5/6 during a swing. Using sqrt makes the body twist peak early. At attack =
            // 1/16, sqrt gives 0.25 and sin(PI/2) = 1, so bodyTurn reaches its peak of 0.2.
            if (attack > 0f)
            {
                bodyTurn = Mathf.Sin(Mathf.Sqrt(attack) * Mathf.PI * 2f) * 0.2f;
                rightArmY += bodyTurn;
                leftArmY += bodyTurn;
                leftArmX += bodyTurn;
                // ease is 1 - (1 - attack)^4, which rises quickly. At attack = 0.2 it is 1 -
                // 0.4096 = 0.59, so lift = sin(0.59 * PI), about 0.96, and the arm is nearly at
                // full lift early in the swing.
                float ease = 1f - attack;
                ease *= ease;
                ease *= ease;
                ease = 1f - ease;
                float lift = Mathf.Sin(ease * Mathf.PI);
                // The tilt follows head pitch and is zero when pitch is exactly 0.7.
                float tilt = Mathf.Sin(attack * Mathf.PI) * -(pitch - 0.7f) * 0.75f;
                rightArmX -= lift * 1.2f + tilt;
                rightArmY += bodyTurn * 2f;
                rightArmZ += Mathf.Sin(attack * Mathf.PI) * -0.4f;
                // Moves each arm pivot around a circle of radius 5 so the shoulders follow the
                // body twist. At bodyTurn = 0 both offsets are zero.
                off["right_arm"] = new Vector3(5f - Mathf.Cos(bodyTurn) * 5f, 0f, Mathf.Sin(bodyTurn) * 5f);
                off["left_arm"] = new Vector3(Mathf.Cos(bodyTurn) * 5f - 5f, 0f, -Mathf.Sin(bodyTurn) * 5f);
            }

            // Zombie and zombified piglin always hold their arms out. Skeleton kinds hold them out
            // only when aggressive and not carrying a bow.
            bool armsRaised;
            if (kind == MobKind.Zombie || kind == MobKind.ZombifiedPiglin)
                armsRaised = true;
            else
                armsRaised = skeletonLike && m.aggressive && m.HeldTex() != "bow";

            if (armsRaised)
            {
                // swing2 uses a quadratic ease, 1 - (1 - attack)^2, so it leads swing and pulls
                // the raise back late in the attack.
                float swing = Mathf.Sin(attack * Mathf.PI);
                float swing2 = Mathf.Sin((1f - (1f - attack) * (1f - attack)) * Mathf.PI);
                // This branch sets the arm X angles outright, so the walk swing computed above is
                // discarded for these mobs. Only the idle sway added below still applies.
                rightArmZ = leftArmZ = 0f;
                rightArmY = -(0.1f - swing * 0.6f);
                leftArmY = 0.1f - swing * 0.6f;
                // Skeleton kinds hold their arms at -PI/2. Zombie types hold them at -PI/1.5 when
                // aggressive and -PI/2.25 otherwise. The attack raise is negated for skeleton
                // kinds.
                float armX = skeletonLike ? -Mathf.PI / 2f : -Mathf.PI / (m.aggressive ? 1.5f : 2.25f);
                leftArmX = armX;
                rightArmX = armX;
                float raise = skeletonLike ? -(swing * 1.2f - swing2 * 0.4f) : swing * 1.2f - swing2 * 0.4f;
                rightArmX += raise;
                leftArmX += raise;
            }
            else if (skeletonLike && m.aggressive && m.HeldTex() == "bow")
            {
                // Bow aiming follows the head: both arms take the head pitch on X and the head yaw
                // on Y. The left arm is turned 0.5 further in than the right.
                rightArmY = -0.1f + yaw;
                leftArmY = 0.1f + yaw + 0.4f;
                rightArmX = -Mathf.PI / 2f + pitch;
                leftArmX = -Mathf.PI / 2f + pitch;
                rightArmZ = leftArmZ = 0f;
            }
            else if (kind == MobKind.Piglin)
            {
                // Admiring overrides the head pitch and yaw. The head and hat rotations written
                // below therefore use these fixed values instead of the passed-in look.
                if (m.admiring != null)
                {
                    pitch = 0.5f;
                    yaw = 0f;
                    leftArmY = 0.5f;
                    leftArmX = -0.9f;
                }
                else if (m.crossbow && m.chargeTicks >= 0)
                {
                    // A non-negative chargeTicks means the crossbow is being loaded.
                    rightArmY = -0.8f;
                    rightArmX = -0.97079635f;
                    leftArmX = rightArmX;
                    // Charging blends the left arm over 25 ticks. At chargeTicks = 10, charge is
                    // 0.4 and leftArmY = 0.4 + 0.45 * 0.4 = 0.58.
                    float charge = Mathf.Clamp01(m.chargeTicks / 25f);
                    leftArmY = Mathf.Lerp(0.4f, 0.85f, charge);
                    leftArmX = Mathf.Lerp(leftArmX, -Mathf.PI / 2f, charge);
                    rightArmZ = leftArmZ = 0f;
                }
                else if (m.crossbow && m.aggressive)
                {
                    // An aggressive piglin with a crossbow that is not charging aims along the
                    // head direction, like the bow pose.
                    rightArmY = -0.3f + yaw;
                    leftArmY = 0.6f + yaw;
                    rightArmX = -Mathf.PI / 2f + pitch + 0.1f;
                    leftArmX = -1.5f + pitch;
                    rightArmZ = leftArmZ = 0f;
                }
                else if (m.aggressive && holding && attack <= 0f)
                {
                    // A held weapon with no swing in progress keeps the right arm raised at a
                    // fixed angle.
                    rightArmX = -1.8f;
                }
                else if (m.aggressive && holding)
                {
                    // During a melee swing the right arm gets the larger lift (2.2 against 1.2).
                    // Both arms also drift slowly with age.
                    float swing = Mathf.Sin(attack * Mathf.PI);
                    float swing2 = Mathf.Sin((1f - (1f - attack) * (1f - attack)) * Mathf.PI);
                    rightArmZ = leftArmZ = 0f;
                    rightArmY = 0.15707964f;
                    leftArmY = -0.15707964f;
                    rightArmX = -1.8849558f + Mathf.Cos(age * 0.09f) * 0.15f;
                    leftArmX = Mathf.Cos(age * 0.19f) * 0.5f;
                    rightArmX += swing * 2.2f - swing2 * 0.4f;
                    leftArmX += swing * 1.2f - swing2 * 0.4f;
                }
            }

            // idle arm sway
            rightArmZ += Mathf.Cos(age * 0.09f) * 0.05f + 0.05f;
            // The sway is added after every branch, so no kind's pose ever replaces it.
            leftArmZ -= Mathf.Cos(age * 0.09f) * 0.05f + 0.05f;
            rightArmX += Mathf.Sin(age * 0.067f) * 0.05f;
            leftArmX -= Mathf.Sin(age * 0.067f) * 0.05f;

            // The head and hat always share one rotation. The body turns only on Y, and only while
            // attacking. The legs rotate only on X.
            rot["head"] = new Vector3(pitch, yaw, 0f);
            rot["hat"] = new Vector3(pitch, yaw, 0f);
            rot["body"] = new Vector3(0f, bodyTurn, 0f);
            rot["right_arm"] = new Vector3(rightArmX, rightArmY, rightArmZ);
            rot["left_arm"] = new Vector3(leftArmX, leftArmY, leftArmZ);
            rot["right_leg"] = new Vector3(rightLegX, 0f, 0f);
            rot["left_leg"] = new Vector3(leftLegX, 0f, 0f);

            // Only piglin kinds get ear entries. The swing is 0.08 at rest and grows with la. The
            // left ear runs at 1.2 times the frequency, so the two ears drift out of step.
            if (kind == MobKind.Piglin || kind == MobKind.ZombifiedPiglin)
            {
                float earTime = age * 0.1f + ls * 0.5f;
                float earSwing = 0.08f + la * 0.4f;
                rot["left_ear"] = new Vector3(0f, 0f, -Mathf.Cos(earTime * 1.2f) * earSwing);
                rot["right_ear"] = new Vector3(0f, 0f, Mathf.Cos(earTime) * earSwing);
            }
        }

        /// <summary>
        /// Poses eight legs from per-leg rest angles in SpiderBaseY and SpiderBaseZ. Each pair of
        /// legs shares a phase from SpiderPhase, so those arrays need at least eight and four
        /// entries. Even-indexed legs use side +1 and odd ones -1, so each pair mirrors. The Y
        /// swing runs at twice the walk frequency. The Z lift takes an absolute value, so each leg
        /// only lifts away from its rest angle, mirrored by side.
        /// </summary>
        private static void SpiderPose(Dictionary<string, Vector3> rot, float headX, float headY, float ls, float la)
        {
            rot["head"] = new Vector3(headX, headY, 0f);
            float[] baseZ = SpiderBaseZ;
            float[] baseY = SpiderBaseY;
            float[] phase = SpiderPhase;
            for (int leg = 0; leg < 8; leg++)
            {
                int pair = leg / 2;
                float side = leg % 2 == 0 ? 1f : -1f;
                float swingY = -(Mathf.Cos(ls * 0.6662f * 2f + phase[pair]) * 0.4f) * la;
                float swingZ = Mathf.Abs(Mathf.Sin(ls * 0.6662f + phase[pair]) * 0.4f) * la;
                rot[SpiderLegs[leg]] = new Vector3(0f, baseY[leg] + swingY * side, baseZ[leg] + swingZ * side);
            }
        }

        /// <summary>
        /// Accepts null. Destroying a GameObject in Unity does not free its meshes or materials, so
        /// these are destroyed one by one.
        /// </summary>
        private void DestroyBody(MobBody b)
        {
            if (b == null)
                return;
            if (b.root != null)
            {
                foreach (MeshFilter filter in b.root.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Only meshes named with the hnr_mob_ prefix are destroyed. Other meshes are
                    // left alone.
                    if (filter.sharedMesh != null && filter.sharedMesh.name.StartsWith("hnr_mob_", StringComparison.Ordinal))
                        Destroy(filter.sharedMesh);
                }
                Destroy(b.root.gameObject);
            }
            if (b.shadowR != null && b.shadowR.sharedMaterial != null)
                Destroy(b.shadowR.sharedMaterial);
            if (b.shadow != null)
                Destroy(b.shadow.gameObject);
            if (b.mat != null)
                Destroy(b.mat);
            if (b.eyesMat != null)
                Destroy(b.eyesMat);
        }

        /// <summary>
        /// Builds numbered names starting at 1. For example, Snd("hurt", 3) gives hurt1, hurt2 and
        /// hurt3, and n = 0 gives an empty array.
        /// </summary>
        private static string[] Snd(string prefix, int n)
        {
            string[] names = new string[n];
            for (int i = 0; i < n; i++)
                names[i] = prefix + (i + 1).ToString();
            return names;
        }

        /// <summary>
        /// Matches an id exactly or with underscores ignored, so "zombifiedpiglin" finds
        /// "zombified_piglin". The first match in MobTypes wins, and the result is null when
        /// nothing matches or when id is null.
        /// </summary>
        private static MobType TypeOf(string id)
        {
            return Array.Find(MobTypes, t => t.id == id || t.id.Replace("_", "") == id?.Replace("_", ""));
        }

        /// <summary>
        /// Returns a float in [0, 1) from mobRng.
        /// </summary>
        private float MR()
        {
            return (float)mobRng.NextDouble();
        }

        /// <summary>
        /// Returns an int in [0, n). A value of n of 0 or below is treated as 1, which always gives
        /// 0.
        /// </summary>
        private int MR(int n)
        {
            return mobRng.Next(Math.Max(1, n));
        }

        private Mob SpawnMob(MobType ty, Vector3 at, float yaw)
        {
            // The last-tick fields equal the current ones, so the first pose has nothing to blend.
            // ambient starts between -79 and 0, which staggers each mob's first ambient sound.
            Mob m = new Mob
            {
                type = ty,
                p = at,
                last = at,
                hp = ty.hp,
                bodyYaw = yaw,
                lastBodyYaw = yaw,
                headYaw = yaw,
                lastHeadYaw = yaw,
                yaw = yaw,
                ambient = -MR(80),
                onIsland = OnIsland(Vector3Int.FloorToInt(at))
            };
            // Piglins choose between crossbow and sword 50/50. The held item is set before
            // BuildMob and PoseMob run.
            switch (ty.kind)
            {
                case MobKind.Skeleton:
                    m.held = "bow";
                    break;
                case MobKind.WitherSkeleton:
                    m.held = "stone_sword";
                    break;
                case MobKind.ZombifiedPiglin:
                    m.held = "golden_sword";
                    break;
                case MobKind.Piglin:
                    m.crossbow = MR() < 0.5f;
                    m.held = m.crossbow ? "crossbow_standby" : "golden_sword";
                    break;
            }
            m.body = BuildMob(m);
            mobs.Add(m);
            // Posing with partial 1 places the new body at its current state right away, before
            // the next tick.
            PoseMob(m, 1f);
            return m;
        }

        /// <summary>
        /// Destroys the body and then removes the mob from the list. Any mob whose foe was this one
        /// is passed to Drop. Drop must not add or remove mobs, because the foreach here would then
        /// throw.
        /// </summary>
        private void RemoveMob(Mob m)
        {
            DestroyBody(m.body);
            m.body = null;
            mobs.Remove(m);
            foreach (Mob other in mobs)
            {
                if (other.foe == m)
                    Drop(other);
            }
        }

        private void ClearMobs(bool island)
        {
            // Runs backwards because RemoveMob shrinks the list.
            for (int i = mobs.Count - 1; i >= 0; i--)
            {
                if (mobs[i].onIsland == island)
                    RemoveMob(mobs[i]);
            }
        }

        private List<string> SaveMobs()
        {
            List<string> lines = new List<string>();
            foreach (Mob m in mobs)
            {
                // Only living mobs outside the island are saved, and not ring kinds or mobs with a
                // heart value. A line looks like "zombie,12.5,64,-3.25,20,90,0": id, position, hp,
                // body yaw, then the crossbow flag.
                if (m.Alive && !m.onIsland && !RingKind(m.type.kind) && !m.heart.HasValue)
                    lines.Add(string.Join(",", new[] { m.type.id, F(m.p.x), F(m.p.y), F(m.p.z), F(m.hp), F(m.bodyYaw), m.crossbow ? "1" : "0" }));
            }
            return lines;
        }

        /// <summary>
        /// Writes at most three decimals with invariant culture, so 1.23456 becomes "1.235" and 2
        /// becomes "2". LoadMobs reads the text back in the same culture.
        /// </summary>
        private static string F(float f)
        {
            return f.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A line needs at least six fields and a known id, or it is skipped. The crossbow flag in
        /// the seventh field is optional.
        /// </summary>
        private void LoadMobs(List<string> lines)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (string line in lines)
            {
                string[] parts = line.Split(',');
                MobType ty = parts.Length >= 6 ? TypeOf(parts[0]) : null;
                if (ty == null)
                    continue;
                try
                {
                    Vector3 at = new Vector3(float.Parse(parts[1], inv), float.Parse(parts[2], inv), float.Parse(parts[3], inv));
                    Mob m = SpawnMob(ty, at, float.Parse(parts[5], inv));
                    // hp is clamped to between 1 and the type's maximum, so a saved zero still
                    // loads a living mob.
                    m.hp = Mathf.Clamp(float.Parse(parts[4], inv), 1f, ty.hp);
                    // SpawnMob has already rolled a random crossbow choice. The saved flag
                    // replaces it, and HoldMob updates the existing body to match.
                    if (ty.kind == MobKind.Piglin && parts.Length > 6)
                    {
                        m.crossbow = parts[6] == "1";
                        m.held = m.crossbow ? "crossbow_standby" : "golden_sword";
                        HoldMob(m, m.body);
                    }
                }
                catch
                {
                    // a malformed line is skipped
                }
            }
        }

        /// <summary>
        /// Places 0 to 5 monsters, since Random.Range with int bounds excludes the top value. A
        /// theme with dig 6 gets none. dig 5 uses the piglin and wither skeleton set, and every
        /// other value uses the overworld set.
        /// </summary>
        private void PeopleMine(Theme th)
        {
            if (th.dig == 6)
                return;
            int count = UnityEngine.Random.Range(0, 6);
            if (count == 0)
                return;
            MobType[] kinds = th.dig == 5
                ? new[] { TypeOf("piglin"), TypeOf("zombified_piglin"), TypeOf("wither_skeleton") }
                : new[] { TypeOf("zombie"), TypeOf("skeleton"), TypeOf("creeper"), TypeOf("spider") };
            List<Vector3Int> spots = new List<Vector3Int>();
            foreach (KeyValuePair<Vector3Int, Cell> kv in cells)
            {
                Vector3Int at = kv.Key;
                // A spot is the cell above a natural, unreserved, non-island block that is not
                // leaves or a plant. It needs three clear cells above the ground block, no fluid
                // or fire in the first of them, and must lie at least 7 blocks horizontally from
                // Spawn.
                if (!kv.Value.natural || OnIsland(at) || Reserved(at) || IsLeaves(kv.Value.id) || IsPlant(kv.Value.id))
                    continue;
                Vector3Int above = at + Vector3Int.up;
                if (Blocking(above) || Blocking(above + Vector3Int.up) || Blocking(above + Vector3Int.up * 2) || fluids.ContainsKey(above) || fires.ContainsKey(above))
                    continue;
                if ((new Vector2(at.x + 0.5f, at.z + 0.5f) - new Vector2(Spawn.x, Spawn.z)).magnitude < 7f)
                    continue;
                spots.Add(above);
            }
            // Each monster gets up to 12 random spots to test with FitsAt. A used spot is removed
            // so no two monsters share it. If all 12 tries fail, that monster is skipped.
            for (int i = 0; i < count && spots.Count > 0; i++)
            {
                MobType ty = kinds[UnityEngine.Random.Range(0, kinds.Length)];
                for (int tries = 0; tries < 12; tries++)
                {
                    Vector3Int spot = spots[UnityEngine.Random.Range(0, spots.Count)];
                    Vector3 at = new Vector3(spot.x + 0.5f, spot.y, spot.z + 0.5f);
                    if (FitsAt(ty, at))
                    {
                        SpawnMob(ty, at, UnityEngine.Random.value * 360f);
                        spots.Remove(spot);
                        break;
                    }
                }
            }
            // The logged count covers all mobs, not only the ones placed here.
            Plugin.Log.LogInfo(string.Format("[dungeon] the mine's monsters: {0}", mobs.Count));
        }

        /// <summary>
        /// Tests the mob's box, centered on at. The bottom is raised by 0.01 so the floor it stands
        /// on does not count as a collision.
        /// </summary>
        private bool FitsAt(MobType ty, Vector3 at)
        {
            float half = ty.width / 2f;
            return CollidersIn(at - new Vector3(half, 0f, half) + Vector3.up * 0.01f, at + new Vector3(half, ty.height, half)).Count == 0;
        }

        /// <summary>
        /// Lowercases the name and strips a "minecraft:" prefix before the lookup. An unknown name
        /// returns the list of valid ids instead.
        /// </summary>
        internal string Summon(string what)
        {
            if (!inside)
                return "Not in the dungeon.";
            MobType ty = TypeOf((what ?? "").ToLowerInvariant().Replace("minecraft:", ""));
            if (ty == null)
                return "Unknown monster. Kinds: " + string.Join(", ", Array.ConvertAll(MobTypes, t => t.id));

            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            // The mouse ray is converted into the dungeon's local space, which is the space Pick,
            // pos and the mobs all use.
            Vector3 origin = transform.InverseTransformPoint(ray.origin);
            Vector3 dir = transform.InverseTransformDirection(ray.direction).normalized;
            Vector3 at;
            if (Pick(origin, dir, out Vector3Int hitCell, out Vector3Int normal, out float dist))
            {
                Vector3 hit = origin + dir * dist;
                // A hit on a top face, or a zero normal, drops the mob onto the floor below the
                // hit. A hit on a side face pushes the mob out by half its width plus 0.05 so its
                // box clears the block.
                at = normal == Vector3Int.up || normal == Vector3Int.zero
                    ? new Vector3(hit.x, FloorBelow(hit.x, hit.z, hit.y + 0.05f), hit.z)
                    : hit + (Vector3)normal * (ty.width / 2f + 0.05f);
                // float.MinValue means FloorBelow found no floor, so the raw hit point is used.
                if (at.y == float.MinValue)
                    at = hit;
            }
            else
            {
                at = pos + Vector3.forward * 3f;
            }
            // The yaw faces the player. Atan2(dx, dz) in degrees matches MobTravel, where yaw 0
            // points along +z. Only mine mobs set mineDirty.
            if (!SpawnMob(ty, at, Mathf.Atan2(pos.x - at.x, pos.z - at.z) * Mathf.Rad2Deg).onIsland)
                mineDirty = true;
            SaveChanges();
            return "Summoned new " + ty.name;
        }

        /// <summary>
        /// With nothing to simulate, the clock is reset so that idle time never piles up into
        /// ticks.
        /// </summary>
        private void TickMobs(float dt, ENT_Player pl)
        {
            if (mobs.Count == 0 && arrows.Count == 0 && puffs.Count == 0 && thrown.Count == 0 && pillars.Count == 0 && flecks.Count == 0 && hearts.Count == 0)
            {
                mobClock = 0f;
                TickPlayerEffects(dt, pl);
                return;
            }
            // 20 ticks a second, at most 4 per frame
            mobClock += dt * 20f;
            int ticks = 0;
            while (mobClock >= 1f && ticks++ < 4)
            {
                mobClock--;
                // Runs backwards with a bounds check because a tick can remove mobs, possibly more
                // than the current one.
                for (int i = mobs.Count - 1; i >= 0; i--)
                {
                    if (i < mobs.Count)
                        MobTick(mobs[i], pl);
                }
                PushMobs();
                ArrowsTick(pl);
                TridentsTick();
                PuffsTick();
                PillarsTick(pl);
                FlecksTick();
                HeartsTick();
            }
            if (mobClock > 1f)
                mobClock = 0f;
            TickPlayerEffects(dt, pl);
            // The leftover fraction of a tick lets poses blend between the last and current tick
            // states.
            float partial = Mathf.Clamp01(mobClock);
            foreach (Mob m in mobs)
                PoseMob(m, partial);
            PoseArrows(partial);
            PoseTridents(partial);
            PosePuffs(partial);
            PoseFlecks(partial);
            PoseMobFlames(partial);
        }

        /// <summary>
        /// Compares every pair once and skips dead and relic mobs. Two mobs push only when their
        /// boxes overlap on both horizontal axes and in height. The push is equal and opposite.
        /// </summary>
        private void PushMobs()
        {
            for (int i = 0; i < mobs.Count; i++)
            {
                Mob a = mobs[i];
                if (!a.Alive || a.relic)
                    continue;
                for (int j = i + 1; j < mobs.Count; j++)
                {
                    Mob b = mobs[j];
                    if (!b.Alive || b.relic)
                        continue;
                    float reach = (a.type.width + b.type.width) * 0.5f;
                    float dx = b.p.x - a.p.x;
                    float dz = b.p.z - a.p.z;
                    if (Mathf.Abs(dx) >= reach || Mathf.Abs(dz) >= reach || b.p.y >= a.p.y + a.type.height || a.p.y >= b.p.y + b.type.height)
                        continue;
                    // d is the larger horizontal gap. Mobs that almost coincide get a random
                    // direction of length 0.01, so they still separate.
                    float d = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz));
                    if (d < 0.01f)
                    {
                        float angle = MR() * Mathf.PI * 2f;
                        dx = Mathf.Cos(angle) * 0.01f;
                        dz = Mathf.Sin(angle) * 0.01f;
                        d = 0.01f;
                    }
                    // Example: dx = 0.3 and dz = 0.1 give d = 0.3, with square root about 0.548.
                    // The push is dx/0.548 * 0.05, about 0.027, and dz/0.548 * 0.05, about 0.009.
                    // The scale stays 1 because 1/0.548 is greater than 1.
                    d = Mathf.Sqrt(d);
                    dx /= d;
                    dz /= d;
                    float scale = Mathf.Min(1f, 1f / d);
                    dx *= scale * 0.05f;
                    dz *= scale * 0.05f;
                    a.v.x -= dx;
                    a.v.z -= dz;
                    b.v.x += dx;
                    b.v.z += dz;
                }
            }
        }

        /// <summary>
        /// The last-tick copies happen before any early return, so even relic and dying mobs blend
        /// correctly.
        /// </summary>
        private void MobTick(Mob m, ENT_Player pl)
        {
            m.last = m.p;
            m.lastBodyYaw = m.bodyYaw;
            m.lastHeadYaw = m.headYaw;
            m.lastPitch = m.pitch;
            if (m.relic)
                return;
            m.oldSwell = m.swell;
            m.age++;
            if (m.tearing)
            {
                CreakingTearTick(m);
                return;
            }
            if (m.hurtTime > 0)
                m.hurtTime--;
            if (m.invul > 0)
                m.invul--;
            if (m.lastHurtByPlayer > 0)
                m.lastHurtByPlayer--;
            if (m.admireOff > 0)
                m.admireOff--;
            // withered counts down, and damage falls on each tick where it is a multiple of 40.
            if (m.withered > 0 && !m.dead)
            {
                if (m.withered % 40 == 0)
                    HurtMob(m, 1f, null, false, m.p, true, null, true);
                m.withered--;
            }
            // A piglin outside the Nether zombifies on its 301st tick there.
            if (m.type.kind == MobKind.Piglin && !m.dead && !NetherHere())
            {
                if (++m.zombify > 300)
                {
                    Zombify(m);
                    return;
                }
            }
            // A dead mob keeps falling for 20 ticks. Then it gives off 20 puffs spread through its
            // box and is removed.
            if (m.dead)
            {
                if (++m.deathTime >= 20)
                {
                    for (int i = 0; i < 20; i++)
                        Puff(m.p + new Vector3((MR() * 2f - 1f) * m.Half, MR() * m.type.height, (MR() * 2f - 1f) * m.Half), new Vector3(Gauss() * 0.02f, Gauss() * 0.02f, Gauss() * 0.02f), false, null);
                    RemoveMob(m);
                    return;
                }
                MobTravel(m);
                return;
            }
            if (m.ringBorn && m.type.kind == MobKind.EndPillar && m.p.y < -14f)
                PillarBack(m);
            if (m.p.y < VoidY)
            {
                m.hp = 0f;
                m.dead = true;
                RemoveMob(m);
                return;
            }
            MobFluidsAndFire(m);
            if (m.dead)
                return;
            // After each sound, ambient is reset to -80, so no sound can play for 80 ticks. After
            // that, the chance rises by 1 in 1000 each tick.
            if (MR(1000) < m.ambient++)
            {
                m.ambient = -80;
                string[] say = m.anger > 0 && m.type.angry != null ? m.type.angry : m.type.say;
                if (m.type.kind == MobKind.Piglin && (m.huntsPlayer || m.foe != null) && m.type.angry != null)
                    say = m.type.angry;
                if (m.type.kind != MobKind.Creaking || !m.active)
                    MobSound(m, say, 1f, -1f);
            }
            m.oAttackAnim = m.attackAnim;
            // A swing lasts six ticks: attackAnim goes 0, 1/6 and so on up to 5/6, then swingTime
            // returns to -1 and both animation values reset to 0.
            if (m.swingTime >= 0)
            {
                m.swingTime++;
                if (m.swingTime >= 6)
                {
                    m.swingTime = -1;
                    m.attackAnim = 0f;
                    m.oAttackAnim = 0f;
                }
                else
                {
                    m.attackAnim = m.swingTime / 6f;
                }
            }
            // Movement input and the wanted target are cleared before Think, so only this tick's
            // decisions drive MoveControl and MobTravel.
            m.zza = m.xxa = 0f;
            m.jumping = false;
            m.wanted = null;
            Think(m, pl);
            if (m.dead)
                return;
            Navigate(m);
            MoveControl(m);
            if (!m.frozen)
                LookControl(m);
            if (m.noJump > 0)
                m.noJump--;
            if ((m.inWater || m.inLava) && MR() < 0.8f)
                m.jumping = true;
            MobTravel(m);
            float moved = new Vector2(m.p.x - m.last.x, m.p.z - m.last.z).magnitude;
            m.oldWalkSpeed = m.walkSpeed;
            // walkSpeed moves 40% of the way to its target each tick. Moving 0.1 blocks sets the
            // target to 0.4 (1.0 for the creaking), so starting from 0 it reaches 0.16.
            float target = m.type.kind == MobKind.Creaking ? Mathf.Min(moved * 25f, 3f) : Mathf.Min(moved * 4f, 1f);
            m.walkSpeed += (target - m.walkSpeed) * 0.4f;
            m.walkPos += m.walkSpeed;
            if (m.ground && moved > 0f)
            {
                // One step sound plays for every 1/0.6 blocks walked on the ground. Mobs without
                // their own step sound use the block beneath them, heard only within 16 blocks of
                // the player.
                m.stepDist += moved * 0.6f;
                if (m.stepDist >= 1f)
                {
                    m.stepDist--;
                    if (m.type.step != null)
                    {
                        MobSound(m, m.type.step, m.type.stepVol, 1f);
                        return;
                    }
                    string block = cells.TryGetValue(Vector3Int.FloorToInt(m.p - Vector3.up * 0.2f), out Cell under) ? under.id : null;
                    if (block != null && Vector3.Distance(m.p, pos) < 16f)
                        BlockSoundAt(block, m.p, m.type.stepVol);
                }
            }
        }

        /// <summary>
        /// Uses the Box-Muller transform to give a normally distributed value with mean 0 and
        /// spread 1. Death puffs use it for their velocities.
        /// </summary>
        private static float Gauss()
        {
            float u1 = 1f - UnityEngine.Random.value;
            float u2 = UnityEngine.Random.value;
            return Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Sin(2f * Mathf.PI * u2);
        }

        private void MobFluidsAndFire(Mob m)
        {
            m.inWater = m.inLava = false;
            // The 0.001 shrink stops a mob standing exactly on a block edge from counting the
            // neighbouring column. The scan covers the cells from the feet up to half the mob's
            // height.
            float half = m.Half - 0.001f;
            for (int x = Mathf.FloorToInt(m.p.x - half); x <= Mathf.FloorToInt(m.p.x + half); x++)
            {
                for (int y = Mathf.FloorToInt(m.p.y); y <= Mathf.FloorToInt(m.p.y + m.type.height * 0.5f); y++)
                {
                    for (int z = Mathf.FloorToInt(m.p.z - half); z <= Mathf.FloorToInt(m.p.z + half); z++)
                    {
                        Vector3Int at = new Vector3Int(x, y, z);
                        if (!fluids.TryGetValue(at, out Fluid fluid))
                            continue;
                        // A fluid in the feet cell counts only if its surface is at least 0.4
                        // above the feet. With feet at 10.2 and a fluid height of 0.5 in cell 10,
                        // 10.5 < 10.6, so that fluid is ignored.
                        if (y + FluidHeight(at) < m.p.y + 0.4f * (y == Mathf.FloorToInt(m.p.y) ? 1f : 0f))
                            continue;
                        if (fluid.kind == 1)
                            m.inWater = true;
                        else
                            m.inLava = true;
                    }
                }
            }
            bool inFire = false;
            // Fire is checked only in the cells at foot level.
            for (int x = Mathf.FloorToInt(m.p.x - half); x <= Mathf.FloorToInt(m.p.x + half) && !inFire; x++)
            {
                for (int z = Mathf.FloorToInt(m.p.z - half); z <= Mathf.FloorToInt(m.p.z + half) && !inFire; z++)
                    inFire = fires.ContainsKey(new Vector3Int(x, Mathf.FloorToInt(m.p.y + 0.05f), z));
            }
            if (m.type.fireImmune)
            {
                m.fireTicks = m.soulTicks = 0;
                return;
            }
            // Lava sets burning to at least 300 ticks and does 4 damage every tick. Plain fire
            // sets at least 160 ticks and does 1 damage. Water then puts out any burning.
            if (m.inLava)
            {
                m.fireTicks = Mathf.Max(m.fireTicks, 300);
                HurtMob(m, 4f, null, false, m.p, false, null, true);
            }
            else if (inFire)
            {
                m.fireTicks = Mathf.Max(m.fireTicks, 160);
                HurtMob(m, 1f, null, false, m.p, false, null, true);
            }
            if (m.inWater)
                m.fireTicks = 0;
            MobSoulBurn(m);
            if (m.fireTicks > 0)
            {
                // Burning does 1 damage every 20 ticks, except in lava, which already does damage
                // each tick.
                if (m.fireTicks % 20 == 0 && !m.inLava)
                    HurtMob(m, 1f, null, false, m.p, false, null, true);
                m.fireTicks--;
            }
        }

        /// <summary>
        /// Moves the mob one tick and updates its velocity. A jump sets the upward speed to 0.42
        /// and blocks another jump for 10 ticks; jumping is not possible in a fluid.
        /// </summary>
        private void MobTravel(Mob m)
        {
            if (m.jumping && m.ground && m.noJump == 0 && !m.inWater && !m.inLava)
            {
                m.v.y = 0.42f;
                m.noJump = 10;
            }
            // Input is scaled by 0.98 and capped at length 1. yaw 0 faces +z and yaw 90 faces +x.
            // right is forward turned a quarter turn, which gives +x at yaw 0.
            Vector2 input = new Vector2(m.xxa, m.zza) * 0.98f;
            if (input.sqrMagnitude > 1f)
                input.Normalize();
            float rad = m.yaw * Mathf.Deg2Rad;
            Vector3 forward = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            if (m.inWater || m.inLava)
            {
                // In a fluid, the mob gets weak thrust and drag of 0.8 in water or 0.5 in lava,
                // then sinks slowly. Jumping against a wall sets the upward speed to 0.3 so it can
                // climb out. Fall distance is reset.
                m.v += (forward * input.y + right * input.x) * 0.02f;
                if (m.jumping)
                    m.v.y += 0.04f;
                MobMove(m, m.v);
                float drag = m.inWater ? 0.8f : 0.5f;
                m.v *= drag;
                m.v.y -= m.inWater ? 0.005f : 0.02f;
                if (m.hcol && m.jumping)
                    m.v.y = 0.3f;
                m.fall = 0f;
                return;
            }
            // On the ground, friction is strong at 0.546 and the push is the mob's own speed. In
            // the air, friction is 0.91 and the push is 0.02.
            float friction = m.ground ? 0.54600006f : 0.91f;
            float accel = m.ground ? m.speed : 0.02f;
            m.v += (forward * input.y + right * input.x) * accel;
            // spiders climb walls
            if (m.type.kind == MobKind.Spider && m.hcol && !m.dead)
            {
                m.v.x = Mathf.Clamp(m.v.x, -0.15f, 0.15f);
                m.v.z = Mathf.Clamp(m.v.z, -0.15f, 0.15f);
                m.v.y = Mathf.Max(m.v.y, -0.15f);
                m.fall = 0f;
            }
            bool wasGround = m.ground;
            MobMove(m, m.v);
            // A spider touching a wall after its move is given upward speed 0.2, which lets it
            // climb.
            if (m.type.kind == MobKind.Spider && m.hcol && !m.dead)
                m.v.y = 0.2f;
            // Gravity subtracts 0.08 each tick, then 2% air drag is applied.
            m.v.y = (m.v.y - 0.08f) * 0.98f;
            m.v.x *= friction;
            m.v.z *= friction;
            if (m.ground)
            {
                // Landing after a fall of more than 3 blocks does damage equal to the excess
                // rounded up. A fall of 5.5 blocks does ceil(2.5) = 3.
                if (!wasGround && m.fall > 3f && !m.dead)
                    HurtMob(m, Mathf.Ceil(m.fall - 3f), null, false, m.p, true, null, false);
                m.fall = 0f;
                return;
            }
            if (m.v.y < 0f)
                m.fall += m.last.y - m.p.y > 0f ? m.last.y - m.p.y : 0f;
        }
    }
}
