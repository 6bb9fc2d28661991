using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    // =========== MOB LOOT ===========
    // One set of random drops when a mob is killed, like the real game rolling its loot table.
    public partial class DungeonWorld : MonoBehaviour
    {
        private void Loot(Mob m, bool player)
        {
            void Give(string id, int min, int max)
            {
                // Drops in UnusedDrops are skipped before any roll.
                if (UnusedDrops.Contains(id)) return;
                // Random.Range with ints never returns its upper bound, so max + 1 makes max
                // reachable. With -1 to 1 the draw is -1, 0 or 1, and only 1 gives anything: a
                // one-in-three chance of a single item.
                int n = UnityEngine.Random.Range(min, max + 1);
                if (n <= 0) return; // a minus count is the chance of getting nothing
                PopAt(MCItems.Create(id, n), m.p);
            }
            bool Chance(float c) => UnityEngine.Random.value < c;

            switch (m.type.kind)
            {
                case MobKind.Zombie:
                    Give("rotten_flesh", 0, 2);
                    // 2.5% rare iron drop on a player kill
                    if (player && Chance(0.025f)) Give("iron_ingot", 1, 1);
                    break;
                case MobKind.Skeleton:
                    Give("arrow", 0, 2);
                    Give("bone", 0, 2);
                    break;
                case MobKind.Creeper:
                    Give("gunpowder", 0, 2);
                    break;
                case MobKind.Spider:
                    Give("string", 0, 2);
                    if (player) Give("spider_eye", -1, 1);
                    break;
                case MobKind.ZombifiedPiglin:
                    Give("rotten_flesh", 0, 1);
                    Give("gold_nugget", 0, 1);
                    // and a rare chance of an actual gold ingot, like the iron on a zombie
                    if (player && Chance(0.025f)) Give("gold_ingot", 1, 1);
                    break;
                case MobKind.WitherSkeleton:
                    // From -1 to 1 this is a one-in-three chance of one coal.
                    Give("coal", -1, 1);
                    Give("bone", 0, 2);
                    break;
                case MobKind.EndPillar:
                    Give("end_stone", 3, 6);
                    break;
            }
            // a picked up item drops like any other
            if (m.admiring != null) { PopAt(m.admiring, m.p); m.admiring = null; }

            // a weapon the mob carried has a chance to drop
            string weapon = m.held switch
            {
                "golden_sword" => "golden_sword", "stone_sword" => "stone_sword",
                null => null,
                _ when m.held.StartsWith("bow", StringComparison.Ordinal) => "bow",
                _ when m.held.StartsWith("crossbow", StringComparison.Ordinal) => "crossbow",
                _ => null
            };
            // The weapon drops only on a player kill, with an 8.5% chance.
            if (weapon != null && !UnusedDrops.Contains(weapon) && player && Chance(0.085f))
            {
                Item w = MCItems.Create(weapon, 1);
                if (w != null) PopAt(w, m.p);
            }
        }
        private void PopAt(Item it, Vector3 at)
        {
            // A null item from MCItems.Create is ignored.
            if (it == null) return;
            var l = new Loose
            {
                item = it, p = at + Vector3.up * 0.1f,
                v = new Vector3(Rnd(0.1f), 0.2f, Rnd(0.1f)),
                delay = 10, bob = UnityEngine.Random.value * Mathf.PI * 2f
            };
            // last matches p, so the first frame shows no jump.
            l.last = l.p;
            loose.Add(l);
            Show(l);
        }

        // Chuck an item from a point toward a spot on the ground.
        private void Throw(Item it, Vector3 from, Vector3 to)
        {
            if (it == null) return;
            // Aimed one block above the target point, always at a speed of 0.3.
            Vector3 v = (to + Vector3.up - from).normalized * 0.3f;
            var l = new Loose
            {
                item = it, p = from, v = v,
                delay = 10, bob = UnityEngine.Random.value * Mathf.PI * 2f
            };
            l.last = l.p;
            loose.Add(l);
            Show(l);
        }

        // A mob's melee hit on its foe, or on the player when it has none.
        private void DoHurtTarget(Mob m)
        {
            if (m.type.kind == MobKind.Creaking)
            {
                // The creaking also plays its attack animation and starts a 40-tick cooldown.
                m.attackAnimT = 15; m.attackStart = m.age;
                m.attackCool = 40;
                MobSound(m, Snd("creaking_creaking_attack", 4), 1f, -1f);
            }
            // the mob's own attack plus what its held sword adds
            float dmg = m.type.attack + (m.held == "golden_sword" ? 3f
                : m.held == "stone_sword" ? 4f : 0f);
            // hitting another mob
            if (m.foe != null)
            {
                Mob foe = m.foe;
                if (HurtMob(foe, dmg, m, false, m.p)
                    && m.type.kind == MobKind.WitherSkeleton && foe.type.kind != MobKind.WitherSkeleton)
                    foe.withered = 200;
                return;
            }
            // A blocked or failed hit leaves the player's wither untouched.
            if (HurtPlayer(m, dmg, "hnr_slain_" + m.type.id, m.p, null, true)
                && m.type.kind == MobKind.WitherSkeleton) witherLeft = 200;
        }

        // Returns whether the hit landed. Nothing lands while dying, and a shield block takes it instead.
        private bool HurtPlayer(Mob src, float dmg, string type, Vector3 from, Vector3? knockToward,
            bool melee, bool explosion = false)
        {
            ENT_Player p = ENT_Player.playerObject;
            if (p == null || dying) return false;
            // The shield takes the blow. Returning false means no wither, and an arrow bounces off
            // instead.
            if (ShieldBlocks(from)) { ShieldTakes(dmg, src, melee); return false; }
            if (!Hurt(p, dmg, type)) return false; // not hurt: no knockback
            // With no direction given, the knock uses the vector from the player to the source.
            Vector3 dir = knockToward ?? (from - pos);
            KnockPlayer(0.4f, dir);
            return true;
        }

        private void ClearPlayerEffects()
        {
            witherLeft = 0;
            // The HUD mirror is cleared too, so the indicator goes out at once.
            WitherNow = 0; Withered = false;
            effectClock = 0f;
        }

        // Effect indicators, drawn just below the eye indicator.
        private void DrawEffectsHud()
        {
            // The inventory draws over everything, so the indicators hold off while it is open.
            if (Event.current.type != EventType.Repaint || MinerInvUI.AnyOpen) return;
            // The old matrix is restored, so the scale never leaks into other GUI drawing.
            Matrix4x4 was = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(EyeScale, EyeScale, 1f));
            Rect eye = EyeRect();
            MCEffects.DrawHud(eye.xMax, eye.yMax + 2f);
            GUI.matrix = was;
        }

        // Wither: one point of damage every 40 ticks while it lasts, counted on the game clock.
        private void TickPlayerEffects(float dt, ENT_Player pl)
        {
            // the HUD indicator mirrors the wither count
            Withered = witherLeft > 0 && !dying; WitherNow = dying ? 0 : witherLeft;
            // Resetting the clock here keeps a leftover fraction from carrying into the next
            // wither.
            if (witherLeft <= 0) { effectClock = 0f; return; }
            // The clock is scaled by 20, so each whole unit of effectClock is one tick.
            effectClock += dt * 20f;
            // The loop catches up every whole tick that a long frame covers. Damage lands when the
            // count is a multiple of 40, checked before the decrement, so a fresh count of 200
            // hurts at once and then at 160, 120, 80 and 40: five points in all.
            while (effectClock >= 1f && witherLeft > 0)
            {
                effectClock -= 1f;
                if (witherLeft % 40 == 0) Hurt(pl, 1f, WitherDeath);
                witherLeft--;
            }
        }

        // ----- FIND WHAT YOU'RE AIMING AT -----
        // The closest living mob whose box (padded by 0.1) the ray crosses, nearer than `before`.
        private Mob PickMob(Vector3 o, Vector3 d, float before)
        {
            // Starting bestT at `before` lets only mobs nearer than it win.
            Mob best = null; float bestT = before;
            foreach (var m in mobs)
            {
                if (!m.Alive) continue;
                Vector3 Min = m.p - new Vector3(m.Half + 0.1f, 0, m.Half + 0.1f);
                Vector3 Max = m.p + new Vector3(m.Half + 0.1f, m.type.height + 0.1f, m.Half + 0.1f);
                if (RayAabb(o, d, Min, Max, out float t) && t < bestT) { bestT = t; best = m; }
            }
            return best;
        }

        // Slab test: entry distance on a hit, false on a miss. A near-zero direction component only
        // checks that the origin lies within that slab.
        private static bool RayAabb(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t)
        {
            // t0 starts at 0, so an origin inside the box reports 0. t1 is unbounded, so the ray
            // has no far limit.
            float t0 = 0f, t1 = float.MaxValue;
            t = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                // A near-parallel axis is handled apart to avoid dividing by almost zero.
                if (Mathf.Abs(d[axis]) < 1e-8f)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis]) return false;
                    continue;
                }
                float inv = 1f / d[axis];
                float ta = (min[axis] - o[axis]) * inv, tb = (max[axis] - o[axis]) * inv;
                // A negative direction reverses entry and exit, and the swap restores their order.
                if (ta > tb) { float sw = tb; tb = ta; ta = sw; }
                t0 = Mathf.Max(t0, ta); t1 = Mathf.Min(t1, tb);
                if (t0 > t1) return false;
            }
            t = t0; return true;
        }

        // Whether the mob's box is within reach of the eye and can be seen from it.
        private bool InPlayerReach(Mob m, float reach = 3f)
        {
            Vector3 eye = Eye;
            Vector3 lo = m.p - new Vector3(m.Half, 0, m.Half);
            Vector3 hi = m.p + new Vector3(m.Half, m.type.height, m.Half);
            // the spot on the box nearest the eye, not its center
            Vector3 near = new Vector3(Mathf.Clamp(eye.x, lo.x, hi.x),
                                       Mathf.Clamp(eye.y, lo.y, hi.y),
                                       Mathf.Clamp(eye.z, lo.z, hi.z));
            // Squared distances avoid a square root. The default reach of 3 compares against 9.
            return (near - eye).sqrMagnitude <= reach * reach && SeenFromEye(m, near);
        }
        // Only the clear line of sight test.
        private bool SeenFromEye(Mob m, Vector3? nearest = null)
        {
            Vector3 eye = Eye;
            Vector3 at = m.p + Vector3.up * (m.type.height * 0.5f);
            Vector3Int skip = new Vector3Int(int.MinValue, 0, 0);
            // The nearest spot is moved 0.05 toward the mob's middle, so the end point is not
            // exactly on the box's surface.
            if (nearest.HasValue && Clear(eye, Vector3.MoveTowards(nearest.Value, at, 0.05f), skip)) return true;
            return Clear(eye, at, skip) || Clear(eye, m.Eye, skip);
        }
        private Vector3 LookFlat()
        {
            // the live mouse yaw when there is one, else the aim yaw
            float y = (hasMouseNow ? mouseYawNow : aimYaw) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(y), 0, Mathf.Cos(y));
        }

        private static bool IsSword(Item it)
        {
            // Items with no sword tier still count when their id ends in "_sword".
            return MinerPickaxe.TierOf(it)?.kind == MinerPickaxe.Kind.Sword
                || (MCItems.IdOf(it) ?? "").EndsWith("_sword", StringComparison.Ordinal);
        }

        // The held item's melee damage; bare hands (or an item with none) deal the fist damage.
        private float WeaponDamage(Item it)
        {
            if (it == null)
                return EndPillarFists.DungeonFist(ENT_Player.playerObject) ? EndPillarFists.FistDamage : 1f;
            MinerPickaxe.Tier tier = MinerPickaxe.TierOf(it);
            // Discs never take the tier's damage. They fall through to the item data or the fist.
            if (tier != null && tier.mcDamage > 0f && tier.kind != MinerPickaxe.Kind.Disc)
                return tier.mcDamage * Enchants.DamageFactor(it);
            MCItemDef def = MCData.Def(MCItems.IdOf(it));
            if (def != null && def.IsTool && def.damage > 0f) return def.damage;
            return EndPillarFists.DungeonFist(ENT_Player.playerObject) ? EndPillarFists.FistDamage : 1f;
        }

        // The player's melee attack: damage scaled by the charge, with sprint knockback, critical
        // hits while falling, and a sword sweep over mobs next to the target.
        private void AttackMob(Mob target)
        {
            ENT_Player pl = ENT_Player.playerObject;
            Item item = Top(MinerInv.Selected);
            float charge = Strength();
            float dmg = WeaponDamage(item) * MCEffects.MeleeScale(pl, item);
            // A weak swing keeps only the 0.2 share. The rest grows with the square of the
            // charge.
            dmg *= 0.2f + charge * charge * 0.8f;
            bool strong = charge > 0.9f;
            bool knockHit = sprinting && strong;
            // A crit needs a strong swing while falling, off the ground, out of water and not
            // sprinting.
            bool crit = strong && !grounded && vel.y < 0f && !InWater && !sprinting;
            if (crit) dmg *= 1.5f;
            Vector3 look = LookFlat();
            // A sweep only happens on a strong, grounded swing that is neither a crit nor a sprint
            // knock, with a sword and almost no horizontal speed.
            bool sweep = strong && !crit && !knockHit && grounded
                && new Vector2(vel.x, vel.z).magnitude * 0.6f / 20f < 0.1f && IsSword(item);
            bool hit = HurtMob(target, dmg, null, true, pos);
            Vector3 at = target.p + Vector3.up * target.type.height * 0.5f;
            // A missed hit gives no knockback, sweep, sound, tiredness or wear.
            if (!hit) return;
            if (knockHit)
            {
                Knock(target, 0.5f, -look);
                vel.x *= 0.6f;
                vel.z *= 0.6f;
                sprinting = false;
                SoundOf("attack_knockback", 4, at, 1f, 1f);
            }
            if (sweep)
            {
                SoundOf("attack_sweep", 7, at, 1f, 1f);
                // A copy is walked, so changes to mobs made by the hits cannot disturb the loop.
                foreach (var o in mobs.ToArray())
                {
                    if (o == target || !o.Alive) continue;
                    // Neighbours count when they are within the target's box, grown by 1 sideways
                    // and by 0.25 up and down.
                    if (Mathf.Abs(o.p.x - target.p.x) >= target.Half + o.Half + 1f
                        || Mathf.Abs(o.p.z - target.p.z) >= target.Half + o.Half + 1f
                        || o.p.y >= target.p.y + target.type.height + 0.25f
                        || o.p.y + o.type.height <= target.p.y - 0.25f) continue;
                    // A neighbour must also be within 3 blocks (9 squared) of the player and in
                    // sight. It only takes the knock if the hit landed.
                    if ((o.p - pos).sqrMagnitude < 9f && SeenFromEye(o)
                        && HurtMob(o, 1f * charge, null, true, pos))
                        Knock(o, 0.4f, -look);
                }
            }
            if (crit)
            {
                SoundOf("attack_crit", 3, at, 1f, 1f);
                CritBurst(target);
            }
            else if (!sweep) SoundOf(strong ? "attack_strong" : "attack_weak", strong ? 6 : 4, at, 1f, 1f);
            Tire(0.1f);
            // swords and spears wear one use per hit, other tools two
            if (!MinerDisc.Is(item))
                WearWeapon(item, IsSword(item) || MinerPickaxe.TierOf(item)?.kind == MinerPickaxe.Kind.Spear ? 1 : 2);
        }

        // ----- WEAPON WEAR -----
        // Wear is charged against the item's real durability, falling back on the material's.
        private void WearWeapon(Item tool, int cost)
        {
            MinerPickaxe.Tier tier = MinerPickaxe.TierOf(tool);
            if (tier == null || tier.unbreakable) return;
            int durability = MCData.Def(tier.mcId)?.durability ?? 0;
            if (durability <= 0)
                durability = tier.material switch
                {
                    "wooden" => 59, "stone" => 131, "copper" => 190, "iron" => 250,
                    "emerald" => 700, "golden" => 32, "diamond" => 1561, "netherite" => 2031,
                    _ => 250
                };
            // The wear is given in the tier's own use count. With maxUses 1000 and iron's 250, a
            // cost of 1 takes 4 uses and a cost of 2 takes 8.
            MinerPickaxe.Wear(tool, Vector3.zero, cost * tier.maxUses / durability);
            // the tool is gone from the hand: it broke
            if (Top(MinerInv.Selected) != tool) PlayLoose(toolBreak, 0.8f, 0.8f + UnityEngine.Random.value * 0.4f);
            MinerInv.Sync();
        }

        // Living mobs along the flat facing from 2 blocks out to `far`, cut short by the first wall.
        // A wall nearer than 2 blocks stops the spear outright.
        private List<Mob> AlongSpear(Vector3 look, float far)
        {
            var hits = new List<Mob>();
            Vector3 eye = Eye;
            float end = far;
            for (float f = 0.1f; f <= far; f += 0.1f)
            {
                if (Collides(eye + look * f))
                {
                    // A wall closer than 2 blocks gives an empty list, so no mob can be struck.
                    if (f < 2f) return hits;
                    end = f;
                    break;
                }
            }
            // The test is flat, on x and z only. Height is checked separately against the player's
            // own span.
            Vector2 from = new Vector2(eye.x, eye.z) + new Vector2(look.x, look.z) * 2f;
            Vector2 to = new Vector2(eye.x, eye.z) + new Vector2(look.x, look.z) * end;
            foreach (var m in mobs)
            {
                if (!m.Alive || m.p.y > pos.y + Height || m.p.y + m.type.height < pos.y) continue;
                float r = m.Half + 0.125f;
                if (SegmentRect(from, to, new Vector2(m.p.x - r, m.p.z - r), new Vector2(m.p.x + r, m.p.z + r)))
                    hits.Add(m);
            }
            return hits;
        }

        // Whether the segment a-b crosses the rectangle.
        private static bool SegmentRect(Vector2 a, Vector2 b, Vector2 min, Vector2 max)
        {
            Vector2 d = b - a;
            // Limiting t to 0..1 keeps the test to the segment itself, not the whole line.
            float t0 = 0f, t1 = 1f;
            for (int axis = 0; axis < 2; axis++)
            {
                if (Mathf.Abs(d[axis]) < 1e-8f)
                {
                    if (a[axis] < min[axis] || a[axis] > max[axis]) return false;
                    continue;
                }
                float ta = (min[axis] - a[axis]) / d[axis], tb = (max[axis] - a[axis]) / d[axis];
                if (ta > tb) { float sw = tb; tb = ta; ta = sw; }
                t0 = Mathf.Max(t0, ta); t1 = Mathf.Min(t1, tb);
                if (t0 > t1) return false;
            }
            return true;
        }

        private bool Collides(Vector3 p)
        {
            Vector3Int c = Vector3Int.FloorToInt(p);
            // A missing cell counts as empty. The point is tested in cell-local coordinates
            // against each collision box.
            if (!cells.TryGetValue(c, out var cell)) return false;
            Vector3 l = p - c;
            foreach (Aabb h in CollisionOf(cell))
                if (l.x >= h.min.x && l.x <= h.max.x && l.y >= h.min.y && l.y <= h.max.y && l.z >= h.min.z && l.z <= h.max.z) return true;
            return false;
        }

        // A jab: every mob along the spear's reach is hurt and knocked back.
        private void JabHits()
        {
            Vector3 look = LookFlat();
            float far = Reach;
            Item item = Top(MinerInv.Selected);
            float dmg = mainSpear.damage * MCEffects.MeleeScale(ENT_Player.playerObject, item);
            bool struck = false;
            // Every mob on the line is struck, and the spear wears only once per jab.
            foreach (var m in AlongSpear(look, far))
            {
                HurtMob(m, dmg, null, true, pos);
                Knock(m, 0.4f, -look);
                struck = true;
            }
            // Without a mob struck there is no wear and no tiredness.
            if (struck)
            {
                WearWeapon(item, 1);
                Tire(0.1f);
            }
        }

        // A charging spear: once per whole tick past the delay, mobs along it take damage from the
        // closing speed and/or knockback while within those windows, each mob at most once per cooldown.
        private void ChargeHits(MCSpears.Stats s)
        {
            // chargeTicks is fractional, so work happens only when its whole part changes.
            // chargeTick counts the ticks handled and is the clock for the per-mob cooldown.
            int count = Mathf.FloorToInt(chargeTicks);
            if (count == chargeSeen) return;
            chargeSeen = count;
            chargeTick++;
            // t counts the ticks past the delay, and nothing lands before it.
            int t = count - s.delayTicks;
            if (t < 0) return;
            Vector3 look = LookFlat();
            float speed = Vector3.Dot(vel, look);
            bool any = false;
            foreach (var m in AlongSpear(look, Reach))
            {
                // A mob struck within the last 10 handled ticks is skipped.
                if (chargeHits.TryGetValue(m, out int mine) && chargeTick - mine < 10) continue;
                // closing speed: the player's run along the facing less the mob's own
                float closing = Mathf.Max(0f, speed - Vector3.Dot(m.v * 20f, look));
                // The damage window uses the closing speed, while knockback uses the player's own
                // speed along the facing.
                bool dmgOk = t <= s.damageTicks && closing >= s.damageSpeed;
                bool knock = t <= s.knockbackTicks && speed >= s.knockbackSpeed;
                if (!dmgOk && !knock) continue;
                chargeHits[m] = chargeTick;
                // Damage is 1 plus the floor of closing speed times multiplier. A closing speed of
                // 0.5 with multiplier 6 gives 1 + 3 = 4, before the melee scale.
                if (dmgOk) HurtMob(m, (1f + Mathf.Floor(closing * s.multiplier)) * MCEffects.MeleeScale(ENT_Player.playerObject, Top(MinerInv.Selected)), null, true, pos);
                if (knock) Knock(m, 0.4f, -look);
                any = true;
            }
            if (any)
            {
                var snd = s.wood ? spearWoodAttack : spearAttack;
                if (snd.Count > 0) PlayLoose(snd[UnityEngine.Random.Range(0, snd.Count)], 0.8f, 1.2f);
                WearWeapon(chargeItem, 1); // the whole strike wears the spear once, not each mob it meets
            }
        }

        // ----- ARROWS -----
        // A mob's arrow, fired from just below its eye toward its target.
        private void ShootArrow(Mob m, float power, float speed, bool skeleton = false)
        {
            Vector3 from = new Vector3(m.p.x,
                m.Eye.y - 0.1f, // just below the mob's eye
                m.p.z);
            // aim at a third of the target's height, lifted by the horizontal distance
            Vector3 aim = TargetPos(m);
            float th = TargetHeight(m);
            // The aim point is a third of the way up the target, not its feet.
            float dx = aim.x - from.x, dy = aim.y + th / 3f - from.y, dz = aim.z - from.z;
            float horiz = Mathf.Sqrt(dx * dx + dz * dz);
            // Lifting by the horizontal distance times 0.2 arcs the shot to reach far
            // targets.
            Vector3 v = new Vector3(dx, dy + horiz * 0.2f, dz).normalized;
            // a small triangular spread on each axis
            v += new Vector3(Tri(0.103365f), Tri(0.103365f), Tri(0.103365f));
            Arrow ar = new Arrow { p = from, last = from, v = v * speed, owner = m };
            // skeleton arrows scale with the draw power, plus a small random spread
            ar.damage = skeleton ? power * 2f + 0.22f + 0.57425f * (UnityEngine.Random.value - UnityEngine.Random.value) : 2f;
            arrows.Add(ar);
            ar.t = BuildArrow();
            if (skeleton) MobSoundClip(m, "bow", 1f, 1f / (UnityEngine.Random.value * 0.4f + 0.8f));
        }
        private static float Tri(float dev) => dev * (UnityEngine.Random.value - UnityEngine.Random.value); // a triangular draw in [-dev, dev]

        private void RemoveArrow(Arrow a)
        {
            if (a.t != null) Object.Destroy(a.t.gameObject);
            arrows.Remove(a);
        }
        // The arrow mesh is built once from the arrow texture: two crossed shaft planes and a square
        // tail plane, one quad per opaque texel, both faces.
        private Transform BuildArrow()
        {
            Texture2D tex = MobTex("arrow");
            // The mesh is built only the first time a texture is found and is shared by every
            // arrow. The material is still set for each arrow.
            if (arrowMesh == null && tex != null)
            {
                Texture2D src = Readable(tex);
                Color32[] px = src.GetPixels32();
                int tw = src.width, th = src.height;
                var s = new Sheet();
                void Plane(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Rect uv)
                {
                    var q = new QuadCorners { a = a, b = b, d = d, c = c };
                    Vector3 n = Vector3.Cross(q.b - q.a, q.d - q.a).normalized;
                    int w = Mathf.RoundToInt(uv.width * tw), h = Mathf.RoundToInt(uv.height * th);
                    int x0 = Mathf.RoundToInt(uv.xMin * tw), y0 = Mathf.RoundToInt(uv.yMax * th);
                    for (int py = 0; py < h; py++)
                    for (int ux = 0; ux < w; ux++)
                    {
                        // Texture rows run from the bottom, so the row index starts just under the
                        // rect's top edge and walks downward as py grows.
                        int i = (y0 - 1 - py) * tw + x0 + ux;
                        if (i < 0 || i >= px.Length || px[i].a < 128) continue;
                        float u0 = (float)ux / w, u1 = (float)(ux + 1) / w, v0 = (float)py / h, v1 = (float)(py + 1) / h;
                        // The UV sits at the texel's center, so the whole quad samples that one
                        // texel.
                        Vector2 t = new Vector2((x0 + ux + 0.5f) / tw, (y0 - py - 0.5f) / th);
                        foreach (bool back in new[] { false, true })
                        {
                            int bi = s.v.Count;
                            s.v.Add(QuadPoint(u0, v0, ref q)); s.v.Add(QuadPoint(u1, v0, ref q)); s.v.Add(QuadPoint(u1, v1, ref q)); s.v.Add(QuadPoint(u0, v1, ref q));
                            for (int k = 0; k < 4; k++) { s.uv.Add(t); s.n.Add(back ? -n : n); }
                            // The back face reverses the winding so it faces the other way and
                            // matches the flipped normal.
                            s.t.AddRange(back ? new[] { bi, bi + 2, bi + 1, bi, bi + 3, bi + 2 } : new[] { bi, bi + 1, bi + 2, bi, bi + 2, bi + 3 });
                        }
                    }
                }
                // two shaft planes crossed 90 degrees apart
                float half = 0.1125f;
                Vector3 ax1 = new Vector3(1f, 1f, 0).normalized, ax2 = new Vector3(-1f, 1f, 0).normalized;
                Rect shaftUv = new Rect(0f, 0.84375f, 0.5f, 0.15625f);
                float tailEnd = -0.67499995f, headEnd = 0.225f;
                foreach (Vector3 ax in new[] { ax1, ax2 })
                    Plane(new Vector3(0, 0, tailEnd) + ax * half, new Vector3(0, 0, headEnd) + ax * half, new Vector3(0, 0, headEnd) - ax * half, new Vector3(0, 0, tailEnd) - ax * half, shaftUv);
                // the square tail plane across the shaft
                float tailZ = -0.61875f, tailHalf = 0.1125f;
                Vector3 l = ax1 * tailHalf, m = ax2 * tailHalf;
                Plane(new Vector3(0, 0, tailZ) - l - m, new Vector3(0, 0, tailZ) + l - m, new Vector3(0, 0, tailZ) + l + m, new Vector3(0, 0, tailZ) - l + m, new Rect(0f, 0.6875f, 0.15625f, 0.15625f));
                arrowMesh = new Mesh { name = "hnr_arrow" };
                arrowMesh.SetVertices(s.v); arrowMesh.SetNormals(s.n); arrowMesh.SetUVs(0, s.uv);
                arrowMesh.SetTriangles(s.t, 0); arrowMesh.RecalculateBounds();
            }
            var go2 = new GameObject("Arrow") { layer = layer };
            go2.transform.SetParent(stage, false);
            go2.AddComponent<MeshFilter>().sharedMesh = arrowMesh;
            var rend = go2.AddComponent<MeshRenderer>();
            rend.sharedMaterial = tex != null ? Mat(tex) : null;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // arrows cast no shadow
            return go2.transform;
        }
        private void ArrowsTick(ENT_Player pl)
        {
            // The loop walks backward because RemoveArrow takes arrows out of the list during it.
            for (int i = arrows.Count - 1; i >= 0; i--)
            {
                Arrow a = arrows[i];
                a.last = a.p; // location from the tick before
                a.age++;
                if (a.shake > 0) a.shake--;

                // A stuck arrow stays until its block is gone (then it drops loose) or 1200 ticks pass.
                if (a.inGround)
                {
                    // When the block is gone, the arrow falls loose with a small random push. Its
                    // life count carries on.
                    if (!cells.ContainsKey(a.inCell)) { a.inGround = false; a.v = new Vector3(UnityEngine.Random.value * 0.2f, UnityEngine.Random.value * 0.2f, UnityEngine.Random.value * 0.2f); }
                    else if (++a.life >= 1200) { RemoveArrow(a); continue; }
                }
                else if (a.p.y < VoidY) { RemoveArrow(a); continue; }
                else
                {
                    bool inWater = fluids.TryGetValue(Vector3Int.FloorToInt(a.p), out var arrf) && arrf.kind == WaterKind;
                    if (inWater) a.v *= 0.6f;
                    Vector3 dv = a.v;
                    float mv = dv.magnitude; float step = float.MaxValue;
                    // Walks the move in 0.05 steps. step becomes the fraction of this tick's move
                    // before the first solid spot, and stays at MaxValue when the path is clear.
                    if (mv > 1e-6f) for (float s = 0f; s <= mv; s += 0.05f) if (Collides(a.p + dv / mv * s)) { step = s / mv; break; }
                    // hit boxes grow with the arrow's age, up to 0.3
                    float pad = Mathf.Clamp((a.age - 2) / 20f, 0f, 0.3f);
                    Mob bestM = null; bool bestOnPlayer = false;
                    // Capping at 1 keeps hits within this tick's move, and hits beyond the wall
                    // are not counted.
                    float bestT = Mathf.Min(1f, step);  // only hits before the wall count
                    if (a.owner != null && !a.left)
                    {
                        Mob o = a.owner;
                        // The arrow ignores its owner until it first leaves the owner's box grown
                        // by 1 on every side. After that it can hit the owner too.
                        if (Mathf.Abs(a.p.x - o.p.x) >= o.Half + 1f || Mathf.Abs(a.p.z - o.p.z) >= o.Half + 1f || a.p.y <= o.p.y - 1f || a.p.y >= o.p.y + o.type.height + 1f) a.left = true;
                    }
                    // An arrow already bounced off the shield can no longer hit the player.
                    if (!dying && !a.deflected && SegmentHits(a.p, dv, pos - new Vector3(Half + pad, pad, Half + pad), pos + new Vector3(Half + pad, Height + pad, Half + pad), out float pt) && pt <= bestT)
                    { bestT = pt; bestOnPlayer = true; }
                    foreach (var m in mobs)
                        if (m.Alive && (m != a.owner || a.left)
                            && SegmentHits(a.p, dv, m.p - new Vector3(m.Half + pad, pad, m.Half + pad), m.p + new Vector3(m.Half + pad, m.type.height + pad, m.Half + pad), out float mt) && mt <= bestT)
                        { bestT = mt; bestM = m; bestOnPlayer = false; }
                    if (bestOnPlayer || bestM != null)
                    {
                        a.p += dv * bestT;
                        // damage scales with the arrow's speed
                        int hurt = Mathf.CeilToInt(mv * a.damage);
                        bool hit = bestOnPlayer ? HurtPlayer(a.owner, hurt, "hnr_shot_" + (a.owner?.type.id ?? "skeleton"), a.p, -a.v, false)
                                                : HurtMob(bestM, hurt, a.owner, false, a.p, false, -a.v);
                        if (hit)
                        {
                            SoundOf("bowhit", 4, a.p, 1f, 1.2f / (UnityEngine.Random.value * 0.2f + 0.9f));
                            RemoveArrow(a); continue;
                        }
                        // a blocked arrow bounces back at a fifth of its speed
                        if (bestOnPlayer) a.deflected = true;
                        // Reversed at a fifth of its speed. It is removed once it is nearly still,
                        // so a spent arrow does not hang in the air.
                        a.v *= -0.2f;
                        if (a.v.sqrMagnitude < 1e-7f) { RemoveArrow(a); continue; }
                    }
                    else if (step <= 1f)
                    {
                        // stop just short of the wall and stick in the block ahead
                        a.p += dv * step - a.v.normalized * 0.05f;
                        a.inCell = Vector3Int.FloorToInt(a.p + a.v.normalized * 0.1f);
                        a.inGround = true; a.shake = 7; SoundOf("bowhit", 4, a.p, 1f, 1.2f / (UnityEngine.Random.value * 0.2f + 0.9f)); continue;
                    }
                    else a.p += dv;

                    // drag out of water, then gravity
                    if (!inWater) a.v *= 0.99f;
                    a.v.y -= 0.05f;
                }
            }
        }
    }
}
