/*
 * Plays out the player's own death as a short scene, builds and animates the End Pillar's baked
 * body, and runs the End Pillar ring of end stone that lies past a noisy shore around Spawn. A
 * death runs in three steps: PlayDeath advances deathTime each frame, tips the model over, puffs
 * it away once, and finally calls EndDeath, which hands the held-back death to ENT_Player.Kill.
 * BuildBaked reads the pillar's JSON once into endPillarModel and fills a MobBody's part map,
 * which PosePart, EndPillarPose and PillarPlayed then drive from stride, age and attack timing.
 * RingIn resets the ring on entry, and RingTick runs once per frame after that. RingTick streams
 * columns through StreamRing, MakeRingCol and DropRingCol, summons and retires the pillar, feeds
 * its mites, and sets the music level.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Rewired;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // ---- dying
        // ------------------------------------------------------------------

        // The collapse: the body tips over, puffs away, and then the death goes through.
        private bool PlayDeath(float dt, ENT_Player pl)
        {
            // When no death is playing, the method returns false at once. It returns true on every
            // frame it does handle.
            if (!DeathPlaying)
            {
                return false;
            }

            // deathTime advances DeathTicks times faster than dt. The puff fires once it reaches
            // DeathTicks, and the real death goes through at 25.
            deathTime += dt * DeathTicks;
            // The world keeps moving under the dying body. A throw from a mob tick or the camera
            // is only logged, so the death scene still finishes.
            try
            {
                TickMobs(dt, pl);
                Follow(dt);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[dungeon] dying, the world: " + e.Message);
            }

            if (model != null)
            {
                // The tilt stays zero until deathTime passes 1. After that it climbs as a square
                // root, so it starts fast and eases, and it is capped at 1. It reaches 1 when
                // deathTime - 1 equals DeathTicks / 1.6. At a quarter of that span, sqrt(0.25)
                // gives half the tilt.
                float roll = Mathf.Min(1f, Mathf.Sqrt(Mathf.Max(0f, deathTime - 1f) / DeathTicks * 1.6f));
                // AngleAxis takes degrees, so the full fall is LayerOneAt degrees about the
                // forward axis, tipping one way.
                model.localRotation = Quaternion.AngleAxis(-roll * LayerOneAt, Vector3.forward);
            }

            // Once the body has fallen: a puff, and it is gone.
            if (!deathPuffed && deathTime >= DeathTicks)
            {
                // The flag makes the puff and the hiding happen on one frame only, even though
                // deathTime keeps rising until 25.
                deathPuffed = true;
                float reach = Half;
                float height = Height;
                // Twenty puffs are scattered through a box Half wide on each side of pos and
                // Height tall. Each gets a Gaussian drift scaled by FollowRun.
                for (int i = 0; i < 20; i++)
                {
                    Puff(pos + new Vector3(
                        UnityEngine.Random.Range(-reach, reach),
                        UnityEngine.Random.Range(0f, height),
                        UnityEngine.Random.Range(-reach, reach)),
                        new Vector3(Gauss() * FollowRun, Gauss() * FollowRun, Gauss() * FollowRun));
                }

                if (model != null)
                {
                    model.gameObject.SetActive(false);
                }

                // Held items are hidden too, so nothing floats where the body was.
                HideHeldForDeath();
            }

            // The threshold is in the same scaled units as deathTime, not seconds.
            if (deathTime >= 25f)
            {
                EndDeath(pl);
            }
            return true;
        }

        private void EndDeath(ENT_Player pl)
        {
            // The timer is reset first. That way a null player, or a Kill that throws, still
            // leaves it at -1.
            deathTime = -1f;
            if (pl == null)
            {
                return;
            }

            pl.dead = false;   // Kill refuses a dead body
            // deathReleasing is raised only for the length of the Kill call. The finally block
            // lowers it even when Kill throws.
            deathReleasing = true;
            try
            {
                pl.Kill(deathType, deathInfo);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[dungeon] dying, the death: " + e);
            }
            finally
            {
                deathReleasing = false;
            }

            // deathInfo is used by one Kill only, and is dropped whether or not that death took.
            deathInfo = null;
            // If Kill left the player alive, the hidden, tipped body has to be put back.
            if (!pl.dead)
            {
                // It did not take: the body stands up again.
                ShowBodyAgain();
            }
            Plugin.Log.LogInfo("[dungeon] died: " + deathType);
        }

        private void ShowBodyAgain()
        {
            if (model == null)
            {
                return;
            }
            model.gameObject.SetActive(true);
            // Resetting the rotation undoes the tilt that PlayDeath applied.
            model.localRotation = Quaternion.identity;
        }

        private void HideHeldForDeath()
        {
            if (heldR.go != null)
            {
                heldR.go.SetActive(false);
            }
            if (heldL.go != null)
            {
                heldL.go.SetActive(false);
            }
        }

        // Cuts a death short: it goes through at once.
        private void DeathCut()
        {
            // When a death is playing, the player object is fetched here rather than passed in.
            // Otherwise nothing happens.
            if (DeathPlaying)
            {
                EndDeath(ENT_Player.playerObject);
            }
        }

        // ------------------------------------------------------------------
        // ---- a baked body
        // ------------------------------------------------------------------
        //
        // Every part is its own mesh under the mob's model, with its pivot kept
        // where the pose expects to put it.

        private void BuildBaked(MobBody b, MobType ty)
        {
            // Read once, from the mobs folder.
            if (endPillarModel == null)
            {
                // The file sits under EndPortalFX.Dir, in the mobs folder.
                string epf = System.IO.Path.Combine(EndPortalFX.Dir, "mobs", "end_pillar.json");
                if (!System.IO.File.Exists(epf))
                {
                    Plugin.Log.LogWarning("[dungeon] the End Pillar's model is missing");
                    // Without the file no part is built, and endPillarModel stays null, so the
                    // next call looks for it again.
                    return;
                }
                // The parsed model is cached and shared by every body built here. Whatever ty is,
                // the parts come from this one model; ty only names the meshes.
                endPillarModel = JsonConvert.DeserializeObject<BakedModel>(
                    System.IO.File.ReadAllText(epf));
            }
            // Part name maps to its transform and its raw, unscaled pivot, so children can
            // subtract it. A part listed before its parent finds no entry and is hung straight off
            // the body.
            var world = new Dictionary<string, (Transform t, Vector3 p)>();
            foreach (BakedPart part in endPillarModel.parts)
            {
                var go = new GameObject(part.name) { layer = layer };
                var at = new Vector3(part.pivot[0], part.pivot[1], part.pivot[2]);

                Vector3 at2;
                (Transform t, Vector3 p) up;
                if (part.parent != null && world.TryGetValue(part.parent, out up))
                {
                    // Under a built parent: the pivot is taken relative to the parent's.
                    go.transform.SetParent(up.t, false);
                    // The parent already carries the Px scale, so raw units work here. For
                    // example, a parent pivot of (0,24,0) and a child pivot of (0,28,0) put the
                    // child at (0,4,0) in the parent's space.
                    at2 = at - up.p;
                }
                else
                {
                    // No parent: hung straight off the body, in its own scale.
                    go.transform.SetParent(b.model, false);
                    go.transform.localScale = Vector3.one * Px;
                    // Only top-level parts get the Px scale, and their children inherit it. A
                    // pivot of 12 lands at 12 * Px.
                    at2 = at * Px;
                }
                go.transform.localPosition = at2;

                // v and n hold flat x,y,z triples and uv holds u,v pairs. The vertex count is
                // taken from v alone.
                int n = part.v.Length / 3;
                var vs = new List<Vector3>(n);
                var ns = new List<Vector3>(n);
                var uvs = new List<Vector2>(n);
                for (int i = 0; i < n; i++)
                {
                    vs.Add(new Vector3(part.v[i * 3], part.v[i * 3 + 1], part.v[i * 3 + 2]));
                    ns.Add(new Vector3(part.n[i * 3], part.n[i * 3 + 1], part.n[i * 3 + 2]));
                    uvs.Add(new Vector2(part.uv[i * 2], part.uv[i * 2 + 1]));
                }
                var mesh = new Mesh { name = "hnr_mob_" + ty.id + "_" + part.name };
                mesh.SetVertices(vs);
                mesh.SetNormals(ns);
                mesh.SetUVs(0, uvs);
                // t holds the triangle indices, all in submesh 0.
                mesh.SetTriangles(part.t, 0);
                mesh.RecalculateBounds();
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = b.mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                b.renderers.Add(mr);

                // world keeps the raw pivot so later children can subtract it. The entry in
                // b.parts holds the rest position PosePart offsets from.
                world[part.name] = (go.transform, at);
                b.parts[part.name] = (go.transform, at2, Vector3.zero);
            }
        }

        private void PosePart(MobBody b, string name, Vector3 push, float x, float y, float z)
        {
            // A missing or destroyed part is skipped, so a body built without its file simply does
            // not move.
            if (!b.parts.TryGetValue(name, out var pt) || pt.t == null)
            {
                return;
            }
            // A part hung straight off the body is in the body's own scale, so its
            // push is too.
            bool pillar = pt.t.parent == b.model;
            pt.t.localPosition = pt.p + (pillar ? push * Px : push);
            // Angles come in as radians. Yaw is outermost, then pitch, and roll is applied
            // innermost.
            pt.t.localRotation = Quaternion.AngleAxis(y * Mathf.Rad2Deg, Vector3.up)
                               * Quaternion.AngleAxis(x * Mathf.Rad2Deg, Vector3.right)
                               * Quaternion.AngleAxis(z * Mathf.Rad2Deg, Vector3.forward);
        }

        // One jerk of a jerk-run: held on random keys, with a quick cut from one
        // key to the next.
        private static float Jerk(int seed, float age, float period)
        {
            // t counts periods. fl picks the current key, and the fractional part is how far into
            // it we are.
            float t = age / period;
            float fl = Mathf.Floor(t);
            // Keys come from Rand01, seeded by the key's index, and are remapped by *2-1. The same
            // seed and age always give the same value.
            float from = Rand01(seed, (int)fl - 1, 7, 3) * 2f - 1f;
            float to = Rand01(seed, (int)fl,       7, 3) * 2f - 1f;
            // With chance EyePop, the new key repeats the old one, so the channel holds still for
            // a whole period.
            if (Rand01(seed, (int)fl, 9, 1) < EyePop)
            {
                to = from;                  // a held key
            }
            // The move between keys takes the first 0.14 of a period, smoothstepped, and then
            // holds. For example, with period 6 at age 13, t is about 2.17 and the fraction 0.17
            // is past 0.14, so the result is exactly the new key.
            float e = Mathf.Clamp01((t - fl) / 0.14f);
            e = e * e * (3f - 2f * e);      // a cut
            return Mathf.Lerp(from, to, e);
        }

        // The pillar's pose as played, worked out from the timing alone.
        internal static PlayedPose PillarPlayed(float age, float ls, float la, float attack, float crouched)
        {
            // go is the stride amount, 0 to 1, and saturates once la reaches 1/1.3. th is the
            // stride phase.
            float go = Mathf.Clamp01(la * 1.3f);
            float th = ls * 0.6662f;

            // A flicker now and then, at fixed points of the run.
            float flicker = 0f;
            // The run is cut into stretches of 48. Fixed seeds 18 and 19 decide which stretches
            // flicker, with chance 0.2, and at what offset, so every caller sees the same flickers
            // at the same ages.
            int seg = Mathf.FloorToInt(age / 48f);
            if (Rand01(18, seg, 0, 0) < 0.2f)
            {
                // into is the time since the flicker's start. The flicker is a half sine lasting
                // 6. For example, 3 into it gives sin(0.5 * pi) = 1, the peak.
                float into = age - seg * 48f - Rand01(19, seg, 0, 0) * Gravity;
                if (into > 0f && into < 6f)
                {
                    flicker = Mathf.Sin(into / 6f * Mathf.PI);
                }
            }
            float shiver = flicker * EyePop * (Mathf.Sin(age * StormCrouch) * 0.6f + Mathf.Sin(age * 4.3f + 1f) * 0.4f);
            // snap is 0 at attack 0 and at attack 1, and peaks at 1 when attack is 0.25, since
            // sqrt gives 0.5 and sin(pi/2) = 1. That makes it rise fast and fall slowly.
            float snap = attack > 0f ? Mathf.Sin(Mathf.Sqrt(attack) * Mathf.PI) : 0f;

            var pose = default(PlayedPose);
            // Lean goes from CutAlpha at rest to 0.4 in full stride, plus a step bob, the hit and
            // the crouch. The arms below add it in, so they follow the body forward.
            pose.lean = Mathf.Lerp(CutAlpha, 0.4f, go) + Mathf.Abs(Mathf.Sin(th)) * 0.06f * go
                      + snap * 0.18f + crouched * 0.62f;
            pose.twist = Mathf.Sin(th) * WinCrumbleEach * go + shiver * WinCrumbleEach;
            pose.roll = Mathf.Sin(th * 0.5f + 0.7f) * 0.04f * go + shiver * 0.12f
                      + Mathf.Sin(age * 0.07f) * 0.04f * (1f - go);
            // Jerk seeds 11 to 15 are fixed, unlike EndPillarPose, which offsets from each mob's
            // seed.
            pose.headX = Jerk(13, age, 16f) * 0.12f + pose.lean * 0.2f - snap * MouseShare;
            pose.headY = Jerk(11, age, 9f) * 0.2f + Mathf.Sin(age * 5.1f) * 0.015f + shiver * MouseShare;
            pose.headZ = Jerk(12, age, 12f) * 0.18f + Mathf.Sin(age * 6.7f + 1f) * FollowRun + shiver * EyePop;
            pose.rArmX = -Mathf.Cos(th) * 0.85f * go - WinCrumbleEach * go + Jerk(14, age, 7f) * 0.08f
                       + shiver * EyePop + pose.lean;
            pose.lArmX = -Mathf.Cos(th + Mathf.PI - EyePop) * 0.8f * go - 0.08f * go + Jerk(15, age, 9f) * 0.08f
                       - shiver * MouseShare + pose.lean;
            pose.rArmZ = 0.08f + Mathf.Abs(Mathf.Sin(th)) * WinCrumbleEach * go + shiver * 0.15f;
            pose.lArmZ = -(0.08f + Mathf.Abs(Mathf.Sin(th + 0.4f)) * WinCrumbleEach * go) - shiver * 0.15f;
            pose.rLegX = Mathf.Cos(th) * TomeRing * go;
            pose.rLegZ = 0.03f;
            pose.lLegX = Mathf.Cos(th + Mathf.PI + 0.25f) * go;
            pose.lLegZ = -0.04f - 0.04f * go;
            return pose;
        }

        private void EndPillarPose(Mob m, MobBody b, float age, float ls, float la,
                                   float attack, float headX, float headY)
        {
            // A stuck one: sitting, bobbing a little.
            if (m.relic)
            {
                // relicSit blends from standing (0) to sitting (1). The bob uses unscaled time, so
                // it keeps going when timeScale changes.
                float sit = m.relicSit;
                float bob = Mathf.Sin(Time.unscaledTime * 9f) * 0.03f * sit;
                // Leaning back, it stoops.
                float stoop = Mathf.Sin(Mathf.Clamp01(-m.relicLean / LayerOneAt) * Mathf.PI) * (1f - sit);
                PosePart(b, "torso", Vector3.zero, 0.32f * sit + bob, 0f, 0f);
                PosePart(b, "head", Vector3.zero, -0.25f * sit + EyePop * stoop, m.relicHead,
                         Mathf.Sin(Time.unscaledTime * 2.5f) * 0.05f * sit);
                // The chorus and shulker are reset to rest, so no pose from a moving frame stays
                // on them.
                PosePart(b, "chorus", Vector3.zero, 0f, 0f, 0f);
                PosePart(b, "shulker", Vector3.zero, 0f, 0f, 0f);
                PosePart(b, "right_arm", Vector3.zero, WinFall * sit - bob - 1.1f * stoop,
                         0f, 0.05f + 0.2f * sit + 0.25f * stoop);
                PosePart(b, "left_arm", Vector3.zero, 0.5f * sit + bob - 1f * stoop,
                         0f, -0.05f - 0.2f * sit - 0.25f * stoop);
                // relicLegs and relicLean are in degrees, unlike the other angles, and are
                // converted here.
                float legs = (m.relicLegs - m.relicLean) * Mathf.Deg2Rad;
                PosePart(b, "right_leg", Vector3.zero, legs, 0.12f * sit, FollowRun);
                PosePart(b, "left_leg", Vector3.zero, legs, -0.12f * sit, -0.02f);
                return;
            }
            int seed = m.seed;
            float go = Mathf.Clamp01(la * 1.3f);
            float th = ls * 0.6662f;
            // A dying mob, with deathTime not 0, stops counting as hunting for the lean and arm
            // raise.
            bool hunts = m.huntsPlayer && m.deathTime == 0;

            // A flicker: the seed fixes when in each stretch it comes.
            float flicker = 0f;
            // The same scheme as PillarPlayed, but with stretches of 36, chance EyePop and seeds
            // from m.seed, so each mob flickers on its own timetable.
            int seg = Mathf.FloorToInt(age / 36f);
            if (Rand01(seed + 7, seg, 0, 0) < EyePop)
            {
                float into = age - seg * 36f - Rand01(seed + 8, seg, 0, 0) * DeathTicks;
                if (into > 0f && into < 7f)
                {
                    flicker = Mathf.Sin(into / 7f * Mathf.PI);
                }
            }
            // While the mob is dying, the flicker is held full, so it shivers all the way through.
            if (m.deathTime > 0)
            {
                flicker = 1f;
            }
            float shiver = flicker * (Mathf.Sin(age * StormCrouch) * 0.6f + Mathf.Sin(age * 4.3f + 1f) * 0.4f);
            // A hit eases in and out over the cooldown.
            float snap = attack > 0f ? Mathf.Sin(Mathf.Sqrt(attack) * Mathf.PI) : 0f;

            // The body leans into the stride, more so while it hunts.
            float lean = Mathf.Lerp(hunts ? 0.32f : 0.2f, 0.58f, go)
                       + Mathf.Abs(Mathf.Sin(th)) * 0.12f * go + snap * Outline;
            float twist = Mathf.Sin(th) * CutAlpha * go + shiver * 0.15f;
            float roll = Mathf.Sin(th * 0.5f + 0.7f) * 0.09f * go + shiver * CutAlpha
                       + Mathf.Sin(age * 0.07f) * 0.07f * (1f - go);
            // The body sinks while a foot is down.
            PosePart(b, "torso", new Vector3(0f, -Mathf.Abs(Mathf.Cos(th)) * WinSit * go, snap * 2.5f),
                     lean, twist, roll);

            // Chains of jerks, not a wiggle: three channels on their own periods.
            float headTurn = Jerk(seed, age, 6f) * 0.6f + headY * 0.5f
                        + Mathf.Sin(age * 5.1f) * 0.04f + shiver * 0.5f;   // turn
            // Each channel has its own seed offset and period (6, 9 and 13), so the three never
            // cut together in step.
            float headZ = Jerk(seed + 1, age, 9f) * WinFall
                        + Mathf.Sin(age * 6.7f + 1f) * 0.05f + shiver * 0.6f; // tilt
            float headN = Jerk(seed + 2, age, 13f) * MouseShare - lean * 0.8f
                        + headX * 0.4f - snap * 0.8f;                      // nod
            PosePart(b, "head", Vector3.zero, headN, headTurn, headZ);

            // The chorus drifts on slow sines.
            PosePart(b, "chorus",
                     Vector3.zero,
                     Mathf.Sin(age * 0.21f) * 0.12f - headN * 0.25f,
                     0f, Mathf.Sin(age * 0.17f + 2f) * 0.15f - headZ * Outline
                     + Mathf.Sin(age * 7f) * 0.03f);
            // The shulker shakes sideways on a fast sine and turns in jerks every 4.
            PosePart(b, "shulker", new Vector3(Mathf.Sin(age * 9f) * 0.12f, 0f, 0f),
                     0f, Jerk(seed + 5, age, 4f) * 0.7f, 0f);

            // The arms swing with the stride and jerk on their own time; a hit
            // throws both up.
            float armR = -Mathf.Cos(th) * TomeRing * go - (hunts ? MouseShare : 0f) * go
                       + Jerk(seed + 3, age, 5f) * CutAlpha + shiver * 0.6f;
            // The left arm's phase is pi - EyePop behind the right, not quite opposite.
            float armL = -Mathf.Cos(th + Mathf.PI - EyePop) * WinSit * go - (hunts ? 0.25f : 0f) * go
                       + Jerk(seed + 4, age, 7f) * CutAlpha - shiver * 0.5f;
            float rZ = 0.12f + Mathf.Abs(Mathf.Sin(th)) * CutAlpha * go + shiver * MouseShare;
            float lZ = -(0.12f + Mathf.Abs(Mathf.Sin(th + 0.4f)) * CutAlpha * go) - shiver * MouseShare;
            // At full snap both arms are thrown up to -2.3 and -2 radians, whatever the stride was
            // doing.
            armR = Mathf.Lerp(armR, -2.3f, snap);
            armL = Mathf.Lerp(armL, -2f, snap);
            PosePart(b, "right_arm", Vector3.zero, armR, 0f, rZ);
            PosePart(b, "left_arm", Vector3.zero, armL, 0f, lZ);

            // The stride.
            PosePart(b, "right_leg", Vector3.zero,
                     Mathf.Cos(th) * 1.3f * go, 0f, 0.04f);
            PosePart(b, "left_leg", Vector3.zero,
                     Mathf.Cos(th + Mathf.PI + EyePop) * 0.85f * go,
                     0f, -0.06f - 0.08f * go);
        }

        private static bool RingKind(MobKind k)
        {
            // Only these two kinds are cleared on ring entry.
            return k == MobKind.EndPillar || k == MobKind.Endermite;
        }

        // ------------------------------------------------------------------
        // ---- the ring
        // ------------------------------------------------------------------

        // On entry: the ring is on until the End Pillar is unlocked, and starts clean.
        private void RingIn()
        {
            // If the End Pillar character cannot be found, the ring is on, just as when it is
            // locked.
            var pc = HNRCharacters.All.Find(x => x.id == EndPillarId);
            ringOn = pc == null || !HNRCharacters.Unlocked(pc);
            ringWon = false;
            // The ring's shape follows the current seed. Without mine it falls back to 1 before
            // the XOR.
            ringSeed = (mine?.seed ?? 1) ^ 15889;
            ringPillar = null;
            ringAgain = 0f;
            comingMites.Clear();
            WinClear(true);
            // The loop walks from the end, so if RemoveMob takes a mob out of the list, the
            // indices still ahead stay valid.
            for (int i = mobs.Count - 1; i >= 0; i--)
            {
                if (RingKind(mobs[i].type.kind))
                {
                    RemoveMob(mobs[i]);
                }
            }

            ringDrops.Clear();
            // No ring: no ground for it either.
            if (!ringOn)
            {
                // When the ring is off, columns raised before are torn down, not just left
                // unstreamed.
                ClearRing();
            }
            StopRingMusic();
        }

        private void ClearRing()
        {
            // The loop walks a copy, since DropRingCol removes each column from ringCols as it
            // goes.
            foreach (var col in new List<Vector2Int>(ringCols))
            {
                DropRingCol(col);
            }
            ringCols.Clear();
        }

        // The shore's distance from the middle at an angle: the ring's radius,
        // roughened by noise.
        private float ShoreAt(float angle)
        {
            float x = Mathf.Cos(angle), z = Mathf.Sin(angle);
            // The two noise rings are sampled on circles of radius 5 and 22 around the angle. cos
            // and sin make the shore join up without a seam at +-pi. The coarse term moves it by
            // up to 9 either way, and the fine one by up to 2.5, if Noise stays in 0..1.
            return RingShore
                 + (Noise(ringSeed, LowestPitch + x * 5f, 0f, LowestPitch + z * 5f) - 0.5f) * 18f
                 + (Noise(ringSeed + 1, LowestPitch + x * 22f, 0f, LowestPitch + z * 22f) - 0.5f) * 5f;
        }

        private static float AngleOf(float x, float z)
        {
            // The angle is measured around Spawn, not the world origin, in the x-z plane.
            return Mathf.Atan2(z - Spawn.z, x - Spawn.x);
        }

        private static float FromMiddle(float x, float z)
        {
            return new Vector2(x - Spawn.x, z - Spawn.z).magnitude;
        }

        // How far a point is PAST the shore: negative is the room, zero the edge,
        // positive is the field
        private float PastShore(float x, float z)
        {
            // Each call samples the noisy shore at the point's own angle, so it costs two noise
            // reads.
            return FromMiddle(x, z) - ShoreAt(AngleOf(x, z));
        }

        private void MakeRingCol(Vector2Int col)
        {
            // The column is recorded before anything is raised. A column with no ground in it is
            // then not searched for again.
            ringCols.Add(col);
            bool risen = false;

            for (int lx = 0; lx < 16; lx++)
            {
                for (int lz = 0; lz < 16; lz++)
                {
                    int x = col.x * 16 + lx, z = col.y * 16 + lz;
                    // Each block is judged at its centre. It gets ground only between the shore
                    // and RingWide past it, and not where islandCols already has that x,z.
                    float past = PastShore(x + 0.5f, z + 0.5f);
                    if (past < 0f || past > RingWide || islandCols.Contains(new Vector2Int(x, z)))
                    {
                        continue;
                    }
                    // The top: noise, kept low near the shore.
                    int top = Mathf.RoundToInt(Noise(ringSeed + 3, x * 0.045f, 0f, z * 0.045f) * 3f
                            + (Noise(ringSeed + 4, x * 0.15f, 0f, z * 0.15f) - 0.5f) * WinSit);
                    // Near the shore the top is pulled down, to at most 1 within 2.5 and at most 2
                    // within 6, so the ground meets the edge low.
                    if (past < 2.5f)
                    {
                        top = Mathf.Min(top, 1);
                    }
                    else if (past < 6f)
                    {
                        top = Mathf.Min(top, 2);
                    }
                    top = Mathf.Clamp(top, 1, 4);

                    // Thicker further past the shore.
                    int height = 2 + Mathf.RoundToInt(Mathf.Min(4f, past * 0.7f)
                               + Noise(ringSeed + 5, x * 0.2f, 0f, z * 0.2f));
                    int bottom = top - height;
                    for (int y = bottom; y <= top; y++)
                    {
                        Vector3Int cell = new Vector3Int(x, y, z);
                        // Blocks that already exist, or that the player has changed, are never
                        // overwritten.
                        if (cells.ContainsKey(cell) || mineChanges.ContainsKey(cell))
                        {
                            continue;
                        }
                        AddNatural(cell, "end_stone", "");
                        // The bottom block is hard.
                        if (y == bottom)
                        {
                            cells[cell].hard = true;
                        }
                        risen = true;
                    }
                }
            }

            // Nothing raised, nothing to remesh.
            if (!risen)
            {
                return;
            }

            // FloorToInt(-0.5) is -1, so cuboid layers -1 and 0 are remeshed, the same two
            // DropRingCol clears.
            for (int cy = UnityEngine.Mathf.FloorToInt(-0.5f); cy <= 0; cy++)
            {
                Remesh(new Vector3Int(col.x, cy, col.y));
            }
        }

        private void DropRingCol(Vector2Int col)
        {
            ringCols.Remove(col);
            for (int cy = -1; cy <= 0; cy++)   // the ring is two cuboids tall
            {
                Vector3Int key = new Vector3Int(col.x, cy, col.y);
                if (chunkCells.TryGetValue(key, out var set))
                {
                    // The loop walks a copy, so changes Unraise makes to the set cannot break the
                    // walk. Only natural blocks are unraised.
                    foreach (Vector3Int cell in new List<Vector3Int>(set))
                    {
                        if (cells.TryGetValue(cell, out var c) && c.natural)
                        {
                            Unraise(cell);
                        }
                    }
                    chunkCells.Remove(key);
                }
                // The cuboid's mesh and object go with it.
                if (chunkGos.TryGetValue(key, out var go))
                {
                    if (go != null)
                    {
                        var mf = go.GetComponent<MeshFilter>();
                        if (mf != null && mf.sharedMesh != null)
                        {
                            // Destroying the object does not free a mesh made at runtime, so the
                            // mesh is destroyed on its own first.
                            UnityEngine.Object.Destroy(mf.sharedMesh);
                        }
                        UnityEngine.Object.Destroy(go);
                    }
                    chunkGos.Remove(key);
                    // chunkDraw is dropped with the object, so nothing draws a destroyed cuboid.
                    chunkDraw.Remove(key);
                }
            }
        }

        // True when a column reaches out past the room and its nearest point
        // lies within the ring's outer limit.
        private bool RingTouches(Vector2Int col)
        {
            float cx = col.x * 16, cz = col.y * 16;
            // Clamping Spawn into the column's square gives the square's nearest point to Spawn.
            float ax = Mathf.Clamp(Spawn.x, cx, cx + 16f) - Spawn.x;
            float az = Mathf.Clamp(Spawn.z, cz, cz + 16f) - Spawn.z;
            float nearSpawn = Mathf.Sqrt(ax * ax + az * az);
            // The farthest corner of the column.
            float fx = Mathf.Max(Mathf.Abs(cx - Spawn.x), Mathf.Abs(cx + 16f - Spawn.x));
            float fz = Mathf.Max(Mathf.Abs(cz - Spawn.z), Mathf.Abs(cz + 16f - Spawn.z));
            // The farthest corner must be at least 188 out and the nearest point within 632. With
            // Spawn at the origin, column (10,0) reaches only about 176.7 and is skipped, while
            // (11,0) reaches about 192.7 and counts.
            return Mathf.Sqrt(fx * fx + fz * fz) >= 188f
                && nearSpawn <= 632f;
        }

        // Raises one column per call around the anchors, and now and then drops
        // the columns no anchor is near.
        private void StreamRing()
        {
            // The anchors are rebuilt each call. When there are none, the method returns before
            // the teardown, so columns stay while the player is back in the room.
            ringAnchors.Clear();
            // The player, once out of the room.
            if (FromMiddle(pos.x, pos.z) > 114f)
            {
                ringAnchors.Add(pos);
            }
            // And the pillar holds its own ground while it is there.
            if (ringPillar != null && ringPillar.Alive)
            {
                ringAnchors.Add(ringPillar.p);
            }
            if (ringAnchors.Count == 0)
            {
                return;
            }

            // The nearest missing column to any anchor.
            int reach = Mathf.CeilToInt(3.5f);
            Vector2Int best = default;
            float bestD = float.MaxValue;
            foreach (var a in ringAnchors)
            {
                int cx = Mathf.FloorToInt(a.x / 16f), cz = Mathf.FloorToInt(a.z / 16f);
                for (int dx = -reach; dx <= reach; dx++)
                {
                    for (int dz = -reach; dz <= reach; dz++)
                    {
                        Vector2Int col = new Vector2Int(cx + dx, cz + dz);
                        if (ringCols.Contains(col))
                        {
                            continue;
                        }
                        float d = new Vector2((col.x + 0.5f) * 16f - a.x,
                            (col.y + 0.5f) * 16f - a.z).magnitude;
                        // A column is taken only if its centre is within 67.36 of the anchor,
                        // nearer than the best so far, and in the ring's band.
                        if (d > 67.36f || d >= bestD || !RingTouches(col))
                        {
                            continue;
                        }
                        best = col;
                        bestD = d;
                    }
                }
            }
            // At most one column is raised per call, which spreads the work over frames.
            if (bestD < float.MaxValue)
            {
                MakeRingCol(best);

            }
            // The teardown walks every column, so it runs only every so often.
            if ((ringClock += 1f) < TomeOpenFor)
            {
                return;
            }
            ringClock = 0f;

            // Out of reach of every anchor: freed.
            List<Vector2Int> drop = null;
            // Columns are raised within 67.36 but dropped only past 88. A column near the edge is
            // therefore not raised and dropped in turn.
            float keep = 88f;
            foreach (var col in ringCols)
            {
                bool near = false;
                foreach (var a in ringAnchors)
                {
                    near |= new Vector2((col.x + 0.5f) * 16f - a.x,
                        (col.y + 0.5f) * 16f - a.z).magnitude <= keep;
                }
                if (!near)
                {
                    (drop ??= new List<Vector2Int>()).Add(col);
                }
            }
            if (drop != null)
            {
                foreach (var col in drop)
                {
                    DropRingCol(col);
                }
            }
        }

        private int RingColCount => ringCols.Count;
        /// <summary>
        /// The value is -1 when there is no live pillar.
        /// </summary>
        private float RingPillarAway => ringPillar != null && ringPillar.Alive
                                            ? (ringPillar.p - pos).magnitude : -1f;

        // Times one part of the ring's tick, in milliseconds since the last mark.
        private void RingMark(int i, ref long t)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Stopwatch ticks are turned into milliseconds. For example, 25,000 ticks at a
            // frequency of 10,000,000 is 2.5 ms.
            ringParts[i] = (now - t) * 1000f / System.Diagnostics.Stopwatch.Frequency;
            t = now;
        }

        private void RingTick(float dt)
        {
            long lap = System.Diagnostics.Stopwatch.GetTimestamp();
            // The timings are cleared first, so parts skipped on an early return read 0.
            System.Array.Clear(ringParts, 0, ringParts.Length);

            // While the won page is on, nothing else here moves.
            WinTick(dt);
            RingMark(0, ref lap);
            if (Winning)
            {
                return;
            }

            if (ringOn)
            {
                StreamRing();
            }
            RingMark(1, ref lap);
            // A pillar also counts as gone once it has left the mob list, even if it still reports
            // Alive.
            bool have = ringPillar != null && ringPillar.Alive && mobs.Contains(ringPillar);
            if (ringPillar != null && !have)
            {
                // It was there and is not now: unless the ring is won, another
                // comes after a while.
                if (!ringWon)
                {
                    // After a lost pillar, the next one waits 15. Once the ring is won, no wait is
                    // set.
                    ringAgain = 15f;
                }
                ringPillar = null;
            }

            float fromSpawn = FromMiddle(pos.x, pos.z);
            float past = fromSpawn - ShoreAt(AngleOf(pos.x, pos.z));

            if (ringAgain > 0f)
            {
                ringAgain -= dt;
            }
            // The summon: only once the player stands on the ground past the
            // shore, and only when none is already there.
            if (ringOn && !ringWon && !have && ringAgain <= 0f && grounded && past >= PillarPast
                && !dying)
            {
                SummonPillar(past);
            }

            have = ringPillar != null && ringPillar.Alive;
            // Back off the shore, everything ring-born warps out.
            if (past < -5f)
            {
                bool riding = false;
                foreach (var q in mobs)
                {
                    riding |= q.ringBorn && q.Alive;
                }
                if (riding)
                {
                    for (int i = mobs.Count - 1; i >= 0; i--)
                    {
                        if (mobs[i].ringBorn && mobs[i].Alive)
                        {
                            WarpOut(mobs[i]);
                        }
                    }
                    comingMites.Clear();
                    ringPillar = null;
                    have = false;
                    Plugin.Log.LogInfo("[dungeon] off the ring: the End Pillar is gone");
                }
            }
            // A pillar left far behind is gone, and takes the ring's mobs with it.
            if (have)
            {
                // A pillar more than 120 from the player is removed with the ring's mobs. The next
                // one waits LowestPitch.
                if ((ringPillar.p - pos).magnitude > 120f)
                {
                    RemoveRingMobs();
                    ringPillar = null;
                    ringAgain = LowestPitch;
                    have = false;
                }
            }

            // Collected before any of them is touched, so what Mites does to the
            // mob list cannot upset the loop.
            pillars2.Clear();
            foreach (var m in mobs)
            {
                if (m.type.kind == MobKind.EndPillar && m.Alive && m.huntsPlayer)
                {
                    pillars2.Add(m);
                }
            }
            foreach (var m in pillars2)
            {
                Mites(m, dt);
            }
            MitesComing(dt);
            RingMark(2, ref lap);

            // The music's level: the top one while a pillar hunts, otherwise by how
            // far out the player is.
            int tether = 0;
            bool hunting = false;
            foreach (var m in mobs)
            {
                hunting |= m.type.kind == MobKind.EndPillar && m.Alive && m.huntsPlayer;
            }
            if (hunting)
            {
                tether = 3;
            }
            else if (ringOn && !ringWon)
            {
                // LayerOneAt starts the music. A track already playing keeps going down to
                // LayerOff.
                if (fromSpawn >= LayerOneAt
                    || ringTrack != 0 && fromSpawn >= LayerOff)
                {
                    // Level 2 needs past >= -40, or -55 once track 2 or higher is playing. For
                    // example, at past -50, track 2 stays at 2 while track 1 stays at 1.
                    tether = past >= -40f || ringTrack >= 2 && past >= -55f ? 2 : 1;
                }
            }
            RingMusic(dt, tether);
            RingMark(3, ref lap);
        }

        private void SummonPillar(float past)
        {
            MobType ty = TypeOf("end_pillar");
            if (ty == null)
            {
                return;
            }
            float ang = AngleOf(pos.x, pos.z);
            // There are up to 12 tries. If all fail, nothing spawns this call.
            for (int tries = 0; tries < 12; tries++)
            {
                // Somewhere ahead of the player, roughly the way out from the middle.
                float a = ang + (UnityEngine.Random.value - 0.5f) * 1.4f;
                float dist = Fov + UnityEngine.Random.value * 6f;
                float gx = pos.x + Mathf.Cos(a) * dist;
                float gz = pos.z + Mathf.Sin(a) * dist;

                float fy = FloorBelow(gx, gz, 12f);
                // A spot is rejected with no floor within 12, a floor below -2, or less than 4
                // past the shore.
                if (fy == float.MinValue || fy < -2f || PastShore(gx, gz) < 4f)
                {
                    continue;
                }

                Vector3 at = new Vector3(gx, fy, gz);
                if (!FitsAt(ty, at))
                {
                    continue;
                }

                // Atan2 of (dx, dz) gives the yaw that faces the player.
                Mob m = SpawnMob(ty, at, Mathf.Atan2(pos.x - gx, pos.z - gz) * Mathf.Rad2Deg);
                // Born of the ring, and hunting.
                m.ringBorn = true;
                m.huntsPlayer = true;
                ringPillar = m;
                // A burst of portal flecks where it comes.
                for (int i = 0; i < SoulBurnEvery; i++)
                {
                    PortalFleck(at + new Vector3(Rnd(0.6f), UnityEngine.Random.value * 2.6f, Rnd(0.6f)),
                        new Vector3(Rnd(0.08f), UnityEngine.Random.value * 0.08f, Rnd(0.08f)),
                        0.08f);
                }
                if (mobClips.TryGetValue("endermen_stare", out AudioClip arrive))
                {
                    PlayLoose(arrive, StormWide, WinFall);
                }
                // Max keeps any stronger shake already going.
                quake = Mathf.Max(quake, 0.25f);
                Plugin.Log.LogInfo(string.Format("[dungeon] the End Pillar comes, the climber {0:0} blocks past the shore", past));
                return;
            }
        }

        // A portal violet, of random brightness.
        private static Color PortalTint()
        {
            // v lies in 0.4..1, and scales red by StormWide, green by MouseShare and blue by 1.
            float v = UnityEngine.Random.value * 0.6f + 0.4f;
            return new Color(v * StormWide, v * MouseShare, v, 1f);
        }
    }
}
