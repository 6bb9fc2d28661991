/*
 * Runs the Hex spirits of the room, along with the soul sprites, particles and 2D sounds they use.
 * SpawnHex builds a spirit from the shared bone list under stage and adds it to hexes. HexesTick
 * then runs HexTick at a fixed 20 per second for aging, targeting, charging, wandering and being
 * struck back, and each frame PoseHex interpolates position and animates body, head, wings, tint
 * and light. Damage enters through HexHurt, HexDie marks a spirit as dying, and PoseHex removes it
 * after a half-second fade. ArchieKill releases souls that SoulsTick flies to the mana vial for
 * one mana each, AddWisp and WispsTick keep a capped list of billboard particles, and all
 * positions are in stage-local space.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        #region Hexes on his page

        /// <summary>
        /// Builds one spirit at a stage-local point and returns a status string: the failure text
        /// when there is no model or stage, otherwise the success text.
        /// </summary>
        internal string SpawnHex(Vector3 at)
        {
            // The model is loaded at most once. After a failed load hexBones stays null, so every
            // later call returns the failure text without retrying.
            if (!hexTried)
            {
                hexTried = true;
                if (!ArchieHexBody.DungeonModel(out hexBones, out hexCentre))
                {
                    hexBones = null;
                }
            }
            if (hexBones == null || stage == null)
            {
                return "No Hex model.";
            }
            ArchieSpells.Art();

            // seed offsets the brightness and light pulses so spirits spawned together do not
            // pulse in step. The first idle line comes 2.5 to 5 seconds after spawn.
            var h = new Hexling
            {
                p = at,
                last = at,
                seed = Random.value * 100f,
                idleAt = Time.unscaledTime + Random.Range(2.5f, 5f),
            };

            // The hierarchy is a root that PoseHex moves, holding the light and a Model that is
            // turned, leaned and scaled, with the bones under Model.
            var root = new GameObject("Hex") { layer = layer };
            root.transform.SetParent(stage, false);
            root.transform.localPosition = at;
            h.root = root.transform;

            var model = new GameObject("Model") { layer = layer };
            model.transform.SetParent(h.root, false);
            h.model = model.transform;

            h.mat = ArchieHexBody.DungeonMat();

            // Each bone's parent index must point to an earlier entry, because h.parts[parent] is
            // read while building bone i and later entries are still unset.
            h.parts = new Transform[hexBones.Count];
            for (int i = 0; i < hexBones.Count; i++)
            {
                (string name, int parent, Vector3 lp, Vector3 rot, Mesh mesh) = hexBones[i];
                var part = new GameObject("Hex_" + name) { layer = layer };
                part.transform.SetParent(parent >= 0 ? h.parts[parent] : h.model, false);
                // Bone positions in the list are model-space, so each is made relative to its
                // parent's position, or to hexCentre for root bones. A child at (0,10,0) under a
                // parent at (0,8,0) gets local position (0,2,0).
                part.transform.localPosition = lp - (parent >= 0 ? hexBones[parent].lp : hexCentre);
                part.transform.localRotation = ArchieHexBody.BoneRot(rot);
                if (mesh != null)
                {
                    part.AddComponent<MeshFilter>().sharedMesh = mesh;
                    Renderer r = part.AddComponent<MeshRenderer>();
                    r.sharedMaterial = h.mat;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
                h.parts[i] = part.transform;
                // Only these six names are recorded, and PoseHex and HexArm skip any of them whose
                // index is negative.
                switch (name)
                {
                    case "head": h.head = i; break;
                    case "body": h.body = i; break;
                    case "right_arm": h.rArm = i; break;
                    case "left_arm": h.lArm = i; break;
                    case "left_wing": h.lWing = i; break;
                    case "right_wing": h.rWing = i; break;
                }
            }
            // Starts at zero scale, and PoseHex grows it in over the first 0.35 seconds of age.
            h.model.localScale = Vector3.zero;

            var lightGo = new GameObject("HexLight") { layer = layer };
            lightGo.transform.SetParent(h.root, false);
            h.light = lightGo.AddComponent<Light>();
            h.light.type = LightType.Point;
            h.light.shadows = LightShadows.None;
            // Only objects on the room's layer are lit by this light.
            h.light.cullingMask = 1 << layer;
            h.light.color = new Color(0.35f, 0.9f, 1f);
            h.light.range = 3.2f;
            h.light.intensity = 0.8f;

            // The spirit faces pos at spawn unless it is within 0.1 of it horizontally (0.01
            // squared), where the direction is too short to use.
            Vector3 flat = pos - at;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.01f)
            {
                h.facing = Quaternion.LookRotation(flat.normalized);
            }
            hexes.Add(h);

            // cut is true, so the summon line plays even if this spirit is already speaking.
            HexSay(h, ArchieHex.SndSummon, 0.75f, 0.95f, 1.05f, true);
            for (int i = 0; i < 18; i++)
            {
                AddWisp(ArchieSpells.Spell, at, Random.onUnitSphere * Random.Range(0.8f, 2f), Random.Range(0.3f, 0.6f), 0.09f, ArchieSpells.Curse(Random.value), 0.88f, animate: true);
            }
            return "Hex.";
        }

        /// <summary>
        /// Fixed-step loop. hexClock gains dt * 20, and each whole unit runs one HexTick.
        /// At most four ticks run per frame and any backlog beyond one tick is dropped, so a long
        /// frame cannot pile up work. The remainder becomes the blend factor between last and p.
        /// </summary>
        void HexesTick(float dt)
        {
            // With no spirits the clock is zeroed, so a spirit spawned later does not inherit
            // leftover time.
            if (hexes.Count == 0)
            {
                hexClock = 0f;
                return;
            }

            // At 20 ticks per second, dt 0.1 adds 2 and runs two ticks. dt 0.3 adds 6 and runs
            // four, and the 2 left over is zeroed below.
            hexClock += dt * 20f;
            int guard = 0;
            while (hexClock >= 1f && guard++ < 4)
            {
                hexClock -= 1f;
                // Iterates backward with a bounds check, so the loop stays valid if the list
                // shrinks during a tick.
                for (int i = hexes.Count - 1; i >= 0; i--)
                {
                    if (i < hexes.Count)
                    {
                        HexTick(hexes[i]);
                    }
                }
            }
            if (hexClock > 1f)
            {
                hexClock = 0f;
            }

            // a is how far the clock has moved from the last tick toward the next. PoseHex uses it
            // to interpolate position and age.
            float a = Mathf.Clamp01(hexClock);
            // Iterates backward because PoseHex can remove the spirit it is posing.
            for (int i = hexes.Count - 1; i >= 0; i--)
            {
                PoseHex(hexes[i], a, dt);
            }
        }

        void HexTick(Hexling h)
        {
            // last is saved before anything moves, so PoseHex can lerp from it to the new p. A
            // dying spirit keeps last equal to p and stays still.
            h.last = h.p;

            if (h.dieAt >= 0f)
            {
                return;
            }

            // Both change by 0.05 per tick, which at 20 ticks per second is one unit per second.
            // Life counts down in seconds and age counts seconds since spawn.
            h.life -= 0.05f;
            h.age += 0.05f;
            if (h.invul > 0)
            {
                h.invul--;
            }
            if (h.hitBack > 0)
            {
                h.hitBack--;
            }
            if (h.life <= 0f)
            {
                HexDie(h);
                return;
            }

            if (h.target != null)
            {
                // A target is dropped when it is dead, a relic, or more than 24 from pos (576 is
                // 24 squared). Dropping it also ends any charge and clears the destination.
                if (!h.target.Alive || h.target.relic || (h.target.p - pos).sqrMagnitude > 576f)
                {
                    h.target = null;
                    h.charging = false;
                    h.wanted = null;
                }
            }
            // The countdown only runs while there is no target, so searches come every 10
            // ticks.
            if (h.target == null && --h.retarget <= 0)
            {
                h.retarget = 10;
                h.target = HexTarget(h);
            }
            // angered marks a mob the spirit has hit and lets HexStruckBack act. It lasts only
            // while that mob stays the target.
            if (h.angered != h.target)
            {
                h.angered = null;
            }

            // A charge ends after 60 ticks (3 seconds), when the target is lost, or on touch,
            // which deals HexDamage once.
            if (h.charging)
            {
                h.chargeTicks++;
                if (h.target == null || h.chargeTicks > 60)
                {
                    h.charging = false;
                    h.wanted = null;
                }
                else if (HexTouches(h, h.target))
                {
                    // Only a hit that HurtMob reports as landed lets the mob strike back.
                    if (HurtMob(h.target, HexDamage, null, false, h.p, false, null, false))
                    {
                        h.angered = h.target;
                    }
                    h.charging = false;
                    h.wanted = null;
                }
                else if ((h.target.Eye - h.p).sqrMagnitude < 9f)
                {
                    // Within 3 of the eye the destination is re-aimed every tick at the eye's
                    // current position. Farther out it keeps the eye position taken when the
                    // charge began.
                    h.wanted = h.target.Eye;
                    h.wantedSpeed = 1f;
                }
            }
            else if (h.target != null && !h.wanted.HasValue && MR(7) == 0
                     && (h.target.Eye - h.p).sqrMagnitude > 4f)
            {
                // A charge starts only with a target, no current destination, MR(7) returning 0,
                // and the target's eye more than 2 away.
                h.charging = true;
                h.chargeTicks = 0;
                h.wanted = h.target.Eye;
                h.wantedSpeed = 1f;
            }
            // When not charging and more than 16 from pos, the spirit heads back to 1.5 above pos
            // at speed 0.6. This replaces any wander or chase destination.
            if (!h.charging && (h.p - pos).sqrMagnitude > 256f)
            {
                h.wanted = pos + Vector3.up * 1.5f;
                h.wantedSpeed = 0.6f;
            }
            else if (!h.wanted.HasValue && MR(7) == 0)
            {
                // Up to three random points around 1.5 above pos are tried, and the first whose
                // small box (half-extents 0.2, 0.4, 0.2) Blocked reports free is taken. If all
                // three are blocked, nothing is chosen this tick.
                Vector3 near = pos + Vector3.up * 1.5f;
                Vector3 low = new Vector3(0.2f, 0.4f, 0.2f);
                for (int tries = 0; tries < 3; tries++)
                {
                    Vector3 c = near + new Vector3(MR(11) - 5, MR(4) - 1, MR(11) - 5);
                    if (!Blocked(c - low, c + low))
                    {
                        h.wanted = c;
                        h.wantedSpeed = 0.25f;
                        break;
                    }
                }
            }

            if (h.wanted.HasValue)
            {
                Vector3 d = h.wanted.Value - h.p;
                float dist = d.magnitude;
                // Arriving within 0.55 clears the destination and halves the velocity to brake.
                if (dist < 0.55f)
                {
                    h.wanted = null;
                    h.v *= 0.5f;
                }
                else
                {
                    // Adds wantedSpeed * 0.05 along the unit direction each tick. With the 0.91
                    // damping below, the move per tick settles at 0.05 * wantedSpeed / 0.09. That
                    // is about 0.56 per tick (11 per second) at speed 1, and 0.14 per tick at the
                    // 0.25 wander speed.
                    h.v += d * (h.wantedSpeed * 0.05f / dist);
                }
            }

            HexMove(h);
            h.v *= 0.91f;

            // Strike back is checked after the move, against the new position.
            HexStruckBack(h);
        }

        void HexMove(Hexling h)
        {
            h.p += h.v;
        }

        /// <summary>
        /// Strict box overlap. The spirit reaches 0.2 to each side and 0.4 up and down, while the
        /// mob's box runs from its feet up by type.height.
        /// </summary>
        static bool HexTouches(Hexling h, Mob m)
        {
            // The comparisons are strict, so boxes whose faces only meet do not count, unlike the
            // inclusive check in HexStruckBack.
            float plume = 0.2f, half = 0.4f;
            return h.p.x + plume > m.p.x - m.Half && h.p.x - plume < m.p.x + m.Half
                && h.p.z + plume > m.p.z - m.Half && h.p.z - plume < m.p.z + m.Half
                && h.p.y + half > m.p.y && h.p.y - half < m.p.y + m.type.height;
        }

        /// <summary>
        /// The lowest score wins: distance from the room, plus 0.3 times distance from the spirit,
        /// minus 6 for mobs hunting the player. A hunter 10 from the room and 5 from the spirit
        /// scores 10 - 6 + 1.5 = 5.5. Returns null when nothing qualifies within 16.
        /// </summary>
        Mob HexTarget(Hexling h)
        {
            // Mobs are rejected by their distance from pos, not from the spirit. On equal scores
            // the earlier mob in mobs is kept, since only a strictly lower score replaces it.
            Mob best = null;
            float score = float.MaxValue;
            foreach (Mob m in mobs)
            {
                if (!m.Alive || m.relic || !HexFoe(m))
                {
                    continue;
                }
                float from = (m.p - pos).magnitude;
                if (from > 16f)
                {
                    continue;
                }
                float s = from - (m.huntsPlayer ? 6f : 0f) + (m.p - h.p).magnitude * 0.3f;
                if (s < score)
                {
                    score = s;
                    best = m;
                }
            }
            return best;
        }

        static bool HexFoe(Mob m)
        {
            MobKind k = m.type.kind;
            // && binds tighter than ||, so every kind other than Cow and Enderman is a foe. Those
            // two count only while hunting the player, angry or provoked.
            return k != MobKind.Cow && k != MobKind.Enderman
                || m.huntsPlayer || m.anger > 0 || m.provoked;
        }

        void HexStruckBack(Hexling h)
        {
            // A mob strikes back only if the spirit hit it, the mob is alive, the spirit's 20-tick
            // cooldown is over and the spirit is not dying.
            Mob a = h.angered;
            if (a == null || !a.Alive || h.hitBack > 0 || h.dieAt >= 0f)
            {
                return;
            }
            MobKind k = a.type.kind;
            // Mobs with no attack, skeletons, creepers, crossbow holders and frozen mobs never
            // strike back.
            if (a.type.attack <= 0f || k == MobKind.Skeleton || k == MobKind.Creeper || a.crossbow || a.frozen)
            {
                return;
            }
            // Reach widens the mob's half width by 0.8283 on each side, and the comparisons are
            // inclusive. The height range is not widened.
            float reach = a.Half + 0.8283f;
            float plume = 0.2f, half = 0.4f;
            bool touches = h.p.x + plume >= a.p.x - reach && h.p.x - plume <= a.p.x + reach
                && h.p.z + plume >= a.p.z - reach && h.p.z - plume <= a.p.z + reach
                && h.p.y + half >= a.p.y && h.p.y - half <= a.p.y + a.type.height;
            if (!touches)
            {
                return;
            }
            // A hitBack of 20 is a one-second cooldown at 20 ticks per second. The mob's swing
            // state is zeroed before damage is applied.
            h.hitBack = 20;
            a.swingTime = 0;
            a.attackAnim = 0f;
            HexHurt(h, a.type.attack);
        }

        void HexHurt(Hexling h, float dmg)
        {
            // Does nothing while the spirit is dying, while it is invulnerable, or for zero or
            // negative damage.
            if (h.dieAt >= 0f || h.invul > 0 || dmg <= 0f)
            {
                return;
            }
            // Invulnerable for 10 ticks after a hit. Damage equal to HexHp takes 30 life.
            h.invul = 10;
            // Damage is converted to life by the ratio HexLife / HexHp.
            h.life -= dmg / HexHp * HexLife;
            // flash at 1 tints the spirit red in PoseHex and fades out over a quarter second.
            h.flash = 1f;
            HexSay(h, ArchieHex.SndStrain, 0.6f, 1.1f, 1.3f, true);
            if (h.life <= 0f)
            {
                HexDie(h);
            }
        }

        void HexBlast(Vector3 c, float span)
        {
            // Iterates a snapshot, so the live list may change while spirits are hurt.
            foreach (Hexling h in hexes.ToArray())
            {
                // d is the distance as a fraction of span. Spirits beyond span are skipped, and
                // one exactly at span still takes 1 damage.
                float d = (h.p - c).magnitude / span;
                if (d > 1f)
                {
                    continue;
                }
                float k = 1f - d;
                // Damage is (k² + k) / 2 * 7 * span + 1. With span 2, the centre (k = 1) gives 15,
                // halfway (k = 0.5) gives 6.25 and the edge gives 1. Knockback of size k is added
                // along the outward direction.
                HexHurt(h, (k * k + k) / 2f * 7f * span + 1f);
                h.v += (h.p - c).normalized * k;
            }
        }

        void HexDie(Hexling h)
        {
            // Repeat calls do nothing. dieAt >= 0 is the dying flag that HexTick, HexHurt and
            // HexStruckBack check.
            if (h.dieAt >= 0f)
            {
                return;
            }
            // PoseHex fades the spirit from this time and removes it 0.5 seconds later.
            h.dieAt = Time.unscaledTime;
            HexSay(h, ArchieHex.SndVanish, 0.7f, 0.95f, 1.05f, true);
            for (int i = 0; i < 24; i++)
            {
                AddWisp(ArchieSpells.Spell, h.p + Random.insideUnitSphere * 0.25f, Random.onUnitSphere *
                    Random.Range(0.5f, 1.8f) + Vector3.up * 0.4f, Random.Range(0.4f, 0.8f), 0.08f,
                    ArchieSpells.Curse(Random.value), 0.9f, animate: true);
            }
        }

        void RemoveHex(Hexling h)
        {
            if (h.root != null)
            {
                // Destroying root also destroys the model, bones and light under it. The material
                // is destroyed separately.
                Destroy(h.root.gameObject);
            }
            if (h.mat != null)
            {
                Destroy(h.mat);
            }
            hexes.Remove(h);
        }

        void PoseHex(Hexling h, float a, float dt)
        {
            // A root destroyed elsewhere only drops the spirit from the list.
            if (h.root == null)
            {
                hexes.Remove(h);
                return;
            }
            float now = Time.unscaledTime;
            // Lerping between the last two tick positions by a smooths motion between the
            // 20-per-second ticks.
            h.root.localPosition = Vector3.Lerp(h.last, h.p, a);

            if (h.dieAt >= 0f)
            {
                // Example: 0.25 seconds after death, k is 0.5, so alpha is 0.5 and light intensity
                // is 0.4.
                float k = (now - h.dieAt) / 0.5f;
                if (k >= 1f)
                {
                    RemoveHex(h);
                    return;
                }
                h.mat.color = new Color(1f, 1f, 1f, 1f - k);
                if (h.light != null)
                {
                    h.light.intensity = 0.8f * (1f - k);
                }
                return;
            }

            // Age is advanced by the fraction of the next tick, so growth and fade-in stay smooth
            // between ticks.
            float age = h.age + a * 0.05f;
            float grow = age < 0.35f ? MinerPickaxe.EaseOutBack(Mathf.Clamp01(age / 0.35f)) : 1f;
            // Ease-out-back overshoots past 1 before settling, and the scale is then divided by
            // 16.
            h.model.localScale = Vector3.one * (grow / 16f);

            // Face the target, travel, or the room while he hovers.
            Vector3 drift = new Vector3(h.v.x, 0f, h.v.z) * 20f;
            // drift is per-tick velocity scaled by 20. Above 1.6, the spirit faces its
            // travel instead of the room.
            Vector3 face = h.target != null ? h.target.p - h.p
                : drift.magnitude > 1.6f ? drift : pos - h.p;
            face.y = 0f;
            if (face.sqrMagnitude > 0.001f)
            {
                // The factor 1 - exp(-6 dt) gives the same turn rate at any frame rate. At 60
                // frames per second it closes about 9.5% of the remaining angle each frame.
                h.facing = Quaternion.Slerp(h.facing, Quaternion.LookRotation(face.normalized), 1f - Mathf.Exp(-6f * dt));
            }
            // Only ever leaning forward.
            float lean = Mathf.Clamp(drift.magnitude * 5f, 0f, 22f);
            // Lean is 5 degrees per unit per second of horizontal speed, capped at 22 degrees from
            // 4.4 units per second. It is applied about the x axis after facing.
            h.model.localRotation = h.facing * Quaternion.AngleAxis(lean, Vector3.right);

            // Arm sway has an amplitude of 0.1 radian (about 5.7 degrees) and a period of 360 /
            // 110, about 3.3 seconds of age.
            float swing = Mathf.Cos(age * 20f * 5.5f * Mathf.Deg2Rad) * 0.1f * Mathf.Rad2Deg;
            // flap advances 0.8 radian per twentieth of a second, stored in degrees, so a wingbeat
            // takes about 0.39 seconds. The wings swing ±16.2 degrees, mirrored between left and
            // right.
            h.flap += dt * 20f * (0.8f * Mathf.Rad2Deg);
            float wingA = Mathf.Cos(h.flap * Mathf.Deg2Rad) * 16.2f;
            if (h.lWing >= 0)
            {
                h.parts[h.lWing].localRotation = ArchieHexBody.BoneRot(hexBones[h.lWing].rot + new Vector3(0f, wingA, 0f));
            }
            if (h.rWing >= 0)
            {
                h.parts[h.rWing].localRotation = ArchieHexBody.BoneRot(hexBones[h.rWing].rot - new Vector3(0f, wingA, 0f));
            }

            // raise reaches 1 about 0.17 seconds after a charge starts and falls back at the same
            // rate.
            h.raise = Mathf.MoveTowards(h.raise, h.charging ? 1f : 0f, dt * 6f);
            // This is a world-space direction forward and up from the model, which HexArm turns
            // into each arm's parent space.
            Vector3 upFront = h.model.forward * 0.6f + h.model.up * 0.8f;
            HexArm(h, h.rArm, swing, upFront);
            HexArm(h, h.lArm, -swing, upFront);

            if (h.head >= 0)
            {
                // want is the world-space point the head looks at: the target's eye, or EyeHeight
                // above pos.
                Vector3 want = stage.TransformPoint(h.target != null ? h.target.Eye : pos + Vector3.up * EyeHeight);
                Vector3 toP = h.parts[h.head].parent.InverseTransformDirection(want - h.parts[h.head].position);
                if (toP.sqrMagnitude > 1e-6f)
                {
                    toP.Normalize();
                    // Yaw is limited to ±70 degrees. Pitch is negated because a positive x
                    // rotation tips the head down, and it is limited to 40 degrees up and 50
                    // degrees down.
                    float yaw = Mathf.Clamp(Mathf.Atan2(toP.x, toP.z) * Mathf.Rad2Deg, -70f, 70f);
                    float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(toP.y, -1f, 1f)) * Mathf.Rad2Deg, -40f, 50f);
                    // Angles are eased with 1 - exp(-8 dt). When the direction is degenerate, the
                    // previous angles are kept.
                    h.lookYaw = Mathf.LerpAngle(h.lookYaw, yaw, 1f - Mathf.Exp(-8f * dt));
                    h.lookPitch = Mathf.LerpAngle(h.lookPitch, pitch, 1f - Mathf.Exp(-8f * dt));
                }
                h.parts[h.head].localRotation = ArchieHexBody.BoneRot(hexBones[h.head].rot + new Vector3(h.lookPitch, h.lookYaw, 0f));
            }

            // Paling, faster and faster, as he wears down in his last seconds.
            float tell = 0f;
            // Below 3 life, the pulse speeds up from 9 toward 20 as life nears 0. Its
            // strength ramps in over the first 0.2 life lost, since spend * 5 reaches 1 at 0.2.
            if (h.life < 3f)
            {
                float spend = 3f - h.life;
                h.paleClock += dt * Mathf.Lerp(9f, 20f, spend / 3f);
                tell = (0.5f - 0.5f * Mathf.Cos(h.paleClock)) * Mathf.Min(1f, spend * 5f);
            }
            // The texture is assigned only when DungeonSkin returns a different non-null one.
            Texture2D tex = ArchieHexBody.DungeonSkin(tell);
            if (tex != null && h.mat.mainTexture != tex)
            {
                h.mat.mainTexture = tex;
            }
            h.flash = Mathf.MoveTowards(h.flash, 0f, dt * 4f);
            // bright ranges from 0.76 to 1. flash cuts green and blue by up to 60%, and alpha
            // fades in over the first 0.35 seconds of age.
            float bright = Mathf.Min(1f, 0.88f + 0.12f * Mathf.Sin(now * 3.1f + h.seed));
            h.mat.color = new Color(bright, bright * (1f - 0.6f * h.flash), bright * (1f - 0.6f * h.flash), Mathf.Clamp01(age / 0.35f));
            if (h.light != null)
            {
                // This overrides the 0.8 set at spawn with a pulse from 0.35 to 0.85.
                h.light.intensity = 0.6f + 0.25f * Mathf.Sin(now * 2.6f + h.seed);
            }

            // His own magic, a wisp now and then shed as he drifts.
            if (Random.value < dt * 6f)
            {
                // A chance of dt * 6 per frame gives about six wisps a second.
                AddWisp(ArchieSpells.Spell, h.p + Random.insideUnitSphere * 0.25f, Vector3.up * 0.3f + Random.insideUnitSphere * 0.2f,
                    0.5f, 0.06f, ArchieSpells.Curse(Random.value), 0.95f, animate: true);
            }

            // An idle line now and then.
            if (now >= h.idleAt)
            {
                // The next idle time is rescheduled even when the line is skipped because the
                // spirit is still speaking.
                h.idleAt = now + Random.Range(2.5f, 5f);
                HexSay(h, ArchieHex.SndIdle, 0.45f, 0.95f, 1.1f, false);
            }
        }

        void HexArm(Hexling h, int i, float sway, Vector3 upFront)
        {
            if (i < 0)
            {
                return;
            }
            // The rest pose adds a sway about z on top of the bone's own rotation.
            Quaternion rest = ArchieHexBody.BoneRot(hexBones[i].rot + new Vector3(0f, 0f, sway));
            if (h.raise <= 0f)
            {
                h.parts[i].localRotation = rest;
                return;
            }
            Vector3 want = h.parts[i].parent.InverseTransformDirection(upFront).normalized;
            // This rotates local down onto the up-and-forward direction. SlerpUnclamped with
            // EaseOutBack lets the raised arm overshoot before it settles.
            Quaternion toIt = Quaternion.FromToRotation(Vector3.down, want);
            h.parts[i].localRotation = Quaternion.SlerpUnclamped(rest, toIt, MinerPickaxe.EaseOutBack(h.raise));
        }

        void HexSay(Hexling h, AudioClip[] set, float vol, float p0, float p1, bool cut)
        {
            if (set == null || set.Length == 0)
            {
                return;
            }
            float now = Time.unscaledTime;
            // Lines with cut false are skipped while an earlier line from this spirit is still
            // playing.
            if (!cut && now < h.voiceUntil)
            {
                return;
            }
            AudioClip c = set[Random.Range(0, set.Length)];
            float p = Random.Range(p0, p1);
            PlayAt(c, h.p, vol, p);
            // Playback time is clip length divided by pitch, so a 2-second clip at pitch 1.25 ends
            // after 1.6 seconds. Pitch is floored at 0.1 for the division, and a null clip leaves
            // no busy time.
            h.voiceUntil = now + (c != null ? c.length / Mathf.Max(0.1f, p) : 0f);
        }

        /// <summary>Five souls rise from a slain mob and fly to the mana vial; with no stage or
        /// soul sprites the five mana is paid at once.</summary>
        void ArchieKill(Mob m)
        {
            if (!PlaysArchie() || m == null)
            {
                return;
            }
            if (stage == null || ArchieWrite.Souls.Length == 0)
            {
                ArchieMana.Set(ArchieMana.Value + DungeonSouls);
                return;
            }
            // Souls start at half the mob's height above its position.
            Vector3 mouth = m.p + Vector3.up * (m.type.height * 0.5f);
            for (int i = 0; i < DungeonSouls; i++)
            {
                var t = new GameObject("Soul") { layer = layer };
                t.transform.SetParent(stage, false);
                t.transform.localPosition = mouth;
                // Souls are staggered 0.07 seconds apart and spread evenly by angle around a
                // circle. Each rises for 0.7 seconds, then flies for 0.55.
                var s = new SoulW
                {
                    t = t.transform,
                    r = t.AddComponent<SpriteRenderer>(),
                    origin = mouth,
                    delay = i * 0.07f,
                    riseFor = 0.7f,
                    flyFor = 0.55f,
                    angle = i * Mathf.PI * 2f / DungeonSouls,
                    radius = 0.35f,
                    height = 1.1f,
                    size = 0.4f,
                };
                s.r.sprite = ArchieWrite.Souls[0];
                // Each soul stays hidden until its delay passes in SoulsTick.
                s.r.enabled = false;
                s.r.sortingOrder = 6;
                souls.Add(s);
            }
            if (ArchieWrite.Sculk.Length != 0)
            {
                AddWisp(ArchieWrite.Sculk, mouth, Vector3.up * 0.3f, 0.55f, 0.9f, Color.white, 0.95f, animate: true);
            }
        }

        void SoulsTick(float dt)
        {
            if (souls.Count == 0)
            {
                // soulRun counts arrivals since the list was last empty, so the arrival pitch
                // climbs within one burst and starts over for the next.
                soulRun = 0;
                return;
            }
            Sprite[] frames = ArchieWrite.Souls;
            // With no camera, souls head for a point 3 above pos.
            Vector3 tray = pos + Vector3.up * 3f;
            Quaternion face = Quaternion.identity;
            if (cam != null)
            {
                Vector2 v = ArchieMana.VialScreen;
                // A non-positive x means the vial's screen position is unknown, so a point 4% from
                // the left edge at mid-height is used instead.
                if (v.x <= 0f)
                {
                    v = new Vector2(Screen.width * 0.04f, Screen.height * 0.5f); // uncalibrated ratio
                }
                // The screen point is projected 3 units in front of the camera and converted into
                // stage space, where the souls live.
                tray = stage.InverseTransformPoint(cam.ScreenToWorldPoint(new Vector3(v.x, v.y, 3f)));
                // This is the camera's rotation expressed in stage space, so the sprites face the
                // camera.
                face = Quaternion.Inverse(stage.rotation) * cam.transform.rotation;
            }
            for (int i = souls.Count - 1; i >= 0; i--)
            {
                SoulW s = souls[i];
                if (s.t == null)
                {
                    souls.RemoveAt(i);
                    continue;
                }
                s.age += dt;
                float a = s.age - s.delay;
                if (a < 0f)
                {
                    continue;
                }
                s.r.enabled = true;
                s.t.localRotation = face;
                // During the rise, height eases out to s.height while the soul spirals through 7
                // radians. The radius reaches s.radius at two thirds of the rise, frames 0 to 5
                // play, and scale grows from half to full over the first third.
                if (a < s.riseFor)
                {
                    float k = a / s.riseFor;
                    float rise = 1f - (1f - k) * (1f - k); // ease out
                    float th = s.angle + k * 7f;
                    float rad = s.radius * Mathf.Sin(Mathf.Min(1f, k * 1.5f) * Mathf.PI * 0.5f);
                    s.t.localPosition = s.origin + new Vector3(Mathf.Cos(th) * rad, rise * s.height, Mathf.Sin(th) * rad);
                    s.r.sprite = frames[Mathf.Min(frames.Length - 1, (int)(k * 6f))];
                    s.t.localScale = Vector3.one * (s.size * Mathf.Lerp(0.5f, 1f, Mathf.Min(1f, k * 3f)));
                    continue;
                }
                // The flight start position is captured once, on the first frame after the rise.
                if (!s.flying)
                {
                    s.flying = true;
                    s.flyFrom = s.t.localPosition;
                }
                float f = (a - s.riseFor) / s.flyFor;
                if (f >= 1f)
                {
                    // Each arrival pays 1 mana and plays a soul sound. Its pitch is 1.2 for the
                    // first arrival and climbs to 1.6 from the fifth on.
                    Destroy(s.t.gameObject);
                    souls.RemoveAt(i);
                    soulRun++;
                    ArchieMana.Set(ArchieMana.Value + 1f);
                    SoulSay(ArchieWrite.SndSoul, 0.18f, 1.1f + 0.5f * Mathf.Min(1f, soulRun / 5f));
                    continue;
                }
                // Squared smoothstep gives 0.25 at f = 0.5, so the soul starts slowly and covers
                // most of the way near the end. A 0.6 arc is added over the middle of the flight.
                float smoothed = f * f * (3f - 2f * f);
                smoothed *= smoothed; // build up speed
                Vector3 q = Vector3.Lerp(s.flyFrom, tray, smoothed) + Vector3.up * (Mathf.Sin(f * Mathf.PI) * 0.6f);
                s.t.localPosition = q;
                s.t.localScale = Vector3.one * (s.size * Mathf.Lerp(1f, 0.15f, smoothed));
                // Flight uses frames from index 6 onward. With six or fewer frames, it stays on
                // the last one.
                s.r.sprite = frames[Mathf.Min(frames.Length - 1, 6 + (int)(f * Mathf.Max(0, frames.Length - 6)))];
                if (Random.value < dt * 30f)
                {
                    AddWisp(ArchieWrite.Motes, q, Vector3.zero, 0.3f, 0.06f, Color.white, 1f, animate: true);
                }
            }
        }

        #endregion

        /// <summary>Every particle, drawn in the room; overflow just doesn't show.</summary>
        Wisp AddWisp(Sprite[] frames, Vector3 at, Vector3 v, float life, float size, Color col, float drag = 1f, bool animate = true)
        {
            // Returns null without spawning when there are no frames, no stage, or MostWisps wisps
            // already exist.
            if (frames == null || frames.Length == 0 || stage == null || wisps.Count >= MostWisps)
            {
                return null;
            }
            var go = new GameObject("Wisp") { layer = layer };
            go.transform.SetParent(stage, false);
            go.transform.localPosition = at;
            go.transform.localScale = Vector3.one * size;
            if (cam != null)
            {
                // Billboard rotation: the camera's rotation expressed in stage space.
                go.transform.localRotation = Quaternion.Inverse(stage.rotation) * cam.transform.rotation;
            }
            // Life is never shorter than 0.02.
            var w = new Wisp
            {
                t = go.transform,
                r = go.AddComponent<SpriteRenderer>(),
                p = at,
                from = at,
                v = v,
                life = Mathf.Max(0.02f, life),
                size = size,
                frames = frames,
                col = col,
                drag = drag,
                animate = animate
            };
            // Animated wisps start at frame 0 and step through the set over their life. Others
            // keep one random frame.
            w.r.sprite = animate ? frames[0] : frames[Random.Range(0, frames.Length)];
            w.r.color = col;
            w.r.sortingOrder = 5;
            w.r.shadowCastingMode = ShadowCastingMode.Off;
            wisps.Add(w);
            return w;
        }

        void WispsTick(float dt)
        {
            if (wisps.Count == 0)
            {
                return;
            }
            Quaternion face = cam != null ? Quaternion.Inverse(stage.rotation) * cam.transform.rotation : Quaternion.identity;
            for (int i = wisps.Count - 1; i >= 0; i--)
            {
                Wisp w = wisps[i];
                w.age += dt;
                // Wisps are removed when they expire or when their object was destroyed elsewhere.
                if (w.age >= w.life || w.t == null)
                {
                    if (w.t != null)
                    {
                        Destroy(w.t.gameObject);
                    }
                    wisps.RemoveAt(i);
                    continue;
                }
                float f = w.age / w.life;
                if (w.seek)
                {
                    // Seeking wisps ignore velocity and ease out from their start point to home.
                    // f(2 - f) is 0.75 at half life.
                    w.p = Vector3.Lerp(w.from, w.home, f * (2f - f));
                }
                else
                {
                    // For example, drag 0.88 leaves 0.88^20, about 8% of the velocity, after one
                    // second.
                    w.p += w.v * dt;
                    // Drag applies once per tick and is raised to dt * 20, so the
                    // slowdown does not depend on frame rate.
                    w.v *= Mathf.Pow(w.drag, dt * 20f);
                }
                if (w.animate)
                {
                    w.r.sprite = w.frames[Mathf.Min(w.frames.Length - 1, (int)(f * w.frames.Length))];
                }
                Color c = w.col;
                // Past 0.7, alpha scales by (1 - f) / 0.3, which is 1 at f = 0.7 and 0 at
                // end of life.
                c.a *= f > 0.7f ? (1f - f) / 0.3f : 1f;
                w.r.color = c;
                w.t.localPosition = w.p;
                w.t.localRotation = face;
            }
        }

        AudioSource ArchieSrc(ref AudioSource s, string name)
        {
            // On first use, the source is created as a child of this object, set to 2D and set to
            // ignore listener pause.
            if (s == null)
            {
                var go = new GameObject(name);
                go.transform.SetParent(transform, false);
                s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 0f;
                s.ignoreListenerPause = true;
            }
            // The mixer group is set on any call where it is still unset and an AudioManager
            // instance exists, so a source created earlier picks it up later.
            if (s.outputAudioMixerGroup == null && AudioManager.instance != null)
            {
                s.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            }
            return s;
        }

        void Say(ref AudioSource s, string name, AudioClip[] set, float vol, float p0, float p1)
        {
            if (set == null || set.Length == 0)
            {
                return;
            }
            AudioSource src = ArchieSrc(ref s, name);
            // Each channel plays one sound at a time, so a new line stops the previous one.
            src.Stop();
            src.loop = false;
            src.clip = set[Random.Range(0, set.Length)];
            src.volume = vol;
            src.pitch = Random.Range(p0, p1);
            try
            {
                src.Play();
            }
            catch (System.Exception e)
            {
                // A failing Play is logged as a warning rather than propagated.
                Plugin.Log.LogWarning("[dungeon] archie sound: " + e.Message);
            }
        }

        void StaffSay(AudioClip[] set, float vol, float p0, float p1)
        {
            // Each wrapper owns one source field and object name. Sounds on different channels
            // overlap, while sounds on the same channel cut each other off.
            Say(ref aStaff, "HNR_DStaff", set, vol, p0, p1);
        }

        void GroundSay(AudioClip[] set, float vol, float p0, float p1)
        {
            Say(ref aGround, "HNR_DStaffGround", set, vol, p0, p1);
        }

        void ThingSay(AudioClip[] set, float vol, float p0, float p1)
        {
            Say(ref aThing, "HNR_DStaffThing", set, vol, p0, p1);
        }

        void BoomSay(AudioClip[] set, float vol, float p0, float p1)
        {
            Say(ref aBoom, "HNR_DStaffBoom", set, vol, p0, p1);
        }

        void PenSay(AudioClip[] set, float vol, float pitch)
        {
            // Pen and soul sounds use a fixed pitch by passing it as both bounds.
            Say(ref aPen, "HNR_DWritePen", set, vol, pitch, pitch);
        }

        void SoulSay(AudioClip[] set, float vol, float pitch)
        {
            Say(ref aSoul, "HNR_DSoul", set, vol, pitch, pitch);
        }
    }
}
