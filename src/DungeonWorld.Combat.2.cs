/*
 * Runs combat for the dungeon world. Damage reaches the player through a shield check, and wither
 * ticks away on a fixed clock. Melee swings scale with the charge meter and can crit, knock back
 * on a sprint, or sweep with a sword. Spear jabs and charges hit every mob along a flat line.
 * Skeleton arrows are built, flown, hit, stuck and posed. Hit tests share the slab routines
 * RayAabb, SegmentRect and SegmentHits and the point test Collides over `cells`. The `arrows` list
 * is filled by ShootArrow, stepped and emptied by ArrowsTick and drawn between ticks by
 * PoseArrows, while the charge fields carry state from one ChargeHits call to the next.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        // `from` is where the blow came from, for the shield test
        bool HurtPlayer(Mob src, float dmg, string type, Vector3 from, Vector3? knockToward, bool melee,
                        bool explosion = false)
        {
            // Returns true only when damage actually landed. A shield block passes the damage to
            // ShieldTakes and returns false, so arrow code treats the shot as not stuck and
            // bounces it.
            var pl = ENT_Player.playerObject;
            if (pl == null || dying) return false;
            if (ShieldBlocks(from)) { ShieldTakes(dmg, src, melee); return false; }
            if (!Hurt(pl, dmg, type)) return false;
            // Knockback goes along `knockToward` when given (arrows pass their reversed velocity),
            // otherwise along the vector from the player position to `from`.
            KnockPlayer(.4f, knockToward ?? from - pos);
            return true;
        }

        /// <summary>
        /// Zeroes the wither countdown and the shared tick clock so no leftover fraction of a tick
        /// carries into a later effect.
        /// </summary>
        void ClearPlayerEffects()
        {
            witherLeft = 0;  WitherNow = 0; Withered = false;
            effectClock = 0;
        }

        // the status effect row under the eyes
        void DrawEffectsHud()
        {
            // IMGUI calls this several times per frame, and drawing only on Repaint avoids layout
            // passes. The row is hidden while any inventory UI is open.
            if (Event.current.type != EventType.Repaint || MinerInvUI.AnyOpen) return;
            var saved = GUI.matrix;
            // EyeRect is in unscaled units, so the scale goes on the GUI matrix and the saved
            // matrix is put back so later GUI code is not scaled.
            GUI.matrix = Matrix4x4.Scale(new Vector3(EyeScale, EyeScale, 1));
            var r = EyeRect();
            MCEffects.DrawHud(r.xMax, r.yMax + 2);
            GUI.matrix = saved;
        }

        void TickPlayerEffects(float dt, ENT_Player pl)
        {
            // While dying the HUD shows no wither, though the countdown itself keeps running
            // below.
            Withered = witherLeft > 0 && !dying;
            WitherNow = dying ? 0 : witherLeft;
            // With no wither left the clock is cleared so a stale fraction does not shorten the
            // first tick of the next effect.
            if (witherLeft <= 0) { effectClock = 0; return; }
            // The clock gains DeathTicks per second, and the loop spends whole ticks and keeps the
            // remainder: if dt * DeathTicks is 2.5, two ticks run and 0.5 carries over.
            effectClock += dt * DeathTicks;
            while (effectClock >= 1 && witherLeft > 0)
            {
                effectClock--;
                // One point of damage when the count is a multiple of 40 before it drops. Starting
                // from 80, hits come at 80 and 40, then the count ends at 0 with no further hit.
                if (witherLeft % 40 == 0) Hurt(pl, 1, WitherDeath);
                witherLeft--;
            }
        }

        /// <summary>
        /// Nearest living mob hit by the ray, using a hull widened by WinCrumbleEach on the sides
        /// and top but not below. A mob counts only if it is entered before `before` (in multiples
        /// of d), so a closer block hit wins. Returns null if none qualifies.
        /// </summary>
        Mob PickMob(Vector3 o, Vector3 d, float before)
        {
            Mob m = null;
            float best = before;
            foreach (var e in mobs)
                if (e.Alive &&
                    RayAabb(o, d, e.p - new Vector3(e.Half + WinCrumbleEach, 0, e.Half + WinCrumbleEach),
                            e.p + new Vector3(e.Half + WinCrumbleEach, e.type.height + WinCrumbleEach,
                                              e.Half + WinCrumbleEach), out var t) && t < best) { best = t; m = e; }
            return m;
        }

        /// <summary>
        /// Slab test: each axis clips the [near, far] interval and an empty interval means a miss.
        /// `near` starts at 0, so boxes behind the origin miss and an origin inside gives t = 0.
        /// Example: o=(0,0,0), d=(1,0,0), box x 2..3 and y,z -1..1 gives t = 2.
        /// </summary>
        static bool RayAabb(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t)
        {
            float near = 0, far = float.MaxValue; t = 0;
            for (int a = 0; a < 3; a++)
            {
                // A ray parallel to this axis can only hit if its origin already lies between the
                // slab's faces.
                if (Mathf.Abs(d[a]) < 1e-08f) { if (o[a] < min[a] || o[a] > max[a]) return false; continue; }
                float inv = 1 / d[a], t1 = (min[a] - o[a]) * inv, t2 = (max[a] - o[a]) * inv;
                // Orders the pair so t1 is the entry and t2 the exit whatever the sign of d.
                if (t1 > t2) { float swap = t2; t2 = t1; t1 = swap; }
                near = Mathf.Max(near, t1); far = Mathf.Min(far, t2);
                if (near > far) return false;
            }
            t = near; return true;
        }

        // player swings reach 3 blocks from the eye to the nearest point of the mob
        bool InPlayerReach(Mob m, float reach = 3)
        {
            // The nearest hull point is found by clamping the eye into the box per axis. Squared
            // lengths avoid a square root: an eye 2.5 blocks from the nearest face passes the
            // default 3.
            var eye = Eye;
            var mn = m.p - new Vector3(m.Half, 0, m.Half); var mx = m.p + new Vector3(m.Half, m.type.height, m.Half);
            var nearest = new Vector3(Mathf.Clamp(eye.x, mn.x, mx.x), Mathf.Clamp(eye.y, mn.y, mx.y), Mathf.Clamp(eye.z, mn.z, mx.z));
            return (nearest - eye).sqrMagnitude <= reach * reach && SeenFromEye(m, nearest);
        }

        // a swing needs a clear line from the eye to the nearest point, the torso
        // or the mob's eyes, so it cannot hit over a wall
        bool SeenFromEye(Mob m, Vector3? nearest = null)
        {
            var from = Eye;
            var torso = m.p + Vector3.up * (m.type.height * .5f);
            var none = new Vector3Int(int.MinValue, 0, 0);
            // The nearest point sits on the hull surface, so it is pulled WinCrumbleEach/2 toward
            // the torso to end the sight line just inside the mob.
            if (nearest != null && Clear(from, Vector3.MoveTowards((Vector3)nearest, torso, WinCrumbleEach * .5f), none))
                return true;
            // Falls back to the torso, then the mob's eye, so a mob partly behind a wall can still
            // be hit if either is visible.
            return Clear(from, torso, none) || Clear(from, m.Eye, none);
        }

        Vector3 LookFlat()
        {
            // Uses the live mouse yaw when there is one. Sin/cos in degrees gives a horizontal
            // unit vector: yaw 0 points along +z and 90 along +x.
            float rad = (hasMouseNow ? mouseYawNow : aimYaw) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(rad), 0, Mathf.Cos(rad));
        }

        /// <summary>
        /// True for a sword tier or any item id ending in "_sword"; a null id is treated as empty
        /// text.
        /// </summary>
        static bool IsSword(Item it) =>
            MinerPickaxe.TierOf(it)?.kind == MinerPickaxe.Kind.Sword ||
            (MCItems.IdOf(it) ?? "").EndsWith("_sword", StringComparison.Ordinal);

        float WeaponDamage(Item it)
        {
            // An empty hand deals the fist damage when EndPillarFists.DungeonFist allows it,
            // otherwise 1.
            if (it == null) return EndPillarFists.DungeonFist(ENT_Player.playerObject) ? EndPillarFists.FistDamage : 1;
            var tier = MinerPickaxe.TierOf(it);
            // Only tier damage is scaled by enchantments; damage taken from MCData below is used
            // as is.
            if (tier != null && tier.mcDamage > 0) return tier.mcDamage * Enchants.DamageFactor(it);
            var id = MCItems.IdOf(it);
            var md = MCData.Def(id);
            if (md != null && md.IsTool && md.damage > 0) return md.damage;
            return EndPillarFists.DungeonFist(ENT_Player.playerObject) ? EndPillarFists.FistDamage : 1;
        }

        void AttackMob(Mob target)
        {
            var pl = ENT_Player.playerObject;
            var it = Top(MinerInv.Selected);
            // Damage is scaled by .2 + .8 * power²: full power keeps all of it, power .5 keeps .4,
            // and zero power keeps .2.
            float power = Strength();

            float dmg = WeaponDamage(it) * MCEffects.MeleeScale(pl, it);
            dmg *= .2f + power * power * .8f;

            // Anything above .9 counts as a full swing for sprint knockback, crits and sweeps.
            bool full = power > .9f;
            bool sprint = sprinting && full;
            // crit needs the full meter, falling, airborne, not swimming and
            // never sprinting
            bool crit = full && !grounded && vel.y < 0 && !InWater && !sprinting;
            if (crit) dmg *= 1.5f;
            var look = LookFlat();
            // the sweep: a full-charge sword that is not sprinting or a crit, on
            // the ground and moving slowly enough
            bool speedOkay = new Vector2(vel.x, vel.z).magnitude * .6f / DeathTicks < WinCrumbleEach;
            bool sweep = full && !crit && !sprint && grounded && speedOkay && IsSword(it);

            // If HurtMob reports no hit, there is no knockback, sweep, sound, exhaustion or wear.
            if (!HurtMob(target, dmg, null, true, pos)) return;
            var hitAt = target.p + Vector3.up * target.type.height * .5f;
            if (sprint)
            {
                // A sprint hit pushes the target away from the player, slows the player to 60%
                // horizontally and ends the sprint.
                Knock(target, .5f, -look); vel.x *= .6f; vel.z *= .6f;
                sprinting = false;
                SoundOf("attack_knockback", 4, hitAt, 1, 1);
            }

            // the sweep hits and pushes every mob in sight right beside the target
            if (sweep)
            {
                SoundOf("attack_sweep", 7, hitAt, 1, 1);
                // Iterates a snapshot so the loop is unaffected if hits change `mobs`. A mob
                // qualifies when it is within target.Half + m.Half + 1 on x and z, overlaps the
                // target's height with .25 spare, is within 3 blocks of the player and is visible;
                // each takes 1 × power.
                foreach (var m in mobs.ToArray())
                    if (m != target && m.Alive &&
                        Mathf.Abs(m.p.x - target.p.x) < target.Half + m.Half + 1 &&
                        Mathf.Abs(m.p.z - target.p.z) < target.Half + m.Half + 1 &&
                        m.p.y < target.p.y + target.type.height + .25f &&
                        m.p.y + m.type.height > target.p.y - .25f &&
                        (m.p - pos).sqrMagnitude < 9 && SeenFromEye(m))
                        if (HurtMob(m, 1 * power, null, true, pos)) Knock(m, .4f, -look);
            }
            // Crit gets its own sound and burst; a sweep already played its sound; otherwise a
            // strong or weak sound follows the full flag.
            if (crit)
            {
                SoundOf("attack_crit", 3, hitAt, 1, 1);
                CritBurst(target);
            }
            else if (!sweep)
                SoundOf(full ? "attack_strong" : "attack_weak", full ? 6 : 4, hitAt, 1, 1);
            Tire(WinCrumbleEach);
            // Swords and spears wear by 1 per hit and other items by 2; `?:` binds looser than
            // `||`, so the whole test picks the cost.
            WearWeapon(it, IsSword(it) || MinerPickaxe.TierOf(it)?.kind == MinerPickaxe.Kind.Spear ? 1 : 2);
        }

        // wear scaled to the MC durability, by material where the item data has none
        void WearWeapon(Item tool, int cost)
        {
            // Items with no tier and unbreakable tiers are never worn.
            var tier = MinerPickaxe.TierOf(tool);
            if (tier == null || tier.unbreakable) return;
            int max = MCData.Def(tier.mcId)?.durability ?? 0;
            // With no durability in MCData, the value comes from the material, with 250 for any
            // other material.
            if (max <= 0) max = tier.material == "wooden" ? 59 : tier.material == "stone" ? 131
                : tier.material == "copper" ? 190 : tier.material == "iron" ? 250
                : tier.material == "golden" ? 32 : tier.material == "diamond" ? 1561
                : tier.material == "netherite" ? 2031 : 250;
            // Cost is converted to the tier's own use scale: maxUses 590, wooden (59) and cost 2
            // give 20.
            MinerPickaxe.Wear(tool, Vector3.zero, cost * tier.maxUses / max);
            // The selected slot no longer holding the tool means it broke, so the break sound
            // plays at a pitch between .8 and 1.2.
            if (Top(MinerInv.Selected) != tool) PlayLoose(toolBreak, .8f, .8f + UnityEngine.Random.value * .4f);
            MinerInv.Sync();
        }

        // every mob the spear passes through, not just the first
        List<Mob> AlongSpear(Vector3 look, float far)
        {
            // Walks from the eye in WinCrumbleEach steps up to `far`, and the first solid sample
            // cuts the reach. A wall closer than 2 blocks stops the spear entirely and returns an
            // empty list.
            var got = new List<Mob>();
            var o = Eye;
            // stop where the spear meets a wall; a wall right in front blocks it
            float reach = far;
            for (float r = WinCrumbleEach; r <= far; r += WinCrumbleEach)
                if (Collides(o + look * r))
                {
                    if (r < 2) return got;
                    reach = r; break;
                }
            // one stretch from two blocks out to where the tip reached
            var a2 = new Vector2(o.x, o.z) + new Vector2(look.x, look.z) * 2;
            var b2 = new Vector2(o.x, o.z) + new Vector2(look.x, look.z) * reach;
            // Mobs are tested in the xz plane against the segment from 2 blocks out to the reach,
            // with footprints widened by .125. They must also overlap the player's body height.
            foreach (var e in mobs)
                if (e.Alive && e.p.y <= pos.y + Height && e.p.y + e.type.height >= pos.y)
                {
                    float h = e.Half + .125f;
                    if (SegmentRect(a2, b2, new Vector2(e.p.x - h, e.p.z - h), new Vector2(e.p.x + h, e.p.z + h)))
                        got.Add(e);
                }
            return got;
        }

        // whether the segment a..b touches the rectangle min..max
        static bool SegmentRect(Vector2 a, Vector2 b, Vector2 min, Vector2 max)
        {
            // The 2D form of the slab test, with t clipped to [0, 1] so only the segment counts.
            // Example: a=(0,0), b=(4,0) and rect x 1..2, y -1..1 give t 0.25..0.5, so it is a hit.
            var d = b - a; float t0 = 0, t1 = 1;
            for (int i = 0; i < 2; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-08f) { if (a[i] < min[i] || a[i] > max[i]) return false; continue; }
                float ta = (min[i] - a[i]) / d[i], tb = (max[i] - a[i]) / d[i];
                if (ta > tb) { float s = tb; tb = ta; ta = s; }
                t0 = Mathf.Max(t0, ta); t1 = Mathf.Min(t1, tb);
                if (t0 > t1) return false;
            }
            return true;
        }

        bool Collides(Vector3 p)
        {
            // No stored cell means open space. Otherwise the point relative to its cell is tested,
            // bounds inclusive, against each collision box. Example: p=(3.4, 1, -0.2) falls in
            // cell (3,1,-1) at local (.4, 0, .8).
            var at = Vector3Int.FloorToInt(p);
            if (!cells.TryGetValue(at, out var cell)) return false;
            var local = p - (Vector3)at;
            foreach (var box in CollisionOf(cell))
                if (local.x >= box.min.x && local.x <= box.max.x &&
                    local.y >= box.min.y && local.y <= box.max.y &&
                    local.z >= box.min.z && local.z <= box.max.z) return true;
            return false;
        }

        void JabHits()
        {
            // A jab uses the spear's flat damage with no charge scaling. Every mob along the line
            // is hurt and knocked whatever HurtMob returns; wear and exhaustion apply once if any
            // mob was found.
            var look = LookFlat();
            float far = Reach;
            var it = Top(MinerInv.Selected);
            float dmg = mainSpear.damage * MCEffects.MeleeScale(ENT_Player.playerObject, it);
            bool hit = false;
            foreach (var m in AlongSpear(look, far)) { HurtMob(m, dmg, null, true, pos); Knock(m, .4f, -look); hit = true; }
            if (hit) { WearWeapon(it, 1); Tire(WinCrumbleEach); }
        }

        void ChargeHits(MCSpears.Stats s)
        {
            // one check per whole charge tick
            int gained = Mathf.FloorToInt(chargeTicks);
            if (gained == chargeSeen) return;
            chargeSeen = gained;

            // chargeTick counts the checks that ran and stamps hits in chargeHits.
            chargeTick++;
            // the windup delays the hit window
            int age = gained - s.delayTicks;
            if (age < 0) return;

            var look = LookFlat();
            float along = Vector3.Dot(vel, look);
            bool any = false;
            foreach (var e in AlongSpear(look, Reach))
            {
                // a mob hit by the charge is spared for a while
                if (chargeHits.TryGetValue(e, out var was) && chargeTick - was < MostGlows) continue;
                // closing speed relative to the mob's own movement
                float closing = Mathf.Max(0, along - Vector3.Dot(e.v * DeathTicks, look));
                // Damage needs the age within damageTicks and closing speed at least damageSpeed.
                // Knockback instead tests the player's own speed against knockbackSpeed within
                // knockbackTicks.
                bool dmg = age <= s.damageTicks && closing >= s.damageSpeed, kb = age <= s.knockbackTicks && along >= s.knockbackSpeed;
                if (!dmg && !kb) continue;
                chargeHits[e] = chargeTick;
                // Damage is 1 + floor(closing × multiplier) before MeleeScale: closing 5 with
                // multiplier .5 gives 3.
                if (dmg) HurtMob(e, (1 + Mathf.Floor(closing * s.multiplier)) * MCEffects.MeleeScale(ENT_Player.playerObject, Top(MinerInv.Selected)), null, true, pos);
                if (kb) Knock(e, .4f, -look);
                any = true;
            }
            if (any)
            {
                var pool = s.wood ? spearWoodAttack : spearAttack;
                if (pool.Count > 0) PlayLoose(pool[UnityEngine.Random.Range(0, pool.Count)], .8f, WinSit);
                // One wear on the charged item for each tick that hit anything.
                WearWeapon(chargeItem, 1);
            }
        }

        // skeleton arrows: aimed at the target with a lift for the distance and a
        // random spread; skeleton arrows hit by power, others for 2
        void ShootArrow(Mob m, float power, float speed, bool skeleton)
        {
            // Fires from the mob's centre line just below its eye at a point a third of the
            // target's height up. The aim is lifted by 0.2 per block of horizontal distance, so a
            // level target 10 blocks away is aimed along (10, 2, 0).
            var origin = new Vector3(m.p.x, m.Eye.y - WinCrumbleEach, m.p.z);
            var t = TargetPos(m);
            float h = TargetHeight(m);
            var dx = t.x - origin.x; var dy = t.y + h / 3 - origin.y; var dz = t.z - origin.z;
            float hdist = Mathf.Sqrt(dx * dx + dz * dz);
            var dir = new Vector3(dx, dy + hdist * .2f, dz).normalized;
            // Spread is added after normalizing, so `dir` is no longer unit length before the
            // speed is applied.
            dir += new Vector3(Tri(.103365f), Tri(.103365f), Tri(.103365f));
            var a = new Arrow { p = origin, last = origin, v = dir * speed, owner = m };
            a.damage = skeleton ? power * 2 + CutAlpha + .57425f * (UnityEngine.Random.value - UnityEngine.Random.value) : 2;
            arrows.Add(a);
            a.t = BuildArrow();
            // Bow pitch is 1 over a value from .8 to 1.2.
            if (skeleton) MobSoundClip(m, "bow", 1, 1 / (UnityEngine.Random.value * .4f + .8f));
        }

        /// <summary>
        /// The difference of two uniform values gives a triangular spread in (-dev, dev) peaked at
        /// 0.
        /// </summary>
        static float Tri(float dev)
        {
            return dev * (UnityEngine.Random.value - UnityEngine.Random.value);
        }

        // the arrow model: the shaft cell of the arrow texture as two quads crossed
        // over their length, built texel by texel so unpainted ones are skipped,
        // then the head cell across the shaft near its tip
        Transform BuildArrow()
        {
            // The mesh is built once and cached in arrowMesh, then shared by every arrow. Without
            // the texture no mesh is built and the renderer gets no material.
            var tex = MobTex("arrow");
            if (arrowMesh == null && tex != null)
            {
                var rW = Readable(tex); var px = rW.GetPixels32(); int tw = rW.width, th = rW.height;
                var s = new Sheet();
                // one quad per painted texel of the cell, double-sided so it reads from both ways
                void Plane(Vector3 c, Vector3 x, Vector3 zL, Vector3 zH, Rect uv)
                {
                    var K = new ed { a = c, b = x, c = zL, d = zH };
                    // The face normal is the cross product of the edges from `c` toward `x` and
                    // toward `zH`.
                    var n = Vector3.Cross(K.b - K.a, K.d - K.a).normalized;
                    // The texel size of the uv rect: the shaft rect (.5 × .15625) on a 32-texel
                    // texture covers 16 × 5 texels.
                    int w = Mathf.RoundToInt(uv.width * tw), hgt = Mathf.RoundToInt(uv.height * th);
                    int x0 = Mathf.RoundToInt(uv.xMin * tw), yTop = Mathf.RoundToInt(uv.yMax * th);
                    for (int row = 0; row < hgt; row++)
                        for (int X = 0; X < w; X++)
                        {
                            // Rows are counted down from the rect's top because GetPixels32 stores
                            // rows bottom-up. Texels out of range or with alpha below 128 are
                            // skipped.
                            int src = (yTop - 1 - row) * tw + x0 + X;
                            if (src < 0 || src >= px.Length || px[src].a < 128) continue;
                            float u0 = (float)X / w, u1 = (float)(X + 1) / w, v0 = (float)row / hgt, v1 = (float)(row + 1) / hgt;
                            // Every vertex of the small quad samples the texel centre, so it shows
                            // one flat colour.
                            var duv = new Vector2((x0 + X + .5f) / tw, (yTop - row - .5f) / th);
                            // The back face negates the normal and reverses the winding so it is
                            // not culled.
                            foreach (bool back in new[] { false, true })
                            {
                                int start = s.v.Count;
                                s.v.Add(aeq(u0, v0, ref K)); s.v.Add(aeq(u1, v0, ref K)); s.v.Add(aeq(u1, v1, ref K)); s.v.Add(aeq(u0, v1, ref K));
                                for (int i = 0; i < 4; i++) { s.uv.Add(duv); s.n.Add(back ? -n : n); }
                                s.t.AddRange(back
                                    ? new[] { start, start + 2, start + 1, start, start + 3, start + 2 }
                                    : new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                            }
                        }
                }
                // Half the spread of each shaft quad to either side of the centre line.
                float d = .1125f;
                // shaft cell, two quads crossed over their length
                var dir = new Vector3(1, 1, 0).normalized, nor = new Vector3(-1, 1, 0).normalized;
                var shaft = new Rect(0, .84375f, .5f, .15625f);
                foreach (var n in new[] { dir, nor })
                    Plane(new Vector3(0, 0, -.67499995f) + n * d, new Vector3(0, 0, .225f) + n * d, new Vector3(0, 0, .225f) - n * d, new Vector3(0, 0, -.67499995f) - n * d, shaft);
                // head: one square across the shaft
                float tipZ = -.61875f, headHalf = .1125f;
                // The head square lies across z at tipZ, spanned by the two diagonals with half
                // size .1125.
                var across = dir * headHalf; var up = nor * headHalf;
                var tip = new Vector3(0, 0, tipZ);
                Plane(tip - across - up, tip + across - up, tip + across + up, tip - across + up, new Rect(0, .6875f, .15625f, .15625f));
                arrowMesh = new Mesh { name = "hnr_arrow" };
                arrowMesh.SetVertices(s.v); arrowMesh.SetNormals(s.n); arrowMesh.SetUVs(0, s.uv);
                arrowMesh.SetTriangles(s.t, 0);
                arrowMesh.RecalculateBounds();
            }
            // Each arrow gets its own object under `stage` that shares the cached mesh.
            var go = new GameObject("Arrow") { layer = layer };
            go.transform.SetParent(stage, false);
            go.AddComponent<MeshFilter>().sharedMesh = arrowMesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = tex != null ? Mat(tex) : null;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        void RemoveArrow(Arrow a)
        {
            if (a.t != null) Destroy(a.t.gameObject);
            arrows.Remove(a);
        }

        void ArrowsTick(ENT_Player pl)
        {
            // Runs backward so RemoveArrow on the current arrow does not skip the next one.
            for (int i = arrows.Count - 1; i >= 0; i--)
            {
                var a = arrows[i];
                // `last` keeps the previous position for PoseArrows to interpolate from.
                a.last = a.p; a.age++;
                if (a.shake > 0) a.shake--;
                if (a.inGround)
                {
                    // If the cell it is stuck in is gone, the arrow falls again with a small
                    // random push; otherwise it is removed after 1200 ticks.
                    if (!cells.ContainsKey(a.inCell)) { a.inGround = false; a.v = new Vector3(UnityEngine.Random.value * .2f, UnityEngine.Random.value * .2f, UnityEngine.Random.value * .2f); }
                    else if (++a.life >= 20 * 60 * 1) RemoveArrow(a);
                    continue;
                }

                // the void takes it
                if (a.p.y < VoidY) { RemoveArrow(a); continue; }

                // Fluid kind 1 slows the arrow to 60% before it moves, and the air drag below is
                // skipped.
                bool water = fluids.TryGetValue(Vector3Int.FloorToInt(a.p), out var wf) && wf.kind == 1;
                if (water) a.v *= .6f;

                var move = a.v;
                float len = move.magnitude;
                // how far along this tick's move the first wall is, as a fraction of it
                float wall = float.MaxValue;
                // Samples the move in steps of WinCrumbleEach/2 and keeps the first solid point as
                // a fraction of the move.
                if (len > 1e-06f)
                    for (float r = 0; r <= len; r += WinCrumbleEach * .5f)
                        if (Collides(a.p + move / len * r)) { wall = r / len; break; }
                // the hulls it can hit grow as the arrow ages
                float glow = Mathf.Clamp((a.age - 2) / 20f, 0, MouseShare);
                Mob who = null; bool at_you = false;
                // Starting at min(1, wall) means a hull only counts if it is reached no farther
                // than the wall.
                float hit = Mathf.Min(1, wall);
                if (a.owner != null && !a.left)
                {
                    // the shooter is spared until the arrow has left its hull
                    var o = a.owner;
                    if (!(Mathf.Abs(a.p.x - o.p.x) < o.Half + 1 && Mathf.Abs(a.p.z - o.p.z) < o.Half + 1 &&
                          a.p.y > o.p.y - 1 && a.p.y < o.p.y + o.type.height + 1)) a.left = true;
                }
                // a deflected arrow no longer hits you
                if (!dying && !a.deflected && SegmentHits(a.p, move, pos - new Vector3(Half + glow, glow, Half + glow), pos + new Vector3(Half + glow, Height + glow, Half + glow), out float pt) && pt <= hit) { hit = pt; at_you = true; }
                // A later mob entered sooner replaces the current target, including the player.
                foreach (var m in mobs)
                    if (m.Alive && (m != a.owner || a.left))
                        if (SegmentHits(a.p, move, m.p - new Vector3(m.Half + glow, glow, m.Half + glow),
                                        m.p + new Vector3(m.Half + glow, m.type.height + glow, m.Half + glow), out float t) && t <= hit)
                        { hit = t; who = m; at_you = false; }

                if (at_you || who != null)
                {
                    // Moves to the hit point. Damage is ceil(speed × damage): speed 3 and damage
                    // 2.5 give 8.
                    a.p += move * hit;
                    int dmg = Mathf.CeilToInt(len * a.damage);
                    bool stuck = at_you ? HurtPlayer(a.owner, dmg, "hnr_shot_" + (a.owner?.type.id ?? "skeleton"), a.p, -a.v, false)
                                        : HurtMob(who, dmg, a.owner, false, a.p, false, -a.v);
                    if (stuck)
                    {
                        SoundOf("bowhit", 4, a.p, 1, WinSit / (UnityEngine.Random.value * .2f + .9f));
                        RemoveArrow(a);
                        continue;
                    }
                    // An arrow that did not stick bounces back at 20% speed, and one the player
                    // turned away never hits the player again.
                    if (at_you) a.deflected = true;
                    a.v *= -.2f;
                    // A bounce too slow to matter removes the arrow.
                    if (a.v.sqrMagnitude < 1e-07f) { RemoveArrow(a); continue; }
                }
                else if (wall <= 1)
                {
                    // stick in the wall just short of the hit point
                    a.p += move * wall - a.v.normalized * .05f;
                    // Records the cell just ahead along the flight as the one holding it, which is
                    // checked each tick in the stuck branch.
                    a.inCell = Vector3Int.FloorToInt(a.p + a.v.normalized * WinCrumbleEach);
                    // Seven ticks of wobble for PoseArrows.
                    a.inGround = true; a.shake = 7;
                    SoundOf("bowhit", 4, a.p, 1, WinSit / (UnityEngine.Random.value * .2f + .9f));
                    continue;
                }
                else a.p += move;

                // 1% air drag and .05 gravity per tick, also applied after a bounce.
                if (!water) a.v *= .99f;
                a.v.y -= .05f;
            }
        }

        // whether a segment passes through a hull, and at what fraction
        static bool SegmentHits(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t)
        {
            // t is a fraction of d, so only entries within the segment (t ≤ 1) count. A start
            // inside the hull gives 0.
            t = 0;
            if (!RayAabb(o, d, min, max, out float hit)) return false;
            t = hit;
            return hit <= 1;
        }

        void PoseArrows(float a)
        {
            foreach (var ar in arrows)
            {
                if (ar.t == null) continue;
                ar.t.localPosition = ar.inGround ? ar.p : Vector3.Lerp(ar.last, ar.p, a);
                var d = ar.inGround ? ar.t.localRotation * Vector3.forward : ar.v;
                if (d.sqrMagnitude <= 1e-08f) continue;
                var q = Quaternion.LookRotation(d.normalized);
                // the wobble of a freshly stuck arrow, fading as the shake runs out
                float shake = ar.shake - a;
                // Rolls by -sin(3s)·s degrees about the shaft, where s falls to 0 as the shake
                // counts down.
                if (shake > 0) q *= Quaternion.AngleAxis(-Mathf.Sin(shake * 3) * shake, Vector3.forward);
                ar.t.localRotation = q;
            }
        }

        // blast resistance by block id
        static float Resistance(string id) => id switch
        {
            "obsidian" => 1200,
            "netherrack" => .4f,
            "basalt" => 4.2f,
            "calcite" => .75f,
            "dripstone_block" => 1.0f,
            "chest" or "crafting_table" => 2.5f,
            "furnace" or "blast_furnace" => 3.5f,
            "grass_block" => .6f,
            "dirt" or "mud" => .5f,
            "mangrove_roots" or "muddy_mangrove_roots" => .7f,
            "vine" => .2f,
            "moss_block" or "pale_moss_block" or "moss_carpet" or "snow"
                or "pale_moss_carpet" => .1f,
            null => 0,
            _ when IsLog(id) => 2,
            _ when IsSign(id) => 1,
            _ when IsLeaves(id) => .2f,
            _ when IsPlant(id) => 0,
            _ when id.EndsWith("_ore", StringComparison.Ordinal) => 3,
            _ when WoodOf(id) != null => 3,
            _ => 6,
        };
    }
}
