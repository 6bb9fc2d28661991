/*
 * Poses the dungeon model every frame and manages what its hands hold and eat. Animate builds arm
 * and leg angles from limbSwing and limbAmount. Held items, the staff, disc spin and attack timing
 * then adjust those angles, and every part is written through Pose in one of three layouts: the
 * played pose, the crab layout when thing is set, or the plain layout. ShowHeld picks items from
 * inventory slots through Top and passes them to Hold, which rebuilds or recolours the held object
 * and caches meshes in blockMeshes and itemMeshes. Eat starts, advances and cancels an eating or
 * drinking timer from right-button input.
 */
using System;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>
        /// Works in model units with angles in radians, and every part is written through Pose, so
        /// sign flips and Px scaling happen only there. The stages run in a fixed order: base
        /// swing, played-pose override, per-hand item overrides, staff, disc spin, attack, sneak
        /// offsets, idle sway, then layout. Each stage adds to or replaces the angles left by the
        /// ones before it.
        /// </summary>
        private void Animate()
        {
            // Unscaled time times 20 keeps the sway and pupil motion running when timeScale is
            // zero.
            float t = Time.unscaledTime * 20f;
            float phase = limbSwing * 0.6662f;
            float g = limbAmount;
            // The right arm runs half a turn out of phase with the left, and the legs mirror this
            // at 1.4 times the amplitude: at phase 0 the right arm is at -g while the right leg is
            // at +1.4g.
            float gArm = Mathf.Cos(phase + 3.1415927f) * g;
            float rollR = 0f, rollR2 = 0f;
            float gArm2 = Mathf.Cos(phase) * g;
            float rollL = 0f, rollL2 = 0f;
            // The outer-arm angles are captured before any held-item or attack change below, so
            // the outer pair keeps only the base swing plus its own held offset.
            float gArmUR = gArm;
            float gArmUL = gArm2;
            // An arm that holds something swings at half amplitude and is offset by -0.314 rad.
            if (heldUR.go != null)
                gArmUR = gArmUR * 0.5f - 0.31415927f;
            if (heldUL.go != null)
                gArmUL = gArmUL * 0.5f - 0.31415927f;
            float gLeg = Mathf.Cos(phase) * 1.4f * g;
            float gLeg2 = Mathf.Cos(phase + 3.1415927f) * 1.4f * g;
            PlayedPose pose = default;
            if (played)
            {
                // Delta is clamped to 0.1 s, so one long frame cannot make crouchK jump.
                float dtU = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                // crouchK eases exponentially toward 1 while sneaking and toward 0 otherwise, and
                // MoveTowards adds a small linear step so it arrives instead of only approaching;
                // at dtU 0.016 the lerp factor is 1-exp(-0.224), about 0.2.
                crouchK = Mathf.MoveTowards(Mathf.Lerp(crouchK, sneaking ? 1f : 0f, 1f - Mathf.Exp(-14f * dtU)),
                    sneaking ? 1f : 0f, dtU * 0.5f);
                // Both pose generators take the same inputs, and the arm and leg angles of the
                // returned pose replace the swing computed above.
                pose = storm ? StormPlayed(t, limbSwing, limbAmount, attackTime, crouchK)
                             : PillarPlayed(t, limbSwing, limbAmount, attackTime, crouchK);
                if (storm && stormBody != null && stormBody.HasProperty("_EmissionColor"))
                {
                    // stormBeat advances faster as the limbs move more: limbAmount times 1.3 is
                    // clamped to 0..1, so the rate runs from 3.2 to 5.2 per second.
                    stormBeat += dtU * 20f * (0.16f + 0.1f * Mathf.Clamp01(limbAmount * 1.3f));
                    stormBody.SetColor("_EmissionColor", Color.white * StormWounds(stormBeat));
                }
                gArm = pose.rArmX;
                gArm2 = pose.lArmX;
                rollR = pose.rArmZ;
                rollL = pose.lArmZ;
                gLeg = pose.rLegX;
                gLeg2 = pose.lLegX;
            }
            // DeltaAngle gives the signed shortest turn, so dYaw stays within ±pi even when the
            // yaws wrap past 360 degrees.
            float dYaw = Mathf.DeltaAngle(bodyYaw, aimYaw) * Mathf.Deg2Rad;
            float pitch = headPitch * Mathf.Deg2Rad;

            // In the right-hand chain the first matching case wins, so a spear overrides disc
            // aiming, tool aiming and a raised shield, and any other held item falls back to the
            // half swing with the small offset.
            if (heldR.kind == HeldEffigy.Spear)
                SpearArm(false, pitch, dYaw, ref gArm, ref rollR, ref rollR2);
            else if (MinerDisc.Is(heldR.item) && AimsWith(false))
                DiscAimArm(false, ref gArm, ref rollR, ref rollR2);
            else if (heldR.kind == HeldEffigy.Tool && AimsWith(false))
            { gArm = gArm * 0.5f - Mathf.PI; rollR = 0f; }
            else if (heldR.kind == HeldEffigy.Shield && ShieldRaisedIn(false))
                BlockArm(true, pitch, dYaw, ref gArm, ref rollR);
            else if (heldR.go != null)
                gArm = gArm * 0.5f - 0.31415927f;
            // The left hand runs the same chain with the left-side arguments.
            if (heldL.kind == HeldEffigy.Spear)
                SpearArm(true, pitch, dYaw, ref gArm2, ref rollL, ref rollL2);
            else if (MinerDisc.Is(heldL.item) && AimsWith(true))
                DiscAimArm(true, ref gArm2, ref rollL, ref rollL2);
            else if (heldL.kind == HeldEffigy.Tool && AimsWith(true))
            { gArm2 = gArm2 * 0.5f - Mathf.PI; rollL = 0f; }
            else if (heldL.kind == HeldEffigy.Shield && ShieldRaisedIn(true))
                BlockArm(false, pitch, dYaw, ref gArm2, ref rollL);
            else if (heldL.go != null)
                gArm2 = gArm2 * 0.5f - 0.31415927f;
            // The staff changes both arms at once after the per-hand choices, so it can override
            // them.
            if (staffT != null) StaffArm(ref gArm, ref rollR, ref rollR2, ref gArm2, ref rollL, ref rollL2);
            float discSpin = 0f;
            float discUp = 0f, discBack = 0f, discOut = 0f, discSide = 0f;
            // DiscArms may set discSpin; when it is nonzero, the arm pivots move around a circle
            // of radius 5 and both arms roll by the spin.
            DiscArms(ref gArm, ref rollR, ref gArm2, ref rollL, ref discSpin);
            if (discSpin != 0f)
            {
                // Worked example: discSpin 0.2 gives discOut ≈ 0.10, discSide ≈ 0.99, discUp ≈
                // -0.99 and discBack ≈ -0.10.
                discOut = 5f - Mathf.Cos(discSpin) * 5f;
                discSide = Mathf.Sin(discSpin) * 5f;
                discUp = -Mathf.Sin(discSpin) * 5f;
                discBack = Mathf.Cos(discSpin) * 5f - 5f;
                rollR += discSpin;
                rollL += discSpin;
            }
            // An attack is active while attackTime is non-negative, and storm bodies animate it
            // only when mainSpear is set; this replaces any discSpin that DiscArms produced.
            if (attackTime >= 0f && (!storm || mainSpear != null))
            {
                bool mirror = HNRSettings.LeftHanded;
                // The twist follows sin(2·pi·sqrt(attackTime)) at ±0.2 rad and is reversed when
                // left-handed; the square root front-loads it, so attackTime 0.0625 gives the full
                // 0.2 and 0.25 already returns to 0.
                discSpin = Mathf.Sin(Mathf.Sqrt(attackTime) * 3.1415927f * 2f) * 0.2f * (mirror ? -1f : 1f);
                discOut = 5f - Mathf.Cos(discSpin) * 5f;
                discSide = Mathf.Sin(discSpin) * 5f;
                discUp = -Mathf.Sin(discSpin) * 5f;
                discBack = Mathf.Cos(discSpin) * 5f - 5f;
                if (mainSpear != null)
                {
                    float twist = MCSpears.InOutSine(MCSpears.P(attackTime, 0f, 0.05f));
                    float swing = MCSpears.InQuad(MCSpears.P(attackTime, 0.05f, 0.2f));
                    float back = MCSpears.InOutExpo(MCSpears.P(attackTime, 0.4f, 1f));
                    // The three phases run over 0..0.05, 0.05..0.2 and 0.4..1 of the attack.
                    // They turn the arm of the main hand, which is the left arm when mirrored.
                    float twistTurn = (90f * twist - 120f * swing + 30f * back) * Mathf.Deg2Rad;
                    if (mirror) gArm2 += twistTurn; else gArm += twistTurn;
                }
                else
                {
                    // Without a spear, both arms roll with the twist and the left arm also pitches
                    // by it.
                    rollR += discSpin;
                    rollL += discSpin;
                    gArm2 += discSpin;
                    // prog = 1-(1-attackTime)^4 rises fast and then flattens, and reach =
                    // sin(prog·pi); at attackTime 0.5, prog is 0.9375 and reach is about 0.195.
                    float prog = 1f - attackTime;
                    prog *= prog;
                    prog *= prog;
                    prog = 1f - prog;
                    float reach = Mathf.Sin(prog * 3.1415927f);
                    // The thrust grows with how far pitch is from 0.7 and is zero at the
                    // start and end of the attack.
                    float thrust2 = Mathf.Sin(attackTime * 3.1415927f) *
                                   -(pitch - 0.7f) * 0.75f;
                    float wind = Mathf.Sin(attackTime * 3.1415927f) * -0.4f;
                    // Only the main-hand arm gets the reach, the doubled roll and the wind, and
                    // mirror makes that the left arm.
                    if (mirror)
                    {
                        gArm2 -= reach * 1.2f + thrust2;
                        rollL += discSpin * 2f;
                        rollL2 += wind;
                    }
                    else
                    {
                        gArm -= reach * 1.2f + thrust2;
                        rollR += discSpin * 2f;
                        rollR2 += wind;
                    }
                }
            }

            float lean = 0f;
            float hipDip = 0f;
            float crabDrop = 0f;
            float hipZ = 0f;
            float hipBack = 0f;
            float simDip = 0f;
            // Sneak offsets apply only outside the played path, which crouches through crouchK
            // instead, and they scale with bodySize.
            if (sneaking && !played)
            {
                lean = 0.5f;
                gArm += 0.4f;
                gArm2 += 0.4f;
                hipDip = 4.2f * bodySize;
                crabDrop = 3.2f * bodySize;
                hipZ = 3.2f * bodySize;
                hipBack = 0.2f * bodySize;
                simDip = 4f * bodySize;
            }
            // The whole model drops by an eighth of bodySize while sneaking outside the played
            // path and is reset to zero in every other case.
            if (model != null)
                model.localPosition = new Vector3(0f, sneaking && !played ? -0.125f * bodySize : 0f, 0f);
            // Idle sway keeps the extra rolls within 0..0.1 and the pitch within ±0.05, opposite
            // on the two arms, on every path including the played one.
            rollR2 += Mathf.Cos(t * 0.09f) * 0.05f + 0.05f;
            rollL2 -= Mathf.Cos(t * 0.09f) * 0.05f + 0.05f;
            gArm += Mathf.Sin(t * 0.067f) * 0.05f;
            gArm2 -= Mathf.Sin(t * 0.067f) * 0.05f;
            if (played)
            {
                // The played body rotation composes roll, twist plus discSpin, then lean, in the
                // same Z·Y·X order as Pose; parts turn about the hip pivot and then drop by
                // pose.drop.
                Quaternion bodyRot = Quaternion.AngleAxis(pose.roll * Mathf.Rad2Deg, Vector3.forward)
                                   * Quaternion.AngleAxis((pose.twist + discSpin) * Mathf.Rad2Deg, Vector3.up)
                                   * Quaternion.AngleAxis(pose.lean * Mathf.Rad2Deg, Vector3.right);
                Vector3 pivot3 = new Vector3(0f, hipY, 0f);
                Vector3 drop3 = new Vector3(0f, pose.drop, 0f);
                // parts and partLooks are read at the same index, so they must have the same
                // length and order.
                for (int i = 0; i < parts.Count; i++)
                {
                    var (part, slot, basis) = parts[i];
                    var (faceLook, headLock, hex) = partLooks[i];
                    Vector3 o3;
                    switch (slot)
                    {
                        case SlotHead:
                            // The head turns with the body about the hip and then takes its own
                            // look angles on top.
                            o3 = pivot3 + bodyRot * (basis - pivot3) + drop3;
                            // faceLook heads follow 80% of pitch and 70% of yaw plus the side
                            // offsets; other heads take the full look angles.
                            if (faceLook)
                            {
                                Pose(part, o3.x, o3.y, o3.z, pitch * 0.8f + pose.headX + pose.sideX,
                                    dYaw * 0.7f + pose.headY + pose.sideY, pose.headZ + pose.sideZ);
                            }
                            else
                                Pose(part, o3.x, o3.y, o3.z, pitch + pose.headX, dYaw + pose.headY, pose.headZ);
                            // Pupils are nudged after Pose along the part's own rotated side and
                            // up axes, so the offset turns with the head.
                            if (pupils.TryGetValue(part, out var rig))
                            {
                                StormPupil(t, rig.Item3, out float fx, out float fy);
                                part.localPosition += part.localRotation * -(rig.side * fx + rig.up * fy) * Px;
                            }

                            break;
                        case SlotHoldR:
                            o3 = pivot3 + bodyRot * (basis + new Vector3(discOut, 0f, discSide) - pivot3) + drop3;
                            Pose(part, o3.x, o3.y, o3.z, gArm, rollR, rollR2);
                            break;
                        case SlotHoldL:
                            o3 = pivot3 + bodyRot * (basis + new Vector3(discBack, 0f, discUp) - pivot3) + drop3;
                            Pose(part, o3.x, o3.y, o3.z, gArm2, rollL, rollL2);
                            break;
                        case SlotLegR:
                            // In the played path legs stay at their basis position, and only their
                            // rotation changes.
                            Pose(part, basis.x, basis.y, basis.z, gLeg, 0f, pose.rLegZ);
                            break;
                        case SlotLegL:
                            Pose(part, basis.x, basis.y, basis.z, gLeg2, 0f, pose.lLegZ);
                            break;
                        case SlotTentacle:
                            // headLock tentacles are skipped here, which leaves their transform
                            // untouched.
                            if (headLock)
                                break;
                            o3 = pivot3 + bodyRot * (basis - pivot3) + drop3;
                            TentacleSway(hex, t, limbSwing, limbAmount, out float rx, out float rz);
                            Pose(part, o3.x, o3.y, o3.z, pose.lean + rx, pose.twist + discSpin, pose.roll + rz);
                            break;
                        default:
                            o3 = pivot3 + bodyRot * (basis - pivot3) + drop3;
                            Pose(part, o3.x, o3.y, o3.z, pose.lean, pose.twist + discSpin, pose.roll);
                            break;
                    }
                }
                // Each chain is laid out forward: acc gathers rotation segment by segment, and
                // each position is the previous one plus its rest offset turned by the rotation so
                // far, so a bend at one segment carries every later segment.
                foreach (var (hex, amp, segs) in tentacles)
                {
                    TentacleSway(hex, t, limbSwing, limbAmount, out float px, out float pz);
                    Quaternion acc = bodyRot * Quaternion.AngleAxis(pz * Mathf.Rad2Deg, Vector3.forward) *
                                     Quaternion.AngleAxis(px * Mathf.Rad2Deg, Vector3.right);
                    // segs[0] is read before the loop, so every chain needs at least one segment.
                    Vector3 at3 = pivot3 + bodyRot * (segs[0].rest - pivot3) + drop3;
                    for (int i = 0; i < segs.Count; i++)
                    {
                        var (seg, s, axA, axB) = segs[i];
                        if (i > 0) at3 += acc * (s - segs[i - 1].rest);
                        Writhe(t, limbSwing, limbAmount, amp, i, out float ax, out float az);
                        acc = acc * Quaternion.AngleAxis(ax * Mathf.Rad2Deg, axA) *
                              Quaternion.AngleAxis(az * Mathf.Rad2Deg, axB);
                        // Applies the same unit mapping as Pose, written directly because the
                        // rotation is already a quaternion.
                        seg.localPosition = new Vector3(-at3.x, 24f - at3.y, -at3.z) * Px;
                        seg.localRotation = acc;
                    }
                }

                // The played path ends here, so neither sneak layout below runs for it.
                return;
            }

            // keepThroat is throat minus throat turned by discSpin and lean in Pose's order; it is
            // zero when both are zero and otherwise shifts torso parts so they turn about the
            // throat height.
            Vector3 throat = new Vector3(0f, bodyTop, 0f);
            Vector3 keepThroat = throat - Quaternion.AngleAxis(discSpin * Mathf.Rad2Deg, Vector3.up) *
                               (Quaternion.AngleAxis(lean * Mathf.Rad2Deg, Vector3.right) * throat);
            // The thing layout turns the arms and outer arms with the torso about the throat
            // through AtCrab; when leaning, the legs shift to follow the waist.
            if (thing)
            {
                Quaternion turn = Quaternion.AngleAxis(discSpin * Mathf.Rad2Deg, Vector3.up) *
                                  Quaternion.AngleAxis(lean * Mathf.Rad2Deg, Vector3.right);
                Vector3 neck = new Vector3(0f, crabDrop, 0f);
                float waist = hipY - bodyTop;
                float legShiftZ = 0f;
                float legShiftY = 0f;
                if (lean != 0f)
                {
                    Vector3 waistAt = throat + Quaternion.AngleAxis(lean * Mathf.Rad2Deg, Vector3.right) *
                                      new Vector3(0f, waist, 0f) + neck;
                    // The legs take 0.695 of the leaned waist's forward shift, and its height
                    // change less 1.53 times bodySize.
                    legShiftZ = waistAt.z * 0.695f;
                    legShiftY = waistAt.y - hipY - 1.53f * bodySize;
                }

                foreach (var (part, slot, basis) in parts)
                {
                    // Rotates basis about throat by turn, then lowers it by crabDrop.
                    Vector3 AtCrab()
                    {
                        return throat + turn * (basis - throat) + neck;
                    }

                    switch (slot)
                    {
                        case SlotHead:
                            Pose(part, basis.x, basis.y + hipDip, basis.z, pitch, dYaw, 0f);
                            break;
                        case SlotHoldR:
                        {
                            Vector3 o2 = AtCrab();
                            Pose(part, o2.x, o2.y, o2.z, gArm, rollR, rollR2);
                            break;
                        }
                        case SlotHoldL:
                        {
                            Vector3 o2 = AtCrab();
                            Pose(part, o2.x, o2.y, o2.z, gArm2, rollL, rollL2);
                            break;
                        }
                        case SlotHoldUR:
                        {
                            Vector3 o2 = AtCrab();
                            // The outer arms use their swing from before the item overrides and
                            // roll only with discSpin.
                            Pose(part, o2.x, o2.y, o2.z, gArmUR, discSpin, 0f);
                            break;
                        }
                        case SlotHoldUL:
                        {
                            Vector3 o2 = AtCrab();
                            Pose(part, o2.x, o2.y, o2.z, gArmUL, discSpin, 0f);
                            break;
                        }
                        case SlotLegR:
                            Pose(part, basis.x, basis.y + legShiftY, basis.z + legShiftZ, gLeg, 0f, 0f);
                            break;
                        case SlotLegL:
                            Pose(part, basis.x, basis.y + legShiftY, basis.z + legShiftZ, gLeg2, 0f, 0f);
                            break;
                        default:
                        {
                            Pose(part, basis.x + keepThroat.x, basis.y + crabDrop + keepThroat.y, basis.z + keepThroat.z,
                                lean, discSpin, 0f);
                            break;
                        }
                    }
                }

                return;
            }

            // In the plain layout, arms lift by hipZ and move on the disc circle, legs shift by
            // hipBack and simDip, and torso parts move by crabDrop and keepThroat.
            foreach (var (part, slot, basis) in parts)
            {
                switch (slot)
                {
                    case SlotHead:
                        Pose(part, basis.x, basis.y + hipDip, basis.z, pitch, dYaw, 0f);
                        break;
                    case SlotHoldR:
                        Pose(part, basis.x + discOut, basis.y + hipZ, basis.z + discSide, gArm, rollR, rollR2);
                        break;
                    case SlotHoldL:
                        Pose(part, basis.x + discBack, basis.y + hipZ, basis.z + discUp, gArm2, rollL, rollL2);
                        break;
                    case SlotLegR:
                        Pose(part, basis.x, basis.y + hipBack, basis.z + simDip, gLeg, 0f, 0f);
                        break;
                    case SlotLegL:
                        Pose(part, basis.x, basis.y + hipBack, basis.z + simDip, gLeg2, 0f, 0f);
                        break;
                    default:
                        Pose(part, basis.x + keepThroat.x, basis.y + crabDrop + keepThroat.y, basis.z + keepThroat.z, lean, discSpin,
                            0f);
                        break;
                }
            }
        }


        private static void Pose(Transform part, float x, float y, float z, float xRot, float yRot, float zRot)
        {
            // Maps model units to Unity space: x and z flip sign, y counts down from 24,
            // and everything scales by Px. The rotation composes Z * Y * X, so pitch is applied to
            // the part first, then yaw, then roll. Reordering the factors changes how combined
            // swings look.
            part.localPosition = new Vector3(-x, 24f - y, -z) * Px;
            part.localRotation = Quaternion.AngleAxis(zRot * Mathf.Rad2Deg, Vector3.forward) *
                                 Quaternion.AngleAxis(yRot * Mathf.Rad2Deg, Vector3.up) *
                                 Quaternion.AngleAxis(xRot * Mathf.Rad2Deg, Vector3.right);
        }

        // what a hand shows, never the selected slot while the staff is in hand
        private static Item Top(int slot) => slot == MinerInv.Selected && StaffInHand ? null :
            MinerInv.Slots[slot].Count > 0 ? MinerInv.Slots[slot][0] : null;


        /// <summary>
        /// The main hand is the selected slot and the off hand is slot 40, swapped when
        /// left-handed; slots 51 and 50 feed the outer arms only when those arms exist and
        /// OuterSlots is set; ShowStaff runs last.
        /// </summary>
        private void ShowHeld()
        {
            bool flip = HNRSettings.LeftHanded;
            Item mine = Top(MinerInv.Selected);
            Item off = Top(40);
            Hold(ref heldR, armR, flip ? off : mine, false);
            Hold(ref heldL, armL, flip ? mine : off, true);
            if (armUR != null || armUL != null)
            {
                Item oMine = ThingArms.OuterSlots ? Top(51) : null;
                Item oOff = ThingArms.OuterSlots ? Top(50) : null;
                Hold(ref heldUR, armUR, flip ? oOff : oMine, false, true);
                Hold(ref heldUL, armUL, flip ? oMine : oOff, true, true);
            }

            ShowStaff();
        }


        /// <summary>
        /// The object is rebuilt only when the item or its icon changes. The attempts run in order:
        /// shield mesh, spear body, placed-block mesh, extruded icon mesh, and the first that
        /// applies builds the object and returns.
        /// </summary>
        private void Hold(ref Held h, Transform arm, Item it, bool left, bool upper = false)
        {
            var tex = it != null ? MinerItems.Icon(it) : null;
            // Nothing changes when the item and texture match and either an object exists or there
            // is nothing to draw.
            if (h.item == it && h.tex == tex && (h.go != null || tex == null))
                return;
            // same item, new texture: recolour the model in hand
            if (h.item == it && h.go != null && tex != null && h.tex != null && (FlintSteel.Is(it) || Trident.Is(it)))
            {
                // Only icon-look objects get the new material; other objects keep theirs but still
                // record the new texture.
                h.tex = tex;
                if (h.iconLook)
                {
                    var mr = h.go.GetComponent<MeshRenderer>();
                    if (mr != null)
                        mr.sharedMaterial = ClimberMat(tex);
                }
                return;
            }

            // Drop resets h to default, so kind, grip, size and zfix start from their defaults for
            // the new item.
            Drop(ref h);
            h.item = it;
            h.tex = tex;
            h.upper = upper;
            // With no texture, h records the item, so the next identical call returns at the first
            // check; with a texture but no arm, each call tries again.
            if (tex == null || arm == null)
                return;
            // a shield has its own mesh and its own grip, not the generic icon slab
            Mesh shield = IsShield(it) ? ShieldMesh() : null;
            if (shield != null)
            {
                GameObject itemGo = new GameObject("Held") { layer = layer };
                itemGo.transform.SetParent(arm, false);
                itemGo.AddComponent<MeshFilter>().sharedMesh = shield;
                var r = itemGo.AddComponent<MeshRenderer>();
                r.sharedMaterial = ClimberMat(MCShield.Tex);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                h.go = itemGo;
                h.kind = HeldEffigy.Shield;
                PoseHeld(ref h, left);
                // Hull's last argument is 0.45 divided by the y scale that PoseHeld left on the
                // object.
                Hull(itemGo.transform, shield, 0.45f / Mathf.Abs(itemGo.transform.localScale.y));
                return;
            }

            if (SpearBody(it, out var body, out var skinTex, out var kind))
            {
                GameObject itemGo = new GameObject("Held") { layer = layer };
                itemGo.transform.SetParent(arm, false);
                itemGo.AddComponent<MeshFilter>().sharedMesh = body;
                var r = itemGo.AddComponent<MeshRenderer>();
                r.sharedMaterial = ClimberMat(skinTex);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                h.go = itemGo;
                h.kind = kind;
                // zfix is the skin width over 16, so a 32-pixel skin gives 2.
                h.zfix = skinTex.width / 16f;
                h.size = MinerSpear.ScaleOf(MinerPickaxe.TierOf(it));
                h.grip = MinerPickaxe.TierOf(it)?.dungeonGrip ?? Vector2.zero;
                PoseHeld(ref h, left);
                Hull(itemGo.transform, body, 0.45f / Mathf.Abs(itemGo.transform.localScale.y));
                return;
            }

            var obj = tex;
            Mesh mesh;
            Vector3 skewBase;
            Quaternion skewAim;
            float skewX, skewY;
            // the block we found hands us its own texture to pair it with
            if (BlockOf(it, out var solid, out var bodyTex))
            {
                mesh = solid;
                obj = bodyTex;
                skewBase = BlockPos;
                skewAim = BlockRot;
                skewX = skewY = 6f;
            }
            else
            {
                mesh = ItemMesh(tex);
                // With no mesh, h.go stays null, so a later call with the same item tries again.
                if (mesh == null)
                    return;
                MinerPickaxe.Tier tier = MinerPickaxe.TierOf(it);
                bool tool = Handheld(it, tier);
                skewBase = tool ? ToolPos : ItemPos;
                skewAim = tool ? ToolRot : ItemRot;
                float wide = tool ? ToolScale : ItemScale;
                skewY = skewX = wide;
            }

            // The left hand mirrors across x: position x flips, and for blocks negating the
            // rotation's y and z mirrors it across the same plane.
            if (left)
            {
                skewBase.x = -skewBase.x;
                if (solid != null)
                    skewAim = new Quaternion(skewAim.x, -skewAim.y, -skewAim.z, skewAim.w);
            }


            // The hand adjustment scales the offset about a rest point at (1,-10,0) on the right
            // or (-1,-10,0) on the left, then adds Hf.shift; with scale 2 and no shift, a
            // right-hand base of (1,-8,0) becomes (1,-6,0).
            Hand Hf = HandFor(in h, left);
            Vector3 rest = -new Vector3(left ? 1f : -1f, 10f, 0f);
            skewBase = rest + Hf.shift + (skewBase - rest) * Hf.scale;
            skewY *= Hf.scale;
            skewX *= Hf.scale;
            GameObject go = new GameObject("Held") { layer = layer };
            go.transform.SetParent(arm, false);
            go.transform.localPosition = skewBase;
            go.transform.localRotation = skewAim;
            // x takes skewX, while y and z both take skewY.
            go.transform.localScale = new Vector3(skewX, skewY, skewY);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rr = go.AddComponent<MeshRenderer>();
            rr.sharedMaterial = ClimberMat(obj);
            rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Hull(go.transform, mesh, 0.45f / skewY);
            h.go = go;
            // iconLook marks objects drawn with the icon texture, and the recolour branch above
            // depends on it.
            h.iconLook = obj == tex;
        }

        private static void Drop(ref Held h)
        {
            // Unity defers Destroy to the end of the frame, but h is cleared at once.
            if (h.go != null) UnityEngine.Object.Destroy(h.go);
            h = default;
        }

        /// <summary>A block the model can carry: the mesh you place it as and the texture it wears in hand.</summary>
        private static bool BlockOf(Item it, out Mesh mesh, out Texture2D tex)
        {
            mesh = null;
            tex = null;
            // The key comes first from an MCHeldFX id under the hand asset, inactive children
            // included, and otherwise from MCItems.IdOf.
            string key = it.handItemAsset != null
                ? it.handItemAsset.gameObject.GetComponentInChildren<MCHeldFX>(true)?.id
                : null;
            if (string.IsNullOrEmpty(key))
                key = MCItems.IdOf(it);
            if (string.IsNullOrEmpty(key))
                return false;
            // Each key is cached after one attempt, and failures are stored as an empty pair, so a
            // key that failed returns false without being probed again.
            if (!blockMeshes.TryGetValue(key, out var cached))
            {
                cached = default;
                GameObject probe = null;
                try
                {
                    // a placed block comes from its definition; a body draws its own mesh
                    MCItems.CustomBodies.TryGetValue(key, out var fresh);
                    MCItemDef d = fresh == null ? MCData.Def(key) : null;
                    if (fresh != null || d != null && d.block)
                    {
                        // The temporary object exists only so its mesh and material can be read,
                        // and it is destroyed below whether or not an exception was thrown.
                        probe = fresh != null ? fresh() : MCItems.Body(d);
                        Mesh solid = probe.GetComponent<MeshFilter>()?.sharedMesh;
                        Material mat = probe.GetComponent<Renderer>()?.sharedMaterial;
                        // Only meshes named mc_block or mc_cube whose material has a Texture2D
                        // main texture are kept.
                        if (solid != null && (solid.name == "mc_block" || solid.name == "mc_cube") && mat != null &&
                            mat.mainTexture is Texture2D t)
                            cached = (solid, t);
                        MCItems.DropLoose(mat);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[dungeon] block {key}: {e.Message}");
                }

                if (probe != null) UnityEngine.Object.Destroy(probe);
                blockMeshes[key] = cached;
            }

            mesh = cached.mesh;
            tex = cached.tex;
            return mesh != null && tex != null;
        }

        /// <summary>
        /// A pickaxe tier counts as handheld; otherwise defined tools and the ids stick, *_rod,
        /// *_sword, trident and mace count. &amp;&amp; binds before ||, so the definition check
        /// stands alone.
        /// </summary>
        private static bool Handheld(Item it, MinerPickaxe.Tier tier)
        {
            if (tier != null)
                return true;
            string id = MCItems.IdOf(it);
            if (id == null)
                return false;
            MCItemDef d = MCData.Def(id);
            return d != null && d.IsTool || id == "stick" || id.EndsWith("_rod", StringComparison.Ordinal) ||
                   id.EndsWith("_sword", StringComparison.Ordinal) || id == "trident" || id == "mace";
        }

        private static Mesh ItemMesh(Texture2D tex)
        {
            // A cached null fails the m != null test, so that texture is rebuilt on the next call.
            if (itemMeshes.TryGetValue(tex, out Mesh m) && m != null)
                return m;
            try
            {
                // Readable may return a temporary copy, and the finally block destroys it only
                // when it is a copy.
                Texture2D read = Readable(tex);
                try
                {
                    m = MinerPickaxe.BuildVoxelMesh(read, 0);
                }
                finally
                {
                    if (read != tex) UnityEngine.Object.Destroy(read);
                }

                // Icons wider than 16 get their depth stretched by the same width / 16
                // ratio used for zfix.
                if (m != null && tex.width > 16)
                {
                    // A 32-pixel icon doubles every vertex z, and bounds are recomputed to match.
                    Vector3[] v = m.vertices;
                    for (int i = 0; i < v.Length; i++)
                        v[i].z *= tex.width / 16f;
                    m.vertices = v;
                    m.RecalculateBounds();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[dungeon] held {tex.name}: {e.Message}");
                m = null;
            }

            itemMeshes[tex] = m;
            return m;
        }

        /// <summary>
        /// A non-readable texture is blitted to a temporary render target and read back into a new
        /// point-filtered copy, which the caller then owns; the previous active render texture is
        /// restored and the temporary is released.
        /// </summary>
        private static Texture2D Readable(Texture2D t)
        {
            if (t.isReadable)
                return t;
            RenderTexture rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(t, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point };
            copy.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
            copy.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return copy;
        }
        
        /// <summary>
        /// An item is edible only when it is unused, its hand asset is food or buff, and
        /// MCSurvival.FoodOf accepts it.
        /// </summary>
        private static bool Edible(Item it)
        {
            HandItem h = it?.handItemAsset;
            return it != null && !it.used && (h is HandItem_Food || h is HandItem_Buff) &&
                   MCSurvival.FoodOf(h, out _, out _);
        }

        /// <summary>Cocoa, wine and milk are drunk rather than eaten.</summary>
        private static bool Drink(HandItem hand)
        {
            // The match is case-insensitive and checks substrings of the object name.
            string n = (hand.gameObject.name ?? "").ToLowerInvariant();
            return n.Contains("cocoa") || n.Contains("wine") || n.Contains("milk");
        }

        /// <summary>
        /// While eating, it cancels on lost input, button release, a changed item or a used item,
        /// and otherwise advances ticks at 20 per second; when not eating, a fresh right click may
        /// start eating from the main hand or slot 40.
        /// </summary>
        private void Eat(float dt, bool input, ENT_Player pl)
        {
            if (eating != null)
            {
                if (!input || !Input.GetMouseButton(1) || Top(eatSlot) != eating || eating.used)
                {
                    StopEating();
                    return;
                }

                eatClock += dt * 20f;
                // Every whole tick that has passed is run in turn: after tick 7, each count of
                // remaining ticks divisible by 4 takes a bite, and the tick with one left
                // finishes; the loop also stops once eating is null.
                while (eating != null && eatTick < (int)eatClock)
                {
                    int left = EatTicks - eatTick;
                    if (eatTick > 7 && left % 4 == 0) Bite(5);
                    eatTick++;
                    if (left == 1) Finish(pl);
                }

                return;
            }

            // clickTaken blocks a start when the click was already used elsewhere.
            if (!input || clickTaken || !Input.GetMouseButtonDown(1)) return;
            Item mine = Top(MinerInv.Selected);
            // Bags and the chaos item are used instead of eaten.
            if (LehBag.Is(mine) || TrolordChaos.Is(mine))
            {
                LehBag.Use(mine);
                return;
            }

            if (CuprumBody.Is(pl))
            {
                // A Cuprum body eats copper from the main hand first, then from slot 40, and a
                // full body does nothing.
                int copper = CuprumBody.IsCopper(mine) ? MinerInv.Selected : CuprumBody.IsCopper(Top(40)) ? 40 : -1;
                if (copper >= 0)
                {
                    if (CuprumBody.Full(pl))
                        return;
                    eating = Top(copper);
                    eatSlot = copper;
                    eatTick = 0;
                    eatClock = 0f;
                    drinking = false;
                    eatingCopper = true;
                    eatTex = MinerItems.Icon(eating);
                    CopperSound("crunch", 6, 0.55f, 0.75f, 0.85f);
                    return;
                }
            }

            Item off = Top(40);
            int from = Edible(mine) ? MinerInv.Selected : Edible(off) ? 40 : -1;
            if (from < 0)
                return;
            // These special bodies meet ordinary food with a sound and never start eating.
            if (CuprumBody.Is(pl))
            {
                PlayLoose(CuprumVoice.RefuseClip, 0.6f, UnityEngine.Random.Range(0.95f, 1.05f));
                return;
            }

            if (WBonesKit.Is(pl))
            {
                if (WBones.Idle.Length != 0)
                    PlayLoose(WBones.Idle[UnityEngine.Random.Range(0, WBones.Idle.Length)], 0.45f,
                        UnityEngine.Random.Range(1.3f, 1.45f));
                return;
            }

            if (EndPillarBody.Is(pl))
            {
                AudioClip say = EndRot.Clip("say", 4);
                if (say != null)
                    PlayLoose(say, 0.4f, UnityEngine.Random.Range(0.62f, 0.72f));

                return;
            }
            if (MCSurvival.Full(pl))
                return;

            eating = Top(from);
            eatSlot = from;
            eatTick = 0;
            eatClock = 0f;
            eatingCopper = false;
            // Drinking is chosen from the hand asset's name.
            drinking = Drink(eating.handItemAsset);
            eatTex = MinerItems.Icon(eating);
        }

        /// <summary>
        /// Only eating and eatTex are cleared; both start paths overwrite the tick, clock and slot
        /// before the next bite.
        /// </summary>
        private void StopEating()
        {
            eating = null;
            eatTex = null;
        }
    }
}
