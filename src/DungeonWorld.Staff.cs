/*
 * Handles falling anvils landing on the player and mobs, and builds, attaches and animates a staff
 * held in the player model's arm. AnvilLands turns fall height into damage, with helmet wear, and
 * into a chance that the anvil degrades or breaks; it returns the block id that should remain.
 * StaffMeshes builds the stick, orb and glow meshes and their materials from one texture on its
 * first call and caches the result. ShowStaff then hangs those meshes, plus a point light, under
 * the arm, and DropStaff tears them down. HandAt, ReachErr and SolveArm find an arm angle that
 * places the staff's end, while StepButt, Plant and Lead move that end along timed arcs through
 * the shared arc and butt fields.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Returns id unchanged, the next worse anvil id, or null when the anvil breaks. steps is
        /// ceil(fell − 1), so a fall of 1 or less deals nothing; a fall of 3.2 gives steps 3, force
        /// 6 and a 20% degrade chance. Force caps at 40 from 20 steps on.
        /// </summary>
        private string AnvilLands(string id, float fell, Vector3Int c)
        {
            int steps = Mathf.CeilToInt(fell - 1f);
            if (steps < 1) return id;
            float force = Mathf.Min(steps * 2f, 40f);
            Vector3 from = c, to = c + Vector3.one, mid = c + Vector3.one * 0.5f;
            var player = ENT_Player.playerObject;
            // The player's box is centred on pos, Half wide on each side and Height tall; the
            // anvil's box is the unit cell c.
            if (player != null && !dying && Overlaps(from, to, pos - new Vector3(Half, 0, Half), pos + new Vector3(Half, Height, Half)))
            {
                float reduce = force;
                // Slots 36–39 are scanned and the first helmet found takes the hit. With force 6
                // the helmet loses max(1, floor(6/4)) = 1 point and the damage drops to 4.5. When
                // Wear returns true the helmet is cleared from its slot and discarded.
                for (int i = 36; i < 40; i++)
                {
                    var row = MinerInv.Slots[i];
                    string isHat = row.Count > 0 ? MCItems.IdOf(row[0]) : null;
                    if (isHat != null && isHat.EndsWith("_helmet"))
                    {
                        var hat = row[0];
                        if (MCItems.Wear(hat, Mathf.Max(1, Mathf.FloorToInt(force / 4f)), false)) { row.Clear(); MinerInv.Discard(hat); }
                        reduce *= 0.75f;
                        break;
                    }
                }
                Hurt(player, reduce, AnvilDeath, null);
            }
            // Iterates an array copy of mobs; dead mobs are skipped.
            foreach (var m in mobs.ToArray())
            {
                if (m.dead) continue;
                if (Overlaps(from, to, m.p - new Vector3(m.Half, 0, m.Half), m.p + new Vector3(m.Half, m.type.height, m.Half)))
                    HurtMob(m, force, null, false, mid, false, null, true);
            }
            // The chance grows by 5% per step: 0.05 + steps × 0.05, which is certain from 19 steps
            // on.
            if (Random.value < 0.05f + steps * 0.05f)
            {
                var worse = DungeonAnvil.Worse(id);
                // No worse form exists, so the anvil breaks with a sound and nothing is left.
                if (worse == null) { PlayAt(anvilBreak, mid, AnvilVol, Random.value * 0.1f + 0.9f); return null; }
                return worse;
            }
            return id;
        }
        private void AnvilLandSound(Vector3Int c) => PlayAt(anvilLand, c + Vector3.one * 0.5f, LandVol, Random.value * 0.1f + 0.9f);
        /// <summary>
        /// Uses strict comparisons, so boxes that only touch on a face do not count as overlapping.
        /// </summary>
        private static bool Overlaps(Vector3 alo, Vector3 ahi, Vector3 blo, Vector3 bhi)
            => alo.x < bhi.x && ahi.x > blo.x && alo.y < bhi.y && ahi.y > blo.y && alo.z < bhi.z && ahi.z > blo.z;

        private float StaffSize => 35.84f * stature / StaffTall;
        private float StaffSide => staffLeft ? -1f : 1f;

        /// <summary>
        /// Smoothstep on x clamped to 0..1; for example, 0.25 gives 0.0625 × 2.5 = 0.15625.
        /// </summary>
        private static float Sm(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }
        /// <summary>
        /// Maps x from the range a..b onto 0..1 before smoothing.
        /// </summary>
        private static float Sm(float a, float b, float x) => Sm((x - a) / (b - a));
        private static float EOut(float t) => 1f - (1f - t) * (1f - t) * (1f - t);
        private static float EIn(float t) => t * t * t;
        /// <summary>
        /// Cubic ease-in-out; both halves meet at 0.5 when t = 0.5.
        /// </summary>
        private static float EInOut(float t) => t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
        /// <summary>
        /// Back-ease-out: it starts at 0 (s = −1 gives 1 − 2.70158 + 1.70158), ends at 1 and
        /// overshoots 1 in between.
        /// </summary>
        private static float EOutBack(float t)
        {
            float s = t - 1f;
            return 1f + 2.70158f * s * s * s + 1.70158f * s * s;
        }
        /// <summary>
        /// Exponential approach that does not depend on frame rate. At rate 14 and dt 1/60 it
        /// covers about 21% of the remaining gap each frame.
        /// </summary>
        private static float Damp(float a, float b, float rate, float dt) => a + (b - a) * (1f - Mathf.Exp(-rate * dt));
        /// <summary>
        /// Three sines weighted 0.5, 0.3 and 0.2, so the result never leaves −1..1; s offsets the
        /// phases.
        /// </summary>
        private static float Wobble(float t, float s)
            => Mathf.Sin(t * 13.1f + s) * 0.5f + Mathf.Sin(t * 23.7f + s * 2.3f) * 0.3f + Mathf.Sin(t * 41.3f + s * 4.1f) * 0.2f;

        private static bool StaffInHand => ArchieStaff.Out && ArchieStaff.HeldItem != null && PlaysArchie();

        private static Mesh SheetMesh(Sheet s, string name)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(s.v);
            mesh.SetNormals(s.n);
            mesh.SetUVs(0, s.uv);
            mesh.SetTriangles(s.t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Converts a box given in model pixels into texture-scaled MBox units by multiplying every
        /// value by staffK. y is flipped and measured down from y0, so that boxes hang from the
        /// grip line.
        /// </summary>
        private static void StaffBox(Sheet s, Color32[] px, int W, int H, Vector3 from, Vector3 to, int u, int v, float inflate, float y0)
        {
            int k = staffK;
            var box = new MBox
            {
                u = u * k, v = v * k,
                x = from.x * k, y = -(to.y - y0) * k, z = from.z * k,
                w = (to.x - from.x) * k, h = (to.y - from.y) * k, d = (to.z - from.z) * k,
                g = inflate * k
            };
            MobBoxFaces(s, box, px, W, H);
        }

        /// <summary>
        /// Runs its work once: staffTried makes every later call return whether the first one
        /// succeeded. A failure is logged, leaves staffMesh null and is not retried.
        /// </summary>
        private static bool StaffMeshes()
        {
            if (staffTried) return staffMesh != null;
            staffTried = true;
            try
            {
                var tex = MinerPickaxe.Load(Path.Combine(ArchieStaff.Dir, "model.png"));
                if (tex == null) throw new Exception("no model.png");
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = "hnr_staff_model";
                var read = Readable(tex);
                Color32[] px = read.GetPixels32();
                int w = read.width, h = read.height;
                // The pixels have already been copied, so a separate readable copy can be
                // destroyed here.
                if (read != tex) Destroy(read);
                // Never below 1, so a texture narrower than 32 still gives a usable scale.
                staffK = Mathf.Max(1, w / 32);

                var grey = new Color32[px.Length];
                for (int i = 0; i < px.Length; i++)
                {
                    // Weighted luminance, then darkened to 75%; pure white becomes round(191.25) =
                    // 191. Alpha is kept.
                    byte l = (byte)Mathf.Clamp(Mathf.RoundToInt((px[i].r * 0.3f + px[i].g * 0.59f + px[i].b * 0.11f) * 0.75f), 0, 255);
                    grey[i] = new Color32(l, l, l, px[i].a);
                }
                staffGrey = new Texture2D(w, h, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    name = "hnr_staff_model_grey"
                };
                staffGrey.SetPixels32(grey);
                staffGrey.Apply(false, false);
                staffTex = tex;

                var stick = new Sheet();
                StaffBox(stick, px, w, h, new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, StaffStick, 0.5f), 0, 0, 0f, StaffGrip);
                var plate = new Sheet();
                StaffBox(plate, px, w, h, new Vector3(-1.5f, StaffStick, -1.5f), new Vector3(1.5f, StaffPlateTop, 1.5f), 4, 0, 0f, StaffGrip);
                // the plate is mirrored onto the far end of the stick
                float mirror = 9f * staffK;
                int first = stick.v.Count;
                for (int i = 0; i < plate.v.Count; i++)
                {
                    Vector3 pv = plate.v[i], pn = plate.n[i];
                    stick.v.Add(new Vector3(pv.x, 2f * mirror - pv.y, -pv.z));
                    stick.n.Add(new Vector3(pn.x, -pn.y, -pn.z));
                    stick.uv.Add(plate.uv[i]);
                }
                // Plate indices are shifted by the stick's vertex count, so that they point at the
                // copied vertices.
                foreach (int t in plate.t) stick.t.Add(first + t);
                staffMesh = SheetMesh(stick, "hnr_staff_stick");

                var orb = new Sheet();
                StaffBox(orb, px, w, h, new Vector3(-2f, -2f, -2f), new Vector3(2f, 2f, 2f), 16, 0, 0.375f, 0f);
                orbMesh = SheetMesh(orb, "hnr_staff_orb");

                // The glow box is built from an all-white pixel array instead of the texture's
                // pixels.
                var white = new Color32[px.Length];
                for (int i = 0; i < white.Length; i++) white[i] = new Color32(255, 255, 255, 255);
                var glow = new Sheet();
                StaffBox(glow, white, w, h, new Vector3(-3f, -3f, -3f), new Vector3(3f, 3f, 3f), 0, 20, 0f, 0f);
                glowMesh = SheetMesh(glow, "hnr_staff_glow");

                var lit = new Material(ClimberMat(staffTex)) { name = "hnr_dungeon_orb" };
                // Emission is enabled only if the shader exposes _EmissionColor; otherwise the orb
                // material is a plain copy.
                if (lit.HasProperty("_EmissionColor"))
                {
                    lit.EnableKeyword("_EMISSION");
                    lit.SetTexture("_EmissionMap", staffTex);
                    lit.SetColor("_EmissionColor", Color.white);
                    lit.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                }
                orbLitMat = lit;
                orbGreyMat = ClimberMat(staffGrey);
                // Queue 3000 draws the glow with transparent geometry.
                staffGlowMat = new Material(Shader.Find("Sprites/Default")) { name = "hnr_dungeon_orb_glow", mainTexture = staffTex, renderQueue = 3000 };
                Plugin.Log.LogInfo($"[dungeon] Archie's staff: {w}x{h}, {stick.v.Count} + {orb.v.Count} vertices");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[dungeon] staff: " + ex.Message);
                staffMesh = null;
            }
            return staffMesh != null;
        }

        /// <summary>
        /// Keeps the staff in step with the hand setting and the held item. Nothing is built unless
        /// the staff is in hand, the arm exists, played is false and the meshes loaded. A staff
        /// already on the same arm with the same handedness is left as it is; in any other case it
        /// is rebuilt from scratch.
        /// </summary>
        private void ShowStaff()
        {
            bool left = HNRSettings.LeftHanded;
            var arm = left ? armL : armR;
            if (!StaffInHand || arm == null || played || !StaffMeshes()) { DropStaff(); return; }
            if (staffT != null && staffT.parent == arm && staffLeft == left) return;
            DropStaff();
            staffLeft = left;
            ArchieSpells.Art();
            ArchieWrite.Art();
            Hand hand = left ? handL : handR;
            // StaffSize is per model pixel, while the meshes are in units of staffK, so dividing
            // by staffK undoes the texture scale; the hand scale is then applied.
            float k = StaffSize / staffK * hand.scale;
            Plugin.Log.LogInfo($"[dungeon] staff: {StaffSize:0.###} px a pixel (stature {stature:0.###}), hand shift {hand.shift}");
            var go = new GameObject("ArchieStaff") { layer = layer };
            go.transform.SetParent(arm, false);
            go.transform.localScale = Vector3.one * k;
            go.AddComponent<MeshFilter>().sharedMesh = staffMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = ClimberMat(staffTex);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            staffT = go.transform;
            // The hull thickness is divided by k, so that after the object's scale it stays 0.45
            // in the arm's space.
            Hull(staffT, staffMesh, 0.45f / k, false);

            var gorb = new GameObject("Orb") { layer = layer };
            gorb.transform.SetParent(staffT, false);
            orbT = gorb.transform;
            gorb.AddComponent<MeshFilter>().sharedMesh = orbMesh;
            orbR = gorb.AddComponent<MeshRenderer>();
            orbR.sharedMaterial = orbLitMat;
            orbR.shadowCastingMode = ShadowCastingMode.Off;
            Hull(orbT, orbMesh, 0.45f / k, false);
            var gglow = new GameObject("Glow") { layer = layer };
            gglow.transform.SetParent(orbT, false);
            gglow.AddComponent<MeshFilter>().sharedMesh = glowMesh;
            glowR = gglow.AddComponent<MeshRenderer>();
            glowR.sharedMaterial = staffGlowMat;
            glowR.shadowCastingMode = ShadowCastingMode.Off;
            var gorbLight = new GameObject("OrbLight") { layer = layer };
            gorbLight.transform.SetParent(orbT, false);
            orbLight = gorbLight.AddComponent<Light>();
            orbLight.type = LightType.Point;
            orbLight.shadows = LightShadows.None;
            orbLight.cullingMask = 1 << layer;
            orbLight.color = ArchieSpells.Curse(0.45f);
            orbLight.intensity = 0f;
            orbPower = -1f;

            // Takes the pivot of the part entry whose first element is this arm; the last match
            // wins, and zero is used when none matches.
            staffPivot = Vector3.zero;
            foreach (var (akey, _, key) in parts)
                if (akey == arm) staffPivot = key;
            staffFresh = true;
            PoseStaff(0f);
        }

        /// <summary>
        /// Destroying the staff root also removes the orb, glow and light objects parented under
        /// it, so only the references need clearing.
        /// </summary>
        private void DropStaff()
        {
            if (staffT != null) Destroy(staffT.gameObject);
            staffT = orbT = null;
            orbR = glowR = null;
            orbLight = null;
        }

        /// <summary>
        /// For a left-handed staff the free right arm gets the off-hand pose with its y and z
        /// mirrored; offW blends from the arm's own pose towards that pose. The holding arm takes
        /// the ch angles, mirrored the same way.
        /// </summary>
        private void StaffArm(ref float rx, ref float ry, ref float rz, ref float lx, ref float ly, ref float lz)
        {
            if (staffLeft)
            {
                offBaseX = rx; offBaseY = -ry; offBaseZ = -rz;
                rx = Mathf.Lerp(rx, offX, offW); ry = Mathf.Lerp(ry, -offY, offW); rz = Mathf.Lerp(rz, -offZ, offW);
                lx = chArm; ly = -chYaw; lz = -chRoll;
            }
            else
            {
                offBaseX = lx; offBaseY = ly; offBaseZ = lz;
                lx = Mathf.Lerp(lx, offX, offW); ly = Mathf.Lerp(ly, offY, offW); lz = Mathf.Lerp(lz, offZ, offW);
                rx = chArm; ry = chYaw; rz = chRoll;
            }
        }

        // Where the staff's end is with the hand turned th about its x axis.
        private Vector3 HandAt(float th)
        {
            // The angle th is measured relative to ikX0; the hand offset is scaled by ikScale,
            // turned and moved by ikAt, then carried into ikTo's space.
            return ikTo.MultiplyPoint3x4(ikAt + ikRot * Quaternion.AngleAxis((th - ikX0) * Mathf.Rad2Deg, Vector3.right) * (ikHand * ikScale));
        }

        private void SetStaffArm(Transform arm, float th)
        {
            // Records armShown, which Lead uses as the current staff-end position.
            arm.localRotation = ikRot * Quaternion.AngleAxis((th - ikX0) * Mathf.Rad2Deg, Vector3.right);
            armShown = th;
        }

        /// <summary>
        /// Mode 0 is zero when the end lies exactly ikG from ikAim. Any other mode is zero when the
        /// end's height equals ikFloor plus ikDirY × ikG.
        /// </summary>
        private float ReachErr(int mode, float th)
        {
            Vector3 end = HandAt(th);
            return mode == 0 ? (end - ikAim).magnitude - ikG : end.y - ikDirY * ikG - ikFloor;
        }
        /// <summary>
        /// Scans th from −3 to 0.5 rad in 48 steps. At each sign change of the error it bisects
        /// 14 times, narrowing the bracket by 2^14, and keeps the root closest to near. With no
        /// sign change, ok stays false and near is returned.
        /// </summary>
        private float SolveArm(int mode, float near, out bool ok)
        {
            ok = false;
            float theta = near, prevX = -3f, prevE = ReachErr(mode, prevX);
            for (int i = 1; i <= 48; i++)
            {
                // Steps are 3.5/48 ≈ 0.073 rad apart; after 14 halvings a bracket is about 4.5e-6
                // rad wide.
                float z = -3f + 3.5f * i / 48, e = ReachErr(mode, z);
                if ((prevE <= 0) != (e <= 0))
                {
                    float lo = prevX, hi = z, lE = prevE; float rad;
                    // lo always stays on the same sign side as lE, so the root remains between lo
                    // and hi.
                    for (int j = 0; j < 14; j++) { float m = (lo + hi) * 0.5f, em = ReachErr(mode, m); if ((lE <= 0) == (em <= 0)) { lo = m; lE = em; } else hi = m; }
                    rad = (lo + hi) * 0.5f;
                    if (!ok || Mathf.Abs(rad - near) < Mathf.Abs(theta - near)) theta = rad;
                    ok = true;
                }
                prevX = z; prevE = e;
            }
            return theta;
        }

        private void StepButt(Vector3 to, float dur, float high, float tap)
        {
            // The endpoints are stored relative to pos in unrotated body space, so the arc follows
            // the body as it moves and turns.
            var invYaw = Quaternion.Inverse(Quaternion.Euler(0f, bodyYaw, 0f));
            arcFrom = invYaw * (buttAt - pos); arcTo = invYaw * (to - pos);
            // Duration is held at 0.04 s or more, which keeps arcT / arcFor finite.
            arcT = 0f; arcFor = Mathf.Max(dur, 0.04f); arcUp = high; arcTap = tap;
            arcOn = true; arcRest = false; buttDown = false;
        }

        private void Plant(bool planted, Quaternion yawQ, Vector3 fwd, float floor, float spd)
        {
            staffPlanted = planted;
            float side = StaffSide;
            // When planted and nearly still, the target is the rest spot ahead of the hand. The
            // staff end steps there if it floats more than 0.05 pixels above the floor or sits
            // more than 0.3 pixels away. Otherwise it snaps to the floor at once.
            if (planted)
            {
                buttAt = buttNow;
                arcOn = false;
                var there = new Vector3(buttAt.x, floor, buttAt.z);
                if (spd < 0.3f)
                {
                    var o = HandAt(HoldArm) + fwd * (RestLead * pxS);
                    there = new Vector3(o.x, floor, o.z);
                }
                float dip = (buttAt.y - floor) / pxS, run = (there - buttAt).magnitude / pxS;
                if (dip > 0.05f || run > 0.3f)
                {
                    StepButt(there, Mathf.Clamp(0.14f + Mathf.Max(dip, 0f) * 0.05f + run * 0.02f, 0.14f, 0.4f), 0f, 0.5f);
                    return;
                }
                buttAt.y = floor;
                buttDown = true;
                return;
            }
            Vector3 gap = UnityEngine.Quaternion.Inverse(yawQ) * dirNow;
            // Leaving the plant converts the staff direction in body space into tilts. The
            // sideways lean is mirrored by the hand side, and the tilt velocities are reset.
            chTiltZ = Mathf.Asin(Mathf.Clamp(gap.x, -1f, 1f)) * side;
            chTiltX = Mathf.Atan2(gap.z, gap.y);
            tiltVX = tiltVZ = 0f;
        }

        private void Lead(float dt, Quaternion yawQ, Vector3 fwd, Vector3 vdir, float spd, float floor, float G)
        {
            Vector3 tip = HandAt(armShown);
            Vector3 at = HandAt(HoldArm) + fwd * (RestLead * pxS);
            at.y = floor;
            // Walk phase in 0..1 taken from the limb swing.
            float ph = Mathf.Repeat(limbSwing * 0.6662f / (2f * Mathf.PI), 1f);
            bool stand = spd < 0.3f || limbAmount < 0.05f;
            if (stand)
            {
                if (gesture == StaffGesture.None && buttDown && !arcOn)
                {
                    if ((buttAt - at).magnitude > 1.4f * pxS) { StepButt(at, 0.26f, 1.8f, 0.25f); arcRest = true; }
                }
                else if (gesture == StaffGesture.None && arcOn && !arcRest && arcTap < 1f)
                {
                    var yaw = Quaternion.Inverse(yawQ) * (at - pos);
                    arcTo.x = Damp(arcTo.x, yaw.x, 14f, dt);
                    arcTo.z = Damp(arcTo.z, yaw.z, 14f, dt);
                }
            }
            else
            {
                // Step period; at full limbAmount it is 9.43138 / 20 ≈ 0.47. limbAmount is clamped
                // at 0.1, so the period never exceeds about 4.7.
                float per = 9.43138f / (20f * Mathf.Max(limbAmount, 0.1f));
                // True on the frame the phase crosses 0.22, including when it wraps past 1 in the
                // same frame.
                bool firstStep = walkPhase < 0.22f && ph >= 0.22f || walkPhase > ph && ph >= 0.22f;
                // Also steps when the planted end lags behind the tip along the travel direction
                // by more than half a stride plus two pixels.
                if (firstStep || buttDown && !arcOn && Vector3.Dot(buttAt - tip, vdir) < -(Mathf.Max(spd * 0.22f * per / 2f, 2f * pxS) + 2f * pxS))
                {
                    // The target lies ahead of the hand at −1.5 rad along the velocity, with 75%
                    // of its sideways part removed.
                    Vector3 to = yawQ * Vector3.right, hand = HandAt(-1.5f) + (vdir - to * (Vector3.Dot(vdir, to) * 0.75f)) * (spd * 0.22f * per / 2f);
                    hand.y = floor;
                    StepButt(hand, 0.78f * per, ArcHigh, 0.35f);
                }
            }
            walkPhase = ph;
            float side = Mathf.Abs(Vector3.Dot(buttAt - at, yawQ * Vector3.right)) / pxS;
            // Replants when the end is too far from the tip, off the floor, or more than 1.6
            // pixels to the side.
            bool offset = (buttAt - tip).magnitude > G * 1.3f || Mathf.Abs(buttAt.y - floor) > 0.3f || side > 1.6f;
            if (buttDown && !arcOn && offset)
                StepButt(at, side > 1.6f && !stand ? 0.16f : 0.2f, 1.8f, 0.25f);

            if (!arcOn) return;
            arcT += dt;
            float u = Mathf.Clamp01(arcT / arcFor);
            // A cosine ease moves the end horizontally between the endpoints.
            float e = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * u);
            var bend = Vector3.Lerp(arcFrom, arcTo, e);
            // u²(1 − u) peaks at u = 2/3 with value 4/27; times 6.75 that is exactly 1, so arcUp
            // is the peak lift in pixels.
            bend.y += arcUp * pxS * 6.75f * u * u * (1f - u);
            buttAt = pos + yawQ * bend;
            if (u < 1f) return;
            arcOn = false;
            buttDown = true;
            buttAt.y = floor;
            // Only a tap of 1 or more flares the orb, dips and plays the step sound of the block
            // underneath.
            if (arcTap >= 1f)
            {
                orbFlare = Mathf.Max(orbFlare, 0.55f);
                dipV += 4f;
                BlockSound(Under() ?? Bedrock, SoundStep);
            }
            arcTap = 0f;
        }
    }
}
