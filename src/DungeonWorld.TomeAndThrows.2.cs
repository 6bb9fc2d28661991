/*
 * Runs a floating-book enchanting rite and thrown tridents inside a dungeon scene. A loose item
 * near the book is either pushed away or bound: TomeStartBind puts it in the Binding stage, and
 * TomeBind, read against the tome's timer, lifts it, fires pulses, applies the book's enchantment
 * and seals the tome. PoseTomeBook and TomePose place the models between updates. A trident is
 * raised and charged through RaiseTrident and TridentTick, leaves the inventory in HurlTrident,
 * and is stepped by TridentsTick through flight, hits, sticking and loyal return. TakeTrident or
 * TridentsHome put it back in the inventory. StormPlayed builds a figure pose from walk and attack
 * inputs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        void TomePush(Tome tm, Loose l)
        {
            // Stores a future tick for this item in tomePushed, so it is measured against
            // tomeTicks plus SoulBurnEvery.
            tomePushed[l] = tomeTicks + SoulBurnEvery;
            Vector3 away = l.p - tm.ground;
            // Flattened so the push is purely horizontal; the upward part is added separately
            // below.
            away.y = 0f;
            // An item sitting on the book's ground point has no usable direction, so a random
            // horizontal one is used to avoid normalizing a zero vector.
            if (away.sqrMagnitude < 0.0001f) away = new Vector3(UnityEngine.Random.value - 0.5f, 0f, UnityEngine.Random.value - 0.5f);
            away.Normalize();
            l.v = away * MouseShare + Vector3.up * 0.25f;
            // Max keeps any longer delay the item already had.
            l.delay = Mathf.Max(l.delay, MostGlows);
            // Effects spawn halfway between the hovering book and the item, where the push is
            // drawn.
            Vector3 hit = Vector3.Lerp(tm.hover, l.p + Vector3.up * 0.25f, 0.5f);
            TomeSound(Enchants.Deny, tm.hover, 0.6f, WinSit);
            TomeSound(FlintSteel.Fizz, hit, EyePop, 1.6f);
            for (int i = 0; i < MostGlows; i++)
                AddFleck(FleckKind.Spark, hit, (away + Rnd3(0.8f)) * 0.08f + Vector3.up * 0.04f,
                    6 + UnityEngine.Random.Range(0, 5), 0.05f, null, 0.96f);
            for (int i = 0; i < 5; i++)
                AddGlyph(hit + Rnd3(0.15f), Rnd3(0.03f), 12, 0.06f, new Color(0.85f, 0.6f, 1f), null, 0.96f);
            tm.jolt = 1f;
            Plugin.Log.LogInfo("[archie] his book turns away " + l.item.prefabName);
        }

        /// <summary>
        /// Makes the item the rite's vessel and restarts the timer, pulse count and power. It
        /// records where the item started (vesselFrom) and the point 0.75 above the hover spot it
        /// will be lifted to. Marking it held and zeroing its velocity keeps it from falling while
        /// TomeBind moves it.
        /// </summary>
        void TomeStartBind(Tome tm, Loose l)
        {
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
        /// Runs one step of the rite from tm.t. The first 0.7 is a lift; after that, pulses fire at
        /// the TomePulses offsets. Once 3 has passed since the lift ended, the enchantment is
        /// applied and the stage becomes Sealed.
        /// </summary>
        void TomeBind(Tome tm)
        {
            Loose y = tm.vessel;
            tm.book.p = tm.hover;
            tm.open = 1f;
            if (tm.t < 0.7f)
            {
                // Smoothstep lift: at t=0.35, f=0.5 and 0.5*0.5*(3-1)=0.5, so the item is halfway,
                // easing in and out at both ends.
                float f = Mathf.Clamp01(tm.t / 0.7f);
                f = f * f * (3f - 2f * f);
                y.p = Vector3.Lerp(tm.vesselFrom, tm.above, f);
                tm.vesselSpin = LayerOneAt;
                return;
            }
            float rite = tm.t - 0.7f;
            // At most one pulse advances per call, even if rite has passed several thresholds.
            if (tm.pulse < TomePulses.Length && rite >= TomePulses[tm.pulse])
            {
                tm.pulse++;
                // Flash and shake grow with each pulse: pulse 1 gives flash 1.1 and shake 0.04,
                // pulse 2 gives 1.6 and 0.055.
                tm.flash = 0.6f + 0.5f * tm.pulse;
                tm.shake = 0.025f + 0.015f * tm.pulse;
                tm.jolt = 0.5f;
                TomeSound(Enchants.Cast, tm.above, Outline + 0.15f * tm.pulse, 0.85f + 0.12f * tm.pulse);
                // Pulse 1 draws 15 glyphs and pulse 2 draws 22, each aimed at a point just under
                // the vessel.
                int pull = 8 + 7 * tm.pulse;
                for (int i = 0; i < pull; i++)
                    AddGlyph(tm.hover + Rnd3(EyePop), Vector3.zero, 18 + UnityEngine.Random.Range(0, 8),
                        WinCrumbleEach * (UnityEngine.Random.value * 0.5f + 0.2f) * Tall, Color.Lerp(GlyphTint(), new Color(0.85f, 0.7f, 1f), 0.5f),
                        tm.above - Vector3.up * 0.25f, 0.96f);
            }
            // Target power is the share of pulses fired; tm.power eases toward it by at most 0.125
            // per call.
            float power = (float)tm.pulse / TomePulses.Length;
            tm.power = Mathf.MoveTowards(tm.power, power, 0.125f);
            // The ring tightens from 0.6 to 0.28 as power goes from 0 to 1.
            float radius = Mathf.Lerp(0.6f, 0.28f, power);
            tm.ringTurn += 0.05f * (2.2f + WinShrink * power);
            Quaternion[] planes =
            {
                Quaternion.Euler(35f, 0f, 0f),
                Quaternion.Euler(-35f, 120f, 0f),
                Quaternion.Euler(DeathTicks, 240f, LayerOff),
            };
            for (int i = 0; i < 2 + tm.pulse; i++)
            {
                Quaternion pl = planes[UnityEngine.Random.Range(0, planes.Length)];
                // Picks one of three evenly spaced points (120 degrees apart) on the turning ring,
                // in a randomly chosen plane.
                float a = tm.ringTurn + UnityEngine.Random.Range(0, 3) * Mathf.PI * 2f / 3f;
                AddGlyph(tm.above + pl * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius, Vector3.zero,
                    UnityEngine.Random.Range(5, 8), 0.05f, Color.Lerp(new Color(0.75f, 0.7f, 1f), Color.white, power), null, 0.96f);
            }
            if (UnityEngine.Random.value < 0.5f)
                AddGlyph(tm.hover + Rnd3(0.2f), Vector3.zero, 20, 0.05f, GlyphTint(), tm.above - Vector3.up * 0.25f, 0.96f);
            // Shake decays 0.004 per call after each pulse raises it, so the vessel's jitter
            // settles between pulses.
            tm.shake = Mathf.MoveTowards(tm.shake, 0f, 0.004f);
            tm.vesselSpin = Mathf.Lerp(LayerOneAt, 540f, power);
            y.p = tm.above + Rnd3(tm.shake);
            if (rite < 3f) return;
            // A failing enchant is only logged; the rite still finishes and seals.
            try { Enchants.ApplyBook(tm.book.item, y.item); }
            catch (Exception exc) { Plugin.Log.LogWarning("[archie] the rite: " + exc.Message); }
            TomeSound(Enchants.Bound, tm.above, 1f, 1f);
            for (int i = 0; i < 36; i++)
            {
                // The burst cycles the three ring planes in turn: glyph i uses planes[i % 3], at
                // angle i*0.7.
                Quaternion pl = planes[i % planes.Length];
                float a = i * 0.7f;
                AddGlyph(tm.above, pl * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.12f,
                    14 + UnityEngine.Random.Range(0, 6), 0.07f, new Color(StormWide, 0.85f, 1f), null, 0.88f);
            }
            for (int i = 0; i < 28; i++)
            {
                // Spreads the 28 ground glyphs at equal angular steps of 2π/Gravity, moving
                // outward from a small ring around the book's ground point.
                float a = i * Mathf.PI * 2f / Gravity;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                AddGlyph(tm.ground + Vector3.up * 0.06f + dir * 0.15f, dir * 0.12f,
                    UnityEngine.Random.Range(14, 20), 0.07f, new Color(0.85f, 0.8f, 1f), null, 0.94f);
            }
            tm.flash = 3f;
            quake = Mathf.Max(quake, 0.04f);
            VoiceLines.Fire("archie_rite", ENT_Player.playerObject);
            Show(y);
            // Sealed excludes the tome from TomeAimed, and t restarts for the next stage.
            tm.stage = TomeStage.Sealed;
            tm.t = 0f;
            MCSave.MarkDirty();
            Plugin.Log.LogInfo("[archie] " + y.item.prefabName + " enchanted by his own hand, in the dungeon");
        }

        /// <summary>
        /// Builds the book model under stage and returns false only when the texture is missing. An
        /// existing book transform is destroyed first, so a rebuild leaves one copy. Parts hang
        /// under a Flip child turned 180° about z.
        /// </summary>
        bool BuildTomeBook(Tome tm)
        {
            Texture2D tex = MobTex("enchanting_table_book");
            if (tex == null) return false;
            Color32[] px = null;
            if (tm.book.t != null) Destroy(tm.book.t.gameObject);
            GameObject rb = new GameObject("ArchieTome") { layer = layer };
            rb.transform.SetParent(stage, false);
            rb.transform.localPosition = tm.book.p;
            tm.book.t = tm.root = rb.transform;
            tm.flipT = new GameObject("Flip") { layer = layer }.transform;
            tm.flipT.SetParent(tm.root, false);
            tm.flipT.localRotation = Quaternion.Euler(0f, 0f, 180f);
            Material mat = Mat(tex);
            Transform Part(string name, MBox box)
            {
                Mesh me;
                // Meshes are cached by part name across builds; the texture pixels are read at
                // most once per build and only on a cache miss.
                if (!tomeMeshes.TryGetValue(name, out me) || me == null)
                {
                    if (px == null) px = Readable(tex).GetPixels32();
                    Sheet ts = new Sheet();
                    MobBoxFaces(ts, box, px, tex.width, tex.height);
                    me = new Mesh { name = "hnr_tome_" + name };
                    me.SetVertices(ts.v); me.SetNormals(ts.n); me.SetUVs(0, ts.uv); me.SetTriangles(ts.t, 0);
                    me.RecalculateBounds();
                    tomeMeshes[name] = me;
                }
                GameObject go = new GameObject(name) { layer = layer };
                go.transform.SetParent(tm.flipT, false);
                // Box coordinates are in sixteenths, so each part is scaled by 1/16.
                go.transform.localScale = Vector3.one / 16f;
                go.AddComponent<MeshFilter>().sharedMesh = me;
                Renderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                return go.transform;
            }
            tm.lidL = Part("left_lid", B(0f, 0f, -6f, -5f, -0.005f, 6f, LowestPitch, 0.005f, 0f, false));
            tm.lidR = Part("right_lid", B(16f, 0f, 0f, -5f, -0.005f, 6f, LowestPitch, 0.005f, 0f, false));
            Transform seam = Part("seam", B(12f, 0f, -1f, -5f, 0f, 2f, LowestPitch, 0.005f, 0f, false));
            tm.pagesL = Part("left_pages", B(0f, LowestPitch, 0f, -4f, -0.99f, 5f, 8f, 1f, 0f, false));
            tm.pagesR = Part("right_pages", B(12f, LowestPitch, 0f, -4f, -0.01f, 5f, 8f, 1f, 0f, false));
            tm.page1 = Part("flip_page1", B(PillarRange, LowestPitch, 0f, -4f, 0f, 5f, 8f, 0.005f, 0f, false));
            tm.page2 = Part("flip_page2", B(PillarRange, LowestPitch, 0f, -4f, 0f, 5f, 8f, 0.005f, 0f, false));
            // The seam is placed once here; PoseTomeBook repositions all other parts on every
            // call.
            BookPart(seam, 0f, 0f, 0f, Mathf.PI / 2f);
            PoseTomeBook(tm, 0f);
            return true;
        }

        /// <summary>
        /// Offsets are given in sixteenths and negated; yRot is in radians, and 57.29578 converts
        /// it to degrees.
        /// </summary>
        static void BookPart(Transform t, float x, float y, float z, float yRot)
        {
            t.localPosition = -new Vector3(x, y, z) / 16f;
            t.localRotation = Quaternion.AngleAxis(yRot * 57.29578f, Vector3.up);
        }

        /// <summary>
        /// Poses the book between its previous (o-prefixed) and current state by factor a in 0..1.
        /// </summary>
        void PoseTomeBook(Tome tm, float a)
        {
            if (tm.root == null) return;
            float four = tm.time + a;
            float open = Mathf.Lerp(tm.oOpen, tm.open, a);
            // Wraps the rotation difference into [-π, π) so the book turns the short way. With
            // oRot=3.0 and rot=-3.0, the difference -6 becomes 0.283, a small turn through π
            // instead of almost a full circle.
            float rot = tm.oRot + (Mathf.Repeat(tm.rot - tm.oRot + Mathf.PI, Mathf.PI * 2f) - Mathf.PI) * a;
            float curl = Mathf.Lerp(tm.oFlip, tm.flip, a);
            // The two flipping pages use the fractional part of curl offset by 0.25 and 0.75, so
            // they run half a cycle apart. Each is stretched by 1.6 and clamped to 0..1.
            float p1 = Mathf.Clamp01((curl + 0.25f - Mathf.Floor(curl + 0.25f)) * 1.6f - MouseShare);
            float p2 = Mathf.Clamp01((curl + 0.75f - Mathf.Floor(curl + 0.75f)) * 1.6f - MouseShare);
            // The lid half-angle breathes with time and scales with open, so a closed book (open
            // 0) lies flat.
            float halfAngle = (Mathf.Sin(four * FollowRun) * WinCrumbleEach + TomeRing) * open;
            BookPart(tm.lidL, 0f, 0f, -1f, Mathf.PI + halfAngle);
            BookPart(tm.lidR, 0f, 0f, 1f, -halfAngle);
            float tilt = Mathf.Sin(halfAngle);
            BookPart(tm.pagesL, tilt, 0f, 0f, halfAngle);
            BookPart(tm.pagesR, tilt, 0f, 0f, -halfAngle);
            // As p goes from 0 to 1, a flipping page swings from the right side's angle
            // (halfAngle) to the left's (-halfAngle).
            BookPart(tm.page1, tilt, 0f, 0f, halfAngle - halfAngle * 2f * p1);
            BookPart(tm.page2, tilt, 0f, 0f, halfAngle - halfAngle * 2f * p2);
            Vector3 at = tm.book.p + Vector3.up * (Mathf.Sin(four * WinCrumbleEach) * 0.03f);
            if (tm.jolt > 0f) at += Rnd3(0.04f * tm.jolt);
            tm.root.localPosition = at;
            tm.root.localRotation = Quaternion.AngleAxis(rot * 57.29578f, Vector3.up)
                * Quaternion.AngleAxis(PillarPast, Vector3.forward);
            // Flash swells the book by up to 6%, and values over 1 are capped.
            tm.root.localScale = Vector3.one * (1f + 0.06f * Mathf.Min(1f, tm.flash));
        }

        void TomePose(float dt)
        {
            Tome tm = tome;
            if (tm == null) return;
            // looseClock, clamped to 0..1, is the interpolation factor between the last and
            // current positions.
            float a = Mathf.Clamp01(looseClock);
            PoseTomeBook(tm, a);
            Loose y = tm.vessel;
            if (y != null && y.t != null)
            {
                y.t.localPosition = Vector3.Lerp(y.last, y.p, a) + Vector3.up * 0.25f;
                // Spin is applied on top of the current rotation, so vesselSpin acts as degrees
                // per unit of dt.
                y.t.localRotation = Quaternion.AngleAxis(tm.vesselSpin * dt, Vector3.up) * y.t.localRotation;
            }
        }

        /// <summary>
        /// Ray test against a sphere of radius 0.4 (0.16 is its square) around the book. It treats
        /// d as a unit direction and o as the ray start. A hit needs the entry distance between 0
        /// and before, the book within 4.9 of eye, and a clear line from eye.
        /// </summary>
        bool TomeAimed(Vector3 o, Vector3 d, Vector3 eye, float before)
        {
            Tome tm = tome;
            if (tm == null || tm.stage == TomeStage.Sealed || tm.stage == TomeStage.Closing) return false;
            if (!loose.Contains(tm.book)) return false;
            Vector3 c = tm.book.p;
            float tn = Vector3.Dot(c - o, d);
            float perp = (o + d * tn - c).sqrMagnitude;
            if (perp > 0.16f) return false;
            // Steps back from the closest approach by the half-chord to reach the sphere's entry
            // point.
            float t = tn - Mathf.Sqrt(0.16f - perp);
            if (t < 0f || t > before) return false;
            if ((c - eye).magnitude > 4.9f) return false;
            return Clear(eye, c, new Vector3Int(int.MinValue, 0, 0));
        }

        /// <summary>
        /// Knocks the book away from the player, cancels the rite through TomeLetGo, and then gives
        /// the book a hop if it is still loose.
        /// </summary>
        void TomeStruck()
        {
            Tome tm = tome;
            if (tm == null) return;
            Loose y = tm.book;
            Vector3 at = y.p;
            Vector3 em = at - pos;
            em.y = 0f;
            // Horizontal direction from the player to the book, or forward when the player stands
            // on it.
            em = em.sqrMagnitude > 0.0001f ? em.normalized : Vector3.forward;
            TomeSound(Enchants.Put, at, 0.8f, StormWide);
            TomeSound(Enchants.Deny, at, Outline, 1.3f);
            for (int i = 0; i < MostGlows; i++)
                AddGlyph(at + Rnd3(0.15f), (em * 0.5f + Rnd3(0.6f)) * 0.06f + Vector3.up * FollowRun,
                    MostGlows + UnityEngine.Random.Range(0, 6), 0.06f, GlyphTint(), null, StormWide);
            for (int i = 0; i < 4; i++)
                Puff(at + Rnd3(0.12f),
                    new Vector3(Gauss() * 0.015f, Gauss() * 0.015f + 0.01f, Gauss() * 0.015f), false, null);
            TomeLetGo(true);
            if (loose.Contains(y))
            {
                y.v = em * 0.12f + Vector3.up * 0.14f;
                y.delay = Mathf.Max(y.delay, 20);
            }
            Plugin.Log.LogInfo("[archie] the book struck down, the rite let go of");
        }

        /// <summary>
        /// Volume falls linearly with distance from the player and is silent at 16 or more. At 8
        /// away, near is 0.5. An empty or null clip set plays nothing.
        /// </summary>
        void TomeSound(AudioClip[] set, Vector3 at, float vol, float pitch)
        {
            if (set == null || set.Length == 0) return;
            float near = Mathf.Clamp01(1f - (at - pos).magnitude / 16f);
            if (near > 0f) PlayLoose(set[UnityEngine.Random.Range(0, set.Length)], vol * near, pitch);
        }

        bool Using { get { return shieldItem != null || throwItem != null; } }
        /// <summary>
        /// True only while a trident is raised and the asked arm is the throwing arm. For a
        /// right-handed setting, the right arm (leftArm false) matches when throwMain is true.
        /// </summary>
        bool AimsWith(bool leftArm) { return throwItem != null && throwMain == (leftArm == HNRSettings.LeftHanded); }

        /// <summary>
        /// Starts a charge with the trident in the main hand (main true) or the other hand, and
        /// stops sprinting and digging.
        /// </summary>
        void RaiseTrident(Item it, bool main)
        {
            throwItem = it;
            throwMain = main;
            throwTicks = 0f;
            sprinting = false;
            digging = false;
        }

        void TridentTick(float dt, bool input)
        {
            if (throwItem == null) return;
            // The charge counts dt scaled by DeathTicks.
            throwTicks += dt * DeathTicks;
            int slot = throwMain ? MinerInv.Selected : 40;
            // The charge is dropped without a throw if input stops, the item is no longer on top
            // of its slot (40 for the off hand), eating starts or Charging is set.
            if (!input || Top(slot) != throwItem || eating != null || Charging) { throwItem = null; return; }
            // Holding the right button keeps charging; releasing it ends this path.
            if (Input.GetMouseButton(1)) return;
            Item it = throwItem;
            throwItem = null;
            // throwItem is cleared first, so a release before the charge reaches LowestPitch just
            // lowers the trident.
            if (throwTicks >= LowestPitch) HurlTrident(it, slot);
        }

        /// <summary>
        /// Items for which Trident.Is holds always count as loyalty 3; other items use their
        /// loyalty enchant level.
        /// </summary>
        internal static int LoyaltyOf(Item it) { return Trident.Is(it) ? 3 : Enchants.Level(it, "loyalty"); }

        void HurlTrident(Item it, int slot)
        {
            Vector3 from = Eye - Vector3.up * WinCrumbleEach;
            Vector3 aim = cursorAt - from;
            // Horizontal distance to the cursor, capped at 48, sets how much the aim is raised to
            // offset gravity. At range 10 the aim rises by 0.4.
            float range = Mathf.Min(new Vector2(aim.x, aim.z).magnitude, 48f);
            aim.y += 0.004f * range * range;
            // Falls back to the flat look direction when the cursor is on the throw point.
            if (aim.sqrMagnitude < 0.0001f) aim = LookFlat();
            // Small triangular spread on each axis, then speed 2.5 per step.
            Vector3 v = (aim.normalized + new Vector3(Tri(0.0172275f), Tri(0.0172275f), Tri(0.0172275f))) * 2.5f;
            // The player's velocity is added in per-step units; vertical speed only counts while
            // airborne.
            v += new Vector3(vel.x / DeathTicks, grounded ? 0f : vel.y / DeathTicks, vel.z / DeathTicks);
            ThrownTrident tr = new ThrownTrident { item = it, slot = slot, loyalty = LoyaltyOf(it), p = from, last = from, v = v };
            tr.t = BuildThrown();
            thrown.Add(tr);
            // The item leaves every inventory slot list. A failure here is logged, but the trident
            // stays in flight.
            try
            {
                MinerInv.SetTag(it, -100);
                MinerInv.Detach(it);
                foreach (List<Item> list in MinerInv.Slots) list.Remove(it);
                MinerInv.Sync();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[dungeon] trident out of the hand: " + e.Message); }
            attackTime = 0f;
            if (Trident.Throw.Length != 0)
                PlayLoose(Trident.Throw[UnityEngine.Random.Range(0, Trident.Throw.Length)], 1f, 1f);
            Plugin.Log.LogInfo("[dungeon] the trident thrown (loyalty " + tr.loyalty + ")");
        }

        Transform BuildThrown()
        {
            GameObject row = new GameObject("ThrownTrident") { layer = layer };
            row.transform.SetParent(stage, false);
            if (Trident.ModelMesh != null)
            {
                GameObject body = new GameObject("Body") { layer = layer };
                body.transform.SetParent(row.transform, false);
                body.transform.localPosition = new Vector3(0f, 0f, -23f / 32f);
                body.transform.localScale = Vector3.one / 16f;
                body.AddComponent<MeshFilter>().sharedMesh = Trident.ModelMesh;
                Renderer r = body.AddComponent<MeshRenderer>();
                r.sharedMaterial = Trident.Model != null ? Mat(Trident.Model) : null;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
            return row.transform;
        }

        void RemoveThrown(ThrownTrident tr)
        {
            if (tr.t != null) Destroy(tr.t.gameObject);
            thrown.Remove(tr);
        }

        /// <summary>
        /// Tries to put the trident back in its original slot and returns false if any count is
        /// left over, leaving it in flight. On success it leaves the thrown list and the save is
        /// marked dirty.
        /// </summary>
        bool TakeTrident(ThrownTrident tr, bool quiet = false)
        {
            int left;
            try { left = MinerInv.Insert(tr.item, tr.slot, true); }
            catch (Exception e) { Plugin.Log.LogWarning("[dungeon] trident home: " + e.Message); return false; }
            if (left > 0) return false;
            MCSave.MarkDirty();
            thrown.Remove(tr);
            // Quiet pickups, or ones without a model, destroy the model at once.
            if (quiet || tr.t == null) { if (tr.t != null) Destroy(tr.t.gameObject); return true; }
            // Pitch is 2 × (1 ± up to 0.7), so about 0.6 to 3.4.
            PlayLoose(pop, 0.2f, ((UnityEngine.Random.value - UnityEngine.Random.value) * 0.7f + 1f) * 2f);
            Transform dt = tr.t;
            // The model is handed to the loose list with fly 0, so it shows a pickup animation
            // instead of vanishing.
            loose.Add(new Loose { t = dt, from = dt.localPosition, p = tr.p, last = tr.p, fly = 0 });
            return true;
        }

        /// <summary>
        /// Box overlap with the player: horizontal within Half plus 1.25, vertical from 0.75 below
        /// the feet to 0.75 above the head.
        /// </summary>
        bool Touches(ThrownTrident tr)
        {
            return Mathf.Abs(tr.p.x - pos.x) < Half + 1f + 0.25f
                && Mathf.Abs(tr.p.z - pos.z) < Half + 1f + 0.25f
                && tr.p.y > pos.y - 0.5f - 0.25f && tr.p.y < pos.y + Height + 0.5f + 0.25f;
        }

        void TridentsTick()
        {
            // Iterates backwards because TakeTrident and RemoveThrown remove entries; the bound
            // check skips indexes past a shrunken list.
            for (int i = thrown.Count - 1; i >= 0; i--)
            {
                if (i >= thrown.Count) continue;
                ThrownTrident tr = thrown[i];
                tr.last = tr.p;
                tr.age++;
                if (tr.shake > 0) tr.shake--;
                // After more than 4 updates stuck in the ground, the trident counts as dealt,
                // which starts a loyal return.
                if (tr.inGround && ++tr.groundTicks > 4) tr.dealt = true;
                // Below VoidY, a loyal trident turns back, while one without loyalty is deleted
                // and its item discarded.
                if (tr.p.y < VoidY && !tr.returning)
                {
                    if (tr.loyalty > 0) tr.dealt = true;
                    else
                    {
                        RemoveThrown(tr);
                        try { MinerInv.Discard(tr.item); } catch { }
                        continue;
                    }
                }
                // Return flight: height is pulled straight toward the eye, and velocity keeps 95%
                // plus a pull of 0.05 × loyalty. At loyalty 3 that is 0.15 per update. No return
                // happens while dying.
                if (tr.loyalty > 0 && tr.dealt && !dying)
                {
                    if (!tr.returning) { tr.returning = true; tr.inGround = false; }
                    Vector3 pull = Eye - tr.p;
                    tr.p.y += pull.y * 0.015f * tr.loyalty;
                    tr.v = tr.v * 0.95f + pull.normalized * (0.05f * tr.loyalty);
                    // The return sound plays only on the first return update.
                    if (tr.returnTicks++ == 0 && Trident.Return.Length != 0)
                        PlayAt(Trident.Return[UnityEngine.Random.Range(0, Trident.Return.Length)], tr.p, LowestPitch, 1f);
                    tr.p += tr.v;
                    tr.v *= 0.99f;
                    if (!leaving && Touches(tr)) TakeTrident(tr);
                    continue;
                }
                if (tr.inGround)
                {
                    // If the block holding the trident is gone, it is freed with a small random
                    // upward-leaning velocity and falls again.
                    if (!cells.ContainsKey(tr.inCell)) { tr.inGround = false; tr.groundTicks = 0; tr.v = new Vector3(UnityEngine.Random.value * 0.2f, UnityEngine.Random.value * 0.2f, UnityEngine.Random.value * 0.2f); continue; }
                    // A stuck trident can be collected only after its shake countdown ends.
                    if (!leaving && tr.shake <= 0 && Touches(tr)) TakeTrident(tr);
                    continue;
                }
                Vector3 step = tr.v;
                float length = step.magnitude;
                float frac = float.MaxValue;
                // Samples the step every 0.05 for a solid block; frac is the fraction of the step
                // where the first hit lies, or MaxValue when there is none.
                if (length > 0.000001f)
                    for (float f = 0f; f <= length; f += 0.05f)
                        if (Collides(tr.p + step / length * f)) { frac = f / length; break; }
                Mob target = null;
                // Starting from the block hit fraction means a mob must be struck before the block
                // to count. Ties go to the later mob in the list.
                float best = Mathf.Min(1f, frac);
                // A trident that has already dealt damage passes through mobs.
                if (!tr.dealt)
                foreach (Mob m in mobs)
                {
                    if (!m.Alive) continue;
                    float h;
                    if (!SegmentHits(tr.p, step, m.p - new Vector3(m.Half + MouseShare, MouseShare, m.Half + MouseShare),
                        m.p + new Vector3(m.Half + MouseShare, m.type.height + MouseShare, m.Half + MouseShare), out h)) continue;
                    if (h <= best) { best = h; target = m; }
                }
                if (target != null)
                {
                    tr.p += step * best;
                    tr.dealt = true;
                    HurtMob(target, 8f * Enchants.DamageFactor(tr.item), null, true, tr.p, false, -tr.v, false);
                    // After a hit, the trident bounces back weakly, keeping 1% of its horizontal
                    // speed and 10% of its vertical speed, reversed.
                    tr.v = Vector3.Scale(tr.v, new Vector3(-0.01f, -0.1f, -0.01f));
                    if (Trident.Pierce.Length != 0)
                        PlayAt(Trident.Pierce[UnityEngine.Random.Range(0, Trident.Pierce.Length)], tr.p, 1f, 1f);
                }
                else if (frac <= 1f)
                {
                    // Stops 0.05 short of the surface along the flight direction. The held cell is
                    // taken a little further ahead, so it is the block struck.
                    tr.p += step * frac - tr.v.normalized * 0.05f;
                    tr.inCell = Vector3Int.FloorToInt(tr.p + tr.v.normalized * WinCrumbleEach);
                    tr.inGround = true;
                    tr.groundTicks = 0;
                    tr.shake = 7;
                    if (Trident.Impact.Length != 0)
                        PlayAt(Trident.Impact[UnityEngine.Random.Range(0, Trident.Impact.Length)], tr.p, 1f, 1f);
                    continue;
                }
                else tr.p += step;
                tr.v *= 0.99f;
                // Drag of 1% and gravity of 0.05 per update apply to free flight and to the bounce
                // after a mob hit.
                tr.v.y -= 0.05f;
            }
        }

        void PoseTridents(float a)
        {
            foreach (ThrownTrident tr in thrown)
            {
                if (tr.t == null) continue;
                // Stuck tridents sit exactly at p; flying ones are interpolated by a.
                tr.t.localPosition = tr.inGround ? tr.p : Vector3.Lerp(tr.last, tr.p, a);
                if (!tr.inGround && tr.v.sqrMagnitude > 0.00000001f)
                {
                    Quaternion want = Quaternion.LookRotation(tr.v.normalized);
                    // A new trident snaps to its heading; after that it turns halfway toward the
                    // velocity on each call, which smooths direction changes.
                    tr.t.localRotation = tr.age <= 1 ? want : Quaternion.Slerp(tr.t.localRotation, want, 0.5f);
                }
            }
        }

        /// <summary>
        /// True if a matching item is still flying as a trident, or is a loose item with fly below
        /// zero.
        /// </summary>
        internal bool HasOut(Predicate<Item> which)
        {
            foreach (ThrownTrident tr in thrown) if (tr.item != null && which(tr.item)) return true;
            foreach (Loose l in loose) if (l.item != null && l.fly < 0 && which(l.item)) return true;
            return false;
        }

        /// <summary>
        /// Returns every thrown trident at once, quietly. Iterating a copy lets TakeTrident remove
        /// entries. Any that cannot fit are deleted and their items discarded.
        /// </summary>
        void TridentsHome()
        {
            throwItem = null;
            foreach (ThrownTrident tr in thrown.ToArray())
                if (!TakeTrident(tr, true))
                {
                    RemoveThrown(tr);
                    try { MinerInv.Discard(tr.item); } catch { }
                }
            thrown.Clear();
        }

        static float StormGrow { get { return 1.7777779f; } }
        /// <summary>
        /// Builds a pose from walk amount la, cycle position ls, age, attack and crouch. With
        /// la=0.5, walk is 0.65 and idle is 0.35, and the walk and idle motions blend by those
        /// weights.
        /// </summary>
        internal static PlayedPose StormPlayed(float age, float ls, float la, float attack, float crouched)
        {
            float walk = Mathf.Clamp01(la * 1.3f);
            float idle = 1f - walk;
            float phase = ls * 0.6662f;
            float breath = Mathf.Sin(age * 0.075f);
            // StormSlam turns attack into an arm term vt and the ew and sw terms; only a positive
            // ew lowers the head.
            float vt, ew, sw; StormSlam(attack, out vt, out ew, out sw);
            float swing = Mathf.Max(0f, ew);
            PlayedPose p = default(PlayedPose);
            p.lean = MouseShare + WinCrumbleEach * walk + Mathf.Abs(Mathf.Cos(phase)) * 0.05f * walk
                + breath * 0.025f * idle + ew * MouseShare + crouched * 0.4f;
            p.drop = Mathf.Abs(Mathf.Cos(phase)) * 1.4f * walk - breath * 0.25f * idle + crouched * 1.6f;
            p.roll = Mathf.Sin(phase) * 0.08f * walk + Mathf.Sin(age * 0.05f) * 0.025f * idle;
            p.twist = -Mathf.Sin(phase) * 0.12f * walk + sw * MouseShare;
            p.headX = -0.05f + Mathf.Sin(2f * phase - StormWide) * 0.06f * walk + breath * 0.03f * idle - swing * 0.2f;
            p.headY = Mathf.Sin(age * 0.031f) * 0.06f * idle;
            p.headZ = -p.roll * 0.6f + Mathf.Sin(phase - 0.8f) * 0.04f * walk;
            p.sideX = Mathf.Sin(2f * phase - 1.5f) * 0.08f * walk + Mathf.Sin(age * 0.043f + 1f) * 0.05f;
            p.sideY = Mathf.Sin(age * 0.027f + 2f) * 0.12f * idle;
            p.sideZ = -p.roll * 0.4f + Mathf.Sin(phase - 1.4f) * 0.06f * walk;
            // Walk swing of the arm shrinks as the attack term grows: at |vt|=1.3 it is halved,
            // and vt itself is added on top.
            p.lArmX = Mathf.Cos(phase - EyePop) * 0.75f * walk * (1f - Mathf.Abs(vt) / 2.6f) + 0.05f + breath * FollowRun * idle + vt;
            p.lArmZ = -(WinCrumbleEach + Mathf.Abs(Mathf.Sin(phase)) * 0.06f * walk) - breath * 0.015f * idle;
            p.rLegX = Mathf.Cos(phase) * 1.05f * walk;
            // Legs swing half a cycle apart, with equal amplitude.
            p.lLegX = Mathf.Cos(phase + Mathf.PI) * 1.05f * walk;
            p.rLegZ = 0.05f;
            p.lLegZ = -0.05f;
            return p;
        }
    }
}
