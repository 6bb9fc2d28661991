/*
 * Handles the miner's right-click use and left-click digging, turns broken blocks into drops and
 * tool wear, and tracks attack charge. It also applies fire, lava, drowning and void damage, draws
 * the air bubbles, and steers the head's idle look. When entering, it loads and saves the island
 * and the mine. The methods share state on the partial class: tick clocks for use and dig (dt
 * scaled by 20, so one unit is a twentieth of a second), fireTicks, air and invulnerable for harm,
 * and hubShown, mineShown and runShown, which decide what Furnish reloads.
 */
using System.Collections.Generic;
using System.IO;
using DG.Tweening;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Runs once per frame while right-click is possible. A fresh click acts at once. A held
        /// button repeats every 4 ticks. The order of checks sets priority: crack, block
        /// interaction, staff, then per hand bucket, flint, bone meal, placing, spear, food or
        /// copper, shield and trident or disc. The first action that fires ends the method.
        /// </summary>
        private void Use(float dt, bool input)
        {
            bool held = input && Input.GetMouseButton(1);
            bool click = input && Input.GetMouseButtonDown(1);
            if (!held)
            {
                // Releasing the button clears the repeat wait, so the next press is not delayed by
                // a leftover countdown.
                useClock = 0f;
                return;
            }

            // Example: at dt 0.05 the clock drops by 1 per frame. After it is set to 4 it reads 3,
            // 2, 1, 0, so the fourth frame fires and the hold repeats every 0.2 seconds.
            useClock -= dt * 20f;
            // Charging or Using blocks even fresh clicks. Otherwise only a click, or a countdown
            // that has run out, gets past this point.
            if (Charging || Using || (!click && useClock > 0f))
            {
                return;
            }

            // The wait is restarted before any branch, so the next repeat is delayed even if
            // nothing below takes the input.
            useClock = 4f;
            if (aimCrack)
            {
                // The crack only reacts to a fresh click, not to hold repeats, and it needs a
                // valid aim.
                if (click && aimOk)
                {
                    clickTaken = true;
                    attackTime = 0f;
                    leaving = true;
                }
                return;
            }

            Cell targeted = null;
            bool block = aimBlock && aimOk && cells.TryGetValue(aimCell, out targeted);
            // Sneaking skips block interaction only while an item sits in the selected slot or
            // slot 40, so that item can be used or placed on the block instead.
            bool sneak = sneaking && (Top(MinerInv.Selected) != null || Top(40) != null);
            if (block && !sneak && UseBlock(aimCell, targeted, click))
            {
                return;
            }

            if (StaffInHand)
            {
                if (click)
                {
                    clickTaken = true;
                    StaffPress();
                }
                return;
            }

            // Hand 0 is the selected hotbar slot and hand 1 is slot 40. Slot 40 is tried only when
            // nothing in the main hand produced an action.
            for (int hand = 0; hand < 2; hand++)
            {
                int slot = hand == 0 ? MinerInv.Selected : 40;
                Item held2 = Top(slot);
                if (Bucket(slot, held2, click))
                {
                    return;
                }

                if ((FlintSteel.Is(held2) || FlintSteel.IsPlain(held2)) && UseFlint(held2, slot, click))
                {
                    return;
                }

                if (block && UseBoneMeal(aimCell, targeted, held2, slot))
                {
                    return;
                }

                // A placeable id is looked up only when the aim is on an existing cell. Otherwise
                // id stays null and placing is skipped.
                string id = block ? PlaceableId(held2) : null;
                if (id != null)
                {
                    clickTaken = true;
                    Place(aimCell, aimFace, id, held2, slot);
                    return;
                }

                if (MCSpears.Of(held2) != null)
                {
                    clickTaken = true;
                    Lower(held2, hand == 0);
                    return;
                }

                // Edible food while not full, or copper held by a CuprumBody player, ends the
                // method with no action here. The off-hand is then never tried.
                if (hand == 0 && ((Edible(held2) && !MCSurvival.Full(ENT_Player.playerObject)) ||
                                  (CuprumBody.Is(ENT_Player.playerObject) && CuprumBody.IsCopper(held2))))
                {
                    return;
                }

                if (IsShield(held2))
                {
                    clickTaken = true;
                    RaiseShield(held2, hand == 0);
                    return;
                }

                if (Trident.IsAny(held2) || MinerDisc.Is(held2))
                {
                    clickTaken = true;
                    RaiseTrident(held2, hand == 0);
                    return;
                }
            }
        }

        /// <summary>
        /// Advances block breaking at 20 ticks per second while left-click is held. Each tick adds
        /// Progress to digProgress, and the block breaks at 1. Releasing the button or moving the
        /// aim to another cell throws away the progress. After a break, digDelay skips 5 ticks
        /// before the next block starts.
        /// </summary>
        private void Dig(float dt, bool held)
        {
            bool change = !held || (digging && digCell != aimCell);
            if (change)
            {
                digging = false;
                digProgress = 0f;
                digTicks = 0;
            }

            if (!held)
            {
                digClock = 0f;
            }
            else
            {
                if (attackTime < 0f)
                {
                    attackTime = 0f;
                }

                digClock += dt * 20f;
                // Every whole tick built up this frame is processed, so a long frame can run
                // several ticks. After a break, or when the cell vanishes, the loop stops and the
                // leftover ticks stay in digClock for the next frame.
                while (digClock >= 1f)
                {
                    digClock -= 1f;
                    if (digDelay > 0)
                    {
                        digDelay--;
                        continue;
                    }

                    if (!digging)
                    {
                        digging = true;
                        digCell = aimCell;
                        digProgress = 0f;
                        digTicks = 0;
                    }

                    // The cell was removed between ticks, so digging stops rather than working on
                    // empty space.
                    if (!cells.TryGetValue(digCell, out Cell cell))
                    {
                        digging = false;
                        break;
                    }

                    // Hard cells get speed 0. They still make hit sounds and dust below but never
                    // progress.
                    float speed = cell.hard ? 0f : Progress(cell.id);
                    // digTicks counts from 0, so the hit sound plays on ticks 0, 4, 8 and so on,
                    // every fifth of a second.
                    if (digTicks % 4 == 0)
                    {
                        BlockSound(cell.id, SoundHit);
                    }

                    digTicks++;
                    HitDust(digCell, aimFace, cell.id);
                    if (speed <= 0f)
                    {
                        continue;
                    }

                    digProgress += speed;
                    if (digProgress >= 1f)
                    {
                        Break(digCell);
                        digging = false;
                        digProgress = 0f;
                        digDelay = 5;
                        break;
                    }
                }
            }

            // The crack overlay is shown only once some progress exists, and it is toggled only
            // when its state changes.
            bool shown = digging && digProgress > 0f;
            if (crumble.gameObject.activeSelf != shown)
            {
                crumble.gameObject.SetActive(shown);
            }

            if (shown)
            {
                crumble.localPosition = digCell + Vector3.one * 0.5f;
                // The stage is floor(progress × 10) kept within 0 to 9. For example, 0.37 shows
                // stage 3.
                crumbleMat.mainTexture = stages[Mathf.Clamp((int)(digProgress * 10f), 0, 9)];
            }
        }

        /// <summary>
        /// Returns the share of a block broken per tick. An unknown def or negative hardness gives
        /// 0, which never breaks. Hardness 0 gives 1, which breaks on the first tick. Otherwise the
        /// tool speed is divided by hardness and by 30 with the right tool, or 100 without it.
        /// </summary>
        private float Progress(string id)
        {
            MCItemDef def = Def(id);
            if (def == null || def.hardness < 0f)
            {
                return 0f;
            }

            if (def.hardness == 0f)
            {
                return 1f;
            }

            (float speed, bool correct) = MCWorld.ToolOn(def, Top(MinerInv.Selected));
            // Being airborne and having the eyes in water each divide the speed by 5, so both
            // together slow digging by 25.
            if (!grounded)
            {
                speed /= 5f;
            }

            if (EyeInWater())
            {
                speed /= 5f;
            }

            // Example: speed 1 on hardness 1.5 with the right tool gives 1/45 per tick, which is
            // 45 ticks or 2.25 s. With the wrong tool it is 1/150, which is 7.5 s.
            return speed / def.hardness / (correct ? 30f : 100f);
        }

        /// <summary>
        /// Removes a cell and runs its effects. Bedrock and hard cells are refused. The cell record
        /// is read before Unraise removes it, so id and state stay usable for dust, sound and drops
        /// afterward.
        /// </summary>
        private void Break(Vector3Int c)
        {
            if (!cells.TryGetValue(c, out Cell cell) || IsBedrock(cell.id) || cell.hard)
            {
                return;
            }

            MCItemDef def = Def(cell.id);
            Item tool = Top(MinerInv.Selected);
            // Drops depend on the second value of ToolOn, the same "correct" flag that picks the
            // /30 divisor in Progress.
            bool right = def != null && MCWorld.ToolOn(def, tool).Item2;
            Spill(c);
            Unraise(c);
            if (cell.natural)
            {
                RemeshAround(c);
            }

            BreakDust(c, cell.id);
            BlockSound(cell.id, SoundBreak);
            NoteBroken(c, cell.id);

            // The upper half of a door gives no drops, so a two-part door yields its items once.
            if (right && (!IsDoor(cell.id) || Prop(cell.state, "half") != "upper"))
            {
                foreach (Item it in Drops(cell.id, cell.state))
                {
                    Pop(it, c);
                }
            }

            // Tool wear needs the block def for its hardness, so unknown blocks cost no
            // durability.
            if (def != null)
            {
                Wear(tool, def);
            }

            UpdateAround(c);
            Changed(c);
        }

        /// <summary>
        /// Maps a broken block id to the single item stack it yields. Random.Range with ints
        /// excludes the upper bound. Copper ore gives 2–5, nether gold ore 2–6 nuggets, and HeartId
        /// 1–3 clumps. Gravel gives flint one time in ten. Gilded blackstone gives 2–5 nuggets one
        /// time in ten, otherwise itself. A double slab gives 2.
        /// </summary>
        private static Item DropOf(string id, string state = null)
        {
            if (IsWallSign(id))
            {
                return MCItems.Create(SignItemOf(id), 1);
            }

            if (IsSlab(id))
            {
                return MCItems.Create(id, Prop(state, "type") == "double" ? 2 : 1);
            }

            switch (id)
            {
                case "grass_block":
                    return MCItems.Create("dirt", 1);
                case "stone":
                    return MCItems.Create("cobblestone", 1);
                case Gravel:
                    return MCItems.Create(Random.value < 1f / 10f ? "flint" : Gravel, 1);
                case "deepslate":
                    return MCItems.Create("cobbled_deepslate", 1);
                case "coal_ore":
                case "deepslate_coal_ore":
                    return MCItems.Create("coal", 1);
                case "iron_ore":
                case "deepslate_iron_ore":
                    return MCItems.Create("raw_iron", 1);
                case "copper_ore":
                case "deepslate_copper_ore":
                    return MCItems.Create("raw_copper", Random.Range(2, 6));
                case "diamond_ore":
                case "deepslate_diamond_ore":
                    return MCItems.Create("diamond", 1);
                case "gold_ore":
                case "deepslate_gold_ore":
                    return MCItems.Create("raw_gold", 1);
                case "nether_gold_ore":
                    return MCItems.Create("gold_nugget", Random.Range(2, 7));
                case "gilded_blackstone":
                    return Random.value < 1f / 10f
                        ? MCItems.Create("gold_nugget", Random.Range(2, 6))
                        : MCItems.Create("gilded_blackstone", 1);
                case HeartId:
                    return MCItems.Create("resin_clump", Random.Range(1, 4));
                default:
                {
                    // Any other id drops itself. EmeraldBlock instead clones the item data from
                    // Emeralds.Block, and returns null when that asset is missing.
                    if (id != EmeraldBlock)
                    {
                        return MCItems.Create(id, 1);
                    }

                    if (Emeralds.Block == null)
                    {
                        return null;
                    }

                    Item loot = Emeralds.Block.itemData.GetClone(null, false);
                    loot.itemAsset = Emeralds.Block;
                    MCItems.SetCount(loot, 1);
                    return loot;
                }
            }
        }

        /// <summary>
        /// Spawns a loose item near the centre of block c, with random jitter, a small sideways
        /// push and an upward speed of 0.2. A null item, which DropOf can return, is ignored.
        /// </summary>
        private void Pop(Item it, Vector3Int c)
        {
            if (it == null)
            {
                return;
            }

            Vector3 start = new Vector3(c.x + 0.5f + Rnd(0.25f), c.y + 0.5f + Rnd(0.25f) - 0.125f,
                c.z + 0.5f + Rnd(0.25f));
            Loose part = new Loose
            {
                item = it, p = start,
                v = new Vector3(Rnd(0.1f), 0.2f, Rnd(0.1f)),
                delay = 10, bob = Random.value * Mathf.PI * 2f
            };
            // Setting last equal to p means the first step starts with no gap between the previous
            // and current position.
            part.last = part.p;
            loose.Add(part);
            Show(part);
        }

        /// <summary>
        /// Charges durability for one block broken with tool. Nothing is charged without a tier,
        /// for unbreakable tiers, for instant-break blocks, or for spears and discs. Swords pay
        /// double.
        /// </summary>
        private void Wear(Item tool, MCItemDef bd)
        {
            MinerPickaxe.Tier tier = MinerPickaxe.TierOf(tool);
            if (tier == null || tier.unbreakable || bd.hardness == 0f || tier.kind == MinerPickaxe.Kind.Spear ||
                tier.kind == MinerPickaxe.Kind.Disc)
            {
                return;
            }

            // The data durability is used when there is one. Otherwise a per-material table
            // applies, and unknown materials fall back to 250.
            int maxUses = MCData.Def(tier.mcId)?.durability ?? 0;
            if (maxUses <= 0)
            {
                maxUses = tier.material switch
                {
                    "wooden" => 59,
                    "stone" => 131,
                    "copper" => 190,
                    "iron" => 250,
                    "emerald" => 700,
                    "golden" => 32,
                    "diamond" => 1561,
                    "netherite" => 2031,
                    _ => 250
                };
            }

            ENT_Player pl = ENT_Player.playerObject;
            // The cost is scaled so that tier.maxUses units last maxUses breaks. Example:
            // tier.maxUses 500 and durability 250 cost 2 units per block, so the tool lasts 250
            // breaks.
            MinerPickaxe.Wear(tool, pl != null ? pl.transform.position : Vector3.zero,
                (tier.kind == MinerPickaxe.Kind.Sword ? 2f : 1f) * tier.maxUses / maxUses);
            // If the selected slot no longer holds the same item object after wearing, the tool is
            // taken to have broken and the break sound plays.
            if (Top(MinerInv.Selected) != tool)
            {
                PlayLoose(toolBreak, 0.8f, 0.8f + Random.value * 0.4f);
            }

            MinerInv.Sync();
        }

        /// <summary>
        /// Bursts 64 particles from a 4×4×4 grid inside the block. Each flies outward from the
        /// centre with jitter, at speed (1 + two randoms) × 0.06, giving 0.06–0.18, plus 0.1
        /// upward. Nothing is spawned when the block has no face texture.
        /// </summary>
        private void BreakDust(Vector3Int c, string id)
        {
            Texture2D face = FaceTex(id);
            if (face == null)
            {
                return;
            }

            for (int x = 0; x < 4; x++)
            {
                for (int y = 0; y < 4; y++)
                {
                    for (int z = 0; z < 4; z++)
                    {
                        Vector3 q = new Vector3((x + 0.5f) / 4f, (y + 0.5f) / 4f, (z + 0.5f) / 4f);
                        Vector3 dir = q - Vector3.one * 0.5f +
                                      new Vector3(Rnd(0.4f), Rnd(0.4f), Rnd(0.4f));
                        dir = dir.normalized * ((Random.value + Random.value + 1f) * 0.15f * 0.4f) +
                              Vector3.up * 0.1f;
                        Fling(face, c + q, dir, 0.1f * (Random.value * 0.5f + 0.5f), 0.6f);
                    }
                }
            }
        }

        /// <summary>
        /// Spawns one particle on the hit face, smaller than the break dust. The offset n × 0.6
        /// puts it just outside the surface, which lies 0.5 from the centre. p1 and p2 span the
        /// face at random: p1 is up for x faces and right otherwise, so it is never parallel to the
        /// normal.
        /// </summary>
        private void HitDust(Vector3Int c, Vector3Int face, string id)
        {
            Texture2D tex = FaceTex(id);
            if (tex == null)
            {
                return;
            }

            Vector3 n = face;
            Vector3 p1 = face.x != 0 ? Vector3.up : Vector3.right;
            Vector3 p2 = Vector3.Cross(n, p1);
            Vector3 at = c + Vector3.one * 0.5f + n * 0.6f + p1 * Rnd(0.45f) + p2 * Rnd(0.45f);
            Vector3 dir = new Vector3(Rnd(0.4f), Rnd(0.4f) + 0.1f, Rnd(0.4f)) * 0.2f * 0.4f;
            Fling(tex, at, dir, 0.1f * (Random.value * 0.5f + 0.5f) * 0.6f, 0.6f);
        }

        /// <summary>
        /// Tracks attackSince, the seconds since the last swing, for Strength. Switching the held
        /// item restarts the count. The value is capped at 99. Only a left click that is a real
        /// attack resets it: not busy and not aimed at a valid block or the crack.
        /// </summary>
        private void CountAttack(float dt, bool input)
        {
            Item held = Top(MinerInv.Selected);
            if (held != attackHeld)
            {
                attackHeld = held;
                attackSince = 0f;
            }

            attackSince = Mathf.Min(attackSince + dt, 99f);
            if (!input || dying || eating != null || mainSpear != null || Charging || Using
                || !Input.GetMouseButtonDown(0) || (aimBlock && aimOk) || aimCrack)
            {
                return;
            }

            attackSince = 0f;
        }

        /// <summary>
        /// Charge is (attackSince + 0.025) × the item's speed, kept within 0 to 1. With speed 2,
        /// full strength comes 0.475 s after a swing.
        /// </summary>
        internal float Strength() => Mathf.Clamp01((attackSince + 0.025f) * CombatFatigue.SpeedOf(attackHeld));

        /// <summary>
        /// Kills the player for falling out of the world, and logs any exception from Kill. If the
        /// player survives, dying is cleared and the position returns to Spawn.
        /// </summary>
        private void FallOut(ENT_Player pl)
        {
            dying = true;
            vel = Vector3.zero;
            digging = false;
            try
            {
                pl.Kill(VoidDeath);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[dungeon] the void: " + e.Message);
            }

            if (!pl.dead)
            {
                dying = false;
                pos = Spawn;
            }

            Plugin.Log.LogInfo("[dungeon] fell out of the world");
        }

        /// <summary>
        /// Coroutine that loads the hurt and water clips one after another, each yield waiting for
        /// Clip. Every clip is appended through its callback, so the lists fill in load order: 3
        /// hit, 3 fire hurt, 4 drown, 18 swim, 2 splash, plus one fizz.
        /// </summary>
        private System.Collections.IEnumerator LoadHurtSounds()
        {
            for (int i = 1; i <= 3; i++)
            {
                yield return Clip("hit" + i + ".ogg", c => hitClips.Add(c));
                yield return Clip("fire_hurt" + i + ".ogg", c => fireHurtClips.Add(c));
            }

            for (int i = 1; i <= 4; i++)
            {
                yield return Clip("drown" + i + ".ogg", c => drownClips.Add(c));
            }

            for (int i = 1; i <= 18; i++)
            {
                yield return Clip("swim" + i + ".ogg", c => swimClips.Add(c));
            }

            yield return Clip("splash.ogg", c => splashClips.Add(c));
            yield return Clip("splash2.ogg", c => splashClips.Add(c));
            yield return Clip("fizz.ogg", c => fizz = c);
        }

        /// <summary>
        /// Returns all harm state to rest. fireTicks −20 is the resting value that HurtTick counts
        /// up from while standing in fire.
        /// </summary>
        private void ResetHurt()
        {
            invulnerable = hurtTime = 0;
            lastHurt = 0f;
            fireTicks = -20;
            soulTicks = 0;
            ClearPlayerEffects();
            air = MaxAir;
            wasInWater = false;
            Flush(false);
        }

        /// <summary>
        /// One harm tick, run per call. It counts down the invulnerability and red-flash timers,
        /// plays the water-entry splash, and then applies burning, soul burn, drowning, fire and
        /// lava in that order. It returns as soon as a step leaves the player dying.
        /// </summary>
        private void HurtTick(ENT_Player pl)
        {
            if (dying || pl == null)
            {
                return;
            }

            if (invulnerable > 0)
            {
                invulnerable--;
            }

            if (hurtTime > 0)
            {
                hurtTime--;
                if (hurtTime == 0)
                {
                    Flush(false);
                }
            }

            bool lava = InLava;
            bool water = InWater;
            if (water && !wasInWater)
            {
                // Velocity is turned into per-tick units. Horizontal parts count only 0.2 in the
                // impact. Example: falling at 20 per second gives per-tick 1 and impact 0.2, a
                // light splash. 0.25, the heavy-splash level, needs about 25 per second straight
                // down.
                Vector3 loose2 = vel / 20f;
                float impact = Mathf.Min(1f,
                    Mathf.Sqrt(loose2.x * loose2.x * 0.2f + loose2.y * loose2.y + loose2.z * loose2.z * 0.2f) *
                    0.2f);
                float pitch = 1f + (Random.value - Random.value) * 0.4f;
                if (impact >= 0.25f && heavySplash != null)
                {
                    PlayLoose(heavySplash, impact, pitch);
                }
                else if (splashClips.Count > 0)
                {
                    PlayLoose(splashClips[Random.Range(0, splashClips.Count)],
                        Mathf.Max(impact, 0.08f), pitch);
                }
            }

            wasInWater = water;

            if (fireTicks > 0)
            {
                // While burning, damage lands every 20 ticks. Lava skips it because it deals its
                // own damage below.
                if (fireTicks % 20 == 0 && !lava)
                {
                    Hurt(pl, 1f, OnFireDeath, fireHurtClips);
                }

                fireTicks--;
            }

            SoulBurnTick(pl, water);
            if (dying)
            {
                return;
            }

            if (EyeInWater())
            {
                air--;
                // Once air runs out it keeps falling to −20, then 2 damage is dealt and air goes
                // back to 0. So drowning hits every 20 ticks, and out of the water air refills by
                // 4 per tick.
                if (air <= -20)
                {
                    air = 0;
                    Hurt(pl, 2f, DrownDeath, drownClips);
                }
            }
            else if (air < MaxAir)
            {
                air = Mathf.Min(air + 4, MaxAir);
            }

            if (dying)
            {
                return;
            }

            bool burning = fireTicks > 0;
            int prev = fireTicks;
            if (InFire())
            {
                // Negative fireTicks is a grace period. From −20, 20 ticks in fire reach 0, and
                // the player is then set alight for at least 160 ticks. The contact damage below
                // applies every tick regardless.
                if (fireTicks < 0)
                {
                    fireTicks++;
                }
                else
                {
                    fireTicks += Random.Range(1, 3);
                }

                if (fireTicks >= 0)
                {
                    fireTicks = Mathf.Max(fireTicks, 160);
                }

                Hurt(pl, 1f, InFireDeath, fireHurtClips);
            }

            if (lava)
            {
                // Lava keeps the player burning for at least 300 ticks. Its fizz sound plays only
                // when Hurt actually applied the hit.
                fireTicks = Mathf.Max(fireTicks, 300);
                if (Hurt(pl, 4f, LavaDeath, fireHurtClips))
                {
                    PlayLoose(fizz, 0.4f, 2f + Random.value * 0.4f);
                }
            }

            if (water)
            {
                // Water puts out burning by dropping fireTicks to 0 at most. The fizz below plays
                // when burning has just ended this tick.
                fireTicks = Mathf.Min(0, fireTicks);
            }

            if (burning && fireTicks <= 0)
            {
                PlayLoose(fizz, 0.7f, 1.6f + (Random.value - Random.value) * 0.4f);
            }

            // When the player is not burning and fireTicks did not rise this tick, it goes back to
            // −20. Leaving fire before ignition therefore restores the full grace period.
            if (fireTicks <= 0 && fireTicks <= prev)
            {
                fireTicks = -20;
            }
        }

        /// <summary>
        /// Applies amount, on a 20-point scale, to the player. It returns false when the hit is
        /// ignored and true otherwise, even if Damage threw. A new hit starts 20 ticks of
        /// invulnerability. During the first 10 of them only a stronger hit counts, and only its
        /// excess: a 4 followed by a 6 deals 2 more.
        /// </summary>
        private bool Hurt(ENT_Player pl, float amount, string type, List<AudioClip> clips = null)
        {
            if (dying || Winning || pl == null || pl.dead)
            {
                return false;
            }

            float half = amount;
            if (invulnerable > 10)
            {
                if (amount <= lastHurt)
                {
                    return false;
                }

                half = amount - lastHurt;
            }
            else
            {
                // Only a fresh hit starts the red tint and a sound. Excess hits inside the window
                // are silent.
                invulnerable = 20;
                hurtTime = 10;
                Flush(true);
                List<AudioClip> pool = clips != null && clips.Count > 0 ? clips : hitClips;
                if (pool.Count > 0)
                {
                    PlayLoose(pool[Random.Range(0, pool.Count)], 1f,
                        (Random.value - Random.value) * 0.2f + 1f);
                }
            }

            lastHurt = amount;

            try
            {
                // The amount is rescaled to the player's maxHealth. For example, 2 on a 100-health
                // player deals 10.
                pl.Damage(new Damageable.DamageInfo
                {
                    amount = half * pl.maxHealth / 20f,
                    type = type, tags = new List<string> { "NoEffects" }
                });
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[dungeon] hurt: " + e.Message);
            }

            // A lethal hit freezes movement and digging so that the other tick methods stop
            // through their dying checks.
            if (pl.dead)
            {
                dying = true;
                vel = Vector3.zero;
                digging = false;
                Plugin.Log.LogInfo("[dungeon] died: " + type);
            }

            return true;
        }

        /// <summary>
        /// Tints every climber material red while on, and back to white when off. It acts only when
        /// the state changes.
        /// </summary>
        private void Flush(bool on)
        {
            if (flushed == on)
            {
                return;
            }

            flushed = on;
            Color tint = on ? new Color(1f, 0.55f, 0.55f) : Color.white;
            foreach (Material m in climberMats.Values)
            {
                if (m != null)
                {
                    m.color = tint;
                }
            }
        }

        /// <summary>
        /// Draws the air bubbles on the IMGUI repaint pass. It is skipped while an inventory is
        /// open, and when the eyes are out of water with full air. Textures load on first use.
        /// Without the air texture nothing is drawn, and a missing burst texture falls back to it.
        /// </summary>
        private void DrawAir()
        {
            if (Event.current.type != EventType.Repaint || MinerInvUI.AnyOpen
                                                        || (!EyeInWater() && air >= MaxAir))
            {
                return;
            }

            if (airTex == null)
            {
                airTex = Tex("air");
            }

            if (airBurstTex == null)
            {
                airBurstTex = Tex("air_bursting");
            }

            if (airTex == null)
            {
                return;
            }

            float scale = Mathf.Max(1, MinerInvUI.HudScaleNow);
            Matrix4x4 saved = GUI.matrix;
            // Drawing uses HUD-scaled units, at least 1. Width and height are the screen size in
            // those units, and the matrix is restored at the end.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float width = Mathf.Floor(Screen.width / scale);
            float height = Mathf.Floor(Screen.height / scale);
            int xMid = (int)width / 2 + 91;
            // The row sits 8 units higher while WitheromeoBar is on for the player.
            float y = height - 39f + 7f - 10f - (WitheromeoBar.On(ENT_Player.playerObject) ? 8 : 0);
            int airLeft = Mathf.Clamp(air, 0, MaxAir);
            // Bubbles are drawn right to left, 8 units apart, and the last partial one uses the
            // burst texture. Were MaxAir 300, air 152 gives full = ceil(150 × 10 / 300) = 5 and
            // half = ceil(5.07) − 5 = 1, so six icons show, the sixth bursting.
            int full = Mathf.CeilToInt((airLeft - 2) * 10f / MaxAir);
            int half = Mathf.CeilToInt(airLeft * 10f / MaxAir) - full;
            for (int i = 0; i < full + half; i++)
            {
                Texture2D icon = i >= full ? (airBurstTex ?? airTex) : airTex;
                MCAssets.Blit(icon, xMid - i * 8 - 9, y, 9f, 9f);
            }

            GUI.matrix = saved;
        }

        /// <summary>
        /// Eases aimYaw and headPitch toward a target. The spring closes 25% of the gap per
        /// twentieth of a second, or 12% while Winning, at any frame rate. The target is, in order:
        /// the win body, a nearby point of interest, an idle glance, or the movement heading nudged
        /// toward the mouse. Negative pitch looks up.
        /// </summary>
        private void Wander(float dt, bool hasMouse, float mouseYaw)
        {
            float spring = 1f - Mathf.Pow(Winning ? 0.88f : 0.75f, dt * 20f);
            // Counts as moving above horizontal speed 0.5. While still, the body yaw is used as
            // the forward direction.
            bool moving = vel.x * vel.x + vel.z * vel.z > 0.25f;
            float ahead = moving ? Mathf.Atan2(vel.x, vel.z) * Mathf.Rad2Deg : bodyYaw;
            float want = ahead;
            float wantPitch = 0f;
            placedClock = Mathf.Max(0f, placedClock - dt);
            if (WinLook(out Vector3 look) || Interest(ahead, moving ? 70f : 110f, out look))
            {
                Vector3 d = look - Eye;
                float f = new Vector2(d.x, d.z).magnitude;
                want = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                wantPitch = Mathf.Clamp(
                    Mathf.Atan2(-d.y, Mathf.Max(f, 0.01f)) * Mathf.Rad2Deg, -25f, 45f);
                glanceLeft = 0f;
            }
            else
            {
                if (moving)
                {
                    glanceLeft = 0f;
                }
                else if (glanceLeft > 0f)
                {
                    glanceLeft -= dt;
                }
                else if ((glanceClock -= dt) <= 0f)
                {
                    glanceClock = Random.Range(3f, 8f);
                    glanceLeft = Random.Range(0.8f, 2f);
                    glanceYaw = Random.Range(25f, 45f) * (Random.value < 0.5f ? -1f : 1f);
                    glancePitch = Random.Range(-8f, 15f);
                }

                if (glanceLeft > 0f)
                {
                    want = bodyYaw + glanceYaw;
                    wantPitch = glancePitch;
                }
                else if (hasMouse)
                {
                    want = ahead + Mathf.Clamp(Mathf.DeltaAngle(ahead, mouseYaw) * MouseShare, -MouseMost, MouseMost);
                }

                if (!grounded)
                {
                    // In the air the head tips up while rising and down while falling. Sneaking
                    // looks down 15°. Walking toward a spot 0.8 ahead with no footing looks down
                    // 25°, as at a ledge.
                    wantPitch += vel.y > 0f ? -12f : 12f;
                }
                else if (sneaking)
                {
                    wantPitch += 15f;
                }
                else if (moving)
                {
                    Vector3 step = new Vector3(vel.x, 0, vel.z).normalized * 0.8f;
                    if (!Footing(pos + step))
                    {
                        wantPitch += 25f;
                    }
                }
            }

            aimYaw += Mathf.DeltaAngle(aimYaw, want) * spring;
            headPitch += (wantPitch - headPitch) * spring;
        }

        /// <summary>
        /// Gives the look point on winBody while Winning and while the body is still among mobs.
        /// The height adds the relic hip height to the hip length shortened by the cosine of the
        /// lean.
        /// </summary>
        private bool WinLook(out Vector3 at)
        {
            at = Vector3.zero;
            if (!Winning || winBody == null || !mobs.Contains(winBody))
            {
                return false;
            }

            Mob body = winBody;
            at = body.p + Vector3.up *
                 (body.relicHipY + body.relicHip * Mathf.Cos(body.relicLean * Mathf.Deg2Rad));
            return true;
        }

        /// <summary>
        /// Picks what to look at within cone degrees of ahead, judged on horizontal angle only. A
        /// recent placement wins outright. Otherwise the nearest loose item within LookItems, by 3D
        /// distance, competes with the crack orb, measured horizontally. The orb must be within
        /// LookCrack, closer than the item, and more than 0.6 away.
        /// </summary>
        private bool Interest(float ahead, float cone, out Vector3 at)
        {
            at = Vector3.zero;
            Vector3 eye = Eye;
            bool InCone(Vector3 p)
            {
                Vector3 d = p - eye;
                return Mathf.Abs(Mathf.DeltaAngle(ahead, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg)) <= cone;
            }

            if (placedClock > 0f && InCone(placedAt))
            {
                at = placedAt;
                return true;
            }

            float best = float.MaxValue;
            foreach (Loose part in loose)
            {
                float f = (part.p - pos).magnitude;
                if (f > LookItems || f >= best || !InCone(part.p))
                {
                    continue;
                }

                best = f;
                at = part.p;
            }

            Vector3 orb = new Vector3(0.5f, CrackY, 0.5f);
            float ox = new Vector2(orb.x - pos.x, orb.z - pos.z).magnitude;
            if (crack != null && ox <= LookCrack && ox < best && ox > 0.6f && InCone(orb))
            {
                best = ox;
                at = orb;
            }

            return best < float.MaxValue;
        }

        /// <summary>
        /// Island membership is by column only, so every height in an island column counts.
        /// </summary>
        private bool OnIsland(Vector3Int c) => islandCols.Contains(new Vector2Int(c.x, c.z));

        /// <summary>
        /// Prepares the world on entering. It saves pending changes first, then reloads the island
        /// if the run or hub key changed. The mine is reloaded when that happens or the depth
        /// changes, and a null fracture means "here". Fires are rebuilt after any reload. Furnaces
        /// and growth then catch up by the run-clock time since leftAt, and a negative leftAt skips
        /// it.
        /// </summary>
        private void Furnish(ENT_Player pl, string fracture)
        {
            SaveNow();
            string who = HNRCharacters.HubKey(pl);
            string runId = HNRCharacters.RunId();
            string depth = fracture ?? "here";
            clockIn = HNRCharacters.RunClock();
            HNRCharacters.ClockReached(clockIn);

            // runShown is updated only at the end, so both of these checks compare against the
            // previous entry.
            bool fresh = runId != runShown;
            bool awake = who != hubShown;
            if (fresh || awake)
            {
                ClearLoose();
                ClearIsland();
                LoadIsland(who);
                hubShown = who;
            }

            bool burned = fresh || awake;
            if (fresh || awake || depth != mineShown)
            {
                ClearMine();
                LoadMine(depth);
                mineShown = depth;
                burned = true;
            }

            if (burned)
            {
                fires.Clear();
                fireDue.Clear();
                Settle();
                LoadFireLines(HNRCharacters.HubOf(who).fires);
                LoadFireLines(mine?.fires);
                SettleLeaves();
                SaveChanges();
            }

            runShown = runId;
            HNRCharacters.Hub home = HNRCharacters.HubOf(who);
            foreach (DungeonFurnace f in furnaces.Values)
            {
                double at = f.onIsland ? home.leftAt : (mine?.leftAt ?? -1d);
                if (at >= 0)
                {
                    CatchUp(f, clockIn - at);
                }
            }

            CatchUpGrowth(home.leftAt, mine?.leftAt ?? -1d);
        }

        /// <summary>
        /// Stamps clockIn, the run clock read in Furnish, as leftAt on the shown hub and the mine.
        /// It then marks both dirty so SaveNow writes them. Any exception is logged, not thrown.
        /// </summary>
        private void LeaveFurnished()
        {
            try
            {
                if (hubShown != null)
                {
                    HNRCharacters.HubOf(hubShown).leftAt = clockIn;
                }

                if (mine != null)
                {
                    mine.leftAt = clockIn;
                }

                fireSaveIsland = fireSaveMine = false;
                islandDirty = mineDirty = true;
                SaveNow();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[dungeon] keeping the island and the mine: " + e.Message);
            }
        }

        /// <summary>
        /// Keys are gathered first because Unraise changes cells, and changing a Dictionary while
        /// enumerating it throws. Natural cells, bedrock and anything off the island stay.
        /// </summary>
        private void ClearIsland()
        {
            List<Vector3Int> cut = new List<Vector3Int>();
            foreach (KeyValuePair<Vector3Int, Cell> kv in cells)
            {
                if (!kv.Value.natural && !IsBedrock(kv.Value.id) && OnIsland(kv.Key))
                {
                    cut.Add(kv.Key);
                }
            }

            foreach (Vector3Int c in cut)
            {
                Unraise(c);
            }

            ClearFluids(true);
            ClearMobs(true);
        }

        /// <summary>
        /// Rebuilds the island from the hub's saved lines. A line is skipped if it fails to parse,
        /// lies off the island, hits an occupied or reserved cell, or names an unplaceable id.
        /// WaterLine and LavaLine ids become fluid sources. n counts only placed blocks.
        /// </summary>
        private void LoadIsland(string who)
        {
            HNRCharacters.Hub h = HNRCharacters.HubOf(who);
            int n = 0;
            foreach (string line in h.blocks)
            {
                if (!ParseBlock(line, out Vector3Int c, out string id, out string st) || !OnIsland(c) ||
                    cells.ContainsKey(c) || Reserved(c))
                {
                    continue;
                }

                if (id == WaterLine || id == LavaLine)
                {
                    LaySource(c, id == LavaLine);
                }
                else if (Placeable(id))
                {
                    Raise(c, id, st);
                    n++;
                }
            }

            foreach (string line in h.furnaces)
            {
                LoadFurnace(line, true);
            }

            // Furnace and chest lines are loaded before MakeFurnaces and MakeChests run. Signs are
            // loaded before MakeChests as well.
            MakeFurnaces(true);

            foreach (string line in h.chests)
            {
                LoadChest(line, true);
            }

            foreach (string line in h.signs)
            {
                LoadSign(line, true);
            }

            MakeChests(true);
            Plugin.Log.LogInfo("[dungeon] " + who + "'s island: " + n + " built, " + h.furnaces.Count + " furnaces");
        }

        /// <summary>
        /// Rewrites each hub list from scratch out of the current world, then saves the hub. Only
        /// built, non-natural, non-bedrock cells listed in islandBuilt are kept. Source fluids are
        /// appended to the same block list, and LoadIsland tells them apart by id. Nothing happens
        /// until a hub has been shown.
        /// </summary>
        private void SaveIsland()
        {
            if (hubShown == null)
            {
                return;
            }

            HNRCharacters.Hub h = HNRCharacters.HubOf(hubShown);
            h.blocks = new List<string>();
            foreach (Vector3Int c in islandBuilt)
            {
                if (cells.TryGetValue(c, out Cell cell) && !cell.natural && !IsBedrock(cell.id))
                {
                    h.blocks.Add(BlockLine(c, cell.id, cell.state));
                }
            }

            foreach (KeyValuePair<Vector3Int, Fluid> kv in fluids)
            {
                if (kv.Value.source && OnIsland(kv.Key))
                {
                    h.blocks.Add(FluidLine(kv.Key, kv.Value.kind));
                }
            }

            h.furnaces = new List<string>();
            foreach (DungeonFurnace f in furnaces.Values)
            {
                if (f.onIsland)
                {
                    h.furnaces.Add(f.Save());
                }
            }

            h.chests = new List<string>();
            foreach (DungeonChest c in chests.Values)
            {
                if (c.onIsland)
                {
                    h.chests.Add(c.Save());
                }
            }

            h.signs = new List<string>();
            foreach (KeyValuePair<Vector3Int, SignText> kv in signs)
            {
                if (OnIsland(kv.Key))
                {
                    h.signs.Add(kv.Value.Save(kv.Key));
                }
            }

            h.fires = FireLines(true);

            HNRCharacters.SaveHub(hubShown);
        }

        /// <summary>
        /// Writes "x,y,z,id,state". A null state becomes empty, as in "3,64,-2,stone,".
        /// </summary>
        private static string BlockLine(Vector3Int c, string id, string state)
            => c.x + "," + c.y + "," + c.z + "," + id + "," + state;

        private static bool ParseBlock(string line, out Vector3Int c, out string id, out string state)
        {
            c = default;
            id = state = null;
            // The split makes at most 5 parts, so commas inside the state stay in it. A null line
            // parses as empty and fails the check below.
            string[] p = (line ?? "").Split(new[] { ',' }, 5);
            if (p.Length < 3 || !int.TryParse(p[0], out int x) || !int.TryParse(p[1], out int y) ||
                !int.TryParse(p[2], out int z))
            {
                return false;
            }

            c = new Vector3Int(x, y, z);
            // Lines with only coordinates still succeed. For example, "1,2,3" gives an empty id
            // and state, which LoadIsland then treats as unplaceable.
            id = p.Length > 3 ? p[3] : "";
            state = p.Length > 4 ? p[4] : "";
            return true;
        }
    }
}
