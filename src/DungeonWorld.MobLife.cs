/*
 * Runs the dungeon's mobs: it poses their models, spawns and removes them with their Unity
 * objects, saves and loads mine monsters as text lines, scatters monsters through a new mine, and
 * handles the summon command. TickMobs is the driver. It adds up frame time into fixed
 * 20-per-second ticks, and on each tick runs MobTick for every mob, then PushMobs and the arrow,
 * trident, puff, pillar, fleck and heart ticks. After the ticks it poses everything with the
 * leftover fraction of a tick. SpawnMob and RemoveMob keep the shared mobs list and each mob's
 * body in step, and RemoveMob also clears any foe reference to the removed mob. Random draws come
 * from mobRng through MR, or from UnityEngine.Random.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // One small underground chamber built out of real blocks.
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Writes Euler angles per part name into rot, and arm offsets into off only while
        /// attacking. ls sets the walk phase and la scales it. The method first builds a walk
        /// swing, adds the attack motion, lets the kind-specific cases override the arms, adds an
        /// idle sway to every kind, and then writes all parts.
        /// </summary>
        private void HumanoidPose(Mob m, Dictionary<string, Vector3> rot, Dictionary<string, Vector3> off,
            float headX, float headY, float ls, float la, float age, float attack)
        {
            // The two arms swing in opposite phase with amplitude la. For example, with ls=0 and
            // la=1, swing0 = cos(pi) = -1 and swing1 = 1.
            float swing0 = Mathf.Cos(ls * 0.6662f + Mathf.PI) * 2f * la * 0.5f;
            float swing1 = Mathf.Cos(ls * 0.6662f) * 2f * la * 0.5f;
            float pitch = 0f, pitchL = 0f, rollR = 0f, rollL = 0f;
            // The legs swing 1.4 times as far as the arms. The right leg shares the left arm's
            // phase, so each arm moves against the leg on its own side.
            float legWalk = Mathf.Cos(ls * 0.6662f) * 1.4f * la, legWalkL = Mathf.Cos(ls * 0.6662f + Mathf.PI) * 1.4f * la;
            bool hasHeld = m.HeldTex() != null;
            MobKind kind = m.type.kind;
            float swing = 0f;
            if (attack > 0f)
            {
                // Taking the square root of attack brings the peak early. attack=0.0625 gives sqrt
                // 0.25, so swing = sin(pi/2)*0.2 = 0.2, while attack=0.25 gives sin(pi) = 0.
                swing = Mathf.Sin(Mathf.Sqrt(attack) * Mathf.PI * 2f) * 0.2f;
                pitch += swing;
                pitchL += swing;
                swing1 += swing;
                // This computes t = 1-(1-attack)^4, an ease-out curve. attack=0.5 gives 1-0.0625 =
                // 0.9375, so the right arm has nearly finished its chop halfway through the swing.
                float t = 1f - attack;
                t *= t;
                t *= t;
                t = 1f - t;
                float s1 = Mathf.Sin(t * Mathf.PI);
                float s2 = Mathf.Sin(attack * Mathf.PI) * -(headX - 0.7f) * 0.75f;
                swing0 -= s1 * 1.2f + s2;
                pitch += swing * 2f;
                rollR += Mathf.Sin(attack * Mathf.PI) * -0.4f;
                // Moves each arm's pivot around a circle of radius 5 by the body twist. At swing=0
                // both offsets are zero.
                off["right_arm"] = new Vector3(5f - Mathf.Cos(swing) * 5f, 0f, Mathf.Sin(swing) * 5f);
                off["left_arm"] = new Vector3(Mathf.Cos(swing) * 5f - 5f, 0f, -Mathf.Sin(swing) * 5f);
            }

            // Kind cases replace the arm values computed above. A kind or state that matches no
            // case keeps the walk and attack motion.
            switch (kind)
            {
                case MobKind.Zombie:
                case MobKind.ZombifiedPiglin:
                // Because of the when guards, a non-aggressive skeleton matches neither skeleton
                // case and just walks.
                case MobKind.Skeleton when m.aggressive && m.HeldTex() != "bow":
                case MobKind.WitherSkeleton when m.aggressive && m.HeldTex() != "bow":
                {
                    // arms held out in front
                    float wave = Mathf.Sin(attack * Mathf.PI);
                    float wind = Mathf.Sin((1f - (1f - attack) * (1f - attack)) * Mathf.PI);
                    rollL = rollR = 0f;
                    pitch = -(0.1f - wave * 0.6f);
                    pitchL = 0.1f - wave * 0.6f;
                    // Skeletons hold their arms level at -pi/2. Zombie kinds raise to -pi/1.5 when
                    // aggressive, or to the lower -pi/2.25 otherwise.
                    swing0 = swing1 = kind == MobKind.Skeleton || kind == MobKind.WitherSkeleton
                        ? -Mathf.PI / 2f
                        : -Mathf.PI / (m.aggressive ? 1.5f : 2.25f);
                    // Flips the chop direction for skeletons relative to zombies.
                    float dir0 = kind == MobKind.Skeleton || kind == MobKind.WitherSkeleton ? -1f : 1f;
                    swing0 += dir0 * (wave * 1.2f - wind * 0.4f);
                    swing1 += dir0 * (wave * 1.2f - wind * 0.4f);
                    break;
                }
                // The arms follow the head's angles, so the bow points where the mob looks.
                case MobKind.Skeleton when m.aggressive && m.HeldTex() == "bow":
                case MobKind.WitherSkeleton when m.aggressive && m.HeldTex() == "bow":
                {
                    // bow raised and aimed
                    pitch = -0.1f + headY;
                    pitchL = 0.1f + headY + 0.4f;
                    swing0 = -Mathf.PI / 2f + headX;
                    swing1 = -Mathf.PI / 2f + headX;
                    rollL = rollR = 0f;
                    break;
                }
                case MobKind.Piglin:
                {
                    // The branches are tried in priority order: admiring an item, charging a
                    // crossbow, aiming a crossbow, holding an item while aggressive, and otherwise
                    // the plain walk.
                    if (m.admiring != null)
                    {
                        // looking down at the item in hand
                        headX = 0.5f; headY = 0f;
                        pitchL = 0.5f;
                        swing1 = -0.9f;
                    }
                    else if (m.crossbow && m.chargeTicks >= 0)
                    {
                        // drawing the crossbow
                        pitch = -0.8f;
                        swing0 = swing1 = 0.6f - Mathf.PI / 2f;
                        // Charge progress is chargeTicks/25, clamped to [0,1]. For example,
                        // chargeTicks=10 gives u=0.4 and pitchL = 0.4+0.45*0.4 = 0.58, and at 25
                        // ticks or more the draw is complete.
                        float u = Mathf.Clamp01(m.chargeTicks / 25f);
                        pitchL = Mathf.Lerp(0.4f, 0.85f, u);
                        swing1 = Mathf.Lerp(swing1, -Mathf.PI / 2f, u);
                        rollR = rollL = 0f;
                    }
                    else if (m.crossbow && m.aggressive)
                    {
                        // aiming the crossbow
                        pitch = -0.3f + headY;
                        pitchL = 0.6f + headY;
                        swing0 = -Mathf.PI / 2 + headX + 0.1f;
                        swing1 = -1.5f + headX;
                        rollR = rollL = 0f;
                    }
                    else if (m.aggressive & hasHeld && attack <= 0f)
                    {
                        swing0 = -1.8f;
                    }
                    else if (m.aggressive & hasHeld)
                    {
                        float wave = Mathf.Sin(attack * Mathf.PI);
                        float wind = Mathf.Sin((1f - (1f - attack) * (1f - attack)) * Mathf.PI);
                        rollL = rollR = 0f;
                        pitch = Mathf.PI / 20f;
                        pitchL = -Mathf.PI / 20f;
                        swing0 = -(Mathf.PI * 0.6f) + Mathf.Cos(age * 0.09f) * 0.15f;
                        swing1 = Mathf.Cos(age * 0.19f) * 0.5f;
                        swing0 += wave * 2.2f - wind * 0.4f;
                        swing1 += wave * 1.2f - wind * 0.4f;
                    }
                    break;
                }
            }

            // shared idle sway of the arms
            rollR += Mathf.Cos(age * 0.09f) * 0.05f + 0.05f;
            rollL -= Mathf.Cos(age * 0.09f) * 0.05f + 0.05f;
            swing0 += Mathf.Sin(age * 0.067f) * 0.05f;
            swing1 -= Mathf.Sin(age * 0.067f) * 0.05f;

            rot["head"] = new Vector3(headX, headY, 0f);
            rot["hat"] = new Vector3(headX, headY, 0f);
            // The body twists by the attack swing only during an attack, and otherwise faces
            // straight.
            rot["body"] = new Vector3(0f, attack > 0f ? swing : 0f, 0f);
            rot["right_arm"] = new Vector3(swing0, pitch, rollR);
            rot["left_arm"] = new Vector3(swing1, pitchL, rollL);
            rot["right_leg"] = new Vector3(legWalk, 0f, 0f);
            rot["left_leg"] = new Vector3(legWalkL, 0f, 0f);
            if (kind == MobKind.Piglin || kind == MobKind.ZombifiedPiglin)
            {
                // flapping ears, livelier while walking
                float earPhase = age * 0.1f + ls * 0.5f;
                // The ears lift 0.08 at rest and more as la grows. The left ear runs 1.2 times
                // faster, so the two ears drift out of step.
                float earLift = 0.08f + la * 0.4f;
                rot["left_ear"] = new Vector3(0f, 0f, -Mathf.Cos(earPhase * 1.2f) * earLift);
                rot["right_ear"] = new Vector3(0f, 0f, Mathf.Cos(earPhase) * earLift);
            }
        }

        /// <summary>
        /// Poses the eight spider legs. Each pair i/2 shares a phase from SpiderPhase, and the sign
        /// mirrors the even and odd legs so the two sides move opposite each other around the base
        /// angles.
        /// </summary>
        private static void SpiderPose(Dictionary<string, Vector3> rot, float headX, float headY, float ls, float la)
        {
            rot["head"] = new Vector3(headX, headY, 0f);
            float[] bz = SpiderBaseZ, by = SpiderBaseY, ph = SpiderPhase;
            for (int i = 0; i < 8; i++)
            {
                int p = i / 2;
                float sign = i % 2 == 0 ? 1f : -1f;
                // The leg swing runs at twice the walk frequency, while the lift uses an absolute
                // value, so a leg only ever rises from its base angle.
                float leg = -Mathf.Cos(ls * 0.6662f * 2f + ph[p]) * 0.4f * la;
                float flap = Mathf.Abs(Mathf.Sin(ls * 0.6662f + ph[p]) * 0.4f) * la;
                rot[SpiderLegs[i]] = new Vector3(0f, by[i] + leg * sign, bz[i] + flap * sign);
            }
        }

        /// <summary>
        /// Releases everything built for one mob body, and a null body or a missing part is
        /// skipped. Only meshes whose names start with "hnr_mob_" are destroyed, and other shared
        /// meshes are left alone.
        /// </summary>
        private void DestroyBody(MobBody b)
        {
            if (b == null) return;
            if (b.root != null)
            {
                // The true argument includes inactive children, so meshes on hidden parts are
                // freed as well.
                foreach (var mf in b.root.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh != null && mf.sharedMesh.name.StartsWith("hnr_mob_", StringComparison.Ordinal))
                        Destroy(mf.sharedMesh);
                Destroy(b.root.gameObject);
            }
            if (b.shadowR != null && b.shadowR.sharedMaterial != null) Destroy(b.shadowR.sharedMaterial);
            if (b.shadow != null) Destroy(b.shadow.gameObject);
            if (b.mat != null) Destroy(b.mat);
            if (b.eyesMat != null) Destroy(b.eyesMat);
        }

        // numbered sound names: prefix1 .. prefixN
        private static string[] Snd(string prefix, int n)
        {
            // For example, Snd("hit", 3) gives hit1, hit2, hit3.
            var a = new string[n];
            for (int i = 0; i < n; i++) a[i] = prefix + (i + 1);
            return a;
        }

        private static MobType TypeOf(string id)
        {
            // Matches an id exactly or with underscores ignored, so "zombifiedpiglin" finds
            // "zombified_piglin". It returns null when nothing matches, including for a null id.
            return Array.Find(MobTypes, t => t.id == id || t.id.Replace("_", "") == id?.Replace("_", ""));
        }

        // MR is the shared mob stream, MR(n) a draw in [0, n)
        private float MR() { return (float)mobRng.NextDouble(); }
        /// <summary>
        /// Math.Max keeps the bound at least 1, so MR(0) or a negative n returns 0 instead of
        /// throwing.
        /// </summary>
        private int MR(int n) { return mobRng.Next(Math.Max(1, n)); }

        private Mob SpawnMob(MobType ty, Vector3 at, float yaw)
        {
            // last equals p, so the first interpolated frame doesn't slide. ambient starts between
            // -79 and 0, which staggers the first idle sounds of mobs spawned together.
            var m = new Mob { type = ty, p = at, last = at, hp = ty.hp, bodyYaw = yaw, lastBodyYaw = yaw,
                headYaw = yaw, lastHeadYaw = yaw, yaw = yaw, ambient = -MR(80),
                onIsland = OnIsland(Vector3Int.FloorToInt(at)) };
            switch (ty.kind) // piglins: half crossbow, half sword
            {
                case MobKind.Skeleton: m.held = "bow"; break;
                case MobKind.WitherSkeleton: m.held = "stone_sword"; break;
                case MobKind.ZombifiedPiglin: m.held = "golden_sword"; break;
                // Half the piglins carry a crossbow and the rest a golden sword.
                case MobKind.Piglin: m.crossbow = MR() < 0.5f; m.held = m.crossbow ? "crossbow_standby" : "golden_sword"; break;
            }
            m.body = BuildMob(m);
            mobs.Add(m);
            // Poses the body at a whole tick right away, so it shows in its spawn pose before the
            // next frame.
            PoseMob(m, 1f);
            return m;
        }

        /// <summary>
        /// The body is destroyed before list removal. Any mob whose foe was this one is dropped, so
        /// no mob keeps chasing a removed one.
        /// </summary>
        private void RemoveMob(Mob m)
        {
            DestroyBody(m.body);
            m.body = null;
            mobs.Remove(m);
            foreach (var other in mobs)
                if (other.foe == m) Drop(other);
        }

        private void ClearMobs(bool island)
        {
            // Walks backwards because RemoveMob shrinks the list while the loop runs.
            for (int i = mobs.Count - 1; i >= 0; i--)
                if (mobs[i].onIsland == island) RemoveMob(mobs[i]);
        }

        // one line per living mine monster: id,x,y,z,hp,yaw,crossbow
        private List<string> SaveMobs()
        {
            var lines = new List<string>();
            foreach (var m in mobs)
            {
                // Saves only living mine mobs: island mobs, ring kinds and mobs with a heart are
                // skipped. A line looks like "zombie,1.5,3,2.5,20,90,0".
                if (m.Alive && !m.onIsland && !RingKind(m.type.kind) && !m.heart.HasValue)
                    lines.Add(string.Join(",", new[] { m.type.id, F(m.p.x), F(m.p.y), F(m.p.z), F(m.hp), F(m.bodyYaw), m.crossbow ? "1" : "0" }));
            }
            return lines;
        }

        private static string F(float f)
        {
            // Uses at most three decimals and the invariant culture, so a decimal comma can't
            // break the comma-separated fields. For example, 1.23456 becomes "1.235".
            return f.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private void LoadMobs(List<string> lines)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            foreach (string line in lines)
            {
                string[] parts = line.Split(',');
                // A line needs at least six fields and an id that TypeOf knows. The seventh field,
                // the crossbow flag, is optional.
                MobType ty = parts.Length >= 6 ? TypeOf(parts[0]) : null;
                if (ty == null) continue;
                try
                {
                    var at = new Vector3(float.Parse(parts[1], ci), float.Parse(parts[2], ci), float.Parse(parts[3], ci));
                    Mob m = SpawnMob(ty, at, float.Parse(parts[5], ci));
                    // Overwrites the full health set by SpawnMob, clamped to between 1 and the
                    // type's maximum, so a loaded mob is never dead or overhealed.
                    m.hp = Mathf.Clamp(float.Parse(parts[4], ci), 1f, ty.hp);
                    if (ty.kind == MobKind.Piglin && parts.Length > 6)
                    {
                        // Replaces the weapon SpawnMob chose at random with the saved one, and
                        // HoldMob refreshes what the body holds.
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

        // scatters up to five monsters over the mine's natural floor, away from the spawn point
        private void PeopleMine(Theme th)
        {
            // Themes whose dig is ForestDig get no monsters.
            if (th.dig == ForestDig) return;
            // The integer Range excludes its upper bound, so count is 0 to 5.
            int count = UnityEngine.Random.Range(0, 6);
            if (count == 0) return;
            // A dig value of 5 draws from the piglin and wither skeleton pool, and every other
            // value draws from the overworld four.
            MobType[] pool = th.dig == 5
                ? new[] { TypeOf("piglin"), TypeOf("zombified_piglin"), TypeOf("wither_skeleton") }
                : new[] { TypeOf("zombie"), TypeOf("skeleton"), TypeOf("creeper"), TypeOf("spider") };
            var spots = new List<Vector3Int>();
            foreach (var kv in cells)
            {
                Vector3Int c = kv.Key;
                // Candidates are natural floor cells that are not on the island, not reserved, and
                // not leaves or plants.
                if (!kv.Value.natural || OnIsland(c) || Reserved(c) || IsLeaves(kv.Value.id) || IsPlant(kv.Value.id)) continue;
                Vector3Int above = c + Vector3Int.up;
                // Needs three clear cells above the floor, and no fluid or fire where the feet
                // stand.
                if (Blocking(above) || Blocking(above + Vector3Int.up) || Blocking(above + Vector3Int.up * 2)
                    || fluids.ContainsKey(above) || fires.ContainsKey(above)) continue;
                // Skips cells whose centre lies within 7 blocks of Spawn horizontally.
                if ((new Vector2(c.x + 0.5f, c.z + 0.5f) - new Vector2(Spawn.x, Spawn.z)).magnitude < 7f) continue;
                spots.Add(above);
            }
            for (int i = 0; i < count && spots.Count > 0; i++)
            {
                MobType ty = pool[UnityEngine.Random.Range(0, pool.Length)];
                // Up to 12 random spots are tried for each monster, and if none fits, that monster
                // is skipped. A used spot is removed, so no two monsters start in the same cell.
                for (int tries = 0; tries < 12; tries++)
                {
                    Vector3Int spot = spots[UnityEngine.Random.Range(0, spots.Count)];
                    var at = new Vector3(spot.x + 0.5f, spot.y, spot.z + 0.5f);
                    if (!FitsAt(ty, at)) continue;
                    SpawnMob(ty, at, UnityEngine.Random.value * 360f);
                    spots.Remove(spot);
                    break;
                }
            }
            // The count logged is the whole mobs list, including any mobs already present.
            Plugin.Log.LogInfo($"[dungeon] the mine's monsters: {mobs.Count}");
        }

        private bool FitsAt(MobType ty, Vector3 at)
        {
            float half = ty.width / 2f;
            // The box starts 0.01 above the feet so the floor block itself doesn't count as a
            // collision.
            return CollidersIn(at - new Vector3(half, 0f, half) + Vector3.up * 0.01f, at + new Vector3(half, ty.height, half)).Count == 0;
        }

        // spawns a monster where the mouse points, facing the player
        internal string Summon(string what)
        {
            // Each outcome is returned as a message string, not thrown.
            if (!inside) return "Not in the dungeon.";
            // A null name becomes empty, and the name is lowercased with any "minecraft:" prefix
            // removed.
            MobType ty = TypeOf((what ?? "").ToLowerInvariant().Replace("minecraft:", ""));
            if (ty == null)
                return "Unknown monster. Kinds: " + string.Join(", ", Array.ConvertAll(MobTypes, t => t.id));
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            Vector3 from = transform.InverseTransformPoint(ray.origin);
            // The ray is converted into the dungeon's local space, the space Pick and the cell
            // keys use.
            Vector3 dir = transform.InverseTransformDirection(ray.direction).normalized;
            Vector3 at;
            if (Pick(from, dir, out Vector3Int hit, out Vector3Int face, out float dist))
            {
                Vector3 point = from + dir * dist;
                // A top face or a zero face drops the mob onto the floor under the hit point. A
                // side face pushes the mob out by half its width plus 0.05 so its box clears the
                // wall.
                at = face == Vector3Int.up || face == Vector3Int.zero
                    ? new Vector3(point.x, FloorBelow(point.x, point.z, point.y + 0.05f), point.z)
                    : point + (Vector3)face * (ty.width / 2f + 0.05f);
                // A float.MinValue from FloorBelow means no floor was found, so the raw hit point
                // is used.
                if (at.y == float.MinValue) at = point;
            }
            else
            {
                // With no hit, the mob appears three blocks along local +z from pos.
                at = pos + Vector3.forward * 3f;
            }
            // atan2 of the offset to pos turns the mob to face the player. Only a mine mob marks
            // the mine dirty before saving.
            if (!SpawnMob(ty, at, Mathf.Atan2(pos.x - at.x, pos.z - at.z) * Mathf.Rad2Deg).onIsland) mineDirty = true;
            SaveChanges();
            return "Summoned new " + ty.name;
        }

        // runs the mob world at 20 ticks a second, at most four ticks a frame
        private void TickMobs(float dt, ENT_Player pl)
        {
            // With nothing to simulate, the clock is reset so no backlog of ticks builds up.
            // Player effects still run every frame.
            if (mobs.Count == 0 && arrows.Count == 0 && puffs.Count == 0 && thrown.Count == 0 && pillars.Count == 0
                && flecks.Count == 0 && hearts.Count == 0 && glitterTicks <= 0)
            {
                mobClock = 0f;
                TickPlayerEffects(dt, pl);
                return;
            }
            // At 60 frames a second, dt*20 is about 0.333, so one tick runs every third frame.
            mobClock += dt * 20f;
            int steps = 0;
            // The post-increment allows at most four ticks per frame.
            while (mobClock >= 1f && steps++ < 4)
            {
                mobClock--;
                // Walks backwards and re-checks the bound, because a tick can remove this mob and
                // others through RemoveMob.
                for (int i = mobs.Count - 1; i >= 0; i--)
                    if (i < mobs.Count) MobTick(mobs[i], pl);
                PushMobs();
                ArrowsTick(pl);
                TridentsTick();
                PuffsTick();
                PillarsTick(pl);
                FlecksTick();
                HeartsTick();
            }
            // Backlog beyond the cap is dropped. For example, a half-second hitch owes 10 ticks, 4
            // run, and the remaining 6 are discarded.
            if (mobClock > 1f) mobClock = 0f;
            TickPlayerEffects(dt, pl);
            // The leftover fraction of a tick blends each pose between last and p.
            float partial = Mathf.Clamp01(mobClock);
            foreach (var m in mobs) PoseMob(m, partial);
            PoseArrows(partial);
            PoseTridents(partial);
            PosePuffs(partial);
            PoseFlecks(partial);
            PoseMobFlames(partial);
        }

        // overlapping mobs push each other apart
        private void PushMobs()
        {
            // Checks every pair once.
            for (int i = 0; i < mobs.Count; i++)
            {
                Mob a = mobs[i];
                if (!a.Alive || a.relic) continue;
                for (int j = i + 1; j < mobs.Count; j++)
                {
                    Mob b = mobs[j];
                    if (!b.Alive || b.relic) continue;
                    float reach = (a.type.width + b.type.width) * 0.5f;
                    float dx = b.p.x - a.p.x;
                    float dz = b.p.z - a.p.z;
                    // Only pairs whose boxes overlap on both horizontal axes and in height push
                    // each other.
                    if (Mathf.Abs(dx) >= reach || Mathf.Abs(dz) >= reach
                        || b.p.y >= a.p.y + a.type.height || a.p.y >= b.p.y + b.type.height) continue;
                    // Uses the larger axis distance, not the straight-line distance.
                    float d = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz));
                    // Mobs that almost coincide get a random direction of length 0.01, so they
                    // still separate.
                    if (d < 0.01f)
                    {
                        float ang = MR() * Mathf.PI * 2f;
                        dx = Mathf.Cos(ang) * 0.01f;
                        dz = Mathf.Sin(ang) * 0.01f;
                        d = 0.01f;
                    }
                    // Dividing by sqrt(d) scales the offset so it grows with distance. For
                    // example, dx=0.25 gives d=0.25, sqrt 0.5, dx=0.5, k=1, and a push of 0.025.
                    d = Mathf.Sqrt(d);
                    dx /= d;
                    dz /= d;
                    float k = Mathf.Min(1f, 1f / d);
                    dx *= k * 0.05f;
                    dz *= k * 0.05f;
                    // Equal and opposite changes keep the pair's total velocity unchanged.
                    a.v.x -= dx;
                    a.v.z -= dz;
                    b.v.x += dx;
                    b.v.z += dz;
                }
            }
        }

        private void MobTick(Mob m, ENT_Player pl)
        {
            // These snapshots feed the interpolated poses. A relic only snapshots and does nothing
            // else.
            m.last = m.p;
            m.lastBodyYaw = m.bodyYaw;
            m.lastHeadYaw = m.headYaw;
            m.lastPitch = m.pitch;
            if (m.relic) return;
            m.oldSwell = m.swell;
            m.age++;
            // A tearing mob runs only its tear step, with no timers, AI or movement.
            if (m.tearing)
            {
                CreakingTearTick(m);
                return;
            }
            if (m.hurtTime > 0) m.hurtTime--;
            if (m.invul > 0) m.invul--;
            if (m.lastHurtByPlayer > 0) m.lastHurtByPlayer--;
            if (m.admireOff > 0) m.admireOff--;
            // Wither damage lands whenever the counter is a multiple of 40. withered=80 hurts at
            // 80 and at 40.
            if (m.withered > 0 && !m.dead)
            {
                if (m.withered % 40 == 0) HurtMob(m, 1f, null, false, m.p, true, null, true);
                m.withered--;
            }
            // a piglin outside the Nether turns into a zombified piglin
            if (m.type.kind == MobKind.Piglin && !m.dead && !NetherHere() && ++m.zombify > 300)
            {
                Zombify(m);
                return;
            }
            if (m.dead)
            {
                // A dead mob falls for 20 ticks with no AI, then bursts into 20 puffs inside its
                // box and is removed.
                if (++m.deathTime >= 20)
                {
                    for (int i = 0; i < 20; i++)
                        Puff(m.p + new Vector3((MR() * 2f - 1f) * m.Half, MR() * m.type.height, (MR() * 2f - 1f) * m.Half),
                            new Vector3(Gauss() * 0.02f, Gauss() * 0.02f, Gauss() * 0.02f), false, null);
                    RemoveMob(m);
                    return;
                }
                MobTravel(m);
                return;
            }
            if (m.ringBorn && m.type.kind == MobKind.EndPillar && m.p.y < -14f) PillarBack(m);
            // Falling below VoidY removes the mob at once, without the death animation.
            if (m.p.y < VoidY)
            {
                m.hp = 0f;
                m.dead = true;
                RemoveMob(m);
                return;
            }
            MobFluidsAndFire(m);
            // Lava or fire damage can kill during MobFluidsAndFire, which ends the tick.
            if (m.dead) return;

            // ambient rises by one each tick and is compared with a draw below 1000, so at
            // ambient=100 the chance is 10%. After a sound it restarts at -80, which means silence
            // for at least 80 ticks.
            if (MR(1000) < m.ambient++)
            {
                m.ambient = -80;
                string[] say = m.anger > 0 && m.type.angry != null ? m.type.angry : m.type.say;
                if (m.type.kind == MobKind.Piglin && (m.huntsPlayer || m.foe != null) && m.type.angry != null)
                    say = m.type.angry;
                // An active creaking makes no idle sound.
                if (m.type.kind != MobKind.Creaking || !m.active) MobSound(m, say, 1f, -1f);
            }

            m.oAttackAnim = m.attackAnim;
            // A swing lasts 6 ticks with attackAnim at 0, 1/6 … 5/6, then resets. oAttackAnim
            // keeps the previous value for blending.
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

            // Movement inputs are cleared before Think so only this tick's decisions drive the
            // move.
            m.zza = m.xxa = 0f;
            m.jumping = false;
            m.wanted = null;
            Think(m, pl);
            if (m.dead) return;
            Navigate(m);
            MoveControl(m);
            if (!m.frozen) LookControl(m);
            if (m.noJump > 0) m.noJump--;
            // In water or lava the mob tries to swim up on 80% of ticks.
            if ((m.inWater || m.inLava) && MR() < 0.8f) m.jumping = true;
            MobTravel(m);

            float moved = new Vector2(m.p.x - m.last.x, m.p.z - m.last.z).magnitude;
            m.oldWalkSpeed = m.walkSpeed;
            // The target speed is moved*4, capped at 1. A creaking uses moved*25 capped at 3, and
            // walkSpeed eases 40% toward the target each tick.
            float target = m.type.kind == MobKind.Creaking ? Mathf.Min(moved * 25f, 3f) : Mathf.Min(moved * 4f, 1f);
            m.walkSpeed += (target - m.walkSpeed) * 0.4f;
            m.walkPos += m.walkSpeed;
            if (m.ground && moved > 0f)
            {
                // One footstep every 1 / 0.6, about 1.67 blocks walked. Block step sounds play
                // only within 16 of the player.
                m.stepDist += moved * 0.6f;
                if (m.stepDist >= 1f)
                {
                    m.stepDist--;
                    if (m.type.step != null)
                    {
                        MobSound(m, m.type.step, m.type.stepVol, 1f);
                    }
                    else
                    {
                        // With no type step sound, the sound comes from the block 0.2 below the
                        // feet.
                        string under = cells.TryGetValue(Vector3Int.FloorToInt(m.p - Vector3.up * 0.2f), out Cell c) ? c.id : null;
                        if (under != null && Vector3.Distance(m.p, pos) < 16f) BlockSoundAt(under, m.p, m.type.stepVol);
                    }
                }
            }
        }

        // standard normal draw
        private static float Gauss()
        {
            float u1 = 1f - UnityEngine.Random.value;
            float u2 = UnityEngine.Random.value;
            // A Box–Muller draw from two uniform values.
            return Mathf.Sqrt(-2f * Mathf.Log(u1)) * Mathf.Sin(2f * Mathf.PI * u2);
        }

        /// <summary>
        /// Sets the water and lava flags, applies lava, fire and burn damage, and handles fire
        /// ticks.
        /// </summary>
        private void MobFluidsAndFire(Mob m)
        {
            m.inWater = m.inLava = false;
            // The 0.001 shrink keeps a box edge lying exactly on a cell border from reaching the
            // next cell. For example, p.x=1.5 with Half=0.5 scans only column 1, not column 2.
            float half = m.Half - 0.001f;
            for (int x = Mathf.FloorToInt(m.p.x - half); x <= Mathf.FloorToInt(m.p.x + half); x++)
            {
                // Scans from the feet cell up to the cell at half height.
                for (int y = Mathf.FloorToInt(m.p.y); y <= Mathf.FloorToInt(m.p.y + m.type.height * 0.5f); y++)
                {
                    for (int z = Mathf.FloorToInt(m.p.z - half); z <= Mathf.FloorToInt(m.p.z + half); z++)
                    {
                        var at = new Vector3Int(x, y, z);
                        if (!fluids.TryGetValue(at, out Fluid fl)) continue;
                        // Fluid in the feet block only counts if its surface rises 0.4 above the
                        // feet. Higher cells count whenever they hold fluid.
                        if (y + FluidHeight(at) < m.p.y + (y == Mathf.FloorToInt(m.p.y) ? 0.4f : 0f)) continue;
                        if (fl.kind == WaterKind) m.inWater = true;
                        else m.inLava = true;
                    }
                }
            }
            bool inFire = false;
            for (int x = Mathf.FloorToInt(m.p.x - half); x <= Mathf.FloorToInt(m.p.x + half) && !inFire; x++)
                for (int z = Mathf.FloorToInt(m.p.z - half); z <= Mathf.FloorToInt(m.p.z + half) && !inFire; z++)
                    inFire = fires.ContainsKey(new Vector3Int(x, Mathf.FloorToInt(m.p.y + 0.05f), z));

            // Fire-immune mobs lose any burn and take no fire damage.
            if (m.type.fireImmune)
            {
                m.fireTicks = m.soulTicks = 0;
                return;
            }
            // Lava keeps at least 300 burn ticks and deals 4 damage every tick. Fire keeps at
            // least 160 burn ticks and deals 1 per tick.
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
            // Water puts the fire out after the contact damage above.
            if (m.inWater) m.fireTicks = 0;
            MobSoulBurn(m);
            if (m.fireTicks > 0)
            {
                // Burning hurts every 20 ticks, but not in lava, which already deals damage every
                // tick.
                if (m.fireTicks % 20 == 0 && !m.inLava) HurtMob(m, 1f, null, false, m.p, false, null, true);
                m.fireTicks--;
            }
        }

        private void MobTravel(Mob m)
        {
            // A jump needs ground contact, the 10-tick cooldown to be over, and no fluid, since
            // swimming uses the separate upward push.
            if (m.jumping && m.ground && m.noJump == 0 && !m.inWater && !m.inLava)
            {
                m.v.y = 0.42f;
                m.noJump = 10;
            }
            // Inputs are scaled by 0.98, and a diagonal longer than 1 is normalized.
            Vector2 input = new Vector2(m.xxa, m.zza) * 0.98f;
            if (input.sqrMagnitude > 1f) input.Normalize();
            float yawRad = m.yaw * Mathf.Deg2Rad;
            var fwd = new Vector3(Mathf.Sin(yawRad), 0f, Mathf.Cos(yawRad));
            // At yaw 0, forward is +z and right is +x.
            var right = new Vector3(fwd.z, 0f, -fwd.x);
            if (m.inWater || m.inLava)
            {
                // In fluids the mob gets weak thrust and heavy drag: 0.8 in water and 0.5 in lava,
                // with slow sinking. Against a wall while jumping it pops up at 0.3, and its fall
                // distance is reset.
                m.v += (fwd * input.y + right * input.x) * 0.02f;
                if (m.jumping) m.v.y += 0.04f;
                MobMove(m, m.v);
                m.v *= m.inWater ? 0.8f : 0.5f;
                m.v.y -= m.inWater ? 0.005f : 0.02f;
                if (m.hcol && m.jumping) m.v.y = 0.3f;
                m.fall = 0f;
                return;
            }
            // Ground friction is 0.6*0.91, about 0.546, against 0.91 in the air. Full speed
            // applies on the ground and only 0.02 in the air.
            float friction = m.ground ? 0.54600006f : 0.91f;
            float accel = m.ground ? m.speed : 0.02f;
            m.v += (fwd * input.y + right * input.x) * accel;
            // a spider against a wall climbs it
            if (m.type.kind == MobKind.Spider && m.hcol && !m.dead)
            {
                // A climbing spider has its horizontal speed and its fall speed capped at 0.15.
                m.v.x = Mathf.Clamp(m.v.x, -0.15f, 0.15f);
                m.v.z = Mathf.Clamp(m.v.z, -0.15f, 0.15f);
                m.v.y = Mathf.Max(m.v.y, -0.15f);
                m.fall = 0f;
            }
            bool wasGround = m.ground;
            MobMove(m, m.v);
            // A spider still against the wall after the move rises at 0.2.
            if (m.type.kind == MobKind.Spider && m.hcol && !m.dead) m.v.y = 0.2f;
            // Gravity of 0.08 comes first, then 2% air drag.
            m.v.y = (m.v.y - 0.08f) * 0.98f;
            m.v.x *= friction;
            m.v.z *= friction;
            if (m.ground)
            {
                // Landing costs the drop above 3, rounded up. A fall of 4.5 deals 2 damage.
                if (!wasGround && m.fall > 3f && !m.dead)
                    HurtMob(m, Mathf.Ceil(m.fall - 3f), null, false, m.p, true, null, false);
                m.fall = 0f;
                return;
            }
            // Fall distance only adds up while the mob is dropping.
            if (m.v.y < 0f) m.fall += m.last.y - m.p.y > 0f ? m.last.y - m.p.y : 0f;
        }
    }
}
