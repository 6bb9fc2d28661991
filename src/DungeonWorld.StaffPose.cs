using System;
using Rewired;
using UnityEngine;


namespace HerobrineNotRemoved {
	public partial class DungeonWorld : MonoBehaviour {
		/// <summary>
		/// Poses the arm and staff each frame, then drives the orb's spin, height, material and
		/// light. It does nothing without the staff, orb, arm chain, stage and model.
		/// </summary>
		void PoseStaff(float dt) {
			if (staffT == null || orbT == null) {
				return;
			}
			Transform arm = staffT.parent;
			if (arm == null || arm.parent == null || stage == null || model == null) {
				return;
			}
			bool left = staffLeft;
			var pal = left ? handL : handR;
			float side = StaffSide;
			// Lift and dip shift the whole model before anything is measured from it.
			model.localPosition += Vector3.up * ((chLift - dipY) * Px * model.localScale.y);
			// Stage-space length of one model unit straight up, times Px. Measured after the lift
			// so it uses the current model transform. Every pixel-sized offset below scales by it.
			pxS = stage.InverseTransformVector(model.TransformVector(Vector3.up)).magnitude * Px;
			Vector3 hand = new Vector3(left ? -1f : 1f, -10f, 0f) + pal.shift + new Vector3(0f, -0.4f * StaffSize, 0f) * pal.scale;
			float sc = StaffSize * pal.scale * pxS;
			Quaternion handRot = Quaternion.AngleAxis(HoldOut * side * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(HoldYaw * side * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(-80.21409f, Vector3.right);
			// Grip span, clamped between 3·sc and 17.4·sc whatever the pivot height or hand
			// offset gives.
			float grip = Mathf.Clamp((24f - staffPivot.y + (handRot * hand).y) * pxS, 3f * sc, 17.4f * sc);
			ikTo = stage.worldToLocalMatrix * arm.parent.localToWorldMatrix;
			ikRot = arm.localRotation;
			ikAt = arm.localPosition;
			ikScale = arm.localScale.x;
			Matrix4x4 m = Matrix4x4.Rotate(ikRot);
			// Rest angle of the arm about its X axis, read from the rotation matrix. It is used as
			// the arm angle when the staff is lifted.
			ikX0 = Mathf.Atan2(m.m21, m.m22);
			ikHand = hand;
			ikG = grip;
			float floor = pos.y;
			Quaternion body = Quaternion.Euler(0f, bodyYaw, 0f);
			Vector3 move = body * Vector3.forward;
			Vector3 side3 = body * Vector3.right;
			float rate = dt > 0f ? 1f / dt : 0f;
			Vector3 travel = (pos - staffWas) * rate;
			travel.y = 0f;
			float glide = travel.magnitude;
			Vector3 glideAt = glide > 0.001f ? travel / glide : move;
			// A missing frame time or a jump over 2 units between frames counts as a teleport. The
			// butt is then re-planted in front of the hand instead of dragged.
			bool fresh = staffFresh || dt <= 0f || (pos - staffWas).magnitude > 2f;
			staffWas = pos;
			bool lifted = castPh != 0 || !grounded || InWater || attackTime >= 0f || (sprinting && limbAmount > 0.2f);
			if (fresh) {
				staffFresh = false;
				staffPlanted = true;
				Vector3 b = HandAt(HoldArm) + move * (RestLead * pxS);
				buttAt = new Vector3(b.x, floor, b.z);
				buttDown = true;
				arcOn = false;
				// no steady acceleration through a fresh plant: a long step would read as a glide
				handAcc = handVel = Vector3.zero;
				armShown = HoldArm;
			} else if (lifted == staffPlanted) {
				Plant(!lifted, body, move, floor, glide);
			}
			Quaternion spin = Quaternion.AngleAxis(staffSpin, Vector3.up);
			Vector3 gripXY;
			Vector3 grabTip;
			Vector3 dirTip;
			if (staffPlanted) {
				if (dt > 0f) {
					Lead(dt, body, move, glideAt, glide, floor, grip);
				}
				ikAim = buttAt;
				bool aimReached;
				float planted = SolveArm(0, armShown, out aimReached);
				// When the solver cannot reach the aim, the arm eases toward armShown at rate 10
				// instead of snapping.
				if (!aimReached) {
					planted = Damp(armShown, chArm, 10f, dt);
				}
				SetStaffArm(arm, planted);
				chArm = planted;
				gripXY = HandAt(planted);
				Vector3 shaftDir = buttAt - gripXY;
				// the shaft has length: the butt holds the floor, the hand fills the grip span
				grabTip = shaftDir.sqrMagnitude > 1e-10f ? gripXY + shaftDir.normalized * grip : buttAt;
				dirTip = (gripXY - grabTip).normalized;
				staffT.rotation = Quaternion.FromToRotation(Vector3.up, dirTip) * body * spin;
			} else {
				SetStaffArm(arm, ikX0);
				gripXY = HandAt(ikX0);
				if (dt > 0f) {
					if (tiltOver) {
						// a cast steers: the wand takes station
						chTiltX = tiltToX;
						chTiltZ = tiltToZ;
						tiltVX = tiltVZ = 0f;
					} else {
						float stress = (sprinting || !grounded) ? 0.0014400001f : 0f;
						float loadFwd = Vector3.Dot(handAcc, move) / pxS;
						float loadSide = Vector3.Dot(handAcc, side3) * side / pxS;
						// Explicit damped spring with stiffness 80 and damping 10. Critical
						// damping would be about 2·√80 ≈ 17.9, so the tilt overshoots and rings
						// before it settles. The hand's acceleration only loads it while sprinting
						// or airborne.
						tiltVX += (80f * (tiltToX - chTiltX) - 10f * tiltVX - loadFwd * stress * 60f) * dt;
						chTiltX += tiltVX * dt;
						tiltVZ += (80f * (tiltToZ - chTiltZ) - 10f * tiltVZ - loadSide * stress * 8f) * dt;
						chTiltZ += tiltVZ * dt;
						// a spring that runs far out bangs against its stops: kill the energy, don't ride it back
						if (Mathf.Abs(chTiltZ) > 0.12f) {
							chTiltZ = Mathf.Clamp(chTiltZ, -0.12f, 0.12f);
							tiltVZ = 0f;
						}
						if (chTiltX < -0.3f || chTiltX > 0.55f) {
							chTiltX = Mathf.Clamp(chTiltX, -0.3f, 0.55f);
							tiltVX = 0f;
						}
					}
				}
				Quaternion at = body * Quaternion.AngleAxis(chTiltX * Mathf.Rad2Deg, Vector3.right) * Quaternion.AngleAxis(-chTiltZ * side * Mathf.Rad2Deg, Vector3.forward);
				dirTip = at * Vector3.up;
				// the tip would sink below the floor: lift the arm until it meets the ground
				if (grounded && dirTip.y > 0.05f && gripXY.y - dirTip.y * grip < floor) {
					ikDirY = dirTip.y;
					ikFloor = floor;
					bool grounded2;
					float gripped = SolveArm(1, ikX0, out grounded2);
					if (grounded2) {
						SetStaffArm(arm, gripped);
						gripXY = HandAt(gripped);
					}
				}
				grabTip = gripXY - dirTip * grip;
				staffT.rotation = at * spin;
			}
			if (dt > 0f) {
				Vector3 v = (gripXY - handWas) * rate;
				// Hand acceleration is capped at 1000·pxS, so a single hitched frame cannot kick
				// the tilt spring. Velocity is half-smoothed each frame.
				handAcc = Vector3.ClampMagnitude((v - handVel) * rate, 1000f * pxS);
				handVel = Vector3.Lerp(handVel, v, 0.5f);
			}
			handWas = gripXY;
			buttNow = grabTip;
			dirNow = dirTip;
			staffT.position = stage.TransformPoint(grabTip + dirTip * (StaffGrip * sc));
			// Rotation is built in stage space above and only now turned into world space. This
			// must stay after both branches set it.
			staffT.rotation = stage.rotation * staffT.rotation;
			float ti = Time.unscaledTime;
			float k = staffK;
			orbTurn += dt * (50f + 500f * WriteCharge);
			Quaternion turn = Quaternion.AngleAxis(orbTurn, Vector3.up) * Quaternion.Euler(OrbTilt);
			orbT.localRotation = turn;
			float midair = ((14.125f + Mathf.Sin(ti * 1.7f) * 0.25f) * k);
			// Vertical half-extent of a box of half-size OrbHalf under the current turn. Keeps the
			// orb's lowest corner above the grip, whatever way the orb is turned.
			float standBy = OrbHalf * k * (Mathf.Abs((turn * Vector3.right).y) + Mathf.Abs((turn * Vector3.up).y) + Mathf.Abs((turn * Vector3.forward).y));
			orbT.localPosition = new Vector3(0f, Mathf.Max(midair, StaffGrip * k + standBy), 0f);
			ArchieMana.Power pwr = ArchieMana.Level;
			float target = ArchieMana.Strength(pwr);
			// A negative orbPower means not yet set: the first frame snaps to the target, later
			// frames move at most 1.5 per second.
			orbPower = orbPower < 0f ? target : Mathf.MoveTowards(orbPower, target, dt * 1.5f);
			bool dark = pwr == ArchieMana.Power.None;
			Material want = dark ? orbGreyMat : orbLitMat;
			if (orbR.sharedMaterial != want) {
				orbR.sharedMaterial = want;
			}
			float flare = orbFlare;
			if (dark) {
				// greyscale needs no driving
				orbR.SetPropertyBlock(null);
			} else {
				orbBlock ??= new MaterialPropertyBlock();
				orbBlock.SetColor("_EmissionColor", Color.white * (0.3f + 0.9f * orbPower + 1.2f * flare));
				orbR.SetPropertyBlock(orbBlock);
			}
			if (glowR != null) {
				glowR.enabled = !dark;
				glowBlock ??= new MaterialPropertyBlock();
				glowBlock.SetColor("_Color", new Color(1f, 1f, 1f, Mathf.Clamp01(0.45f + 0.55f * orbPower + 0.6f * flare)));
				glowR.SetPropertyBlock(glowBlock);
			}
			if (orbLight != null) {
				orbLight.enabled = !dark;
				// Flicker multiplier runs from 0.84 to 1.0.
				orbLight.intensity = (0.5f + 1.3f * orbPower + 2.5f * flare) * (0.92f + 0.08f * Mathf.Sin(ti * 3.3f));
				orbLight.range = 2.5f + 2.5f * orbPower + 2f * flare;
			}
		}

		/// <summary>
		/// Point 9.5 staff units below the staff origin, in stage space. When grounded its height
		/// is pinned to the feet plus 0.02.
		/// </summary>
		Vector3 StaffButt() {
			Vector3 at = staffT != null ? stage.InverseTransformPoint(staffT.TransformPoint(new Vector3(0f, -9.5f * staffK, 0f))) : pos + Forward() * 0.4f;
			if (grounded) {
				at.y = pos.y + 0.02f;
			}
			return at;
		}

		Vector3 OrbAt() => orbT != null ? stage.InverseTransformPoint(orbT.position) : pos + Vector3.up * 2.2f;

		Vector3 Forward() => new Vector3(Mathf.Sin(bodyYaw * Mathf.Deg2Rad), 0f, Mathf.Cos(bodyYaw * Mathf.Deg2Rad));

		float ArchieSlow => casting == StaffCast.Write && !castReleased ? 1f - 0.8f * WriteCharge : 1f;
		// a gathered burst grows until he lets go
		float WriteCharge => casting != StaffCast.Write ? 0f : castReleased ? 1f : Mathf.Clamp01(castClock / 10f);
		/// <summary>
		/// Pull runs on the raw clock. Before release, Hex is capped at 0.31 so it parks in the
		/// held beat. After release it jumps to 0.4 plus the time since release, so the snap and
		/// catch beats time from the release. Anything else gives −1.
		/// </summary>
		float CastT => casting == StaffCast.Pull ? castClock : casting == StaffCast.Hex ? castReleased && castClock >= castReleaseAt ? 0.4f + (castClock - castReleaseAt) : Mathf.Min(castClock, 0.31f) : -1f;
		void StaffPress() {
			if (casting != StaffCast.None || dying) {
				return;
			}
			ArchieSpell sel = ArchieSpells.Current;
			// The cast is refused for lack of mana, for Pull with nothing to pull, or for Write
			// with no enchants.
			if (ArchieMana.Value < ArchieSpells.CostOf(sel) || (sel == ArchieSpell.Pull && pullTarget == null) || (sel == ArchieSpell.Write && Enchants.All.Length == 0)) {
				Abilities.DenySecond();
				return;
			}
			casting = sel == ArchieSpell.Pull ? StaffCast.Pull : sel == ArchieSpell.Hex ? StaffCast.Hex : StaffCast.Write;
			castClock = 0f;
			castReleased = castStruck = writeFull = false;
			writeStage = 0;
			castPointOk = false;
			pullLocked = sel == ArchieSpell.Pull ? pullTarget : null;
			attackTime = -1f;
			ArchieSpells.DungeonBusy = true;
			if (casting == StaffCast.Write) {
				StaffSay(ArchieWrite.SndStart, 0.55f, 0.95f, 1.05f);
				Hum(true);
			} else {
				StaffSay(ArchieSpells.SndRaise, 0.5f, 0.9f, 1f);
			}
		}
		void CastEnd(bool settle) {
			if (casting == StaffCast.Write) {
				Hum(false);
			}
			casting = StaffCast.None;
			pullLocked = null;
			castPointOk = false;
			ArchieSpells.DungeonBusy = false;
		}
		// per-frame while the world runs: the cast, and the bodies its marks left behind
		void ArchieTick(float dt, bool hands) {
			// Losing the staff or dying ends any cast before its clock advances.
			if (casting != StaffCast.None && (!StaffInHand || dying)) {
				CastEnd(settle: true);
			}
			// Only with the staff, hands free, no cast running, Pull selected and at least 2 mana.
			// Otherwise the target clears.
			bool pulling = StaffInHand && hands && casting == StaffCast.None && ArchieSpells.Current == ArchieSpell.Pull && ArchieMana.Value >= 2f;
			pullTarget = pulling ? PickLoose() : null;
			bool stay = hands && Input.GetMouseButton(1);
			if (casting != StaffCast.None) {
				castClock += dt;
				attackTime = -1f;
			}
			switch (casting) {
			case StaffCast.Pull:
				PullTick();
				break;
			case StaffCast.Hex:
				HexCastTick(dt, stay);
				break;
			case StaffCast.Write:
				WriteTick(dt, stay);
				break;
			}
			StaffPoseTick(dt);
			WispsTick(dt);
			HexesTick(dt);
			BooksTick(dt);
			PulledTick(dt);
			SoulsTick(dt);
		}

		// the idle double-tap, a long walking spin, and the cast deliveries, read off the timeline
		void StaffPoseTick(float dt) {
			float ti = Time.unscaledTime;
			// Long frames are capped at 0.05 s so the explicit spring steps stay stable. The
			// springs still run when there is no staff, so a dip or pump already in motion keeps
			// decaying.
			float step = Mathf.Min(dt, 0.05f);
			dipV += (190f * -dipY - 15f * dipV) * step;
			dipY += dipV * step;
			writePumpV += (-260f * writePump - 14f * writePumpV) * step;
			writePump += writePumpV * step;
			if (staffT == null) {
				gesture = StaffGesture.None;
				castPh = 0;
				return;
			}
			float amt = limbAmount;
			// Fully moving at limbAmount 0.86.
			float moving = Mathf.Clamp01(amt / 0.86f);
			float still = 1f - moving;
			float swing = limbSwing * 0.6662f;
			float breath = Mathf.Sin(ti * 2.07f);
			// carried in hand, not hanging at the side
			float want = Mathf.Lerp(HoldArm + breath * 0.03f, -1.55f, moving);
			float yawWant = HoldYaw;
			float rollWant = HoldOut;
			float dipWant = (breath * 0.5f + 0.5f) * 0.22f * still;
			float curlPush = 0f;
			tiltToX = tiltToZ = 0f;
			// a run: the arm swings against the legs, the staff tips
			if (sprinting && amt > 0.2f) {
				float drive = Mathf.Cos(swing + Mathf.PI) * amt;
				want = Mathf.Lerp(want, CarryArm + drive * CarrySwing, moving) - 0.08f * Mathf.Sin(swing * 2f + 1f) * moving;
				tiltToX = (CarryTilt + 0.07f * Mathf.Sin(swing * 2f)) * moving;
				tiltToZ = 0.05f * Mathf.Sin(swing) * moving;
			}
			// airborne: the staff tips with the fall
			if (!grounded) {
				want = -1.75f;
				tiltToX = Mathf.Clamp(-vel.y / pxS * 0.006f, -0.35f, 0.35f);
			}
			bool settle = grounded && !InWater && amt < 0.03f && casting == StaffCast.None && staffPlanted && attackTime < 0f && !dying;
			bool off = false;
			bool overrideSpin = false;
			float aimX = 0f, aimY = 0f, aimZ = 0f;
			if (!settle) {
				gesture = StaffGesture.None;
				// Any unsettled frame cancels the gesture and keeps the next one at least 5 s
				// away.
				gestureIn = Mathf.Max(gestureIn, 5f);
			} else if (gesture == StaffGesture.None) {
				if ((gestureIn -= dt) <= 0f) {
					gestureIn = 6f * UnityEngine.Random.Range(0.8f, 1.4f); // idle after a gap
					// Integer Random.Range excludes the upper bound, so this picks gesture values
					// 1 to 4.
					gesture = (StaffGesture)UnityEngine.Random.Range(1, 5);
					gestureT = 0f;
					gestureFired = 0;
				}
			}
			if (gesture != StaffGesture.None) {
				gestureT += dt;
				float len = gesture == StaffGesture.Tap ? 0.55f : gesture == StaffGesture.TapTap ? 0.8f : gesture == StaffGesture.Twirl ? 0.9f : 2.2f;
				float u = Mathf.Clamp01(gestureT / len);
				if (gesture == StaffGesture.Tap || gesture == StaffGesture.TapTap) {
					// the grip swings with the wrist, the butt strike lands at each bend's settle
					int taps = gesture == StaffGesture.Tap ? 1 : 2;
					float first = taps == 1 ? 0.08f : 0.06f;
					float second = 0.36f;
					// A while loop, so a long frame still lands every tap it passed.
					while (gestureFired < taps && gestureT >= (gestureFired == 0 ? first : second)) {
						if (buttDown && !arcOn) {
							StepButt(buttAt, 0.2f, taps == 1 ? 3.4f : ArcHigh, 1f);
						}
						gestureFired++;
					}
					float bendLift = 0f;
					for (int i = 0; i < taps; i++) {
						// Each bend is a 0.24 s half-sine pulse starting 0.04 s before its tap.
						bendLift += Mathf.Max(0f, Mathf.Sin(Mathf.Clamp01((gestureT - (i == 0 ? first : second) + 0.04f) / 0.24f) * Mathf.PI));
					}
					want -= 0.16f * bendLift;
				} else if (gesture == StaffGesture.Twirl) {
					// the turn builds off the body and bleeds back
					float push = Sm(0f, 0.2f, u) * (1f - Sm(0.8f, 1f, u));
					staffSpin = 360f * EInOut(Sm(0.1f, 0.9f, u));
					overrideSpin = true;
					want -= 0.12f * push;
					curlPush = 0.35f * push;
				} else {
					// the tip turns in and out, the body answers with a shallow bob
					float pump = Sm(0f, 0.28f, u) * (1f - Sm(0.78f, 1f, u));
					want += 0.5f * pump;
					yawWant -= 0.32f * pump;
					rollWant -= 0.12f * pump;
					off = true;
					aimX = offBaseX - 1.15f * pump;
					aimY = offBaseY + 0.55f * pump;
					aimZ = offBaseZ + 0.15f * pump;
					curlPush = 0.7f * Sm(0.3f, 0.5f, u) * (1f - Sm(0.6f, 0.85f, u));
				}
				if (u >= 1f) {
					if (gesture == StaffGesture.Twirl) {
						staffSpin = 0f;
					}
					gesture = StaffGesture.None;
				}
			}
			// the beats settle
			int phase = CastPhase(out float sp, out bool spent);
			// On every beat change the current pose is snapshotted as the from-pose, so each beat
			// eases from wherever the last one actually ended.
			if (phase != castPh) {
				// the impact lands when the beat turns from the swing to the press
				if (castPh == 7 && phase == 8) {
					StaffImpact(spent);
				}
				castPh = phase;
				fArm = armShown;
				fYaw = chYaw;
				fRoll = chRoll;
				fLift = chLift;
				fTiltX = chTiltX;
				fTiltZ = chTiltZ;
				fOffX = Mathf.Lerp(offBaseX, offX, offW);
				fOffY = Mathf.Lerp(offBaseY, offY, offW);
				fOffZ = Mathf.Lerp(offBaseZ, offZ, offW);
				if (phase >= 1 && phase <= 7) {
					// the held pose becomes the from-pose
					offX = fOffX;
					offY = fOffY;
					offZ = fOffZ;
					offW = 1f;
				}
			}
			bool over = phase != 0;
			bool offOn = false;
			bool overrideArc = false;
			float holdArm = 0f, yawAim = fYaw, rollAim = fRoll, liftAim = 0f, flareAim = 0f;
			bool wrist = casting == StaffCast.Hex;
			float heldAt = castClock - castReleaseAt;
			switch (phase) {
			case 1: { // the raise
				float e = EOut(Sm(sp));
				holdArm = Mathf.LerpUnclamped(fArm, -1.28f, e);
				yawAim = Mathf.LerpUnclamped(fYaw, 0.44000003f, e);
				rollAim = Mathf.LerpUnclamped(fRoll, 0.1f, e);
				tiltToX = Mathf.LerpUnclamped(fTiltX, 0f, e);
				tiltToZ = Mathf.LerpUnclamped(fTiltZ, 0f, e);
				off = true;
				aimX = Mathf.LerpUnclamped(fOffX, 0.35f, e);
				aimY = Mathf.LerpUnclamped(fOffY, 0f, e);
				aimZ = Mathf.LerpUnclamped(fOffZ, -0.1f, e);
				offOn = true;
				liftAim = Mathf.LerpUnclamped(fLift, -0.7f, e);
				break;
			}
			case 2: { // the pose, reached with an overshoot
				float fore = Sm(sp);
				float k = EOut(fore);
				float back = EOutBack(fore);
				holdArm = Mathf.LerpUnclamped(fArm, CastRaise, back);
				tiltToX = Mathf.LerpUnclamped(fTiltX, 0f, k);
				tiltToZ = Mathf.LerpUnclamped(fTiltZ, 0f, k);
				off = true;
				float toX = wrist ? -1.5f : spent ? -2.35f : -0.6f;
				float toY = wrist ? 0.3f : 0f;
				float toZ = wrist ? 0.05f : spent ? -0.5f : -0.45f;
				aimX = Mathf.LerpUnclamped(fOffX, toX, k);
				aimY = Mathf.LerpUnclamped(fOffY, toY, k);
				aimZ = Mathf.LerpUnclamped(fOffZ, toZ, k);
				offOn = true;
				liftAim = Mathf.LerpUnclamped(fLift, 0.6f, k);
				overrideArc = true;
				flareAim = Damp(orbFlare, 0.5f, 12f, dt);
				break;
			}
			case 3: // the held pose
				holdArm = fArm + Wobble(ti, 1f) * (wrist ? 0.012f : 0.006f);
				tiltToX = fTiltX;
				tiltToZ = fTiltZ;
				off = true;
				aimX = fOffX + (wrist ? Wobble(ti, 5f) * 0.02f : 0f);
				aimY = fOffY;
				aimZ = fOffZ;
				offOn = true;
				liftAim = fLift;
				overrideArc = true;
				flareAim = wrist ? 0.45f + 0.15f * Mathf.Sin(ti * 9f) : Damp(orbFlare, 0.6f, 8f, dt);
				break;
			case 4: { // writing: the charge builds, the wand spins up
				float tm = WriteCharge;
				holdArm = Mathf.Max(Mathf.LerpUnclamped(fArm, WriteHigh, EInOut(tm)) + Wobble(ti, 1f) * (0.006f + 0.045f * tm * tm) + 0.07f * Mathf.Abs(writePump), WriteHigh);
				tiltToX = fTiltX;
				tiltToZ = fTiltZ;
				off = true;
				aimX = fOffX + Wobble(ti, 3f) * 0.03f * tm - 0.15f * tm;
				aimY = fOffY;
				aimZ = fOffZ - 0.15f * tm;
				offOn = true;
				liftAim = fLift + Wobble(ti, 4f) * 0.15f * tm;
				staffSpin += dt * (40f + 900f * tm * tm);
				overrideSpin = true;
				overrideArc = true;
				flareAim = (0.25f + 1.1f * tm) * Sm(castClock / 0.4f) + (writeFull ? 0.12f * Mathf.Sin(ti * 15f) : 0f);
				break;
			}
			case 5:
			case 6: { // the wind-up, then the delivery settles
				float k = phase == 5 ? Sm(sp) : 1f;
				holdArm = phase == 5 ? Mathf.LerpUnclamped(fArm, -2.7f, k) : fArm + Wobble(ti, 1f) * 0.01f;
				tiltToX = fTiltX;
				tiltToZ = fTiltZ;
				off = true;
				aimX = fOffX;
				aimY = fOffY;
				aimZ = fOffZ;
				offOn = true;
				liftAim = phase == 5 ? fLift + 0.3f * k : fLift;
				overrideArc = true;
				flareAim = 1.35f;
				break;
			}
			case 7: { // the snap down off the wind
				float k = EIn(sp);
				holdArm = Mathf.LerpUnclamped(fArm, CastDownArm, k);
				tiltToX = fTiltX;
				tiltToZ = fTiltZ;
				off = true;
				aimX = Mathf.LerpUnclamped(fOffX, 0.45f, k);
				aimY = Mathf.LerpUnclamped(fOffY, 0f, k);
				aimZ = Mathf.LerpUnclamped(fOffZ, -0.15f, k);
				offOn = true;
				liftAim = Mathf.LerpUnclamped(fLift, -0.4f, k);
				overrideArc = true;
				flareAim = spent ? 1.35f : orbFlare;
				break;
			}
			case 8: { // back to the hold, with an overshoot
				float up = Sm(sp);
				// Overshoot ease. At up = 0, k = 1 − 1.7 + 0.7 = 0. At up = 1, k is exactly 1,
				// so the arm ends on HoldArm however far it overshoots.
				float k = 1f + 1.7f * (up - 1f) * (up - 1f) * (up - 1f) + 0.7f * (up - 1f) * (up - 1f);
				holdArm = Mathf.LerpUnclamped(fArm, HoldArm, k);
				tiltToX = fTiltX;
				tiltToZ = fTiltZ;
				break;
			}
			}
			// a big release swings the staff round
			if (spent && castReleased && phase >= 5 && phase <= 7) {
				float t2 = Mathf.Clamp01(heldAt / 0.5f);
				staffSpin = Mathf.Lerp(slamSpinFrom, slamSpinTo, 1f - (1f - t2) * (1f - t2));
				overrideSpin = true;
			}
			float angleBlock = !grounded ? 16f : 9f + 6f * amt;
			tiltOver = over;
			if (over) {
				chArm = holdArm;
				chYaw = yawAim;
				chRoll = rollAim;
			} else {
				chArm = Damp(chArm, want, angleBlock, dt);
				chYaw = Damp(chYaw, yawWant, angleBlock, dt);
				chRoll = Damp(chRoll, rollWant, angleBlock, dt);
			}
			chLift = offOn ? liftAim : Damp(chLift, dipWant, angleBlock, dt);
			if (off) {
				offX = aimX;
				offY = aimY;
				offZ = aimZ;
				offW = over ? 1f : Damp(offW, 1f, 10f, dt);
			} else {
				offW = Damp(offW, 0f, angleBlock, dt);
			}
			// Flare falls at rate 3 but rises at 8.
			orbFlare = overrideArc ? flareAim : Damp(orbFlare, curlPush, orbFlare > curlPush ? 3f : 8f, dt);
			// a trick left its spin off-beat: settle it onto the whole turn it missed
			if (!overrideSpin) {
				// Only whole multiples of 90 count as settled. Within 0.5 of one, that
				// multiple moves onto orbTurn and staffSpin drops to zero. This keeps the spin
				// from growing without bound.
				float settleSpin = Mathf.Round(staffSpin / 90f) * 90f;
				staffSpin = Damp(staffSpin, settleSpin, 8f, dt);
				if (Mathf.Abs(staffSpin - settleSpin) < 0.5f) {
					orbTurn += settleSpin;
					staffSpin = 0f;
				}
			}
		}

		// which beat the turn is on, and how far in
		int CastPhase(out float k, out bool spent) {
			k = 0f;
			spent = casting == StaffCast.Write;
			if (casting == StaffCast.Pull || casting == StaffCast.Hex) {
				float head = CastT;
				float raiseEnd = 0.1f;
				float poseEnd = 0.3f;
				float strike = 0.4f;
				float slamEnd = 0.48f;
				// Pull and Hex use beats 1, 2, 3, 7 and 8 only. The wind-up beats 4 to 6 belong to
				// Write.
				if (head < raiseEnd) {
					k = head / raiseEnd;
					return 1;
				}
				if (head < poseEnd) {
					k = (head - raiseEnd) / (poseEnd - raiseEnd);
					return 2;
				}
				if (head < strike) {
					k = (head - poseEnd) / (strike - poseEnd);
					return 3;
				}
				if (head < slamEnd) {
					k = (head - strike) / (slamEnd - strike);
					return 7;
				}
				if (head < slamEnd + 0.26f) {
					k = (head - slamEnd) / 0.26f;
					return 8;
				}
				return 0;
			}
			if (casting != StaffCast.Write) {
				return 0;
			}
			// Before release, Write goes raise, pose, then holds in beat 4 until let go.
			if (!castReleased) {
				float head = castClock;
				if (head < 0.1f) {
					k = head / 0.1f;
					return 1;
				}
				if (head < 0.42f) {
					k = (head - 0.1f) / 0.32f;
					return 2;
				}
				return 4;
			}
			float after = castClock - castReleaseAt;
			if (after < WriteWindUp) {
				k = after / WriteWindUp;
				return 5;
			}
			if (after < WriteHang) {
				k = (after - WriteWindUp) / 0.18f;
				return 6;
			}
			if (after < WriteHit) {
				k = (after - WriteHang) / (WriteHit - WriteHang);
				return 7;
			}
			if (after < 0.94000006f) {
				k = (after - WriteHit) / 0.34f;
				return 8;
			}
			return 0;
		}

		/// <summary>
		/// A spent release flares brighter and kicks the dip harder, and the quake never shrinks
		/// here.
		/// </summary>
		void StaffImpact(bool spent) {
			orbFlare = spent ? 2f : 1.6f;
			dipV += 38f * (spent ? 1.5f : 1f);
			quake = Mathf.Max(quake, spent ? 0.06f : 0.03f);
		}

		void Ground(bool write) {
			Vector3 at = StaffButt();
			if (!write) {
				StaffSay(ArchieSpells.SndCast, 0.55f, 0.9f, 1f);
				GroundSay(ArchieSpells.SndBone, 0.7f, 0.85f, 1f);
			}
			int hands = write ? 32 : 16;
			for (int i = 0; i < hands; i++) {
				// Even spacing around the circle, each with up to 0.2 of random extra angle.
				float a = i * Mathf.PI * 2f / hands + UnityEngine.Random.value * 0.2f;
				Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
				AddWisp(ArchieSpells.Spell, at + Vector3.up * 0.06f, d * (write ? 4.5f : 2.4f) + Vector3.up * 0.25f, UnityEngine.Random.Range(0.35f, 0.55f), 0.11f, ArchieSpells.Curse(0.4f + 0.6f * UnityEngine.Random.value), 0.88f, true);
			}
			for (int i = 0; i < (write ? 8 : 4); i++) {
				Puff(at + new Vector3(Rnd(0.3f), 0.05f, Rnd(0.3f)), new Vector3(Rnd(0.04f), 0.02f, Rnd(0.04f)), true);
			}
		}
		// the one mite worth catching
		Loose PickLoose() {
			if (cam == null || stage == null || loose.Count == 0) {
				return null;
			}
			Ray ray = cam.ScreenPointToRay(Input.mousePosition);
			Vector3 rayPoint = stage.InverseTransformPoint(ray.origin);
			Vector3 rayDir = stage.InverseTransformDirection(ray.direction).normalized;
			Vector3 eye = Eye;
			Loose best = null;
			// Only mites within 0.6 of the ray count. The limit shrinks to each hit, so the one
			// nearest the ray wins.
			float bestD = 0.6f;  // within this distance of the ray
			foreach (Loose l in loose) {
				if (l.fly >= 0 || l.held || l.mite != null || l.t == null || l.item == null) {
					continue;
				}
				Vector3 lp = l.p + Vector3.up * (0.35f);
				float ahead = Vector3.Dot(lp - rayPoint, rayDir);
				// Skips anything level with or behind the ray origin.
				if (ahead <= 0f) {
					continue;
				}
				float width = (rayPoint + rayDir * ahead - lp).magnitude;
				// The mite must also lie within PullRange of the eye and have a clear line from
				// it.
				if (width >= bestD || (lp - eye).magnitude > PullRange || !Clear(eye, lp, new Vector3Int(int.MinValue, 0, 0))) {
					continue;
				}
				best = l;
				bestD = width;
			}
			return best;
		}
	}
}
