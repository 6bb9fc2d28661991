/*
 * Each frame, Tick reads the second hand's fire button and the current stance. It then plays a
 * snatch, a chew or the aiming pose on the mouth and shoulder. While the beam is held, it rebuilds
 * a straight line of rings from his eye into the world (Shape), catches edible things near it and
 * drags them to his mouth (Sweep, Pull, Gulp), burns whatever else it crosses (Burn, Hurt) and
 * draws it (Draw). All state is static and shared: Shape fills the ring points, frames, arc
 * lengths and mouthNow that Sweep, Pull, Burn and Draw read later in the same frame. Each thing
 * taken is kept in a Pulled with its original body flags, scale and switched-off parts, so Release
 * can put it back as it was. Jaws stance instead snatches one meal in reach straight into the
 * mouth, and each swallow ends in a timed chew with sounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved {
    // Hold the button and a line runs from his eye to whatever you are looking
    // at. Anything edible it touches comes up off the world and is pulled along
    // the line, turning, until it reaches his mouth and is swallowed. Let go and
    // everything still on the line drops back.
    internal static class WitheromeoBeam {
        private const float Range = 10f;     // how far down the world it reaches
        private const float Reach = 0.3f;    // how near the mouth a held thing is swallowed
        private const float CatchMax = 0.85f; // the widest the line catches at
        /// <summary>
        /// Within this distance of the mouth a held thing is never counted as slipping off the
        /// line, and a physics body stops colliding so it can pass into the face.
        /// </summary>
        private const float Sure = 1.4f;
        private const float Bend = 1.2f;     // how long the stretch is that bends the line into his mouth
        /// <summary>
        /// Depth in front of the camera, along its forward axis, of the mouth point. Pull also aims
        /// each held thing this far ahead of itself along the line, and Draw puts the eye light
        /// this far along it.
        /// </summary>
        private const float MouthDepth = 0.6f;
        /// <summary>
        /// Same depth rule as MouthDepth, for the point the line starts from.
        /// </summary>
        private const float EyeDepth = 0.9f;
        private const float Lag = 0.06f;     // turning your head takes a moment to drag it round
        private const float Extend = 3f;
        private const float Regrab = 0.75f;  // a thing just let go of isn't re-taken at once
        /// <summary>
        /// Sweep stops catching new things at this count; those already held keep moving.
        /// </summary>
        private const int MaxHeld = 12;
        private const int Probe = 6;         // segments the line is tested along, to head it off a wall
        internal const float EatTime = 1.05f; // how long it takes to swallow one
        private const float WideMin = 0.05f;
        private const float WidePer = 0.055f; // by how much it widens, as a fraction of its length
        private const float WideMax = 0.55f;
        private const float RoarGap = 1.6f;   // between two roars
        private const float EndGap = 0.5f;    // silence needed before switching it off is worth hearing
        private const float ClickGap = 0.5f;  // between the click of one thing being caught and the next
        private const float BiteGap = 0.15f;  // between two chomps
        private const float Drain = 0.1f;    // health the beam costs per second, in twentieths of the maximum
        private const float BiteReach = 2.4f;
        private const float SnatchTime = 0.2f; // how long a snatched thing takes to reach his mouth

        /// <summary>
        /// Everything the beam holds right now. Sweep walks it backwards so it can remove entries
        /// mid-loop, and Loose, Holding and Hurt read it to ignore held things.
        /// </summary>
        static readonly List<Pulled> pulled = new List<Pulled>();
        /// <summary>
        /// Keyed by collider instance id, and emptied each time the beam starts.
        /// </summary>
        static readonly HashSet<int> notFood = new HashSet<int>(); // looked at and no: don't ask again
        static readonly Dictionary<int, float> letGo = new Dictionary<int, float>(); // let go of, so the line doesn't grab the same meal at once

        /// <summary>
        /// True from the frame the button is held in beam stance until Stop; it switches on Sweep,
        /// Burn and the health drain.
        /// </summary>
        static bool beaming;
        /// <summary>
        /// Strength of the drawn beam. Tick eases it at 6 a second towards 1 while holding
        /// something, 0.8 while beaming empty and 0 when off. Draw hides everything below 0.001, so
        /// the beam fades out after being let go.
        /// </summary>
        static float beamK;
        /// <summary>
        /// Start of the current chew; starting at -9 keeps Eating false until something is
        /// swallowed.
        /// </summary>
        static float eatAt = -9f;
        static float snapAt = -9f;       // when the last thing was swallowed
        static int eatStage;
        /// <summary>
        /// How many things the beam has swallowed since it started; Stop turns a non-zero count
        /// into one chew.
        /// </summary>
        static int gulped;
        static float aimK;
        static float clickAt = -9f;
        static float biteAt = -9f;
        static float roarAt = -9f;
        static float endAt = -9f;
        static int lastRoar = -1;
        static int lastEnd = -1;
        static float pullDist = 99f;     // how close the nearest thing held by it is, measured along the line
        // One snatch going on at a time. While it's out there Busy is on.
        static Pulled snatch;
        static float snatchAt;          // when that snatch's bite went in
        static Vector3 snatchFrom;      // and where the meal was then
        static int lookedAt;            // what the crosshair was last over
        static bool lookedFood;
        static WitheromeoFood.Meal lookedMeal; // and what that was, so it isn't taken apart again on every frame
        /// <summary>
        /// Ring count; Rings, pts, rx, ry and arc all have this length.
        /// </summary>
        const int R = 17;
        /// <summary>
        /// Smoothed aim direction, with its SmoothDamp velocity below, carried between frames so
        /// the line lags behind the head.
        /// </summary>
        static Vector3 dirS;
        static Vector3 dirVel;
        const float BurnTick = 0.5f;     // how often the beam burns what it crosses
        const float BurnDps = 0.6f;      // of the sword's damage, per second
        const float Crumble = 3f;        // seconds of burning before a thing that can't be hurt is blown apart
        static float burnAt = -9f;
        static readonly Dictionary<int, float> burning = new Dictionary<int, float>(); // burnt so far, per thing
        static readonly Dictionary<int, float> burnSeenAt = new Dictionary<int, float>(); // every thing the beam has crossed recently: entries are dropped once they're this old
        static readonly HashSet<int> burnedNow = new HashSet<int>(); // neighbouring casts can both land on the same thing
        static readonly List<int> burnStale = new List<int>(); // scratch for the sweep above, so trimming the table doesn't allocate every half-second
        static readonly RaycastHit[] burnHits = new RaycastHit[64];
        static readonly RaycastHit[] hits = new RaycastHit[128];
        static readonly RaycastHit[] clearHits = new RaycastHit[128];
        static readonly RaycastHit[] reach = new RaycastHit[24];
        static Vector3 mouthNow;         // where the line leaves his face this frame
        // How far along the line it is drawn, as a fraction of its full length.
        static float uEnd;
        static float arcTotal;
        // The sign over the interact key: what it can eat.
        static Sprite eatSign;
        static bool eatSignLoaded;
        static AudioSource loop;
        static GameObject fxRoot;
        static Mesh quad;
        static Texture2D glowTex;
        static Texture2D whiteTex;
        static Material glowMat, outerMat, innerMat, moteMat;
        static GameObject root;
        static Mesh glowMesh, outerMesh, innerMesh;
        static Light endLight, eyeLight;
        static readonly Vector3[] pts = new Vector3[R];
        static readonly Vector3[] rx = new Vector3[R];
        static readonly Vector3[] ry = new Vector3[R];
        static readonly float[] arc = new float[R];
        // Where the rings sit along the line, closer together at both ends.
        static readonly float[] Rings = {
            0.00f, 0.04f, 0.10f, 0.17f, 0.24f, 0.31f, 0.38f, 0.45f, 0.52f,
            0.59f, 0.66f, 0.73f, 0.80f, 0.87f, 0.93f, 0.97f, 1.00f,
        };
        /// <summary>
        /// Mouth opening over the chew, as time and amount: wide at 0, shut at 0.09, two smaller
        /// bites peaking at 0.22 and 0.44, shut from 0.54 on.
        /// </summary>
        static readonly Vector2[] MouthKeys = {
            new Vector2(0f, 1f), new Vector2(0.09f, 0f), new Vector2(0.22f, 0.4f), new Vector2(0.32f, 0f),
            new Vector2(0.44f, 0.32f), new Vector2(0.54f, 0f), new Vector2(1.05f, 0f),
        };
        /// <summary>
        /// Stems that may overlap themselves in Sound; every other stem waits for its last play to
        /// finish.
        /// </summary>
        static readonly HashSet<string> Quick = new HashSet<string> { "bite", "chomp", "fly_stroke", "skull_shoot" };
        static readonly Dictionary<string, int> lastTake = new Dictionary<string, int>();
        static readonly Dictionary<string, float> soundingTill = new Dictionary<string, float>();
        static readonly List<Fx> fxFree = new List<Fx>();
        static readonly Vector2[] Square = { new Vector2(-1f,-1f), new Vector2(1f,-1f), new Vector2(1f,1f), new Vector2(-1f,1f) };
        static readonly List<Vector3> tubeV = new List<Vector3>();
        static readonly List<Vector2> tubeUv = new List<Vector2>();

        /// <summary>
        /// True for EatTime seconds after eatAt, and for the whole of a snatch in flight.
        /// </summary>
        static bool Eating => Time.time - eatAt < EatTime || snatch != null;
        internal static bool Busy => Eating || WitheromeoBite.Animating;

        /// <summary>
        /// Ends the beam, drops everything held and lets the end sound play.
        /// </summary>
        internal static void StanceChanged() {
            Stop(true);
        }

        /// <summary>
        /// Order matters. The pose is picked first from snatch, chew or aim, then input is read.
        /// Shape must run before Sweep and Burn because both read the ring points it fills. Draw
        /// goes last so it shows this frame's line and beamK.
        /// </summary>
        internal static void Tick(ENT_Player pl, bool on) {
            Camera cam = pl != null && pl.cam != null ? pl.cam : Camera.main;
            on = on && pl != null && !pl.dead && !Dungeon.Active && cam != null;
            float dt = Time.deltaTime;
            // Switched off when Tick is told off, the player is dead, a dungeon is active or there
            // is no camera. A snatch in flight is put back where it is and held things are
            // dropped. The line is cut to zero at once rather than faded, and the shoulder is
            // settled.
            if (!on) {
                gulped = 0;
                WitheromeoBite.Reset();
                WitheromeoSkull.Reset();
                if (snatch != null) {
                    Release(snatch, false);
                    snatch = null;
                }
                if (beaming || pulled.Count > 0) Stop(false);
                beamK = 0f;
                uEnd = 0f;
                Show(false);
                Settle();
                return;
            }
            // Read once here, so a running chew or snatch blocks all new input for this frame.
            bool eating = Eating;
            // Only one of these drives the mouth and shoulder: a snatch first, then a chew, then
            // the aiming pose, which also waits out the bite animation.
            if (snatch != null) Snatching(pl, cam);
            else if (eating) Chew(Time.time - eatAt);
            else if (!WitheromeoBite.Animating) Aim(dt);

            CL_GameManager gm = CL_GameManager.gMan;
            // An open menu, a pause, any lock or a controllable computer counts as blocked.
            // Blocked input can't start the beam and, unless the game is paused, ends one in
            // progress.
            bool blocked = Inventory.IsShowingInventory() || MinerInvUI.AnyOpen
                || (gm != null && (gm.isPaused || gm.lockPlayer || gm.lockPlayerInput))
                || pl.IsLocked()
                || (OS_Manager.activeComputer != null && OS_Manager.activeComputer.canControl);

            bool beamHeld = false;
            bool down = false;
            bool pressed = false;
            // The second hand's fire button drives every stance. beamHeld follows Pressed, and
            // only in beam stance, while the snatch uses Down.
            if (!blocked && !eating && pl.hands != null && pl.hands.Length > 1) {
                InputManager.ButtonInput button = InputManager.GetButton(pl.hands[1].fireButton);
                pressed = button != null && button.Pressed;
                beamHeld = pressed && WitheromeoStances.Current == WStance.Beam;
                down = button != null && button.Down;
            }
            // In skull stance the skull takes the press, and clearing down keeps that same press
            // from reaching the bite below.
            if (WitheromeoStances.Current == WStance.Skull) {
                WitheromeoSkull.Hold(pl, cam, !blocked && !eating, down, pressed);
                down = false;
            }
            WitheromeoFood.Meal bite = null;
            // Jaws stance looks for something edible within BiteReach through a 0.12 sphere. A
            // press on it snatches it, and clearing bite, down and biting keeps WitheromeoBite
            // from also acting on that press.
            bool biting = WitheromeoStances.Current == WStance.Jaws && !blocked && !eating && !beaming;
            if (biting && !WitheromeoBite.Animating) {
                bite = InReach(cam, 0.12f, BiteReach);
                if (bite != null && down) {
                    Snatch(bite);
                    bite = null;
                    down = false;
                    biting = false;
                }
            }
            // The eat sign shows for the jaws target, or, in beam stance while the beam is off,
            // for anything edible within full Range.
            WitheromeoFood.Meal seen = bite;
            if (seen == null && !blocked && !eating && !beaming && !beamHeld && WitheromeoStances.Current == WStance.Beam) {
                seen = InReach(cam, 0.15f, Range);
            }
            Sign(pl, seen != null && !blocked);

            bool start = false;
            // Restarting while the beam still fades keeps its length and aim; only a beam faded to
            // about zero is reshaped from scratch. Both caches are emptied, so things refused or
            // dropped by the last beam can be taken now.
            if (beamHeld) {
                if (!beaming) {
                    beaming = true;
                    start = beamK <= 0.001f;
                    notFood.Clear();
                    letGo.Clear();
                    // The roar is held back for RoarGap seconds, so quick re-presses restart the
                    // beam silently.
                    if (Time.time - roarAt > RoarGap) {
                        roarAt = Time.time;
                        Sound("beam_start" + Pick(ref lastRoar), 0.5f);
                    }
                    Loop(true);
                }
            } else if (beaming && !gmPaused(gm)) {
                Stop(true);
            }
            // Shape keeps running while the beam fades, so the shrinking line is still drawn.
            if (beaming || beamK > 0.001f) Shape(cam, dt, start);
            if (beaming) {
                Sweep(pl, cam, dt);
                Burn(pl);
                // The drain never takes health below one twentieth of the maximum. With maxHealth
                // 100 and a 0.02 s frame the cost is 0.1 × 0.02 × 5 = 0.01, and nothing is taken
                // once health is at or below 5.
                float floor = pl.maxHealth / 20f;
                float cost = Drain * dt * pl.maxHealth / 20f;
                if (pl.health > floor && cost > 0f) {
                    float before = pl.health;
                    pl.health = Mathf.Max(floor, pl.health - cost);
                    WitheromeoBar.Quietly(before - pl.health);
                }
            } else {
                pullDist = 99f;
            }
            if (!eating) {
                float sinceSnap = Time.time - snapAt;
                // For 0.14 s after a swallow during the beam, the mouth snaps shut for 0.07 s and
                // reopens fast. Otherwise it opens wide once the nearest held thing is within 1.6
                // along the line, sits at 0.3 while beaming and 0.35 with a jaws target, and is -1
                // otherwise.
                if (beaming && sinceSnap < 0.14f) {
                    WitheromeoShoulder.MouthWant = sinceSnap < 0.07f ? 0f : 1f;
                    WitheromeoShoulder.MouthRate = 30f;
                } else {
                    WitheromeoShoulder.MouthWant = beaming ? (pullDist < 1.6f ? 1f : 0.3f) : bite != null ? 0.35f : -1f;
                    WitheromeoShoulder.MouthRate = beaming ? 4f : 6f;
                }
                if (WitheromeoStances.Current == WStance.Skull) WitheromeoSkull.Pose(cam, blocked);
            }
            // The bite gets the press only when there was no edible target to snatch, and is told
            // it may bite only while jaws stance can act.
            WitheromeoBite.Tick(pl, down && bite == null, pressed, biting && pl.hands != null && pl.hands.Length > 1);
            beamK = Mathf.MoveTowards(beamK, beaming ? (pulled.Count > 0 ? 1f : 0.8f) : 0f, dt * 6f);
            Draw(cam, dt);
        }

        static bool gmPaused(CL_GameManager gm) => gm != null && gm.isPaused;

        /// <summary>
        /// Returns 1, 2 or 3, since the integer upper bound is exclusive, and never the same as
        /// last: a repeat moves on by one, 1 to 2, 2 to 3 and 3 to 1.
        /// </summary>
        static int Pick(ref int last) {
            int n = UnityEngine.Random.Range(1, 4);
            if (n == last) n = n % 3 + 1;
            last = n;
            return n;
        }

        /// <summary>
        /// Quadratic Bezier. Shape passes the midpoint of a and c as b, which makes the curve the
        /// straight segment from a to c, with u the plain fraction of its length. The bend into the
        /// mouth is added by Path.
        /// </summary>
        static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, float u) =>
            (1f - u) * (1f - u) * a + 2f * (1f - u) * u * b + u * u * c;

        /// <summary>
        /// Derivative of Bez, used as the line's tangent.
        /// </summary>
        static Vector3 BezD(Vector3 a, Vector3 b, Vector3 c, float u) =>
            2f * (1f - u) * (b - a) + 2f * u * (c - b);

        // What the line points down, walked along from where it leaves his eye.
        static void Shape(Camera cam, float dt, bool start) {
            // Aims the eye at the point where the camera's own forward ray meets solid world
            // within Range, so the line and the crosshair meet there. Fills pts, rx, ry, arc and
            // mouthNow for the other methods.
            Transform view = cam.transform;
            Vector3 camPos = view.position;
            Vector3 fwd = view.forward;
            Vector3 up = view.up;
            Vector3 eye = EyeWorld(cam);
            mouthNow = MouthWorld(cam);
            Vector3 want = camPos + fwd * Clear(camPos, fwd, Range, null) - eye;
            want = want.sqrMagnitude > 0.0001f ? want.normalized : fwd;
            // On a fresh start, or before dirS has ever been set, the aim jumps straight to the
            // target and the line grows from zero.
            if (start || dirS.sqrMagnitude < 0.5f) {
                dirS = want;
                dirVel = Vector3.zero;
                uEnd = 0f;
            } else if (dt > 0f) {
                // SmoothDamp over Lag seconds drags the aim round, and renormalising keeps it a
                // unit direction.
                dirS = Vector3.SmoothDamp(dirS, want, ref dirVel, Lag, float.PositiveInfinity, dt);
                dirS = dirS.sqrMagnitude > 0.0001f ? dirS.normalized : want;
            }
            Vector3 end = eye + dirS * Range;
            Vector3 mid = (eye + end) * 0.5f;
            float open = 1f;
            Vector3 prev = eye;
            // Walks the line in Probe equal steps and stops at the first solid hit. With Range 10
            // each step is about 1.667, so a wall 0.5 into the third step gives open = (2 + 0.3) /
            // 6 ≈ 0.383, a line about 3.8 long.
            for (int k = 1; k <= Probe; k++) {
                Vector3 p = Bez(eye, mid, end, k / (float)Probe);
                Vector3 step = p - prev;
                float len = step.magnitude;
                if (len > 0.0001f) {
                    float free = Clear(prev, step / len, len, null);
                    if (free < len) {
                        open = (k - 1 + free / len) / Probe;
                        break;
                    }
                }
                prev = p;
            }
            // While beaming, the line grows 3 a second, reaching full length in a third of a
            // second. After release it shrinks 4 a second. In both cases it never passes the wall.
            uEnd = Mathf.Min(open, beaming ? uEnd + dt * 3f : Mathf.MoveTowards(uEnd, 0f, dt * 4f));
            arcTotal = 0f;
            // Rings sit at Rings times uEnd. The side vector uses the camera's up, falling back to
            // its right when the tangent is vertical, and ry is perpendicular to both, so rx and
            // ry span the ring's plane. arc holds the running length to each ring.
            for (int q = 0; q < R; q++) {
                float u = uEnd * Rings[q];
                pts[q] = Bez(eye, mid, end, u);
                Vector3 tangent = BezD(eye, mid, end, u);
                tangent = tangent.sqrMagnitude > 1e-06f ? tangent.normalized : dirS;
                Vector3 side = Vector3.Cross(up, tangent);
                side = side.sqrMagnitude > 1e-06f ? side.normalized : view.right;
                rx[q] = side;
                ry[q] = Vector3.Cross(tangent, side);
                if (q > 0) arcTotal += Vector3.Distance(pts[q - 1], pts[q]);
                arc[q] = arcTotal;
            }
        }

        // How far a ray gets before solid world stops it.
        static float Clear(Vector3 from, Vector3 dir, float max, GameObject skip) {
            // Returns max when nothing solid is hit. Triggers are ignored, loose things don't
            // count and anything under skip is passed through, so a meal never blocks the view of
            // itself. Hits come unsorted, so each one is compared.
            float nearest = max;
            int n = Physics.RaycastNonAlloc(from, dir, clearHits, max, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) {
                Collider c = clearHits[i].collider;
                if (clearHits[i].distance < nearest && !Loose(c) && (skip == null || !c.transform.IsChildOf(skip.transform))) {
                    nearest = clearHits[i].distance;
                }
            }
            return nearest;
        }

        // Things that don't stop the line: the player, loose physics, what it's already holding.
        static bool Loose(Collider c) {
            // Null colliders and anything on the player are passed through. A collider without a
            // rigidbody is solid and a moving rigidbody is not. A kinematic one is solid unless
            // the beam is holding it.
            if (c == null || c.GetComponentInParent<ENT_Player>() != null) return true;
            Rigidbody body = c.attachedRigidbody;
            if (body == null) return false;
            if (!body.isKinematic) return true;
            foreach (Pulled p in pulled) {
                if (p.m.go != null && c.transform.IsChildOf(p.m.go.transform)) return true;
            }
            return false;
        }

        /// <summary>
        /// Point at arc length s, found by locating the segment that contains it and interpolating.
        /// Negative s gives pts[0], and anything past the last ring stays clamped to pts[R - 1].
        /// </summary>
        static Vector3 At(float s) {
            for (int i = 0; i < R - 1; i++) {
                if (s <= arc[i + 1] || i == R - 2) {
                    float len = arc[i + 1] - arc[i];
                    return Vector3.Lerp(pts[i], pts[i + 1], len > 1e-05f ? Mathf.Clamp01((s - arc[i]) / len) : 0f);
                }
            }
            return pts[0];
        }

        /// <summary>
        /// Frame of the ring that starts the segment holding s, without interpolation; past the end
        /// it uses the last segment's.
        /// </summary>
        static void Frame(float s, out Vector3 x, out Vector3 y) {
            int i = 0;
            while (i < R - 2 && s > arc[i + 1]) i++;
            x = rx[i];
            y = ry[i];
        }

        // The line, bent at its near end into his mouth.
        static Vector3 Path(float s) {
            // Adds the offset from the line's start to the mouth, scaled by the square of how far
            // s still is from Bend. At s = 0 the result is mouthNow exactly, at s = 0.6 a quarter
            // of the offset remains, and from s = 1.2 on it is the plain line.
            float k = 1f - Mathf.Clamp01(s / Bend);
            return At(s) + (mouthNow - pts[0]) * (k * k);
        }

        /// <summary>
        /// Finds the nearest point on the polyline to c by projecting onto each segment and
        /// clamping t to 0 to 1; a zero-length segment uses its start. Returns that point's arc
        /// length and puts the distance off the line in off.
        /// </summary>
        static float Locate(Vector3 c, out float off) {
            float best = float.MaxValue;
            float along = 0f;
            for (int i = 0; i < R - 1; i++) {
                Vector3 a = pts[i];
                Vector3 seg = pts[i + 1] - a;
                float sq = seg.sqrMagnitude;
                float t = sq > 1e-08f ? Mathf.Clamp01(Vector3.Dot(c - a, seg) / sq) : 0f;
                float d = (c - (a + seg * t)).sqrMagnitude;
                if (d < best) {
                    best = d;
                    along = arc[i] + (arc[i + 1] - arc[i]) * t;
                }
            }
            off = Mathf.Sqrt(best);
            return along;
        }

        /// <summary>
        /// How far off the line something may sit and still count, widening with distance: 0.3 at
        /// the eye, 0.454 at s = 2, capped at 0.85 from about s = 7.14 on.
        /// </summary>
        static float Catch(float s) => Mathf.Min(Reach + 0.077f * s, CatchMax);

        /// <summary>
        /// First moves every held thing and settles its fate, then, if there is room and the line
        /// has length, looks for new ones. pullDist ends as the smallest s of anything still held.
        /// </summary>
        static void Sweep(ENT_Player pl, Camera cam, float dt) {
            pullDist = 99f;
            // The loop runs backwards so RemoveAt doesn't skip the next entry. ReferenceEquals
            // separates a meal with no creature from one whose creature object was destroyed,
            // which Unity's == reports as null.
            for (int i = pulled.Count - 1; i >= 0; i--) {
                Pulled p = pulled[i];
                GameObject go = p.m.go;
                Denizen creature = p.m.creature;
                if (go == null || !go.activeInHierarchy || (!ReferenceEquals(creature, null) && (creature == null || creature.dead))) {
                    pulled.RemoveAt(i);
                    Release(p, false);
                    continue;
                }
                int state = Pull(p, cam, dt);
                if (state < 0) {
                    pulled.RemoveAt(i);
                    // A fling only changes the log line and lets the thing keep a faster velocity
                    // in Release.
                    Release(p, true);
                } else if (state > 0) {
                    pulled.RemoveAt(i);
                    Gulp(pl, p);
                } else {
                    pullDist = Mathf.Min(pullDist, p.s);
                }
            }
            if (pulled.Count >= MaxHeld || arcTotal < 0.2f) return;

            Vector3 line = pts[R - 1] - pts[0];
            float length = line.magnitude;
            // One wide sphere cast of radius 1.15 gathers candidates along the whole line plus
            // 0.4, triggers included. The real test is made per hit below.
            int n = length > 0.001f
                ? Physics.SphereCastNonAlloc(pts[0], 1.1500001f, line / length, hits, length + 0.4f, ~0, QueryTriggerInteraction.Collide)
                : 0;
            // True only if nothing was held when this sweep began. It makes the first catch's
            // click always sound, and louder.
            bool first = pulled.Count == 0;
            for (int j = 0; j < n && pulled.Count < MaxHeld; j++) {
                Collider c = hits[j].collider;
                if (c == null) continue;
                // Refusals are cached per collider, so one found to be the player or not food
                // isn't checked again until the beam restarts.
                int id = c.GetInstanceID();
                if (notFood.Contains(id)) continue;
                Bounds b = c.bounds;
                float s = Locate(b.center, out float off);
                // Near the start or the mouth the line bends and the catch width is small. There,
                // a thing must be past s = 0.25 and the line must really pass through its bounds.
                // Elsewhere it only has to lie within Catch(s) plus up to 0.3 of its own size.
                bool near = s < 1.6f || Vector3.Distance(b.center, mouthNow) < 1.6f;
                bool miss = near ? s < 0.25f || !Through(b) : off > Catch(s) + Mathf.Min(b.extents.magnitude, 0.3f);
                if (miss) continue;
                if (c.GetComponentInParent<ENT_Player>() != null) {
                    notFood.Add(id);
                    continue;
                }
                WitheromeoFood.Meal m = WitheromeoFood.Of(c);
                if (m == null || m.go == null) {
                    notFood.Add(id);
                    continue;
                }
                if (Holding(m.go)) continue;
                // A thing let go of can't be retaken for Regrab seconds. letGo is keyed by the
                // meal's GameObject, not the collider.
                if (letGo.TryGetValue(m.go.GetInstanceID(), out float droppedAt) && Time.time - droppedAt < Regrab) continue;
                Vector3 along = At(s);
                Vector3 toMeal = Centre(m.go) - along;
                float dist = toMeal.magnitude;
                // The line must see the meal: a ray from the point on the line to its centre may
                // stop short by at most give, its size plus 0.12 clamped to 0.05 to 0.35. Clear
                // skips the meal itself, so only other solid world counts.
                float give = Mathf.Clamp(b.extents.magnitude + 0.12f, 0.05f, 0.35f);
                if (dist > 0.05f && Clear(along, toMeal / dist, dist, m.go) < dist - give) continue;
                Take(m, Mathf.Min(s, arcTotal), first);
                first = false;
            }
        }

        /// <summary>
        /// Grows the bounds by 0.1 in size (0.05 each side) and tests each segment as a ray,
        /// counting only hits within that segment's length.
        /// </summary>
        static bool Through(Bounds b) {
            b.Expand(0.1f);
            for (int i = 0; i < R - 1; i++) {
                Vector3 seg = pts[i + 1] - pts[i];
                float len = seg.magnitude;
                if (len > 0.0001f && b.IntersectRay(new Ray(pts[i], seg / len), out float hit) && hit <= len) return true;
            }
            return false;
        }

        static bool Holding(GameObject go) {
            foreach (Pulled p in pulled) {
                if (p.m.go == go) return true;
            }
            return false;
        }

        /// <summary>
        /// Records everything Release needs to undo: scale, body flags, stilled behaviours and
        /// disabled colliders. size comes from the first renderer's extents, clamped to 0.08 to 0.6
        /// (0.2 with no renderer), and feeds the slip tolerance, the shrink and the glow.
        /// </summary>
        static void Take(WitheromeoFood.Meal m, float s, bool first) {
            var p = new Pulled {
                m = m, s = s, baseScale = m.go.transform.localScale,
                spinAxis = UnityEngine.Random.onUnitSphere, phase = UnityEngine.Random.value * 6.28f,
            };
            Renderer r = m.go.GetComponentInChildren<Renderer>();
            p.size = Mathf.Clamp(r != null ? r.bounds.extents.magnitude : 0.2f, 0.08f, 0.6f);
            p.body = m.go.GetComponent<Rigidbody>() ?? m.go.GetComponentInChildren<Rigidbody>();
            bool loosened = false;
            // Items with no body, and non-creatures with a kinematic body, are torn loose. Mesh
            // colliders are made convex first, since Unity won't run a non-convex mesh collider on
            // a moving rigidbody. Then a body is added if needed and set moving. A failure is
            // logged and the thing is taken as it is.
            if (m.creature == null && (p.body == null ? m.kind == WitheromeoFood.Kind.Item : p.body.isKinematic)) {
                try {
                    foreach (MeshCollider mc in m.go.GetComponentsInChildren<MeshCollider>()) mc.convex = true;
                    if (p.body == null) {
                        p.body = m.go.AddComponent<Rigidbody>();
                        p.body.interpolation = RigidbodyInterpolation.Interpolate;
                        p.body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                    }
                    p.body.isKinematic = false;
                    p.body.detectCollisions = true;
                    loosened = true;
                } catch (Exception e) {
                    Plugin.Log.LogWarning("[witheromeo] tearing loose " + m.name + ": " + e.Message);
                }
            }
            // The flags are read after tearing loose, so a torn-loose thing stays a free body when
            // let go, with gravity forced on so it falls.
            if (p.body != null) {
                p.kinematic = p.body.isKinematic;
                p.gravity = p.body.useGravity;
                p.collide = p.body.detectCollisions;
                p.interp = p.body.interpolation;
                if (loosened) p.gravity = true;
                p.phys = !p.body.isKinematic;
                // A moving body is steered by velocity in Pull and needs gravity off meanwhile. A
                // kinematic one is moved by its transform, so it stops colliding and interpolating
                // while held.
                if (p.phys) {
                    p.body.useGravity = false;
                } else {
                    p.body.interpolation = RigidbodyInterpolation.None;
                    p.body.detectCollisions = false;
                }
            }
            // Creatures are also stilled and made untouchable until Release.
            if (m.creature != null) Hush(p);
            p.fx = FxGet();
            pulled.Add(p);
            // The catch click sounds for the first catch of a sweep, and otherwise at most once
            // per ClickGap, at a pitch of 1.45 to 1.6.
            if (first || Time.time - clickAt > ClickGap) {
                clickAt = Time.time;
                Sound("bite2", first ? 0.22f : 0.13f, 1.45f + UnityEngine.Random.value * 0.15f);
            }
            Plugin.Log.LogInfo(string.Format("[witheromeo] beam took {0} ({1}, {2:0.#} points)", m.name, m.kind, m.points));
        }

        // A held creature stops thinking and stops being felt.
        static void Hush(Pulled p) {
            GameObject go = p.m.go;
            if (go == null) return;
            // Disables every enabled MonoBehaviour and any NavMeshAgent (matched by type name)
            // below the creature, and every enabled collider. Only what was on is remembered, so
            // Release turns these back on and nothing that was already off.
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>()) {
                if (b is MonoBehaviour || b.GetType().Name == "NavMeshAgent") Still(p, b);
            }
            foreach (Collider c in go.GetComponentsInChildren<Collider>()) {
                if (c.enabled) {
                    c.enabled = false;
                    p.unfelt.Add(c);
                }
            }
        }

        static void Still(Pulled p, Behaviour b) {
            if (b != null && b.enabled) {
                b.enabled = false;
                p.stilled.Add(b);
            }
        }

        internal static Vector3 MouthWorld(Camera cam) => Seen(cam, WitheromeoShoulder.MouthViewport(cam), MouthDepth);

        static Vector3 EyeWorld(Camera cam) => Seen(cam, WitheromeoShoulder.EyeViewport(cam), EyeDepth);

        /// <summary>
        /// Point on the camera ray through a viewport point, at a depth along the view axis. The
        /// depth is divided by the ray's cosine to the forward axis, floored at 0.2 so wide angles
        /// don't give huge distances. With depth 0.6 and cosine 0.9 that is about 0.667 along the
        /// ray.
        /// </summary>
        static Vector3 Seen(Camera cam, Vector2 vp, float depth) {
            Ray ray = cam.ViewportPointToRay(new Vector3(vp.x, vp.y, 0f));
            float dist = depth / Mathf.Max(0.2f, Vector3.Dot(ray.direction, cam.transform.forward));
            float free = Clear(ray.origin, ray.direction, dist + 0.1f, null);
            // A nearer wall pulls the point in to 0.08 short of it, but never closer than 0.12 to
            // the camera.
            return ray.GetPoint(Mathf.Min(dist, Mathf.Max(0.12f, free - 0.08f)));
        }

        // A thing's bounds centre, not its position: a creature's position is its feet.
        static Vector3 Centre(GameObject go) {
            Renderer r = go.GetComponentInChildren<Renderer>();
            return r != null ? r.bounds.center : go.transform.position;
        }

        // Brings a held thing down the line: -1 when it has slipped off, 1 when it's at his mouth.
        static int Pull(Pulled p, Camera cam, float dt) {
            // heldFor only grows; it ramps the grip over the first 0.2 s.
            p.heldFor += dt;
            GameObject go = p.m.go;
            Vector3 centre = Centre(go);
            float s = Locate(centre, out float off);
            float toMouth = Vector3.Distance(centre, mouthNow);
            float hold = Catch(s) + 0.25f + p.size;
            // A thing slips only when it is both more than Sure from the mouth and further off the
            // line than hold, which is Catch(s) plus 0.25 plus its size. It must stay out for over
            // 0.12 s before it is lost, so one bad frame doesn't drop it.
            if (toMouth > Sure && off > hold) {
                p.outFor += dt;
                if (p.outFor > 0.12f) return -1;
            } else {
                p.outFor = 0f;
            }
            p.s = s;
            // Full size at 1.35 from the mouth, shrinking to 0.3 at about 0.51 and nearer.
            float shrink = Mathf.Clamp((toMouth - 0.15f) / Bend, 0.3f, 1f);
            // The target is MouthDepth closer along the bent path; within MouthDepth of the start
            // it is the mouth itself.
            Vector3 target = Path(Mathf.Max(0f, s - MouthDepth));
            if (s < MouthDepth) target = mouthNow;
            Vector3 toTarget = target - centre;
            // Speed is 1.1 times the distance to the mouth, held to 0.7 to 4.5, so 2 from the
            // mouth gives 2.2. It is also limited to five times the remaining gap, so the thing
            // eases in rather than overshooting.
            float speed = Mathf.Clamp(toMouth * 1.1f, 0.7f, 4.5f);
            float gap = toTarget.magnitude;
            Vector3 want = gap > 0.0001f ? toTarget / gap * Mathf.Min(speed, gap * 5f) : Vector3.zero;
            // Acceleration ramps from 2 to 16 over the first 0.2 s held.
            float grip = Mathf.Clamp01(p.heldFor / 0.2f);
            // A physics body gets a velocity change of at most accel × dt toward the wanted
            // velocity, and a steady spin of 1.4 rad/s about spinAxis.
            if (p.phys && p.body != null) {
                Rigidbody body = p.body;
                float accel = 2f + 14f * grip;
                body.velocity += Vector3.ClampMagnitude(want - body.velocity, accel * dt);
                body.angularVelocity = Vector3.MoveTowards(body.angularVelocity, p.spinAxis * 1.4f, 6f * dt);
                if (toMouth < Sure && body.detectCollisions) body.detectCollisions = false;
                ScaleAbout(go, p.baseScale * shrink, centre);
            } else {
                // Kinematic meals keep their own velocity in p.vel and are moved by transform.
                p.vel = Vector3.MoveTowards(p.vel, want, (2f + 14f * grip) * dt);
                Vector3 next = centre + p.vel * dt;
                bool alive = p.m.creature != null;
                // Creatures writhe sideways and up, more the further down the line they are,
                // reaching full strength at s = 3.
                if (alive) {
                    Frame(s, out Vector3 side, out Vector3 lift);
                    float shake = Mathf.Min(1f, s / 3f) * 0.05f;
                    next += (side * Mathf.Cos(Time.time * 17f + p.phase) + lift * (Mathf.Cos(Time.time * 13f + p.phase * 1.7f) * 0.6f)) * (shake * dt * 10f);
                }
                Transform t = go.transform;
                t.position += next - centre;
                // Spins at 30 degrees a second for creatures and 70 for anything else.
                t.RotateAround(next, p.spinAxis, (alive ? 30f : 70f) * dt);
                ScaleAbout(go, p.baseScale * shrink, next);
                centre = next;
            }
            FxTick(p, cam, centre, p.size * shrink);
            // The result uses the distance measured before this frame's move.
            return toMouth <= Reach ? 1 : 0;
        }

        /// <summary>
        /// Changes the scale, then moves the object so its renderer's centre stays at centre, since
        /// scaling about a pivot at the feet would shift it. Skipped when the scale barely changes.
        /// </summary>
        static void ScaleAbout(GameObject go, Vector3 scale, Vector3 centre) {
            Transform t = go.transform;
            if ((t.localScale - scale).sqrMagnitude < 1e-08f) return;
            t.localScale = scale;
            t.position += centre - Centre(go);
        }

        static void Sign(ENT_Player pl, bool show) {
            if (!show || pl?.hands == null || pl.hands.Length <= 1) return;
            ENT_Player.Hand hand = pl.hands[1];
            if (hand?.uiInteract == null) return;
            // The file is looked for only once: the flag is set first, so a missing file is
            // reported once and not retried.
            if (!eatSignLoaded) {
                eatSignLoaded = true;
                Texture2D tex = MinerPickaxe.Load(System.IO.Path.Combine(HNRMenu.Dir, "characters", "witheromeo", "interact_eat.png"));
                if (tex != null) {
                    tex.filterMode = FilterMode.Point;
                    eatSign = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                    eatSign.name = "witheromeo_eat_sign";
                } else {
                    Plugin.Log.LogWarning("[witheromeo] interact_eat.png missing: no sign for what it could eat");
                }
            }
            if (eatSign == null) return;
            hand.ShowCustomInteractionSprite(eatSign, 0.05f);
            // Hides the usual interact overlay so only the eat sign shows.
            if (hand.uiInteractOverlay != null && hand.uiInteractOverlay.gameObject.activeSelf) {
                hand.uiInteractOverlay.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Lets a melee swing become a snatch. Returns true only when one was started, and false
        /// with no main camera, a snatch already flying, a chew running or nothing edible in reach.
        /// The search uses the larger of the weapon's and the jaws' own radius and range.
        /// </summary>
        internal static bool BiteOffAhead(HandItem_Melee m) {
            Camera cam = Camera.main;
            if (cam == null || snatch != null || Eating) return false;
            WitheromeoFood.Meal meal = InReach(cam, Mathf.Max(0.12f, m != null ? m.sphereCastSize : 0f), Mathf.Max(BiteReach, m != null ? m.range : 0f));
            if (meal == null || meal.go == null) return false;
            Snatch(meal);
            return true;
        }

        /// <summary>
        /// Runs at most once per BurnTick, and only on a line at least 0.2 long. Damage per tick is
        /// the sword's damage × BurnDps × BurnTick, with 1 used when there is no sword. A sword of
        /// 10 does 3 a tick, 6 a second, before any melee scale.
        /// </summary>
        static void Burn(ENT_Player pl) {
            if (Time.time - burnAt < BurnTick || arcTotal < 0.2f) return;
            burnAt = Time.time;
            HandItem_Melee sword = WitheromeoBite.SwordItem;
            float dmg = (sword != null ? sword.damage : 1f) * BurnDps * BurnTick;
            // Emptied per tick so each thing is hurt at most once per tick, however many segments
            // hit it.
            burnedNow.Clear();
            // Casts a thin sphere along each segment, of radius Catch there × 0.35, clamped to
            // 0.08 to 0.3: 0.105 at the eye, about 0.3 far out. The last segment reaches 0.3
            // further so the tip burns what it touches.
            for (int i = 0; i < R - 1; i++) {
                Vector3 from = pts[i];
                Vector3 dir = pts[i + 1] - from;
                float len = dir.magnitude;
                if (len < 0.001f) continue;
                dir /= len;
                float radius = Mathf.Clamp(Catch(arc[i]) * 0.35f, 0.08f, 0.3f);
                int n = Physics.SphereCastNonAlloc(from, radius, dir, burnHits, len + (i == R - 2 ? 0.3f : 0f), ~0, QueryTriggerInteraction.Collide);
                for (int j = 0; j < n; j++) {
                    Collider c = burnHits[j].collider;
                    if (c == null) continue;
                    // A hit at distance 0 started inside the collider and has no usable point, so
                    // the collider's nearest point to the segment start is used.
                    Vector3 at = burnHits[j].distance > 0f ? burnHits[j].point : c.ClosestPoint(from);
                    // One failing target is logged and the rest still burn.
                    try {
                        Hurt(pl, c, at, dir, dmg);
                    } catch (Exception e) {
                        Plugin.Log.LogWarning("[witheromeo] beam burn: " + e.Message);
                    }
                }
            }
            // Anything not crossed for over 1.2 s is forgotten, along with its burn progress, so a
            // thing must stay under the beam to crumble. Ids are collected first because a
            // dictionary can't change while it is enumerated.
            burnStale.Clear();
            foreach (KeyValuePair<int, float> kv in burnSeenAt) {
                if (Time.time - kv.Value > 1.2f) burnStale.Add(kv.Key);
            }
            foreach (int id in burnStale) {
                burnSeenAt.Remove(id);
                burning.Remove(id);
            }
        }

        /// <summary>
        /// Marks o as seen now, for the staleness sweep, and returns true only the first time in
        /// this tick. Null gives false and marks nothing.
        /// </summary>
        static bool Once(UnityEngine.Object o) {
            if (o == null) return false;
            int id = o.GetInstanceID();
            burnSeenAt[id] = Time.time;
            return burnedNow.Add(id);
        }

        /// <summary>
        /// Never burns the player, anything held or anything edible, so the beam doesn't destroy
        /// meals. Mobs, Herobrine (unless banished) and the storm take scaled damage once a tick.
        /// Other Damageables get a DamageInfo.
        /// </summary>
        static void Hurt(ENT_Player pl, Collider c, Vector3 at, Vector3 dir, float dmg) {
            if (c.GetComponentInParent<ENT_Player>() != null) return;
            foreach (Pulled p in pulled) {
                if (p.m.go != null && c.transform.IsChildOf(p.m.go.transform)) return;
            }
            if (WitheromeoFood.Of(c) != null || WitheromeoFood.Edible(c.GetComponentInParent<Denizen>())) return;
            float scale = MCEffects.MeleeScale(pl, null);
            MCMob mob = c.GetComponentInParent<MCMob>();
            if (mob != null) {
                if (Once(mob)) {
                    mob.Hurt(dmg * scale, pl.transform.position);
                    Scorch(at, true);
                }
                return;
            }
            Herobrine herobrine = c.GetComponentInParent<Herobrine>();
            if (herobrine != null) {
                if (Once(herobrine) && !herobrine.Banished) {
                    herobrine.Hurt(dmg * scale, pl.transform.position, false);
                    Scorch(at, true);
                }
                return;
            }
            WitherStorm storm = WitherStorm.Of(c);
            if (storm != null) {
                if (Once(storm)) {
                    storm.Hurt(dmg * scale, pl.transform.position, false, "the beam of Storm");
                    Scorch(at, true);
                }
                return;
            }
            Damageable target = c.GetComponent<Damageable>() ?? c.GetComponentInParent<Damageable>();
            if (target == null || target is ENT_Player) return;
            UnityEngine.Object obj = target as UnityEngine.Object;
            if (!Once(obj)) return;
            Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(dmg, "Melee", new List<string> { "player", "beam", "skipThreshhold" }, pl);
            info.position = at;
            info.direction = dir;
            info.sourceEntity = pl;
            info.sourceObject = pl.gameObject;
            // These four kinds take the tick damage every tick; only entities and hitboxes scorch
            // as flesh.
            if (target is GameEntity || target is ENT_Hitbox || target is UT_Damage || target is FX_Glass) {
                target.Damage(info);
                Scorch(at, target is GameEntity || target is ENT_Hitbox);
                return;
            }
            // Anything else only gives way once the beam has rested on it long enough.
            int id = obj.GetInstanceID();
            // Everything else builds up BurnTick per tick and scorches each time. At Crumble it
            // takes 999 as an explosion that shatters glass: at 0.5 a tick that is the sixth tick,
            // 3 s of steady burning.
            burning.TryGetValue(id, out float burnt);
            burnt += BurnTick;
            Scorch(at, false);
            if (burnt < Crumble) {
                burning[id] = burnt;
                return;
            }
            burning.Remove(id);
            info.amount = 999f;
            info.type = "explosion";
            info.tags.Add("explosion");
            info.tags.Add("glass-shatter");
            target.Damage(info);
            Plugin.Log.LogInfo("[witheromeo] beam burnt through " + obj.name);
        }

        /// <summary>
        /// Three short smoke puffs drifting up from the hit, dark red for flesh and dusky violet
        /// otherwise. Nothing happens when there are no smoke sprites.
        /// </summary>
        static void Scorch(Vector3 at, bool flesh) {
            if (FlintSteel.Smoke == null || FlintSteel.Smoke.Length == 0) return;
            float size = 1.25f;
            for (int i = 0; i < 3; i++) {
                float shade = UnityEngine.Random.Range(0.75f, 1.1f);
                Color col = flesh
                    ? new Color(0.32f * shade, 0.08f * shade, 0.12f * shade, 0.9f)
                    : new Color(0.2f * shade, 0.14f * shade, 0.27f * shade, 0.9f);
                MCParticles.Sprite(FlintSteel.Smoke, at + UnityEngine.Random.insideUnitSphere * (0.08f * size),
                    (Vector3.up * 0.04f + UnityEngine.Random.insideUnitSphere * 0.025f) * size, -0.06f, 0.9f,
                    UnityEngine.Random.Range(12, 22), UnityEngine.Random.Range(0.15f, 0.25f), col);
            }
        }

        // What edible thing is under the crosshair. Null when there was nothing,
        // or when something solid that isn't food is in front of it.
        static WitheromeoFood.Meal InReach(Camera cam, float radius = 0.12f, float far = 2.4f) {
            Transform view = cam.transform;
            int n = Physics.SphereCastNonAlloc(view.position, radius, view.forward, reach, far, ~0, QueryTriggerInteraction.Collide);
            // Hits come back in no set order, so they are sorted nearest first before the first
            // food or first wall decides.
            Array.Sort(reach, 0, n, HitOrder.Instance);
            for (int i = 0; i < n; i++) {
                var c = reach[i].collider;
                if (c == null) continue;
                if (c.GetComponentInParent<ENT_Player>() != null) continue;
                int id = c.GetInstanceID();
                // A one-collider cache. For the same collider as last call, not-food stays
                // not-food while it stays first under the crosshair. Food is reused while
                // StillFood holds and asked again otherwise.
                var m = id != lookedAt ? WitheromeoFood.Of(c) :
                        !lookedFood ? null :
                        StillFood(lookedMeal) ? lookedMeal : WitheromeoFood.Of(c);
                lookedAt = id;
                lookedFood = m != null && m.go != null;
                lookedMeal = lookedFood ? m : null;
                if (lookedFood) return m;
                // Triggers and loose things are looked past; anything else solid hides what lies
                // behind it.
                if (!c.isTrigger && !Loose(c)) return null;
            }
            // Nothing hit clears the cache.
            lookedAt = 0;
            lookedMeal = null;
            return null;
        }

        static bool StillFood(WitheromeoFood.Meal m) => m != null && m.go != null && m.go.activeInHierarchy &&
                                                        (m.creature == null || !m.creature.dead) && (m.item == null || !m.item.hasBeenDestroyed);

        // Grab the meal out of the air and bring it up to his mouth.
        static void Snatch(WitheromeoFood.Meal m) {
            // Unlike Take, this never tears anything loose. A body is made kinematic and
            // non-colliding so the snatch can move it by transform, and its old flags are kept for
            // Release. There is no glow, and phys stays false.
            var p = new Pulled { m = m, baseScale = m.go.transform.localScale, spinAxis = UnityEngine.Random.onUnitSphere };
            p.body = m.go.GetComponent<Rigidbody>() ?? m.go.GetComponentInChildren<Rigidbody>();
            if (p.body != null) {
                p.kinematic = p.body.isKinematic;
                p.gravity = p.body.useGravity;
                p.collide = p.body.detectCollisions;
                p.interp = p.body.interpolation;
                p.body.isKinematic = true;
                p.body.detectCollisions = false;
                p.body.interpolation = RigidbodyInterpolation.None;
            }
            if (m.creature != null) Hush(p);
            snatch = p;
            snatchAt = Time.time;
            snatchFrom = Centre(m.go);
            Sound("bite2", 0.25f, 1.3f);
            Plugin.Log.LogInfo(string.Format("[witheromeo] bit off {0} ({1}, {2:0.#} points)", m.name, m.kind, m.points));
        }

        static void Snatching(ENT_Player pl, Camera cam) {
            Pulled p = snatch;
            GameObject go = p.m.go;
            Denizen creature = p.m.creature;
            if (go == null || !go.activeInHierarchy || (!ReferenceEquals(creature, null) && (creature == null || creature.dead))) {
                snatch = null;
                Release(p, false);
                return;
            }
            // k runs from 0 to 1 over SnatchTime with a smoothstep ease. At 0.1 s, k = 0.5 and
            // ease = 0.5, and the hop above the straight path peaks at 0.08.
            float k = Mathf.Clamp01((Time.time - snatchAt) / SnatchTime);
            float ease = k * k * (3f - 2f * k);
            WitheromeoShoulder.MouthWant = 1f;
            WitheromeoShoulder.MouthRate = 30f;
            // The head lunges to full at k ≈ 0.42 and is back by k ≈ 0.83.
            float lunge = Mathf.Sin(Mathf.PI * Mathf.Min(1f, k * 1.2f));
            WitheromeoShoulder.Jerk = new Vector2(-0.025f * lunge, 0.035f * lunge);
            WitheromeoShoulder.JerkTurn = -6f * lunge;
            WitheromeoShoulder.Gulp = 0f;
            // The mouth is re-read each frame so the meal follows a moving head.
            Vector3 mouth = MouthWorld(cam);
            Vector3 at = Vector3.Lerp(snatchFrom, mouth, ease) + Vector3.up * (Mathf.Sin(Mathf.PI * k) * 0.08f);
            Transform t = go.transform;
            t.position += at - Centre(go);
            t.RotateAround(at, p.spinAxis, 400f * Time.deltaTime);
            ScaleAbout(go, p.baseScale * Mathf.Lerp(1f, 0.3f, ease), at);
            // On arrival the meal is swallowed silently and the chew starts at once. gulped is
            // zeroed so a later Stop doesn't start a second chew.
            if (k < 1f) return;
            snatch = null;
            Gulp(pl, p, true);
            gulped = 0;
            eatAt = Time.time;
            eatStage = 0;
        }

        /// <summary>
        /// Eats a held or snatched meal. It returns the glow to the pool, scores the meal and takes
        /// it off any altar. A creature is killed without destroy object or splatter, by damage one
        /// above its health. Then the object is destroyed and counted. The chomp is throttled to
        /// BiteGap and left out for quiet calls.
        /// </summary>
        static void Gulp(ENT_Player pl, Pulled p, bool quiet = false) {
            WitheromeoFood.Meal meal = p.m;
            FxPut(p.fx);
            p.fx = null;
            WitheromeoFood.Eaten(pl, meal);
            WitheromeoFood.TakenFromAltar(meal);
            try {
                // A failed kill is logged and the object is still destroyed.
                if (meal.creature != null && meal.kind == WitheromeoFood.Kind.Creature) {
                    meal.creature.destroyObject = null;
                    meal.creature.killSplatter = null;
                    meal.creature.Kill("eaten", new Damageable.DamageInfo {
                        amount = meal.creature.health + 1f, type = "eaten", sourceEntity = pl, tags = new List<string>(),
                    });
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning("[witheromeo] eating a creature: " + e.Message);
            }
            if (meal.go != null) UnityEngine.Object.Destroy(meal.go);
            // snapAt drives the mouth snap in Tick and the kick and gulp in Aim.
            gulped++;
            snapAt = Time.time;
            if (!quiet && Time.time - biteAt > BiteGap) {
                biteAt = Time.time;
                Sound(UnityEngine.Random.value < 0.5f ? "bite1" : "bite2", 0.45f, 1.05f + UnityEngine.Random.value * 0.12f);
            }
        }

        /// <summary>
        /// Poses the mouth, head and throat for t seconds since eatAt, and fires three sounds in
        /// order as t passes 0.09, 0.3 and 0.62.
        /// </summary>
        static void Chew(float t) {
            WitheromeoShoulder.MouthWant = Keys(MouthKeys, t);
            WitheromeoShoulder.MouthRate = 30f;
            // The jolt rises to 1 by 0.09 s, then decays as exp(-14 × (t - 0.09)), about 0.25 at
            // 0.19 s.
            float bite = Mathf.Exp(-Mathf.Max(0f, t - 0.09f) * 14f) * (t >= 0.09f ? 1f : t / 0.09f);
            float shiver = t < 0.6f ? Mathf.Sin(t * 26f) * 0.004f : 0f;
            WitheromeoShoulder.Jerk = new Vector2(-0.014f * bite, 0.022f * bite + shiver);
            WitheromeoShoulder.JerkTurn = Mathf.Sin(t * 55f) * 5f * bite;
            // The throat swells and falls once between 0.6 and 1.0 s.
            WitheromeoShoulder.Gulp = t > 0.6f ? Mathf.Sin(Mathf.PI * Mathf.Clamp01((t - 0.6f) / 0.4f)) : 0f;
            if (eatStage == 0 && t >= 0.09f) {
                eatStage = 1;
                Sound(UnityEngine.Random.value < 0.5f ? "bite1" : "bite2", 0.6f);
            }
            if (eatStage == 1 && t >= 0.3f) {
                eatStage = 2;
                Sound("chomp", 0.45f);
            }
            if (eatStage == 2 && t >= 0.62f) {
                eatStage = 3;
                Sound(UnityEngine.Random.value < 0.5f ? "swallow1" : "swallow2", 0.5f);
            }
        }

        /// <summary>
        /// Piecewise-linear lookup over (time, value) keys in rising time order, held flat before
        /// the first key and after the last. At t = 0.15 on MouthKeys it gives 0.4 × 0.06 / 0.13 ≈
        /// 0.185.
        /// </summary>
        static float Keys(Vector2[] keys, float t) {
            if (t <= keys[0].x) return keys[0].y;
            for (int i = 1; i < keys.Length; i++) {
                if (t <= keys[i].x) {
                    return Mathf.Lerp(keys[i - 1].y, keys[i].y, (t - keys[i - 1].x) / Mathf.Max(0.0001f, keys[i].x - keys[i - 1].x));
                }
            }
            return keys[keys.Length - 1].y;
        }

        // Stand his shoulder out while the beam is on.
        static void Aim(float dt) {
            // aimK ramps in at 5 a second and out at 3; at zero everything settles.
            aimK = Mathf.MoveTowards(aimK, beaming ? 1f : 0f, dt * (beaming ? 5f : 3f));
            if (aimK <= 0f) {
                Settle();
                return;
            }
            float lift = Mathf.SmoothStep(0f, 1f, aimK);
            float now = Time.time;
            // The arm trembles harder the more it holds: 0.45 empty, 1.0 with one, capped at 1.6
            // from four on.
            float strain = beaming ? (pulled.Count > 0 ? Mathf.Min(1.6f, 0.8f + 0.2f * pulled.Count) : 0.45f) : 0f;
            float sinceSnap = now - snapAt;
            // A swallow kicks the arm with a jolt that decays as exp(-14 t) and cuts off at 0.4 s.
            // The throat gulps at half strength between 0.08 and 0.35 s after it.
            float kick = sinceSnap < 0.4f ? Mathf.Exp(-sinceSnap * 14f) : 0f;
            WitheromeoShoulder.Jerk = new Vector2(
                -0.03f * lift + Mathf.Sin(now * 41f) * 0.0015f * strain - 0.01f * kick,
                0.05f * lift + Mathf.Sin(now * 37f + 1.3f) * 0.0015f * strain + 0.016f * kick);
            WitheromeoShoulder.JerkTurn = -7f * lift + Mathf.Sin(now * 29f) * 0.6f * strain + Mathf.Sin(sinceSnap * 55f) * 4f * kick;
            WitheromeoShoulder.Gulp = sinceSnap < 0.35f ? Mathf.Sin(Mathf.PI * Mathf.Clamp01((sinceSnap - 0.08f) / 0.27f)) * 0.5f : 0f;
        }

        /// <summary>
        /// MouthWant is left alone while beaming, since Tick sets it then.
        /// </summary>
        static void Settle() {
            aimK = 0f;
            WitheromeoShoulder.Jerk = Vector2.zero;
            WitheromeoShoulder.JerkTurn = 0f;
            WitheromeoShoulder.Gulp = 0f;
            if (!beaming) WitheromeoShoulder.MouthWant = -1f;
        }

        /// <summary>
        /// Puts a thing back as it was, at its current place: scale about its centre, saved body
        /// flags, and the colliders and behaviours Hush turned off. The glow goes back to the pool
        /// even when the object is gone. letGo stops the next sweep re-grabbing it at once.
        /// </summary>
        static void Release(Pulled p, bool fling) {
            FxPut(p.fx);
            p.fx = null;
            GameObject go = p.m.go;
            if (go == null) return;
            letGo[go.GetInstanceID()] = Time.time;
            if (fling) Plugin.Log.LogInfo("[witheromeo] beam lost " + p.m.name);
            ScaleAbout(go, p.baseScale, Centre(go));
            if (p.body != null) {
                p.body.isKinematic = p.kinematic;
                p.body.useGravity = p.gravity;
                p.body.detectCollisions = p.collide;
                p.body.interpolation = p.interp;
                // Only physics-driven things keep a velocity, capped at 2.5 when flung off and 1.2
                // when dropped.
                if (p.phys) p.body.velocity = Vector3.ClampMagnitude(p.body.velocity, fling ? 2.5f : 1.2f);
            }
            foreach (Collider c in p.unfelt) {
                if (c != null) c.enabled = true;
            }
            foreach (Behaviour b in p.stilled) {
                if (b != null) b.enabled = true;
            }
        }

        static void Drop() {
            foreach (Pulled p in pulled) Release(p, false);
            pulled.Clear();
        }

        /// <summary>
        /// When not beaming it still drops anything held and stops the loop, but plays no end
        /// sound.
        /// </summary>
        static void Stop(bool sound) {
            Drop();
            if (beaming && sound && Time.time - endAt > EndGap) {
                endAt = Time.time;
                Sound("beam_end" + Pick(ref lastEnd), 0.45f);
            }
            beaming = false;
            Loop(false);
            // Swallows made during the beam are chewed once, after it ends.
            if (gulped > 0) {
                gulped = 0;
                eatAt = Time.time;
                eatStage = 0;
            }
        }

        /// <summary>
        /// Trailing digits are stripped to find the stem, so beam_start2 shares takes with
        /// beam_start. When the voice has takes, a random one replaces the number, avoiding a
        /// repeat: with 3 takes and last 2, a roll of 2 becomes 3. Otherwise the exact name is
        /// played.
        /// </summary>
        internal static void Sound(string name, float vol, float pitch = 1f) {
            string stem = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            int takes = WitheromeoVoice.Takes(stem);
            string clipName = name;
            if (takes > 0) {
                lastTake.TryGetValue(stem, out int last);
                int take = UnityEngine.Random.Range(1, takes + 1);
                if (take == last && takes > 1) take = take % takes + 1;
                lastTake[stem] = take;
                clipName = stem + take;
            }
            // Falls back to the name as given when the numbered take has no clip.
            AudioClip clip = WitheromeoVoice.Clip(clipName) ?? WitheromeoVoice.Clip(name);
            if (clip == null) return;
            // Sounds outside Quick don't overlap themselves. A second play of the stem is dropped
            // until the first would have ended, its length divided by pitch in unscaled time, so a
            // 1.2 s clip at pitch 1 blocks for 1.2 s.
            if (!Quick.Contains(stem)) {
                if (soundingTill.TryGetValue(stem, out float till) && Time.unscaledTime < till) return;
                soundingTill[stem] = Time.unscaledTime + clip.length / Mathf.Max(0.1f, pitch);
            }
            CommandBlock.Play2D(new[] { clip }, vol * HNRSettings.VoiceVolume, pitch);
        }

        /// <summary>
        /// Creates one looping 2D source on first use, kept across scene loads and routed to the
        /// game mixer when there is one. Its volume is refreshed from the voice setting each time
        /// it starts. Without the clip there is no loop.
        /// </summary>
        static void Loop(bool on) {
            if (on) {
                AudioClip clip = WitheromeoVoice.Clip("beam_loop");
                if (clip == null) return;
                if (loop == null) {
                    var go = new GameObject("HNR_WitheromeoBeamLoop");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    loop = go.AddComponent<AudioSource>();
                    loop.loop = true;
                    loop.spatialBlend = 0f;
                    loop.playOnAwake = false;
                    if (AudioManager.instance != null) loop.outputAudioMixerGroup = AudioManager.instance.gameMixer;
                }
                loop.clip = clip;
                loop.volume = 0.4f * HNRSettings.VoiceVolume;
                if (!loop.isPlaying) loop.Play();
            } else if (loop != null && loop.isPlaying) {
                loop.Stop();
            }
        }

        /// <summary>
        /// Pops pooled effects, discarding any whose object has since been destroyed, and makes a
        /// new one when none is left. born restarts the fade-in.
        /// </summary>
        static Fx FxGet() {
            Fx fx = null;
            while (fxFree.Count > 0 && (fx == null || fx.go == null)) {
                fx = fxFree[fxFree.Count - 1];
                fxFree.RemoveAt(fxFree.Count - 1);
            }
            if (fx == null || fx.go == null) fx = FxNew();
            fx.born = Time.time;
            fx.go.SetActive(true);
            return fx;
        }

        static void FxPut(Fx fx) {
            if (fx == null || fx.go == null) return;
            fx.go.SetActive(false);
            fxFree.Add(fx);
        }

        static Texture2D White() {
            if (whiteTex == null) {
                whiteTex = new Texture2D(1, 1);
                whiteTex.SetPixel(0, 0, Color.white);
                whiteTex.Apply(false);
            }
            return whiteTex;
        }

        // A glow and three motes around each held thing.
        static Fx FxNew() {
            // The parent, quad and glow texture are made once and shared by every effect. Each
            // effect gets its own halo material so its colour and alpha can change alone.
            if (fxRoot == null) {
                fxRoot = new GameObject("HNR_WitheromeoBeamFx");
                UnityEngine.Object.DontDestroyOnLoad(fxRoot);
            }
            if (quad == null) {
                quad = new Mesh();
                quad.SetVertices(new List<Vector3> {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                });
                quad.SetUVs(0, new List<Vector2> {
                    new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                });
                quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
                quad.RecalculateBounds();
                // Radial falloff: alpha is (1 - d)^2.2, where d is the distance from the centre,
                // reaching 0 at the rim and staying 0 in the corners.
                glowTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
                for (int y = 0; y < 32; y++) {
                    for (int x = 0; x < 32; x++) {
                        float u = (x + 0.5f) / 32f * 2f - 1f;
                        float v = (y + 0.5f) / 32f * 2f - 1f;
                        float d = Mathf.Clamp01(Mathf.Sqrt(u * u + v * v));
                        glowTex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Pow(1f - d, 2.2f)));
                    }
                }
                glowTex.Apply(false);
            }
            var fx = new Fx { go = new GameObject("held_fx") };
            fx.go.transform.SetParent(fxRoot.transform, false);
            var glow = new GameObject("glow");
            glow.transform.SetParent(fx.go.transform, false);
            glow.AddComponent<MeshFilter>().sharedMesh = quad;
            var gr = glow.AddComponent<MeshRenderer>();
            fx.haloMat = WitherStorm.Unlit(glowTex, new Color(1f, 0.3f, 0.1f, 0.5f));
            gr.sharedMaterial = fx.haloMat;
            gr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            gr.receiveShadows = false;
            fx.halo = glow.transform;
            if (moteMat == null) {
                moteMat = WitherStorm.Unlit(White(), new Color(1f, 0.92f, 0.3f, 0.95f));
            }
            Mesh cube = WitherStorm.CubeMesh();
            fx.motes = new Transform[3];
            for (int i = 0; i < 3; i++) {
                var go = new GameObject("mote");
                go.transform.SetParent(fx.go.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = cube;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = moteMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                fx.motes[i] = go.transform;
            }
            return fx;
        }

        /// <summary>
        /// Fades in over 0.15 s. The halo faces the camera, starts at 1.6 times its size and
        /// settles to 3.2 × size with an 18% pulse, fading with beamK. Three motes orbit 120
        /// degrees (2.094 rad) apart at 1.25 × size on a flattened path.
        /// </summary>
        static void FxTick(Pulled p, Camera cam, Vector3 centre, float size) {
            Fx fx = p.fx;
            if (fx == null || fx.go == null) return;
            float now = Time.time;
            float fade = Mathf.Clamp01((now - fx.born) / 0.15f);
            Transform view = cam.transform;
            float pulse = 1f + 0.18f * Mathf.Sin(now * 11f + p.phase);
            fx.halo.position = centre;
            fx.halo.rotation = view.rotation;
            fx.halo.localScale = Vector3.one * (size * 3.2f * pulse * Mathf.Lerp(1.6f, 1f, fade));
            fx.haloMat.color = new Color(1f, 0.3f + 0.1f * Mathf.Sin(now * 7f + p.phase), 0.1f, 0.42f * fade * beamK);
            for (int i = 0; i < fx.motes.Length; i++) {
                float ph = now * 5.5f + p.phase + i * 2.094f;
                float r = size * 1.25f;
                fx.motes[i].position = centre + (view.right * Mathf.Cos(ph) + view.up * (Mathf.Sin(ph) * 0.8f)) * r + view.forward * (Mathf.Sin(ph * 0.7f) * r * 0.4f);
                fx.motes[i].localScale = Vector3.one * (0.022f * Mathf.Max(0.5f, size * 3f) * fade);
                fx.motes[i].rotation = Quaternion.Euler(ph * 57f, ph * 74f, 0f);
            }
        }

        // Four flat sides along the rings, faded in at both ends.
        static Mesh TubeMesh() {
            // Builds topology only: 4 sides of R rings with two vertices each, 136 in all, left at
            // zero until Tube fills them. Vertex alpha fades the first 6% and last 7% of the
            // length, for example 0.667 at the ring at 0.04.
            var mesh = new Mesh();
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var cols = new List<Color>();
            var tris = new List<int>();
            for (int side = 0; side < 4; side++) {
                int start = verts.Count;
                for (int q = 0; q < R; q++) {
                    float u = Rings[q];
                    float alpha = Mathf.Clamp01(u / 0.06f) * Mathf.Clamp01((1f - u) / 0.07f);
                    verts.Add(Vector3.zero);
                    verts.Add(Vector3.zero);
                    uvs.Add(new Vector2(0f, u));
                    uvs.Add(new Vector2(1f, u));
                    cols.Add(new Color(1f, 1f, 1f, alpha));
                    cols.Add(new Color(1f, 1f, 1f, alpha));
                }
                // Two triangles per step between neighbouring ring pairs.
                for (int q = 0; q < R - 1; q++) {
                    int v = start + q * 2;
                    tris.AddRange(new[] { v, v + 2, v + 1, v + 1, v + 2, v + 3 });
                }
            }
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.MarkDynamic();
            return mesh;
        }

        /// <summary>
        /// Writes vertices in the same side, ring, pair order that TubeMesh laid out. The radius
        /// grows from r0 at the eye to r1 at the tip. Dividing by √2 puts the square's corners at
        /// (±1, ±1) at distance r from the line. v scrolls with t and repeats more often on longer
        /// beams.
        /// </summary>
        static void Tube(Mesh m, float r0, float r1, float lenBlocks, float t) {
            tubeV.Clear();
            tubeUv.Clear();
            r0 /= 1.4142f;
            r1 /= 1.4142f;
            for (int side = 0; side < 4; side++) {
                Vector2 a = Square[side];
                Vector2 b = Square[(side + 1) % 4];
                for (int q = 0; q < R; q++) {
                    float r = Mathf.Lerp(r0, r1, Rings[q]);
                    tubeV.Add(pts[q] + (rx[q] * a.x + ry[q] * a.y) * r);
                    tubeV.Add(pts[q] + (rx[q] * b.x + ry[q] * b.y) * r);
                    float v = (Rings[q] * lenBlocks * 7f + t * 13f) / (2f * Mathf.PI);
                    tubeUv.Add(new Vector2(0f, v));
                    tubeUv.Add(new Vector2(1f, v));
                }
            }
            m.SetVertices(tubeV);
            m.SetUVs(0, tubeUv);
            // Bounds are recomputed because the vertices move every frame.
            m.RecalculateBounds();
        }

        /// <summary>
        /// Made once, on the first visible frame, and kept across scene loads: three nested tubes
        /// with the shared beam texture, 24 motes and two lights, left inactive until Show.
        /// </summary>
        static void Build() {
            root = new GameObject("HNR_WitheromeoBeam");
            UnityEngine.Object.DontDestroyOnLoad(root);
            var tex = WitherStorm.BeamTexture();
            glowMesh = TubeMesh(); outerMesh = TubeMesh(); innerMesh = TubeMesh();
            glowMat  = WitherStorm.Unlit(tex, new Color(1f, 0.15f, 0.08f, 0.2f));
            outerMat = WitherStorm.Unlit(tex, new Color(0.95f, 0.1f, 0.06f, 0.62f));
            innerMat = WitherStorm.Unlit(tex, new Color(1f, 0.95f, 0.5f, 0.92f));
            (Mesh mesh, Material mat, string name)[] set = {
                (glowMesh,  glowMat,  "glow"), (outerMesh, outerMat, "outer"), (innerMesh,  innerMat,  "inner"),
            };
            foreach (var s in set) {
                var go = new GameObject(s.name); go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = s.mesh;
                var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = s.mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
            }
            if (moteMat == null) {
                moteMat = WitherStorm.Unlit(White(), new Color(1f, 0.92f, 0.3f, 0.95f));
            }
            var cube = WitherStorm.CubeMesh();
            var moteRoot = new GameObject("motes");
            moteRoot.transform.SetParent(root.transform, false);
            for (int i = 0; i < 24; i++) {
                var go = new GameObject("mote");
                go.transform.SetParent(moteRoot.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = cube;
                var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = moteMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Each mote gets a start fraction, a phase, a radius factor of 0.25 to 1.0 and a
                // speed of 0.45 to 1.05.
                motes.Add((go.transform, UnityEngine.Random.value, UnityEngine.Random.value * 6.28f, 0.25f + UnityEngine.Random.value * Regrab, 0.45f + UnityEngine.Random.value * 0.6f));
            }
            endLight = NewLight("end_light", new Color(1f, 0.25f, 0.1f), 3.5f);
            eyeLight = NewLight("eye_light", new Color(1f, 0.75f, 0.3f), 2f);
            root.SetActive(false);
        }
        /// <summary>
        /// Static initialisers all run before any method of the class, so Build can fill this list
        /// though it is declared below.
        /// </summary>
        static readonly List<(Transform t, float u, float ph, float side, float speed)> motes = new List<(Transform, float, float, float, float)>();

        static void Show(bool on) { if (root != null && root.activeSelf != on) root.SetActive(on); }

        static Light NewLight(string n, Color c, float range) {
            var go = new GameObject(n); go.transform.SetParent(root.transform, false);
            var l = go.AddComponent<Light>(); l.type = LightType.Point; l.color = c; l.range = range;
            return l;
        }

        /// <summary>
        /// Hidden while beamK or the line is near zero.
        /// </summary>
        static void Draw(Camera cam, float dt) {
            if (beamK <= 0.001f || arcTotal < 0.01f) {
                Show(false);
                return;
            }
            if (root == null) Build();
            Show(true);
            float now = Time.time;
            float len = arcTotal;
            Vector3 tip = pts[R - 1];
            Vector3 tipDir = (pts[R - 1] - pts[R - 2]).normalized;
            float flicker = beamK * (1f + 0.07f * Mathf.Sin(now * 23f) + 0.04f * Mathf.Sin(now * 61f));
            // Width grows with length at 0.055 per unit, between 0.05 and 0.55. A beam 4 long is
            // 0.22 wide at the tip, and one of 10 or more is capped at 0.55. Flicker wobbles it by
            // up to 11%.
            float wide = Mathf.Clamp(WidePer * len, WideMin, WideMax) * flicker;
            // The three tubes nest: the glow is about twice as wide as the outer, the inner about
            // a third, each thin at the eye and widest at the tip.
            Tube(glowMesh, 0.07f * flicker, wide * 2.1f, len * 0.8f, now * 0.6f);
            Tube(outerMesh, 0.035f * flicker, wide, len * 1.6f, now);
            Tube(innerMesh, 0.014f * flicker, wide * 0.36f, len * 1.6f, now * 0.8f);
            float pulse = 1f + 0.12f * Mathf.Sin(now * 9f);
            glowMat.color = new Color(1f, 0.15f, 0.08f, 0.2f * beamK * pulse);
            outerMat.color = new Color(0.95f, 0.1f, 0.06f, 0.66f * beamK);
            innerMat.color = new Color(1f, 0.95f, 0.5f, 0.95f * beamK);
            endLight.transform.position = tip - tipDir * 0.15f;
            endLight.intensity = (pulled.Count > 0 ? 2.2f : 1.4f) * beamK * (1f + 0.15f * Mathf.Sin(now * 17f));
            eyeLight.transform.position = At(Mathf.Min(MouthDepth, len));
            eyeLight.intensity = 0.9f * beamK;
            for (int i = 0; i < motes.Count; i++) {
                var mote = motes[i];
                // Motes run from the tip back toward the eye, since s is (1 - u) times the length.
                // Short beams run them faster for their length: 2.2 × speed at length 2, 1.4 × at
                // 10. Passing 1 wraps a mote back to the tip with a new radius.
                mote.u += mote.speed * dt * (1.2f + 2f / Mathf.Max(1f, len));
                mote.ph += dt * 4f;
                if (mote.u > 1f) {
                    mote.u--;
                    mote.side = 0.25f + UnityEngine.Random.value * Regrab;
                }
                // The tuple is a copy, so it must be written back.
                motes[i] = mote;
                float back = 1f - mote.u;
                float s = back * len;
                Frame(s, out Vector3 x, out Vector3 y);
                float r = mote.side * Mathf.Lerp(0.035f * flicker, wide, back);
                mote.t.position = At(s) + x * (Mathf.Cos(mote.ph) * r) + y * (Mathf.Sin(mote.ph) * r);
                // Motes are smaller within the first third of the line from the eye, and grow
                // further out past 4 units.
                mote.t.localScale = Vector3.one * (0.03f * (0.4f + Mathf.Min(1f, back * 3f)) * beamK * Mathf.Max(1f, s * 0.25f));
                mote.t.rotation = Quaternion.Euler(mote.ph * Mathf.Rad2Deg, mote.ph * 1.3f * Mathf.Rad2Deg, 0f);
            }
        }

        /// <summary>
        /// One held or snatched thing, with all it needs to be put back.
        /// </summary>
        private sealed class Pulled {
            internal WitheromeoFood.Meal m;
            internal Rigidbody body;
            /// <summary>
            /// kinematic, gravity, collide and interp are the body's settings to restore on
            /// Release.
            /// </summary>
            internal bool kinematic;
            /// <summary>
            /// Moved by velocity in Pull rather than by transform.
            /// </summary>
            internal bool phys;
            internal bool gravity;
            internal bool collide;
            internal RigidbodyInterpolation interp;
            internal Vector3 baseScale;
            internal Vector3 spinAxis;
            /// <summary>
            /// The thing's own velocity, for things moved by transform.
            /// </summary>
            internal Vector3 vel;
            internal float heldFor;
            internal float outFor;
            internal float phase;
            /// <summary>
            /// Latest arc length along the line; Sweep takes the minimum over all held things for
            /// pullDist.
            /// </summary>
            internal float s;
            internal float size;
            internal Fx fx;
            internal readonly List<Behaviour> stilled = new List<Behaviour>();
            internal readonly List<Collider> unfelt = new List<Collider>();
        }

        private sealed class HitOrder : IComparer<RaycastHit> {
            internal static readonly HitOrder Instance = new HitOrder();
            public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
        }

        private sealed class Fx {
            internal GameObject go;
            internal Transform halo;
            internal Material haloMat;
            internal Transform[] motes;
            internal float born;
        }
    }
}
