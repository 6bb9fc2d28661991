/*
 * Runs two things in the dungeon scene: a floating enchanting book (the tome) and the player's
 * thrown tridents and discs. An item brought to the tome is either pushed away by TomePush or
 * taken by TomeStartBind, after which TomeBind is called each tick to lift it, fire pulses and
 * finally apply the book's enchantment. BuildTomeBook builds the book model once, and PoseTomeBook
 * and TomePose place it and the vessel each frame by interpolating between previous-tick and
 * current values. For throws, RaiseTrident sets throwItem and TridentTick counts charge ticks,
 * then on release calls HurlTrident or HurlDisc. Those take the item out of the inventory and add
 * a ThrownTrident to thrown; TakeTrident puts it back, and DiscWorn wears it down. The shared
 * state is tome, loose, thrown and the throw fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved {
    public partial class DungeonWorld : MonoBehaviour {
        /// <summary>
        /// Stores a tick 30 ticks past tomeTicks for this item in tomePushed, then launches the
        /// item horizontally away from the tome's ground point with an upward kick.
        /// </summary>
        private void TomePush(Tome tm, Loose l) {
            tomePushed[l] = tomeTicks + 30;
            Vector3 away = l.p - tm.ground;
            away.y = 0f;
            // If the item is within 0.01 units horizontally of the ground point, normalizing would
            // give no usable direction, so a random horizontal one is used instead.
            if (away.sqrMagnitude < 0.0001f) {
                away = new Vector3(Random.value - 0.5f, 0f, Random.value - 0.5f);
            }
            away.Normalize();
            // Gives a horizontal speed of 0.3 plus 0.25 upward.
            l.v = away * 0.3f + Vector3.up * 0.25f;
            // Max keeps any longer delay the item already had, so the push only extends it to at
            // least 10.
            l.delay = Mathf.Max(l.delay, 10);
            // The effects are centred halfway between the book and a point 0.25 above the item.
            Vector3 mid = Vector3.Lerp(tm.hover, l.p + Vector3.up * 0.25f, 0.5f);
            TomeSound(Enchants.Deny, tm.hover, 0.6f, 1.2f);
            TomeSound(FlintSteel.Fizz, mid, 0.35f, 1.6f);
            for (int i = 0; i < 10; i++) {
                AddFleck(FleckKind.Spark, mid, (away + Rnd3(0.8f)) * 0.08f + Vector3.up * 0.04f, 6 + Random.Range(0, 5), 0.05f, null, 0.96f);
            }
            for (int i = 0; i < 5; i++) {
                AddGlyph(mid + Rnd3(0.15f), Rnd3(0.03f), 12, 0.06f, new Color(0.85f, 0.6f, 1f), null, 0.96f);
            }
            // PoseTomeBook shakes the book by up to 0.04 * jolt, so 1 gives the strongest shake.
            tm.jolt = 1f;
            Plugin.Log.LogInfo("[archie] his book turns away " + l.item.prefabName);
        }

        /// <summary>
        /// Must run before TomeBind, which reads vessel, vesselFrom and above. Resets the timer,
        /// pulse count and power, and fixes the hover point 0.75 above the book. Marking the item
        /// held with zero velocity stops its own motion so TomeBind can place it directly.
        /// </summary>
        private void TomeStartBind(Tome tm, Loose l) {
            tm.vessel = l;
            tm.stage = TomeStage.Binding;
            tm.t = 0f;
            tm.pulse = 0;
            tm.power = 0f;
            tm.vesselFrom = l.p;
            tm.above = tm.hover + Vector3.up * 0.75f;
            l.held = true;
            l.v = Vector3.zero;
            TomeSound(Enchants.Summon, tm.hover, 0.8f, 1f);
            Plugin.Log.LogInfo("[archie] rite over the book, in the dungeon: " + l.item.prefabName);
        }

        /// <summary>
        /// Called each tick while binding. It reads tm.t but does not advance it. For the first 0.7
        /// of t the vessel rises. After that, pulses fire at the offsets in TomePulses, measured
        /// from the end of the rise. Once that elapsed time reaches TomeSealAt, the enchantment is
        /// applied and the stage becomes Sealed.
        /// </summary>
        private void TomeBind(Tome tm) {
            Loose vessel = tm.vessel;
            tm.book.p = tm.hover;
            tm.open = 1f;
            if (tm.t < 0.7f) {
                float rise = Mathf.Clamp01(tm.t / 0.7f);
                // Smoothstep 3r² − 2r³ eases the rise in and out. For example, t = 0.175 gives r =
                // 0.25, which becomes 0.156; t = 0.35 gives exactly 0.5.
                rise = rise * rise * (3f - 2f * rise);
                vessel.p = Vector3.Lerp(tm.vesselFrom, tm.above, rise);
                tm.vesselSpin = 90f;
                return;
            }
            float since = tm.t - 0.7f;
            // pulse indexes the next threshold. At most one pulse fires per call, so thresholds
            // that have all passed fire on successive calls.
            if (tm.pulse < TomePulses.Length && since >= TomePulses[tm.pulse]) {
                tm.pulse++;
                // Effects grow with each pulse: the first gives flash 1.1 and shake 0.04, the
                // second flash 1.6 and shake 0.055.
                tm.flash = 0.6f + 0.5f * tm.pulse;
                tm.shake = 0.025f + 0.015f * tm.pulse;
                tm.jolt = 0.5f;
                TomeSound(Enchants.Cast, tm.above, 0.45f + 0.15f * tm.pulse, 0.85f + 0.12f * tm.pulse);
                // Glyph count rises by 7 per pulse: 15 after the first pulse, 22 after the second.
                for (int i = 0; i < 8 + 7 * tm.pulse; i++) {
                    AddGlyph(tm.hover + Rnd3(0.35f), Vector3.zero, 18 + Random.Range(0, 8), 0.1f * (Random.value * 0.5f + 0.2f) * 1.8f, Color.Lerp(GlyphTint(), new Color(0.85f, 0.7f, 1f), 0.5f), tm.above - Vector3.up * 0.25f, 0.96f);
                }
            }
            // progress is the fraction of pulses fired. power follows it by at most 0.125 per
            // call, so a full jump from 0 to 1 takes eight calls.
            float progress = tm.pulse / (float)TomePulses.Length;
            tm.power = Mathf.MoveTowards(tm.power, progress, 0.125f);
            // The ring tightens as pulses fire. For example, progress 0.5 gives a radius of 0.44.
            float radius = Mathf.Lerp(0.6f, 0.28f, progress);
            tm.ringTurn += 0.05f * (2.2f + 2.8f * progress);
            Quaternion[] rings = new Quaternion[]{ Quaternion.Euler(35f, 0f, 0f), Quaternion.Euler(-35f, 120f, 0f), Quaternion.Euler(20f, 240f, 70f) };
            for (int i = 0; i < 2 + tm.pulse; i++) {
                Quaternion ring = rings[Random.Range(0, rings.Length)];
                // 2.0943952 is 2π/3, so each glyph lands on one of three points a third of a turn
                // apart, all rotating together with ringTurn.
                float angle = tm.ringTurn + Random.Range(0, 3) * 2.0943952f;
                AddGlyph(tm.above + ring * new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius, Vector3.zero, Random.Range(5, 8), 0.05f, Color.Lerp(new Color(0.75f, 0.7f, 1f), Color.white, progress), null, 0.96f);
            }
            if (Random.value < 0.5f) {
                AddGlyph(tm.hover + Rnd3(0.2f), Vector3.zero, 20, 0.05f, GlyphTint(), tm.above - Vector3.up * 0.25f, 0.96f);
            }
            // Shake decays by 0.004 per call; a shake of 0.04 settles to zero after ten calls.
            tm.shake = Mathf.MoveTowards(tm.shake, 0f, 0.004f);
            tm.vesselSpin = Mathf.Lerp(90f, 540f, progress);
            // The vessel jitters around the hover point by the current shake amount.
            vessel.p = tm.above + Rnd3(tm.shake);
            // Until the seal time arrives, only the ring, glyph and jitter effects above run each
            // call.
            if (since < TomeSealAt) {
                return;
            }
            // If ApplyBook throws, the message is logged and the sealing effects, stage change and
            // save marking below still run.
            try {
                Enchants.ApplyBook(tm.book.item, vessel.item);
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[archie] the rite: " + ex.Message);
            }
            TomeSound(Enchants.Bound, tm.above, 1f, 1f);
            // Thirty-six glyphs burst outward from the vessel at speed 0.12. They cycle through
            // the three ring planes, with the angle stepping 0.7 radians each time.
            for (int i = 0; i < 36; i++) {
                Quaternion ring = rings[i % rings.Length];
                float angle = i * 0.7f;
                AddGlyph(tm.above, ring * new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.12f, 14 + Random.Range(0, 6), 0.07f, new Color(0.9f, 0.85f, 1f), null, 0.88f);
            }
            // Twenty-eight glyphs are spaced evenly around the ground point, 2π/28 apart, and move
            // outward like a ring wave.
            for (int i = 0; i < 28; i++) {
                float angle = i * 3.1415927f * 2f / 28f;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                AddGlyph(tm.ground + Vector3.up * 0.06f + dir * 0.15f, dir * 0.12f, Random.Range(14, 20), 0.07f, new Color(0.85f, 0.8f, 1f), null, 0.94f);
            }
            tm.flash = 3f;
            quake = Mathf.Max(quake, 0.04f);
            VoiceLines.Fire("archie_rite", ENT_Player.playerObject);
            Show(vessel);
            // Once Sealed, TomeAimed stops treating the book as a target.
            tm.stage = TomeStage.Sealed;
            tm.t = 0f;
            MCSave.MarkDirty();
            Plugin.Log.LogInfo("[archie] " + vessel.item.prefabName + " enchanted by his own hand, in the dungeon");
        }

        /// <summary>
        /// Returns false without touching anything if the texture is missing. Otherwise it destroys
        /// any previous book object and builds root → Flip → parts. Part meshes are cached in
        /// tomeMeshes by name and reused across rebuilds.
        /// </summary>
        private bool BuildTomeBook(Tome tm) {
            Texture2D tex = MobTex("enchanting_table_book");
            if (tex == null) {
                return false;
            }
            // The local Part function captures px, so the texture's pixels are read at most once
            // per call, and only if some mesh must be built.
            Color32[] px = null;
            if (tm.book.t != null) {
                Destroy(tm.book.t.gameObject);
            }
            GameObject bookGo = new GameObject("ArchieTome") { layer = layer };
            bookGo.transform.SetParent(stage, false);
            bookGo.transform.localPosition = tm.book.p;
            // book.t and root refer to the same transform, so the loose item and the pose code
            // move the same object.
            tm.book.t = tm.root = bookGo.transform;
            tm.flipT = new GameObject("Flip") { layer = layer }.transform;
            tm.flipT.SetParent(tm.root, false);
            // Flip is turned 180° about Z, so every part hangs under it upside down relative to
            // the root.
            tm.flipT.localRotation = Quaternion.Euler(0f, 0f, 180f);
            Material mat = Mat(tex);
            // Rebuilds a mesh when the cache has no entry for the name or the cached mesh has been
            // destroyed. The 1/16 scale turns the box's texel units into world units.
            Transform Part(string name, MBox box) {
                Mesh mesh;
                if (!tomeMeshes.TryGetValue(name, out mesh) || mesh == null) {
                    if (px == null) {
                        px = Readable(tex).GetPixels32();
                    }
                    Sheet sheet = new Sheet();
                    MobBoxFaces(sheet, box, px, tex.width, tex.height);
                    mesh = new Mesh { name = "hnr_tome_" + name };
                    mesh.SetVertices(sheet.v);
                    mesh.SetNormals(sheet.n);
                    mesh.SetUVs(0, sheet.uv);
                    mesh.SetTriangles(sheet.t, 0);
                    mesh.RecalculateBounds();
                    tomeMeshes[name] = mesh;
                }
                GameObject partGo = new GameObject(name) { layer = layer };
                partGo.transform.SetParent(tm.flipT, false);
                partGo.transform.localScale = Vector3.one / 16f;
                partGo.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer rend = partGo.AddComponent<MeshRenderer>();
                rend.sharedMaterial = mat;
                rend.shadowCastingMode = ShadowCastingMode.Off;
                return partGo.transform;
            }
            tm.lidL = Part("left_lid", B(0f, 0f, -6f, -5f, -0.005f, 6f, 10f, 0.005f, 0f, false));
            tm.lidR = Part("right_lid", B(16f, 0f, 0f, -5f, -0.005f, 6f, 10f, 0.005f, 0f, false));
            Transform seam = Part("seam", B(12f, 0f, -1f, -5f, 0f, 2f, 10f, 0.005f, 0f, false));
            tm.pagesL = Part("left_pages", B(0f, 10f, 0f, -4f, -0.99f, 5f, 8f, 1f, 0f, false));
            tm.pagesR = Part("right_pages", B(12f, 10f, 0f, -4f, -0.01f, 5f, 8f, 1f, 0f, false));
            // flip_page1 and flip_page2 use identical boxes but different names, so each gets its
            // own cached mesh.
            tm.page1 = Part("flip_page1", B(24f, 10f, 0f, -4f, 0f, 5f, 8f, 0.005f, 0f, false));
            tm.page2 = Part("flip_page2", B(24f, 10f, 0f, -4f, 0f, 5f, 8f, 0.005f, 0f, false));
            // Only the seam is posed here, with a fixed quarter turn. Posing all the other parts
            // with partial 0 places the book at its previous-tick state straight away.
            BookPart(seam, 0f, 0f, 0f, 1.5707964f);
            PoseTomeBook(tm, 0f);
            return true;
        }

        /// <summary>
        /// Positions are given in sixteenths and negated, so x = 1 places the part at −0.0625. yRot
        /// is in radians and turned into degrees about local Y.
        /// </summary>
        private static void BookPart(Transform t, float x, float y, float z, float yRot) {
            t.localPosition = -new Vector3(x, y, z) / 16f;
            t.localRotation = Quaternion.AngleAxis(yRot * Mathf.Rad2Deg, Vector3.up);
        }

        /// <summary>
        /// partial in [0,1] blends each previous-tick value (the o-prefixed fields) toward its
        /// current value for smooth frames between ticks. Returns early if the book has not been
        /// built.
        /// </summary>
        private void PoseTomeBook(Tome tm, float partial) {
            if (tm.root == null) {
                return;
            }
            float time = tm.time + partial;
            float open = Mathf.Lerp(tm.oOpen, tm.open, partial);
            // Wraps the rotation difference into [−π, π) to take the short way round. For example,
            // oRot 3.0 and rot −3.0 give a difference of +0.283, not −6.
            float turn = tm.oRot + (Mathf.Repeat(tm.rot - tm.oRot + 3.1415927f, 6.2831855f) - 3.1415927f) * partial;
            float flip = Mathf.Lerp(tm.oFlip, tm.flip, partial);
            // The two pages run half a cycle apart. Each stays at 0 for the first 0.1875 of its
            // cycle, sweeps to 1 by 0.8125, then holds. For example, a fractional part of 0.5
            // gives 0.5.
            float flip1 = Mathf.Clamp01((flip + 0.25f - Mathf.Floor(flip + 0.25f)) * 1.6f - 0.3f);
            float flip2 = Mathf.Clamp01((flip + 0.75f - Mathf.Floor(flip + 0.75f)) * 1.6f - 0.3f);
            // The lids open to about 1.25 radians and breathe by ±0.1; open = 0 closes them fully.
            float spread = (Mathf.Sin(time * 0.02f) * 0.1f + 1.25f) * open;
            BookPart(tm.lidL, 0f, 0f, -1f, 3.1415927f + spread);
            BookPart(tm.lidR, 0f, 0f, 1f, -spread);
            float shift = Mathf.Sin(spread);
            BookPart(tm.pagesL, shift, 0f, 0f, spread);
            BookPart(tm.pagesR, shift, 0f, 0f, -spread);
            // As a page's flip value goes from 0 to 1, its angle swings from +spread to −spread,
            // carrying it from one side to the other.
            BookPart(tm.page1, shift, 0f, 0f, spread - spread * 2f * flip1);
            BookPart(tm.page2, shift, 0f, 0f, spread - spread * 2f * flip2);
            // Bobs ±0.03 vertically, plus a random shake while jolt is above zero.
            Vector3 at = tm.book.p + Vector3.up * (Mathf.Sin(time * 0.1f) * 0.03f);
            if (tm.jolt > 0f) {
                at += Rnd3(0.04f * tm.jolt);
            }
            tm.root.localPosition = at;
            // The 80° tilt about Z is applied first, then the yaw turn about Y.
            tm.root.localRotation = Quaternion.AngleAxis(turn * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(80f, Vector3.forward);
            // The book swells with flash, capped at 6% when flash is 1 or more; flash 0.5 gives
            // 3%.
            tm.root.localScale = Vector3.one * (1f + 0.06f * Mathf.Min(1f, tm.flash));
        }

        /// <summary>
        /// Per-frame counterpart to TomeBind. It blends the book and vessel between ticks using
        /// looseClock clamped to [0,1].
        /// </summary>
        private void TomePose(float dt) {
            Tome tm = tome;
            if (tm == null) {
                return;
            }
            float partial = Mathf.Clamp01(looseClock);
            PoseTomeBook(tm, partial);
            Loose vessel = tm.vessel;
            if (vessel?.t != null) {
                // The vessel is drawn 0.25 above its simulated point.
                vessel.t.localPosition = Vector3.Lerp(vessel.last, vessel.p, partial) + Vector3.up * 0.25f;
                // vesselSpin is treated as degrees per second. At full progress, 540 gives 1.5
                // turns a second.
                vessel.t.localRotation = Quaternion.AngleAxis(tm.vesselSpin * dt, Vector3.up) * vessel.t.localRotation;
            }
        }

        /// <summary>
        /// Treats the book as a sphere of radius 0.4 (0.16 = 0.4²) and intersects it with the ray o
        /// + d·s. d must be unit length for along and hit to be distances. The hit must lie between
        /// 0 and before, the book must be within 4.9 of the eye, and the line of sight must be
        /// clear.
        /// </summary>
        private bool TomeAimed(Vector3 o, Vector3 d, Vector3 eye, float before) {
            Tome tm = tome;
            // A sealed or closing book, or one no longer in loose, cannot be aimed at.
            if (tm == null || tm.stage == TomeStage.Sealed || tm.stage == TomeStage.Closing || !loose.Contains(tm.book)) {
                return false;
            }
            Vector3 center = tm.book.p;
            float along = Vector3.Dot(center - o, d);
            float missSq = (o + d * along - center).sqrMagnitude;
            if (missSq > 0.16000001f) {
                return false;
            }
            // Distance to the near surface. For example, along = 2 and missSq = 0.07 give 2 − 0.3
            // = 1.7.
            float hit = along - Mathf.Sqrt(0.16000001f - missSq);
            if (hit < 0f || hit > before) {
                return false;
            }
            if ((center - eye).magnitude > 4.9f) {
                return false;
            }
            return Clear(eye, center, new Vector3Int(int.MinValue, 0, 0));
        }

        /// <summary>
        /// Plays hit sounds and glyphs, lets the rite go through TomeLetGo(true), then knocks the
        /// book horizontally away from the player.
        /// </summary>
        private void TomeStruck() {
            Tome tm = tome;
            if (tm == null) {
                return;
            }
            Loose book = tm.book;
            Vector3 at = book.p;
            Vector3 dir = at - pos;
            dir.y = 0f;
            // If the book is directly above or below the player, it is knocked along world forward
            // instead.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            TomeSound(Enchants.Put, at, 0.8f, 0.9f);
            TomeSound(Enchants.Deny, at, 0.45f, 1.3f);
            for (int i = 0; i < 10; i++) {
                AddGlyph(at + Rnd3(0.15f), (dir * 0.5f + Rnd3(0.6f)) * 0.06f + Vector3.up * 0.02f, 10 + Random.Range(0, 6), 0.06f, GlyphTint(), null, 0.9f);
            }
            for (int i = 0; i < 4; i++) {
                Puff(at + Rnd3(0.12f), new Vector3(Gauss() * 0.015f, Gauss() * 0.015f + 0.01f, Gauss() * 0.015f), false, null);
            }
            TomeLetGo(true);
            // Velocity is set only if the book is still in loose after TomeLetGo.
            if (loose.Contains(book)) {
                book.v = dir * 0.12f + Vector3.up * 0.14f;
                book.delay = Mathf.Max(book.delay, 20);
            }
            Plugin.Log.LogInfo("[archie] the book struck down, the rite let go of");
        }

        /// <summary>
        /// Does nothing for a null or empty clip list. Volume falls linearly to zero at 16 units
        /// from the player; for example, 4 units away plays at 75% of vol.
        /// </summary>
        private void TomeSound(AudioClip[] clips, Vector3 at, float vol, float pitch) {
            if (clips == null || clips.Length == 0) {
                return;
            }
            float near = Mathf.Clamp01(1f - (at - pos).magnitude / 16f);
            if (near > 0f) {
                PlayLoose(clips[Random.Range(0, clips.Length)], vol * near, pitch);
            }
        }

        /// <summary>
        /// True while a shield or a throw item is raised. Uses plain reference comparison rather
        /// than any overloaded equality.
        /// </summary>
        private bool Using {
            get {
                return !ReferenceEquals(shieldItem, null) || !ReferenceEquals(throwItem, null);
            }
        }

        /// <summary>
        /// A right-handed player's main hand is the right arm: with LeftHanded false, the right arm
        /// (leftArm false) matches when throwMain is true.
        /// </summary>
        private bool AimsWith(bool leftArm) {
            return !ReferenceEquals(throwItem, null) && throwMain == (leftArm == HNRSettings.LeftHanded);
        }

        /// <summary>
        /// Starts charging a throw. It resets the tick count and cancels sprinting and digging.
        /// </summary>
        private void RaiseTrident(Item it, bool main) {
            throwItem = it;
            throwMain = main;
            throwTicks = 0f;
            sprinting = false;
            digging = false;
        }

        /// <summary>
        /// Counts 20 ticks per second. The throw is cancelled if input stops, the slot no longer
        /// holds the item, the player is eating, or Charging is set. Holding the right mouse button
        /// keeps charging. On release, a disc needs 5 ticks (0.25 s) and anything else 10 (0.5 s);
        /// a shorter charge clears throwItem without throwing.
        /// </summary>
        private void TridentTick(float dt, bool input) {
            if (ReferenceEquals(throwItem, null)) {
                return;
            }
            throwTicks += dt * 20f;
            // The main hand uses the selected slot; otherwise slot 40 is used.
            int slot = throwMain ? MinerInv.Selected : 40;
            if (!input || !ReferenceEquals(Top(slot), throwItem) || !ReferenceEquals(eating, null) || Charging) {
                throwItem = null;
                return;
            }
            if (Input.GetMouseButton(1)) {
                return;
            }
            Item item = throwItem;
            throwItem = null;
            if (MinerDisc.Is(item) ? throwTicks >= 5f : throwTicks >= 10f) {
                if (MinerDisc.Is(item)) {
                    HurlDisc(item, slot);
                    return;
                }
                HurlTrident(item, slot);
            }
        }

        /// <summary>
        /// Gives 3 for any item Trident.Is accepts; otherwise the item's loyalty enchantment level.
        /// </summary>
        internal static int LoyaltyOf(Item it) {
            return Trident.Is(it) ? 3 : Enchants.Level(it, "loyalty");
        }

        /// <summary>
        /// Launches from 0.1 below the eye toward cursorAt. It raises the aim by 0.004 × horizontal
        /// distance², with the distance capped at 48. For example, 10 units adds 0.4 of lift, and
        /// the cap limits the lift to 9.216.
        /// </summary>
        private void HurlTrident(Item it, int slot) {
            Vector3 start = Eye - Vector3.up * 0.1f;
            Vector3 aim = cursorAt - start;
            float flat = Mathf.Min(new Vector2(aim.x, aim.z).magnitude, 48f);
            aim.y += 0.004f * flat * flat;
            // If the cursor sits on the start point, the flat look direction is used.
            if (aim.sqrMagnitude < 0.0001f) {
                aim = LookFlat();
            }
            // Each axis of the unit aim gets a small jitter from Tri before scaling to 2.5 per
            // tick.
            Vector3 v = (aim.normalized + new Vector3(Tri(0.0172275f), Tri(0.0172275f), Tri(0.0172275f))) * 2.5f;
            // Player velocity is divided by 20 to turn it into per-tick units. Vertical velocity
            // is inherited only when airborne.
            v += new Vector3(vel.x / 20f, grounded ? 0f : vel.y / 20f, vel.z / 20f);
            ThrownTrident tr = new ThrownTrident { item = it, slot = slot, loyalty = LoyaltyOf(it), p = start, last = start, v = v };
            tr.t = BuildThrown();
            thrown.Add(tr);
            // The projectile is already in thrown before this, so an inventory error is only
            // logged and the throw goes ahead.
            try {
                MinerInv.SetTag(it, -100);
                MinerInv.Detach(it);
                foreach (List<Item> slotItems in MinerInv.Slots) {
                    slotItems.Remove(it);
                }
                MinerInv.Sync();
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[dungeon] trident out of the hand: " + ex.Message);
            }
            attackTime = 0f;
            if (Trident.Throw.Length != 0) {
                PlayLoose(Trident.Throw[Random.Range(0, Trident.Throw.Length)], 1f, 1f);
            }
            Plugin.Log.LogInfo(string.Format("[dungeon] the trident thrown (loyalty {0})", tr.loyalty));
        }

        /// <summary>
        /// Launches from the held model's position with no lift compensation, at DiscSpeed plus
        /// inherited player velocity. It records the launch point and horizontal heading and starts
        /// the swing animation on the throwing side.
        /// </summary>
        private void HurlDisc(Item it, int slot) {
            Vector3 start = DiscInHand(it, out float size);
            Vector3 aim = cursorAt - start;
            if (aim.sqrMagnitude < 0.0001f) {
                aim = LookFlat();
            }
            Vector3 v = aim.normalized * DiscSpeed + new Vector3(vel.x / 20f, grounded ? 0f : vel.y / 20f, vel.z / 20f);
            string tier = MinerPickaxe.TierOf(it)?.key;
            ThrownTrident tr = new ThrownTrident { item = it, slot = slot, loyalty = DiscLoyalty, p = start, last = start, v = v, disc = true, @from = start, size = size };
            Vector3 flatV = new Vector3(v.x, 0f, v.z);
            // Heading is set only when there is horizontal speed; a purely vertical throw keeps
            // the default.
            if (flatV.sqrMagnitude > 1e-06f) {
                tr.heading = Quaternion.LookRotation(flatV.normalized);
            }
            tr.t = BuildThrownDisc(tier, tr);
            thrown.Add(tr);
            discSwing = 0f;
            // The main hand swings on the LeftHanded side and the off hand on the opposite side.
            discSwingLeft = throwMain ? HNRSettings.LeftHanded : !HNRSettings.LeftHanded;
            try {
                MinerInv.SetTag(it, -100);
                MinerInv.Detach(it);
                foreach (List<Item> slotItems in MinerInv.Slots) {
                    slotItems.Remove(it);
                }
                MinerInv.Sync();
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[dungeon] disc out of the hand: " + ex.Message);
            }
            float pitch = MinerDisc.PitchOf(tier);
            if (MinerDisc.ThrowSnd.Length != 0) {
                PlayLoose(MinerDisc.ThrowSnd[Random.Range(0, MinerDisc.ThrowSnd.Length)], 0.5f, pitch * Random.Range(1.1f, 1.25f));
            }
            if (MinerPickaxe.SwordSwing.Length != 0) {
                PlayLoose(MinerPickaxe.SwordSwing[Random.Range(0, MinerPickaxe.SwordSwing.Length)], 0.45f, Random.Range(1.3f, 1.45f));
            }
            Plugin.Log.LogInfo("[dungeon] a disc thrown");
        }

        /// <summary>
        /// Starts size at 0.8. It finds which held model shows the item, measures its scale
        /// relative to the stage, and returns the mesh-bounds centre in stage space. It falls back
        /// to 0.1 below the eye if there is no model or stage, or if that point is inside
        /// collision.
        /// </summary>
        private Vector3 DiscInHand(Item it, out float size) {
            size = 0.8f;
            GameObject held = ReferenceEquals(heldR.item, it) ? heldR.go : ReferenceEquals(heldL.item, it) ? heldL.go : null;
            Vector3 fallback = Eye - Vector3.up * 0.1f;
            if (held == null || stage == null) {
                return fallback;
            }
            // Max(1e-05) keeps a zero stage scale from dividing by zero.
            size = Mathf.Abs(held.transform.lossyScale.y / Mathf.Max(1e-05f, stage.lossyScale.y));
            MeshFilter filter = held.GetComponent<MeshFilter>();
            Vector3 at = stage.InverseTransformPoint(filter != null && filter.sharedMesh != null ? held.transform.TransformPoint(filter.sharedMesh.bounds.center) : held.transform.position);
            return Collides(at) ? fallback : at;
        }

        /// <summary>
        /// One ghost body is made per GhostSize entry. Each starts at zero scale, so it is
        /// invisible until something scales it up.
        /// </summary>
        private Transform BuildThrownDisc(string tierKey, ThrownTrident tr) {
            Transform body = DiscBody("ThrownDisc", tierKey, tr.size);
            tr.ghosts = new Transform[GhostSize.Length];
            for (int i = 0; i < GhostSize.Length; i++) {
                tr.ghosts[i] = DiscBody("DiscTrail" + i.ToString(), tierKey, tr.size);
                tr.ghosts[i].localScale = Vector3.zero;
            }
            return body;
        }

        /// <summary>
        /// Without art for the tier, an empty object is returned. Otherwise the mesh is laid flat
        /// by a 90° turn about X and shifted so its bounds centre sits at the object's origin.
        /// </summary>
        private Transform DiscBody(string name, string tierKey, float size) {
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(stage, false);
            MinerDisc.Art art = MinerDisc.ArtOf(tierKey);
            if (art != null) {
                GameObject body = new GameObject("Body") { layer = layer };
                body.transform.SetParent(go.transform, false);
                body.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                body.transform.localScale = Vector3.one * size;
                body.transform.localPosition = -(body.transform.localRotation * art.mesh.bounds.center) * size;
                body.AddComponent<MeshFilter>().sharedMesh = art.mesh;
                MeshRenderer rend = body.AddComponent<MeshRenderer>();
                rend.sharedMaterial = ClimberMat(art.tex);
                rend.shadowCastingMode = ShadowCastingMode.Off;
            }
            return go.transform;
        }

        /// <summary>
        /// A null or unbreakable tier never wears. Otherwise each call removes tier.maxUses /
        /// durability × WearScale uses, floored at 0. Returns true after breaking the disc: it
        /// plays the sound, removes the projectile and discards the item.
        /// </summary>
        private bool DiscWorn(ThrownTrident tr) {
            MinerPickaxe.Tier tier = MinerPickaxe.TierOf(tr.item);
            if (tier == null || tier.unbreakable) {
                return false;
            }
            int durability;
            switch (tier.material) {
            case "copper":
                durability = 190;
                break;
            case "iron":
                durability = 250;
                break;
            case "emerald":
                durability = 700;
                break;
            case "golden":
                durability = 32;
                break;
            case "diamond":
                durability = 1561;
                break;
            case "netherite":
                durability = 2031;
                break;
            // Materials not listed fall back to 250.
            default:
                durability = 250;
                break;
            }
            float uses = Mathf.Max(0f, MinerPickaxe.Uses(tr.item) - tier.maxUses / durability * MCEffects.WearScale(tr.item));
            MinerPickaxe.SetUses(tr.item, uses, tier);
            // Remaining uses at or below 0.001 count as broken.
            if (uses > 0.001f) {
                return false;
            }
            PlayAt(toolBreak, tr.p, 0.8f, 0.8f + Random.value * 0.4f);
            RemoveThrown(tr);
            // Errors from Discard are swallowed, so the disc is gone either way.
            try {
                MinerInv.Discard(tr.item);
            } catch {
            }
            return true;
        }

        /// <summary>
        /// The body is scaled by 1/16 and offset along Z; without ModelMesh an empty object is
        /// returned.
        /// </summary>
        private Transform BuildThrown() {
            GameObject go = new GameObject("ThrownTrident") { layer = layer };
            go.transform.SetParent(stage, false);
            if (Trident.ModelMesh != null) {
                GameObject body = new GameObject("Body") { layer = layer };
                body.transform.SetParent(go.transform, false);
                body.transform.localPosition = new Vector3(0f, 0f, -0.71875f);
                body.transform.localScale = Vector3.one / 16f;
                body.AddComponent<MeshFilter>().sharedMesh = Trident.ModelMesh;
                MeshRenderer rend = body.AddComponent<MeshRenderer>();
                rend.sharedMaterial = Trident.Model != null ? Mat(Trident.Model) : null;
                rend.shadowCastingMode = ShadowCastingMode.Off;
            }
            return go.transform;
        }

        /// <summary>
        /// Drops the trail, destroys the visual and takes the projectile out of thrown.
        /// </summary>
        private void RemoveThrown(ThrownTrident tr) {
            DropTrail(tr);
            if (tr.t != null) {
                Destroy(tr.t.gameObject);
            }
            thrown.Remove(tr);
        }

        /// <summary>
        /// Insert returns how many items did not fit; any remainder or exception returns false and
        /// leaves the projectile in flight. On success it is removed from thrown. If quiet or
        /// without a visual, the visual is destroyed. Otherwise the transform is handed to loose as
        /// a new Loose rather than destroyed.
        /// </summary>
        private bool TakeTrident(ThrownTrident tr, bool quiet = false) {
            int left;
            try {
                left = MinerInv.Insert(tr.item, tr.slot, true);
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[dungeon] trident home: " + ex.Message);
                return false;
            }
            if (left > 0) {
                return false;
            }
            MCSave.MarkDirty();
            thrown.Remove(tr);
            DropTrail(tr);
            if (quiet || tr.t == null) {
                if (tr.t != null) {
                    Destroy(tr.t.gameObject);
                }
                return true;
            }
            PlayLoose(pop, 0.2f, ((Random.value - Random.value) * 0.7f + 1f) * 2f);
            if (tr.disc) {
                string tier = MinerPickaxe.TierOf(tr.item)?.key;
                if (MinerDisc.CatchSnd.Length != 0) {
                    PlayLoose(MinerDisc.CatchSnd[Random.Range(0, MinerDisc.CatchSnd.Length)], 0.5f, MinerDisc.PitchOf(tier) * Random.Range(1.05f, 1.2f));
                }
                discCatch = 0f;
                // Mirrors HurlDisc: slot 40 catches on the side opposite LeftHanded.
                discCatchLeft = tr.slot == 40 ? !HNRSettings.LeftHanded : HNRSettings.LeftHanded;
                // Restores full scale on the caught disc's transform.
                tr.t.localScale = Vector3.one;
            }
            loose.Add(new Loose { t = tr.t, @from = tr.t.localPosition, p = tr.p, last = tr.p, fly = 0 });
            return true;
        }

        /// <summary>
        /// Box test around the player: Half + 1.25 on each horizontal axis, and from 0.75 below the
        /// feet to 0.75 above pos.y + Height.
        /// </summary>
        private bool Touches(ThrownTrident tr) {
            return Mathf.Abs(tr.p.x - pos.x) < Half + 1f + 0.25f
                && Mathf.Abs(tr.p.z - pos.z) < Half + 1f + 0.25f
                && tr.p.y > pos.y - 0.5f - 0.25f
                && tr.p.y < pos.y + Height + 0.5f + 0.25f;
        }
    }
}
