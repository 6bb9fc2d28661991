/*
 * Runs three staff casts: a pull that hides a loose item and has it reappear in front of the
 * player, a hex that marks an aimed point and spawns a hex there, and a write that charges in four
 * stages and slams down an enchanted book whose icon is drawn onto it texel by texel. The tick
 * methods share castClock, castReleased and castStruck. Each cast strikes once, at the point where
 * castStruck is first set, and it checks the mana cost again at that moment before spending it.
 * Work that is still in flight lives in the pulled and writings lists, which PulledTick and
 * BooksTick walk every frame. The item's held flag stays true until its entry finishes or is
 * dropped.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        // a point ahead of you at chest height
        internal Vector3 HexFront()
        {
            // If Forward() is (0,0,1) and pos is the origin, this gives (0, 1.2, 1.5).
            return pos + Forward() * 1.5f + Vector3.up * 1.2f;
        }

        // screen point over the pull target, and how far the pull is charged
        internal bool PullMark(out Vector3 sp, out float charge)
        {
            // The outputs are set before any early return, so callers get zeros whenever the
            // result is false.
            sp = Vector3.zero;
            charge = 0f;
            // During a pull the mark follows the locked target until the strike beat, and then
            // shows nothing. Outside a pull it shows the current pullTarget candidate.
            Loose l = casting == StaffCast.Pull ? (castStruck ? null : pullLocked) : pullTarget;
            if (l == null || cam == null || stage == null || !StaffInHand) return false;
            // Items with a transform use its stage-local position raised 0.1. Items without one
            // use l.p raised 0.35. Either point goes through stage.TransformPoint before
            // projection.
            Vector3 at = l.t != null ? l.t.localPosition + Vector3.up * 0.1f : l.p + Vector3.up * 0.35f;
            sp = cam.WorldToScreenPoint(stage.TransformPoint(at));
            // A z of zero or less means the point is behind the camera, where the x and y from
            // WorldToScreenPoint are meaningless.
            if (sp.z <= 0f) return false;
            // Charge reaches 1 at the same 0.48 beat where PullTick strikes. For example, a
            // castClock of 0.24 gives 0.5.
            charge = casting == StaffCast.Pull ? Mathf.Clamp01(castClock / 0.48f) : 0f;
            return true;
        }

        /// <summary>
        /// Strikes once when castClock reaches 0.48, pulling the locked item apart for 2 mana, and
        /// ends the cast at 0.95.
        /// </summary>
        private void PullTick()
        {
            // struck at the charge beat, not the release, so fast clicking still gets the hit you charged
            if (!castStruck && castClock >= 0.48f)
            {
                castStruck = true;
                Ground(false);
                Loose l = pullLocked;
                // The pull needs the item still in loose, fly negative, not already held by
                // another pull or a writing, and at least 2 mana. If any check fails, nothing is
                // spent, but the strike still counts.
                if (l != null && loose.Contains(l) && l.fly < 0 && !l.held && ArchieMana.Value >= 2f)
                {
                    ArchieMana.Set(ArchieMana.Value - 2f);
                    PullApart(l);
                }
                // The lock is cleared whether or not the pull went through, so a new cast has to
                // lock again.
                pullLocked = null;
            }
            if (castClock >= 0.95f) CastEnd(false);
        }

        // hides the thing in a burst of glyphs and queues it to reappear in front of you
        private void PullApart(Loose l)
        {
            // Setting held and zeroing the velocity freezes the item; PulledTick clears held when
            // it settles.
            l.held = true;
            l.v = Vector3.zero;
            Vector3 from = l.t != null ? l.t.localPosition : l.p + Vector3.up * 0.25f;
            // The object stays hidden until PulledTick reactivates it 0.5 s in.
            if (l.t != null) l.t.gameObject.SetActive(false);
            Vector3 to = pos + Forward() * 1.1f + Vector3.up;
            // If a 0.3-unit box at the landing spot is blocked, the item lands 1.2 above the
            // player instead.
            if (Blocked(to - Vector3.one * 0.15f, to + Vector3.one * 0.15f)) to = pos + Vector3.up * 1.2f;
            pulled.Add(new Pulled { l = l, from = from, to = to });
            // Eighteen sparks scatter from the old spot at speeds between 1 and 2.4.
            for (int i = 0; i < 18; i++)
                AddWisp(ArchieSpells.Spell, from, Random.onUnitSphere * Random.Range(1f, 2.4f), Random.Range(0.3f, 0.6f), 0.1f,
                    ArchieSpells.Curse(Random.value), 0.85f, true);
            for (int i = 0; i < 6; i++)
                AddWisp(ArchieWrite.Glyphs, from, Random.onUnitSphere * 1.2f + Vector3.up * 0.6f, 0.5f, 0.14f,
                    ArchieSpells.Curse(0.6f), 0.9f, false);
        }

        // pulled things stream glyphs toward where they land, then reappear there and settle;
        // held stays true until they do
        private void PulledTick(float dt)
        {
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = pulled.Count - 1; i >= 0; i--)
            {
                Pulled p = pulled[i];
                Loose l = p.l;
                // If the item has left loose or lost its transform, its held flag is released and
                // the entry is dropped.
                if (!loose.Contains(l) || l.t == null) { l.held = false; pulled.RemoveAt(i); continue; }
                p.t += dt;
                // The first 0.5 s of p.t only stream glyphs from the old spot toward the new one.
                if (p.t < 0.5f)
                {
                    if (p.t >= p.streamAt)
                    {
                        // A seeking wisp is spawned about every 0.02 s of p.t, and never more than
                        // one per frame.
                        p.streamAt = p.t + 0.02f;
                        Wisp f = AddWisp(ArchieSpells.Spell, p.from + Random.insideUnitSphere * 0.2f, Vector3.zero,
                            0.35f, 0.09f, ArchieSpells.Curse(Random.value), 1f, true);
                        if (f != null) { f.seek = true; f.home = p.to + Random.insideUnitSphere * 0.1f; }
                    }
                }
                else
                {
                    // The back flag makes the reappearance (activating, sound, burst) happen only
                    // once.
                    if (!p.back)
                    {
                        p.back = true;
                        l.t.gameObject.SetActive(true);
                        ThingSay(ArchieSpells.SndAppear, 0.5f, 0.95f, 1.05f);
                        for (int k = 0; k < 14; k++)
                            AddWisp(ArchieSpells.Spell, p.to, Random.onUnitSphere * 1.4f, Random.Range(0.3f, 0.5f), 0.09f,
                                ArchieSpells.Curse(Random.value), 0.85f, true);
                    }
                    // grows out of the glyphs, a turn on the vertical as it goes
                    float u = Mathf.Clamp01((p.t - 0.5f) / 0.3f);
                    // u runs from 0 to 1 between p.t 0.5 and 0.8. For example, p.t 0.65 gives u
                    // 0.5.
                    l.t.localScale = Vector3.one * MinerPickaxe.EaseOutBack(u);
                    // The item bobs 0.04 around the landing point and turns 90 degrees per second
                    // of p.t.
                    l.t.localPosition = p.to + Vector3.up * (Mathf.Sin(p.t * 6f) * 0.04f);
                    l.t.localRotation = Quaternion.Euler(0f, p.t * 90f, 0f);
                    // At 1.25 s the item settles. Its scale is reset, and p and last are set 0.25
                    // below the landing point, matching the offset PullApart adds to p. Its motion
                    // and delay are cleared before held is released.
                    if (p.t >= 1.25f)
                    {
                        l.t.localScale = Vector3.one;
                        l.p = l.last = p.to - Vector3.up * 0.25f;
                        l.v = Vector3.zero;
                        l.delay = 0;
                        l.held = false;
                        pulled.RemoveAt(i);
                    }
                }
            }
        }

        // the hex lands where you look, clamped in reach and height, and needs room and a clear sight line
        private void HexAim()
        {
            // Without a far hit, the aim falls back to a point 2.5 ahead.
            Vector3 where = farHit ? aimPoint : pos + Forward() * 2.5f;
            Vector3 flat = new Vector3(where.x - pos.x, 0f, where.z - pos.z);
            // Horizontal reach is capped at 3.5 in the same direction. A hit 5 away lands 3.5
            // away.
            if (flat.magnitude > 3.5f) flat = flat.normalized * 3.5f;
            // Height is the hit point plus 1, kept between 0.6 and 2.4 above pos.y. A hit at
            // pos.y−2 gives pos.y−1, which is raised to pos.y+0.6.
            Vector3 p = new Vector3(pos.x + flat.x, Mathf.Clamp(where.y + 1f, pos.y + 0.6f, pos.y + 2.4f), pos.z + flat.z);
            castPoint = p;
            // The room test uses a box with half-extents 0.2 by 0.4 by 0.2 around the point.
            Vector3 he = new Vector3(0.2f, 0.4f, 0.2f);
            castPointOk = !Blocked(p - he, p + he) && Clear(Eye, p, new Vector3Int(int.MinValue, 0, 0));
        }

        /// <summary>
        /// Before release it aims and draws the mark each frame. After release the aim is frozen,
        /// and the strike lands at CastT 0.48.
        /// </summary>
        private void HexCastTick(float dt, bool held)
        {
            // the mark tracks where you're looking while the button is down; releasing early still
            // waits out the charge, so a quick click still gets the hit
            if (!castReleased)
            {
                HexAim();
                // The marker's charge reaches 1 after 0.8 s of holding.
                Marker(castPoint, castPointOk, Mathf.Clamp01(castClock / 0.8f), dt);
                if (!held)
                {
                    // Letting go with a bad aim or less than 10 mana denies the cast, and nothing
                    // is spent.
                    if (!castPointOk || ArchieMana.Value < 10f) { Abilities.DenySecond(); CastEnd(true); return; }
                    castReleased = true;
                    // The recorded release time is never below 0.3, even for a very quick click.
                    castReleaseAt = Mathf.Max(castClock, 0.3f);
                }
                return;
            }
            float t = CastT;
            if (!castStruck && t >= 0.48f)
            {
                castStruck = true;
                Ground(false);
                // Aim validity comes from the last HexAim before release, while mana is checked
                // again now, since it may have changed during the wind-up.
                if (castPointOk && ArchieMana.Value >= 10f)
                {
                    ArchieMana.Set(ArchieMana.Value - 10f);
                    SpawnHex(castPoint);
                }
            }
            if (t >= 0.95f) CastEnd(false);
        }

        // The landing mark: glyphs drawn in toward the point, and a pulsing core that quickens with the charge.
        private void Marker(Vector3 p, bool ok, float charge, float dt)
        {
            // Nothing is drawn while the aim is invalid.
            if (!ok) return;
            markClock -= dt;
            if (markClock <= 0f)
            {
                // Two seeking glyphs are spawned every 0.03 s.
                markClock = 0.03f;
                for (int k = 0; k < 2; k++)
                {
                    Vector3 off = Random.onUnitSphere;
                    // The vertical part is folded into the range −0.25 to 0.35 before normalising,
                    // so glyphs mostly start around the sides rather than far above or below.
                    off.y = Mathf.Abs(off.y) * 0.6f - 0.25f;
                    off.Normalize();
                    // As charge rises, the start radius shrinks from 0.75 to 0.55 and the size
                    // grows from 0.08 to 0.1.
                    Wisp w = AddWisp(ArchieSpells.Spell, p + off * Mathf.Lerp(0.75f, 0.55f, charge),
                        Vector3.zero, 0.4f, Mathf.Lerp(0.08f, 0.1f, charge), ArchieSpells.Curse(0.3f + 0.7f * Random.value), 1f, true);
                    if (w != null) { w.seek = true; w.home = p; }
                }
            }
            coreClock -= dt;
            if (coreClock <= 0f)
            {
                // The core is respawned every 0.06 s.
                coreClock = 0.06f;
                float tn = Time.unscaledTime;
                // The pulse runs on unscaled time at 7 to 15 radians per second, faster as charge
                // rises.
                float pulse = 0.5f + 0.5f * Mathf.Sin(tn * Mathf.Lerp(7f, 15f, charge));
                // The Spell sprites stand in when no Star sprites are loaded.
                Sprite[] board = ArchieSpells.Star.Length > 0 ? ArchieSpells.Star : ArchieSpells.Spell;
                AddWisp(board, p, Vector3.zero, 0.15f, Mathf.Lerp(0.12f, 0.24f, charge) * (0.85f + 0.3f * pulse),
                    ArchieSpells.Curse(0.75f + 0.25f * pulse), 1f, false);
                // The spark chance per core tick goes from 15% at no charge to 50% at full charge.
                if (Random.value < 0.15f + 0.35f * charge)
                    AddWisp(ArchieSpells.Spell, p, Random.onUnitSphere * 0.8f + Vector3.up * 0.4f, Random.Range(0.3f, 0.5f), 0.07f,
                        ArchieSpells.Curse(0.9f), 0.92f, true);
            }
        }

        // The write lands in the open cell on the face you look at, within reach and in sight.
        private void WriteAim()
        {
            // The flag is reset first, so every early return leaves the aim invalid.
            castPointOk = false;
            if (!farHit) return;
            // The target is the neighbouring cell across the face that was hit.
            Vector3Int cell = farCell + farFace;
            Vector3 aimedAt = cell + new Vector3(0.5f, 0.5f, 0.5f);
            // The cell centre must be within Reach of Eye, its inner box must not be blocked, and
            // Clear must pass from Eye to the centre.
            if ((aimedAt - Eye).magnitude > Reach || Blocked(cell + new Vector3(0.2f, 0.1f, 0.2f), cell + new Vector3(0.8f, 0.9f, 0.8f))
                || !Clear(Eye, aimedAt, farCell)) return;
            castPoint = aimedAt;
            castPointOk = true;
        }

        // Charges in four stages while held. Releasing at full charge with a clear aim and 70 mana
        // swings the staff round and strikes; anything else fizzles.
        private void WriteTick(float dt, bool held)
        {
            if (!castReleased)
            {
                float charge = WriteCharge;
                WriteCharging(dt, charge);
                // The stage is the charge in quarters, capped at 4, so a charge of 0.5 gives 2.
                // The tiny epsilon lets a charge that falls a hair short of a quarter from float
                // rounding still count.
                int st = Mathf.Min(4, (int)(charge * 4f + 0.0001f));
                // Stages only go up, so each threshold fires its kick, sound and burst once.
                if (st > writeStage)
                {
                    writeStage = st;
                    // Each new stage adds 22 + 6 times the stage to writePumpV (28 at stage 1, 46
                    // at stage 4) and 14 to dipV.
                    writePumpV += 22f + 6f * st;
                    dipV += 14f;
                    // Stages 1 to 3 play the stage sound at rising pitch, while stage 4 marks the
                    // charge full.
                    if (st < 4)
                    {
                        StaffSay(ArchieWrite.SndStage, 0.5f, 0.85f + 0.15f * st, 0.9f + 0.15f * st);
                        StageBurst(st);
                    }
                    else
                    {
                        writeFull = true;
                        StaffSay(ArchieWrite.SndFull, 0.6f, 1f, 1f);
                        FullBurst();
                    }
                }
                HumAt(charge);
                // The landing cell is aimed and marked only once the charge is full.
                if (writeFull) { WriteAim(); Marker(castPoint, castPointOk, 1f, dt); }
                if (!held)
                {
                    Hum(false);
                    // Any release short of full charge, a valid aim and 70 mana fizzles without
                    // spending anything.
                    if (!writeFull || !castPointOk || ArchieMana.Value < 70f)
                    {
                        StaffSay(ArchieWrite.SndFizzle, 0.5f, 0.95f, 1.05f);
                        Abilities.DenySecond();
                        CastEnd(true);
                        return;
                    }
                    castReleased = true;
                    castReleaseAt = castClock;
                    slamSpinFrom = staffSpin;
                    // The slam spins to the next multiple of 90 at or above staffSpin, plus 180.
                    // From 100 that is 180 + 180 = 360.
                    slamSpinTo = Mathf.Ceil(staffSpin / 90f) * 90f + 180f;
                    StaffSay(ArchieWrite.SndWhoosh, 0.5f, 0.9f, 1.05f);
                }
                return;
            }
            // Timing after release is measured from castReleaseAt.
            float t = castClock - castReleaseAt;
            if (!castStruck && t >= WriteHit)
            {
                castStruck = true;
                WriteStrike();
            }
            if (t >= WriteDone) CastEnd(false);
        }

        // The charge visual: glyphs drawn in to the orb from around you, motes rising off the ground,
        // and sparks off the orb, all quickening with the charge.
        private void WriteCharging(float dt, float c)
        {
            fxClock -= dt;
            if (fxClock > 0f) return;
            fxClock = Mathf.Lerp(0.07f, 0.018f, c);
            Vector3 at = OrbAt();
            float ang = Random.value * Mathf.PI * 2f;
            float rad = Mathf.Lerp(2.2f, 1.2f, c);
            Vector3 start = new Vector3(pos.x + Mathf.Cos(ang) * rad, pos.y + Random.Range(0.1f, Tall), pos.z + Mathf.Sin(ang) * rad);
            Wisp f = AddWisp(ArchieWrite.Glyphs, start, Vector3.zero, Mathf.Lerp(0.9f, 0.5f, c), 0.15f, ArchieSpells.Curse(0.5f + 0.5f * Random.value), 1f, false);
            if (f != null) { f.seek = true; f.home = at; }
            if (Random.value < 0.4f + 0.6f * c)
            {
                // a mote rising off the ground around you
                float da = Random.value * Mathf.PI * 2f;
                float dr = Mathf.Lerp(1.4f, 0.8f, c) * Random.Range(0.6f, 1f);
                Vector3 fwd = new Vector3(Mathf.Cos(da), 0f, Mathf.Sin(da));
                AddWisp(ArchieWrite.Motes, new Vector3(pos.x, pos.y + 0.05f, pos.z) + fwd * dr, -fwd * 0.3f + Vector3.up * Random.Range(0.8f, 1.6f) * (0.6f + c),
                    Random.Range(0.6f, 1f), 0.1f, ArchieSpells.Curse(Random.value), 0.98f, true);
            }
            if (Random.value < 0.2f + 0.6f * c)
                AddWisp(ArchieSpells.Spell, at, Random.onUnitSphere * 1.5f + Vector3.up * 0.5f, Random.Range(0.3f, 0.5f), 0.1f,
                    ArchieSpells.Curse(0.9f), 0.9f, true);
        }

        private void StageBurst(int st)
        {
            Vector3 ground = new Vector3(pos.x, pos.y + 0.06f, pos.z);
            Vector3 at = OrbAt();
            int n = 16 + 8 * st;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                AddWisp(ArchieWrite.Motes, ground + dir * 0.4f, dir * (2f + st), 0.5f, 0.1f, ArchieSpells.Curse(0.5f + 0.5f * Random.value), 0.9f, true);
            }
            for (int i = 0; i < 4 + 2 * st; i++)
                AddWisp(ArchieWrite.Glyphs, at, Random.onUnitSphere * 1.5f, 0.6f, 0.15f, ArchieSpells.Curse(0.7f), 0.9f, false);
        }

        private void FullBurst()
        {
            Vector3 at = OrbAt();
            for (int i = 0; i < 26; i++)
                AddWisp(ArchieSpells.Spell, at, Random.onUnitSphere * Random.Range(1.5f, 3f), Random.Range(0.4f, 0.7f), 0.12f,
                    ArchieSpells.Curse(Random.value), 0.88f, true);
            for (int i = 0; i < 10; i++)
                AddWisp(ArchieWrite.Glyphs, at, Random.onUnitSphere * 2f, 0.7f, 0.16f, ArchieSpells.Curse(0.8f), 0.9f, false);
        }

        // The slam itself: circles on the ground and a book coming off where the glyph falls.
        private void WriteStrike()
        {
            // The impact effects centre on the staff's butt.
            Vector3 ground = StaffButt();
            StaffSay(ArchieWrite.SndSlam, 0.7f, 0.95f, 1.05f);
            BoomSay(ArchieWrite.SndBoom, 0.45f, 0.9f, 1.05f);
            Ground(true);
            // Ten booms sit about 36 degrees apart, each jittered by up to 0.3 radians.
            for (int ring = 0; ring < 10; ring++)
            {
                float ang = ring * Mathf.PI * 2f / 10f + Random.value * 0.3f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                AddWisp(ArchieWrite.Booms, ground + dir * Random.Range(0.3f, 1.1f) + Vector3.up * 0.25f, dir * 0.6f,
                    Random.Range(0.4f, 0.7f), Random.Range(0.7f, 1.2f), Color.white, 0.95f, true);
            }
            ENT_Player p = ENT_Player.playerObject;
            // A voice line plays on about half of the slams.
            if (p != null && Random.value < 0.5f) VoiceLines.Fire("archie_rite", p);
            // The slam effects play even if no book follows, because aim and mana are checked
            // again here.
            if (!castPointOk || ArchieMana.Value < 70f) return;
            ArchieMana.Set(ArchieMana.Value - 70f);
            // The 70 mana is refunded when no book could be made.
            if (!BeginBook(castPoint)) ArchieMana.Set(ArchieMana.Value + 70f);
        }

        // A random enchanted book, cursed with binding, appears held at the point, and its icon is set up
        // to be written onto it texel by texel.
        private bool BeginBook(Vector3 at)
        {
            // With no enchant ids there is nothing to write, and the caller refunds the mana.
            if (Enchants.All.Length == 0) return false;
            string id = Enchants.All[Random.Range(0, Enchants.All.Length)];
            // The chosen id is joined with binding_curse into one comma-separated spec.
            Item book = Enchants.CreateBook(id + ",binding_curse");
            if (book == null) return false;
            // Being held lets BooksTick drive the book's transform until BookDone lets go. bob
            // starts at a random phase.
            Loose l = new Loose { item = book, p = at - Vector3.up * 0.25f, held = true, delay = 40, bob = Random.value * Mathf.PI * 2f };
            l.last = l.p;
            loose.Add(l);
            Show(l);
            spentBooks.Add(book);
            MCSave.MarkDirty();
            Writing wr = new Writing { l = l, at = at };
            Texture2D icon = MinerItems.Icon(book);
            // Without an icon or a transform, the writing keeps an empty order and a null mask, so
            // BooksTick ends it at once and goes straight to the pulse.
            if (icon != null && l.t != null)
            {
                // The source pixels are read from a readable texture. If that is a separate copy,
                // it is destroyed once read.
                Texture2D readable = Readable(icon);
                wr.src = readable.GetPixels32();
                wr.w = readable.width;
                wr.h = readable.height;
                if (readable != icon) Object.Destroy(readable);
                // cur starts with every texel empty and is filled in as texels are revealed.
                wr.cur = new Color32[wr.src.Length];
                // top row first, so the glyph is written downward
                for (int y = wr.h - 1; y >= 0; y--)
                    for (int x = 0; x < wr.w; x++)
                        if (wr.src[y * wr.w + x].a > 0) wr.order.Add(y * wr.w + x);
                // Point filtering and clamping keep each mask texel as a hard block for the voxel
                // mesh.
                wr.mask = new Texture2D(wr.w, wr.h, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    name = "hnr_write_mask"
                };
                // Inactive children are included. The first mesh is saved as whole before every
                // filter is cleared, so the book starts invisible and BookDone can restore it.
                wr.filters = l.t.GetComponentsInChildren<MeshFilter>(true);
                wr.whole = wr.filters.Length > 0 ? wr.filters[0].sharedMesh : null;
                foreach (MeshFilter mf in wr.filters) mf.sharedMesh = null;
            }
            // The writing is tracked even without an icon, so the book still gets its pulse and
            // release.
            writings.Add(wr);
            PenSay(ArchieWrite.SndBegin, 0.5f, 1f);
            Plugin.Log.LogInfo("[archie] Write in the dungeon: " + id);
            return true;
        }

        // Where texel i of the writing sits as a local point in our stage, read off the voxel mesh's own
        // transform.
        private Vector3 TexelAt(Writing wr, int i)
        {
            // Without a usable mesh filter, every texel maps to the writing's centre.
            if (wr.filters == null || wr.filters.Length == 0 || wr.filters[0] == null) return wr.at;
            // The index is row-major with row 0 at the bottom, matching the layout of GetPixels32.
            int sx = i % wr.w, sy = i / wr.w;
            // Both axes are divided by w. With w 16, texel (0,15) maps to (−0.46875, 0.46875).
            Vector3 local = new Vector3((sx + 0.5f - wr.w / 2f) / wr.w, (sy + 0.5f - wr.h / 2f) / wr.w, 0f);
            // The point goes from the first filter's local space to world space, then into stage
            // space.
            return stage.InverseTransformPoint(wr.filters[0].transform.TransformPoint(local));
        }

        // The writing itself: the book turns toward the camera and its icon is drawn onto it texel by texel,
        // the voxel mesh rebuilt from the growing mask; once finished it pulses and is let go.
        private void BooksTick(float dt)
        {
            if (writings.Count == 0) return;

            // The facing is yaw only. The camera's forward is taken into stage space and
            // flattened, and identity is kept when looking almost straight up or down.
            Quaternion face = Quaternion.identity;
            if (cam != null)
            {
                Vector3 flat = stage.InverseTransformDirection(cam.transform.forward);
                flat.y = 0f;
                if (flat.sqrMagnitude > 0.0001f) face = Quaternion.LookRotation(flat.normalized);
            }
            float now = Time.unscaledTime;
            for (int i = writings.Count - 1; i >= 0; i--)
            {
                Writing wr = writings[i];
                Loose l = wr.l;
                // A book that vanished is cleaned up without being let go.
                if (!loose.Contains(l) || l.t == null) { BookDone(wr, false); writings.RemoveAt(i); continue; }
                wr.t += dt;
                // The book bobs 0.05 around its point while it is written.
                l.t.localPosition = wr.at + Vector3.up * (Mathf.Sin(wr.t * 2.2f) * 0.05f);
                l.t.localRotation = face;

                // A negative doneAt marks a book that is still being written.
                if (wr.doneAt < 0f)
                {
                    int total = wr.order.Count;
                    if (total == 0 || wr.mask == null) { wr.doneAt = wr.t; continue; }
                    // Reveal follows the square of t over 2.6 s. With 200 texels, t 1.3 gives u
                    // 0.5 and a target of 50. g runs 0.3 s ahead, so glyphs fly out before their
                    // texels appear.
                    float u = Mathf.Clamp01(wr.t / 2.6f);
                    float g = Mathf.Clamp01((wr.t + 0.3f) / 2.6f);
                    int target = Mathf.Min(total, Mathf.CeilToInt(total * u * u));
                    int glyphTarget = Mathf.Min(total, Mathf.CeilToInt(total * g * g));
                    // Every texel advances flown, but only even-numbered ones spawn a glyph.
                    while (wr.flown < glyphTarget)
                    {
                        Vector3 at = TexelAt(wr, wr.order[wr.flown]);
                        if (wr.flown % 2 == 0)
                        {
                            Wisp f = AddWisp(ArchieWrite.Glyphs, at + Random.onUnitSphere * 0.9f, Vector3.zero,
                                0.3f, 0.12f, ArchieSpells.Curse(0.6f + 0.4f * Random.value), 1f, false);
                            if (f != null) { f.seek = true; f.home = at; }
                        }
                        wr.flown++;
                    }
                    if (target > wr.shown)
                    {
                        // Newly reached texels are copied from src in the top-down order.
                        for (int k = wr.shown; k < target; k++)
                            wr.cur[wr.order[k]] = wr.src[wr.order[k]];
                        Vector3 at = TexelAt(wr, wr.order[target - 1]);
                        wr.shown = target;
                        wr.mask.SetPixels32(wr.cur);
                        wr.mask.Apply(false, false);
                        // The previous partial mesh is destroyed before its replacement is built,
                        // so each rebuild leaves only one.
                        if (wr.partial != null) Object.Destroy(wr.partial);
                        wr.partial = MinerPickaxe.BuildVoxelMesh(wr.mask, 0);
                        // For icons wider than 16, vertex depth is scaled by w/16, so a 32-wide
                        // icon gets twice the depth.
                        if (wr.partial != null && wr.w > 16)
                        {
                            Vector3[] vv = wr.partial.vertices;
                            for (int k = 0; k < vv.Length; k++) vv[k].z *= wr.w / 16f;
                            wr.partial.vertices = vv;
                            wr.partial.RecalculateBounds();
                        }
                        foreach (MeshFilter mf in wr.filters) if (mf != null) mf.sharedMesh = wr.partial;
                        AddWisp(ArchieSpells.Spell, at, Random.onUnitSphere * 0.4f, 0.25f, 0.06f, ArchieSpells.Curse(1f), 0.9f, true);
                        // The texel sound plays at most once every 0.075 s of unscaled time, with
                        // pitch rising from 0.9 to 1.4 as the writing fills.
                        if (now - wr.tickAt >= 0.075f)
                        {
                            wr.tickAt = now;
                            PenSay(ArchieWrite.SndTexel, 0.3f, 0.9f + 0.5f * wr.shown / total);
                        }
                    }
                    if (wr.t >= wr.ringAt)
                    {
                        // Every 0.04 s, two sparks on opposite sides of a 0.55 circle are sent off
                        // along its tangent.
                        wr.ringAt = wr.t + 0.04f;
                        float phase = wr.t * 5f;
                        for (int k = 0; k < 2; k++)
                        {
                            float a = phase + k * Mathf.PI;
                            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                            AddWisp(ArchieSpells.Spell, wr.at + dir * 0.55f + Vector3.up * (Mathf.Sin(wr.t * 3f + k) * 0.15f),
                                new Vector3(-dir.z, 0f, dir.x) * 0.8f, 0.3f, 0.06f, ArchieSpells.Curse(0.7f), 0.95f, true);
                        }
                    }
                    // Once every texel is shown, the saved whole mesh goes back on and a finishing
                    // burst plays.
                    if (wr.shown >= total)
                    {
                        wr.doneAt = wr.t;
                        foreach (MeshFilter mf in wr.filters) if (mf != null) mf.sharedMesh = wr.whole;
                        for (int k = 0; k < 24; k++)
                            AddWisp(ArchieSpells.Spell, wr.at, Random.onUnitSphere * Random.Range(1f, 2.4f), Random.Range(0.4f, 0.6f), 0.1f,
                                ArchieSpells.Curse(Random.value), 0.88f, true);
                        for (int k = 0; k < 10; k++)
                            AddWisp(ArchieWrite.Glyphs, wr.at, Random.onUnitSphere * 1.6f, 0.6f, 0.14f, ArchieSpells.Curse(0.8f), 0.9f, false);
                        PenSay(ArchieWrite.SndWritten, 0.6f, 1f);
                    }
                }
                else
                {
                    float sa = wr.t - wr.doneAt;
                    // Scale swells to 1.25 at 0.175 s and back to 1 at 0.35 s, when the book is
                    // released.
                    l.t.localScale = Vector3.one * (1f + 0.25f * Mathf.Sin(Mathf.Clamp01(sa / 0.35f) * Mathf.PI));
                    if (sa >= 0.35f) { BookDone(wr, true); writings.RemoveAt(i); }
                }
            }
        }

        // Puts the book's whole mesh back and frees the mask; when letting go, it drops back as a loose item.
        private void BookDone(Writing wr, bool letGo)
        {
            // The whole mesh is restored only if one was saved.
            if (wr.filters != null)
                foreach (MeshFilter mf in wr.filters)
                    if (mf != null && wr.whole != null) mf.sharedMesh = wr.whole;
            if (wr.partial != null) Object.Destroy(wr.partial);
            if (wr.mask != null) Object.Destroy(wr.mask);
            wr.partial = null;
            wr.mask = null;
            Loose l = wr.l;
            // Cleanup alone ends here; the release below needs letGo and a loose item.
            if (!letGo || l == null) return;
            if (l.t != null) l.t.localScale = Vector3.one;
            // The book is placed 0.25 below its centre, given a small upward velocity and a delay
            // of 20, and its held flag is cleared.
            l.p = l.last = wr.at - Vector3.up * 0.25f;
            l.v = new Vector3(0f, 0.05f, 0f);
            l.delay = 20;
            l.held = false;
        }
    }
}
