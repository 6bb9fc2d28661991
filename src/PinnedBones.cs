/*
 * Builds a blocky skinned figure held at a point out from a wall, animates it while held, and
 * later drives its release and collapse. Build creates a pin transform at the anchor, a model hung
 * below it so the chest sits on the pin, and textured boxes on joint transforms. Each frame Update
 * sets wanted angles from noise, player distance, fits and Strain, then Springs integrates the 13
 * angles, they are clamped, and Pose applies them. Once Fall is called, Update hands off to
 * Falling, which runs a drop, a two-step Stagger, a topple with up to three Impact bounces, and
 * finally Vanish, which destroys everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HerobrineNotRemoved;

/// Wither Bones's rig, pinned in place. Every joint spring-chases a
/// wanted angle: rest while unwatched, tighter and slower while looked at,
/// frantic during a fit, and straining hard while under strain – so the
/// body visibly hangs off the spike, wrenching and twisting against it
/// until it is let fall.

public class PinnedBones : MonoBehaviour {
	/// <summary>
	/// Indexes every per-joint array. Springs picks stiffness by comparing against HeadZ and Roll,
	/// so the head channels must stay first and Roll and Swing last; Count (13) sizes the arrays
	/// and must match the length of each static table.
	/// </summary>
	private enum J {
		HeadX, HeadY, HeadZ,
		RArmX, RArmZ,
		LArmX, LArmZ,
		RLegX, RLegZ,
		LLegX, LLegZ,
		Roll, Swing, Count
	}

	/// <summary>
	/// Per-joint tables in J order, in radians (Pose converts with Rad2Deg): Rest is the baseline
	/// wanted angle, PinLo and PinHi are the hard limits Update applies after Springs, Drift scales
	/// slow mood noise and Thrash scales fast fight noise.
	/// </summary>
	static readonly float[] Rest    = { 0.70f, 0f, 0.12f, -0.14f, 0.16f, -0.10f, -0.18f, -0.10f, 0.05f, -0.07f, -0.05f, 0f, 0f };
	static readonly float[] PinLo   = { 0.35f, -0.6f, -0.5f, -2.40f, -0.2f, -2.40f, -1.10f, -1.10f, -0.4f, -1.10f, -0.4f, -0.5f, -0.1f };
	static readonly float[] PinHi   = { 1.05f,  0.6f,  0.5f, -0.02f,  1.1f, -0.02f,  0.20f, -0.02f,  0.4f, -0.02f,  0.4f,  0.5f,  0.1f };
	static readonly float[] Drift   = { 0.10f, 0.18f, 0.10f, 0.12f, 0.08f, 0.12f, 0.08f, 0.10f, 0.05f, 0.10f, 0.05f, 0.06f, 0.05f };
	static readonly float[] Thrash  = { 0.55f, 0.70f, 0.35f, 1.30f, 0.70f, 1.30f, 0.70f, 0.90f, 0.35f, 0.90f, 0.35f, 0.35f, 0.25f };
	/// <summary>
	/// Registry of live instances: Build adds to it and OnDestroy removes from it.
	/// </summary>
	static readonly List<PinnedBones> all = new();

	internal static bool Any {
		get {
			// Unity's overloaded == reports destroyed components as null, so this prunes dead
			// entries before counting.
			all.RemoveAll(b => b == null);
			return all.Count > 0;
		}
	}

	internal const float Height = 2.7f;
	internal const float ChestUp = 1.5187501f;
	internal const float TellAfter = 3.6f;
	private const int N = 13;

	/// <summary>
	/// Distance band for watch: at 5 or closer the target is 1, at 14 or farther it is 0; at 9.5 it
	/// is (14-9.5)/9 = 0.5.
	/// </summary>
	private const float SeeFull = 5f, SeeNone = 14f;

	static Material baseMat;
	static Texture2D skin;

	private Transform pin, model, head, armR, armL, legR, legL;
	private Material mat;
	private Vector3 outward, facing;

	/// <summary>
	/// Loads the shared skin and base material once. If the texture fails to load, baseMat stays
	/// null and the next call retries.
	/// </summary>
	static bool Art() {
		if (baseMat != null) return true;
		skin = MinerPickaxe.Load(Path.Combine(HNRMenu.Dir, "characters", "wbones", "skin.png"));
		if (skin == null) return false;
		skin.filterMode = FilterMode.Point;
		skin.wrapMode = TextureWrapMode.Clamp;
		baseMat = MCItems.TexturedMat(skin, false);
		return true;
	}

	/// <summary>
	/// The instance joins the registry before the art check, so a figure whose art failed still
	/// counts in Any but has no model; Update and Fall then return at once. facing is n turned by
	/// -turn degrees about up.
	/// </summary>
	internal void Build(Transform sword, Vector3 pinAt, Vector3 n, float turn = 0f) {
		all.Add(this);
		this.outward = n;
		this.facing = Quaternion.AngleAxis(-turn, Vector3.up) * n;
		if (!Art()) return;
		mat = new Material(baseMat) { name = "wbones" };

		// Offset of the pin from pinAt along n, in pixel units scaled by S: 5.6 at turn 0 rising
		// to 6.6 at turn 90. At turn 30, |sin| is 0.5, giving 6.1 × 0.084375 ≈ 0.515.
		float C = Mathf.Lerp(5.6f, 6.6f, Mathf.Abs(Mathf.Sin(turn * Mathf.Deg2Rad)));
		pin = new GameObject("Pin").transform;
		pin.SetParent(transform, false);
		pin.SetPositionAndRotation(pinAt + n * (C * S), Quaternion.LookRotation(facing, Vector3.up));
		// Shift so the chest, not the feet, is the anchor – the body pivots and rolls on the pin.
		model = new GameObject("Model").transform;
		model.SetParent(pin, false);
		model.localPosition = new Vector3(0f, -ChestUp, 0f);

		// Box takes a pixel-space min corner, a size and a texture offset. The body spans y 12 to
		// 24, so the head joint at 24 sits on top and the leg joints at 12 hang from its base.
		Box("Body",    model,    new Vector3(-4,12,-2),  new Vector3(8,12,4),  16,16);
		head   = Joint("Head",  new Vector3( 0,24, 0));
		Box("HeadBox", head,     new Vector3(-4,0,-4),   new Vector3(8,8,8),    0, 0);
		armR   = Joint("ArmR",  new Vector3( 5,22, 0));
		Box("ArmRBox", armR,     new Vector3(-1,-10,-1), new Vector3(2,12,2),  40,16);
		armL   = Joint("ArmL",  new Vector3(-5,22, 0));
		Box("ArmLBox", armL,     new Vector3(-1,-10,-1), new Vector3(2,12,2),  40,16);
		legR   = Joint("LegR",  new Vector3( 2,12, 0));
		Box("LegRBox", legR,     new Vector3(-1,-12,-1), new Vector3(2,12,2),   0,16);
		legL   = Joint("LegL",  new Vector3(-2,12, 0));
		Box("LegLBox", legL,     new Vector3(-1,-12,-1), new Vector3(2,12,2),   0,16);

		// Random seeds offset each joint's Perlin samples so the joints don't move in lockstep.
		// Angles start at Rest with zero velocity, and the three timers start staggered.
		for (int i = 0; i < (int)J.Count; i++) seed[i] = UnityEngine.Random.Range(0f, 500f);
		for (int i = 0; i < (int)J.Count; i++) ang[i] = want[i] = Rest[i];
		float T = Time.time;
		nextFit = T + UnityEngine.Random.Range(4f, 9f);
		nextTwitch = T + UnityEngine.Random.Range(0.6f, 2f);
		nextIdle = T + UnityEngine.Random.Range(2f, 6f);
		// Applies the rest pose at once, so the first frame isn't drawn in T-pose.
		Pose();
	}

	/// <summary>
	/// Places a child of model at a pixel position scaled by S; model must already exist.
	/// </summary>
	Transform Joint(string name, Vector3 at) {
		var o = new GameObject(name);
		o.transform.SetParent(model, false);
		o.transform.localPosition = at * S;
		return o.transform;
	}

	// --- box mesh --------------------------------------------------------
	internal const float S = 0.084375f;

	/// <summary>
	/// Meshes made by this instance; OnDestroy destroys them.
	/// </summary>
	private readonly List<Mesh> boxes = new();
	/// <summary>
	/// Fills vertex, UV and index lists through Herobrine.Box with a 64×64 texture size. The object
	/// is scaled by S, so the mesh stays in pixel units. It reads mat, so Build must assign mat
	/// before calling it.
	/// </summary>
	void Box(string name, Transform parent, Vector3 min, Vector3 size, int u, int v) {
		var o = new GameObject(name);
		o.transform.SetParent(parent, false);
		o.transform.localScale = Vector3.one * S;
		var V = new List<Vector3>(); var U = new List<Vector2>(); var I = new List<int>();
		Herobrine.Box(V, U, I, min, size, u, v, 64f, 64f);
		var m = new Mesh { name = name };
		m.SetVertices(V); m.SetUVs(0, U); m.SetTriangles(I, 0);
		m.RecalculateNormals(); m.RecalculateBounds();
		boxes.Add(m);
		o.AddComponent<MeshFilter>().sharedMesh = m;
		o.AddComponent<MeshRenderer>().sharedMaterial = mat;
	}

	// --- mood & thrash springs -----------------------------------------
	private const float Settle = 0.5f;
	private const float Still = 0.45f;
	private const float Shudder = 0.18f;

	static float Noise(float s, float t) {
		return Mathf.PerlinNoise(s, t) * 2f - 1f;
	}

	/// <summary>
	/// watch eases between 0 and 1 with closeness; fit is the current thrash level of a fit and
	/// fitPeak is the level it climbs toward.
	/// </summary>
	private float watch, fit, fitPeak;
	private float nextFit, nextTwitch, nextIdle, nextHurt;

	void Update() {
		if (model == null) return;
		// Capping dt at 0.05 also caps Springs at 6 substeps (0.05 × 120).
		float now = Time.time, dt = Mathf.Min(Time.deltaTime, 0.05f);
		if (falling) { Falling(dt, now); return; }
		ENT_Player player = ENT_Player.playerObject;
		// Falls back from the camera to the player's transform. With no player it uses a point 99
		// units out, which drives watch to 0.
		Vector3 eye = player != null && player.cam != null
			? player.cam.transform.position
			: player != null ? player.transform.position : pin.position + outward * 99f;
		float dist = Vector3.Distance(eye, pin.position);
		// Moves at 0.8 per second, so going from 0 to 1 takes 1.25 s.
		watch = Mathf.MoveTowards(watch, Mathf.Clamp01((SeeNone - dist) / (SeeNone - SeeFull)), dt / 1.25f);

		// An fitEnd of -1 means no fit is running.
		if (now >= nextFit && fitEnd < 0f) {						// a fit: shudder and strain
			fitEnd = now + UnityEngine.Random.Range(0.8f, 1.7f);
			fitPeak = UnityEngine.Random.Range(0.6f, 1f);
			if (WBones.Idle.Length > 0) HerobrineFX.PlayNear(WBones.Idle, pin.position, 0.9f, 12f, UnityEngine.Random.Range(1.05f, 1.25f));
		}
		if (fitEnd >= 0f) {
			fit = Mathf.MoveTowards(fit, fitPeak, dt * 6f);
			// Under Strain the next fit comes after 1.2 to 2.5 s instead of 5 to 12 s.
			if (now >= fitEnd) { fitEnd = -1f; nextFit = now + UnityEngine.Random.Range(Strain > 0 ? 1.2f : 5f, Strain > 0 ? 2.5f : 12f); }
		} else fit = Mathf.MoveTowards(fit, 0f, dt * 2.2f);

		// Strain alone sets a floor: Strain 1 gives thrash 0.8 even with no fit running.
		float thrash = Mathf.Max(fit, Strain * 0.8f);

		if (now >= nextTwitch) {									// a random twitch
			nextTwitch = now + UnityEngine.Random.Range(0.5f, 2.2f);
			int j = UnityEngine.Random.Range(0, (int)J.Count);
			// Kicks velocity, not the angle, so the spring carries the twitch. The largest impulse
			// on HeadY is 4 + 8 × 0.18 = 5.44 rad/s.
			vel[j] += UnityEngine.Random.Range(-1f, 1f) * (4f + 8f * Drift[j]);
		}
		if (dist < SeeNone && now >= nextIdle && WBones.Idle.Length > 0) {
			nextIdle = now + UnityEngine.Random.Range(5f, 11f);
			HerobrineFX.PlayNear(WBones.Idle, pin.position, 0.75f, 12f, UnityEngine.Random.Range(0.9f, 1.05f));
		}
		if (Strain > 0f && now >= nextHurt && WBones.Hurt.Length > 0) {
			nextHurt = now + UnityEngine.Random.Range(0.5f, 0.8f);
			HerobrineFX.PlayNear(WBones.Hurt, pin.position, 0.85f, 12f, UnityEngine.Random.Range(0.9f, 1.1f));
		}

		for (int i = 0; i < (int)J.Count; i++) {						// wanted: slow mood noise, blended into fast thrash noise
			float mood = Noise(seed[i], now * 0.35f) * 0.7f + Noise(seed[i] + 13f, now * 0.9f) * 0.3f;
			float fight = Noise(seed[i] + 37f, now * 4.5f) * 0.7f + Noise(seed[i] + 71f, now * 9f) * 0.3f;
			// At thrash 0 only mood noise moves the joint, and at thrash 1 only fight noise does.
			// For RArmX at thrash 0.5 the result is -0.14 + mood × 0.06 + fight × 0.65.
			want[i] = Rest[i] + mood * Drift[i] * (1f - thrash) + fight * Thrash[i] * thrash;
		}

		// Tracking runs in the pin's local space. The floors on z and on horizontal reach keep the
		// atan2 angles bounded when the eye is beside or under the pin. Full thrash still keeps
		// 40% of the tracking weight.
		if (watch > 0f && player != null) {							// turn the head toward you
			Vector3 to = pin.InverseTransformPoint(eye);
			float yaw = Mathf.Atan2(to.x, Mathf.Max(0.3f, to.z));
			float pitch = Mathf.Atan2(to.y - 0.6f, Mathf.Max(0.5f, new Vector2(to.x, to.z).magnitude));
			want[(int)J.HeadY] = Mathf.Lerp(want[(int)J.HeadY], Mathf.Clamp(yaw, -0.9f, 0.9f), watch * (1f - thrash * 0.6f));
			want[(int)J.HeadX] = Mathf.Lerp(want[(int)J.HeadX], Mathf.Clamp(-pitch, -0.3f, 0.6f), watch * (1f - thrash * 0.6f));
		}

		if (Strain > 0f) {											// torture: flail against the steel
			// w swings between 0.5 and 1 times Strain; Still here acts as a head-pitch amount of
			// 0.45 rad per unit of Strain.
			float w = Strain * (0.75f + 0.25f * Mathf.Sin(now * 21f));
			want[(int)J.RArmX] -= 1.5f * w; want[(int)J.LArmX] -= 1.5f * w;
			want[(int)J.RArmZ] -= 0.5f * w; want[(int)J.LArmZ] += 0.5f * w;
			want[(int)J.RLegX] += Mathf.Sin(now * 15f) * 0.7f * Strain;
			want[(int)J.LLegX] -= Mathf.Sin(now * 15f) * 0.7f * Strain;
			want[(int)J.HeadX] -= Still * Strain;
		}

		Springs(dt, thrash, watch);
		// A joint that hits a limit is clamped and bounces back with a quarter of its speed.
		for (int i = 0; i < (int)J.Count; i++)						// hinges don't bend the wrong way
			if (ang[i] < PinLo[i] || ang[i] > PinHi[i]) { ang[i] = Mathf.Clamp(ang[i], PinLo[i], PinHi[i]); vel[i] *= -0.25f; }
		Pose();
	}

	/// <summary>
	/// Damped springs: a = k(want − ang) − 2√k·z·vel, where z is the damping ratio. Substeps number
	/// ceil(dt × 120), so each step is at most 1/120 s; at dt 0.016 that is 2 steps of 0.008.
	/// Watching softens the head (45 down to 16), and thrash stiffens every joint.
	/// </summary>
	void Springs(float dt, float thrash, float watching) {
		int N = Mathf.Max(1, Mathf.CeilToInt(dt * 120f));
		float sd = dt / N;
		for (int s = 0; s < N; s++) for (int i = 0; i < (int)J.Count; i++) {
			float k, z;
			if ((J)i <= J.HeadZ) { k = Mathf.Lerp(Mathf.Lerp(45f, 16f, watching), 200f, thrash); z = 0.8f; }
			else if ((J)i >= J.Roll) { k = Mathf.Lerp(35f, 160f, thrash); z = Still; }
			else { k = Mathf.Lerp(70f, 260f, thrash); z = 0.4f; }
			float a = k * (want[i] - ang[i]) - 2f * Mathf.Sqrt(k) * z * vel[i];
			vel[i] += a * sd; ang[i] += vel[i] * sd;
		}
	}

	/// <summary>
	/// Roll turns both the model's rotation and its offset, so the body swings around the pin (the
	/// chest), not around its feet.
	/// </summary>
	void Pose() {
		model.localRotation = Quaternion.Euler(0f, 0f, ang[(int)J.Roll] * Mathf.Rad2Deg) * Quaternion.Euler(0f, ang[(int)J.Swing] * Mathf.Rad2Deg, 0f);
		model.localPosition = Quaternion.Euler(0f, 0f, ang[(int)J.Roll] * Mathf.Rad2Deg) * new Vector3(0f, -ChestUp, 0f);
		head.localRotation = Quaternion.Euler(ang[(int)J.HeadX] * Mathf.Rad2Deg, ang[(int)J.HeadY] * Mathf.Rad2Deg, ang[(int)J.HeadZ] * Mathf.Rad2Deg);
		armR.localRotation = Quaternion.Euler(ang[(int)J.RArmX] * Mathf.Rad2Deg, 0f, ang[(int)J.RArmZ] * Mathf.Rad2Deg);
		armL.localRotation = Quaternion.Euler(ang[(int)J.LArmX] * Mathf.Rad2Deg, 0f, ang[(int)J.LArmZ] * Mathf.Rad2Deg);
		legR.localRotation = Quaternion.Euler(ang[(int)J.RLegX] * Mathf.Rad2Deg, 0f, ang[(int)J.RLegZ] * Mathf.Rad2Deg);
		legL.localRotation = Quaternion.Euler(ang[(int)J.LLegX] * Mathf.Rad2Deg, 0f, ang[(int)J.LLegZ] * Mathf.Rad2Deg);
	}

	// --- the fall --------------------------------------------------------
	private bool falling;
	private float fitEnd = -1f;
	/// <summary>
	/// Angle state, spring velocity, target and noise seed for each joint.
	/// </summary>
	private readonly float[] ang = new float[(int)J.Count], vel = new float[(int)J.Count],
		want = new float[(int)J.Count], seed = new float[(int)J.Count];
	private float fallT, floorY, vy;
	private readonly List<MeshRenderer> parts = new();

	/// <summary>
	/// Stays -1 until the figure lands, and Falling branches on that.
	/// </summary>
	private float landedAt = -1f;
	private bool staggered;
	private int stepsTaken;
	/// <summary>
	/// Set from outside. Above 0 it triggers flailing, shorter gaps between fits, and hurt sounds
	/// every 0.5 to 0.8 s.
	/// </summary>
	internal float Strain;

	// A moment to find its feet after it lands, then it staggers forward,
	// clattering on each step, elbows swinging wide.
	private const float StaggerTime = 0.62f, StaggerReach = 0.6f;

	/// <summary>
	/// hipXZ is the horizontal landing spot, and overAxis is the axis the body topples about; omega
	/// is in degrees per second and theta in degrees.
	/// </summary>
	private Vector3 hipXZ, overAxis;
	private bool toppling;
	private float omega, theta;

	/// <summary>
	/// fallSpan grows only until the first hit. sinceHit counts from the first hit and is not reset
	/// by later ones.
	/// </summary>
	private float fallSpan, sinceHit;						// the toppling
	private int hits;

	/// <summary>
	/// Only the first call on a built figure does anything, and vy 1.4 gives a small upward hop
	/// first.
	/// </summary>
	internal void Fall() {
		if (falling || model == null) return;
		falling = true; fallT = 0f; vy = 1.4f;
		for (int i = 0; i < (int)J.Count; i++)						// joints already in motion shake it off sharp – that's the snap
			vel[i] += UnityEngine.Random.Range(-1f, 1f) * 6f;
		// Default floor lies 6 units below the height at which the chest would rest on the pin's
		// level.
		floorY = pin.position.y - 1.5187501f - 6f;						// no floor found: drop a good way
		float found = float.MinValue;							// the chest rests on whatever's there now,
		ENT_Player player = ENT_Player.playerObject;
		// Casts against all layers and skips triggers. It keeps the highest hit that is below the
		// pin by at least 0.3 and is not part of the player.
		var ray = Physics.RaycastAll(pin.position + outward * 0.6f, Vector3.down, 20f, ~0, QueryTriggerInteraction.Ignore);
		foreach (var h in ray) if (h.collider != null && (player == null || !h.collider.transform.IsChildOf(player.transform))
			&& h.point.y < pin.position.y - 0.3f && h.point.y > found) found = h.point.y;
		if (found > float.MinValue) floorY = found;
		// Once detached, the pin no longer goes away with this object, so OnDestroy destroys it
		// separately when falling.
		pin.SetParent(null, true);										// and no longer belongs to the wall
		parts.Clear();
		// Renderers collected here let Vanish centre its burst on where the body ended up.
		model.GetComponentsInChildren(parts);
		if (WBones.Hurt.Length > 0)
			HerobrineFX.PlayNear(WBones.Hurt, pin.position, 1f, 10f, 0.9f);
	}

	/// <summary>
	/// Over t from 0 to StaggerTime, u runs 0 to 1 and ph runs 0 to 2, so side makes two half-sine
	/// lurches of ±24°, one each way. The legs get opposite signs. At u 0.25, feet is 6 + 9.19 ≈
	/// 15.2°, and the hip is raised 12 × cos(-8.8°) ≈ 11.9 pixels.
	/// </summary>
	void Stagger(float t, float dt) {
		float u = t / StaggerTime;
		float ph = u * 2f;										// two lurching steps: right, left
		float feet = 8f * (1f - u) + 13f * Mathf.Sin(u * Mathf.PI), side = -24f * Mathf.Sin(ph * Mathf.PI);
		float Yaw = -side, arms = Mathf.Sin(ph * Mathf.PI) * 6f;
		// The forward advance eases from 0 to StaggerReach (0.6).
		float advance = StaggerReach * EaseInOut(u);
		Quaternion q = Quaternion.AngleAxis(feet, overAxis) * Quaternion.LookRotation(facing, Vector3.up)
			* Quaternion.Euler(0f, arms * StaggerReach, arms);		// it sways with its steps
		float near = (feet + side) * Mathf.Deg2Rad, other = (feet + Yaw) * Mathf.Deg2Rad;
		float down = 12f * Mathf.Max(Mathf.Cos(near), Mathf.Cos(other));
		Vector3 hip = new Vector3(hipXZ.x, floorY + down * S, hipXZ.z) + new Vector3(facing.x, 0f, facing.z).normalized * advance;
		pin.rotation = q;
		pin.position = hip + q * new Vector3(0f, 6f * S, 0f);

		for (int i = 0; i < (int)J.Count; i++) want[i] = 0f;
		want[(int)J.RLegX] = side * Mathf.Deg2Rad; want[(int)J.LLegX] = Yaw * Mathf.Deg2Rad;
		want[(int)J.RArmX] = (-35f + 25f * Mathf.Sin(ph * Mathf.PI + 1f)) * Mathf.Deg2Rad;
		want[(int)J.LArmX] = (-35f - 25f * Mathf.Sin(ph * Mathf.PI + 1f)) * Mathf.Deg2Rad;
		want[(int)J.RArmZ] = (40f + 15f * Mathf.Sin(t * 13f)) * Mathf.Deg2Rad;
		want[(int)J.LArmZ] = (-40f - 15f * Mathf.Sin(t * 11f)) * Mathf.Deg2Rad;
		want[(int)J.HeadX] = (20f + 12f * Mathf.Sin(ph * Mathf.PI * 2f)) * Mathf.Deg2Rad;
		want[(int)J.HeadZ] = -arms * 1.2f * Mathf.Deg2Rad;
		// Exponential smoothing that holds across frame rates. Velocities are zeroed so the
		// springs inherit no motion afterward.
		float damp = 1f - Mathf.Exp(-18f * dt);
		for (int i = 0; i < (int)J.Count; i++) { ang[i] += (want[i] - ang[i]) * damp; vel[i] = 0f; }
		ang[(int)J.RLegX] = want[(int)J.RLegX]; ang[(int)J.LLegX] = want[(int)J.LLegX];	// steps stay planted exactly

		// steps becomes 1 at ph 0.5 and 2 at ph 1.5, so each clatter plays once.
		int steps = Mathf.FloorToInt(ph + 0.5f);
		if (steps > stepsTaken && steps <= 2) { stepsTaken = steps; Clatter(Still, 1.15f); }
		Pose();
	}

	/// <summary>
	/// Cubic ease: 0 → 0, 0.25 → 0.0625, 0.5 → 0.5, 1 → 1.
	/// </summary>
	static float EaseInOut(float x) {
		return x < 0.5f ? 4f * x * x * x : 1f - Mathf.Pow(-2f * x + 2f, 3f) / 2f;
	}

	void Falling(float dt, float now) {
		fallT += dt;
		if (landedAt < 0f) {										// flying: drops, pitches over, catches itself where it lands
			// With gravity at 22 and a start of +1.4, it rises about 0.045 for about 0.064 s
			// before dropping.
			vy -= 22f * dt;
			Vector3 at = pin.position + outward * (0.8f * dt); at.y += vy * dt;
			// brace goes from 1 to 0 over the first 0.16 s, blending the arms from braced to
			// thrown forward.
			float brace = Mathf.Clamp01(1f - fallT / 0.16f);		// snaps open and stays out, bracing for the floor
			for (int i = 0; i < (int)J.Count; i++) want[i] = 0f;
			want[(int)J.HeadX] = Mathf.Lerp(-0.25f, -0.7f, brace);
			want[(int)J.RArmX] = Mathf.Lerp(-1.9f, -0.6f, brace); want[(int)J.LArmX] = Mathf.Lerp(-1.8f, -0.6f, brace);
			want[(int)J.RArmZ] = Mathf.Lerp(0.35f, 0.9f, brace); want[(int)J.LArmZ] = Mathf.Lerp(-0.35f, -0.9f, brace);
			Springs(dt, 0.7f, 0f);
			// Legs, roll and swing are forced to 0 after the springs run, so they hang straight in
			// flight.
			ang[(int)J.RLegZ] = ang[(int)J.LLegZ] = ang[(int)J.RLegX] = ang[(int)J.LLegX] = ang[(int)J.Roll] = ang[(int)J.Swing] = 0f;
			pin.rotation = Quaternion.Slerp(pin.rotation,
				Quaternion.AngleAxis(8f, OverAxis()) * Quaternion.LookRotation(facing, Vector3.up), 1f - Mathf.Exp(-10f * dt));
			// Requiring vy < 0 stops the opening hop from counting as a landing.
			if (at.y - 1.5187501f <= floorY && vy < 0f) {					// it lands where it stops
				at.y = floorY + 1.5187501f; landedAt = fallT;
				hipXZ = new Vector3(at.x, 0f, at.z);		// where it lands – the hip stays here through the stagger
				overAxis = OverAxis();
				Clatter(0.7f, 0.9f);
			}
			pin.position = at;
			Pose();
			return;
		}
		float t = fallT - landedAt;
		if (t < StaggerTime) { Stagger(t, dt); return; }
		// Moves the hip once to where the stagger ended (EaseInOut(1) is 1), so the topple starts
		// from the right spot.
		if (!staggered) {
			staggered = true;
			hipXZ += new Vector3(facing.x, 0f, facing.z).normalized * StaggerReach;
		}
		t -= StaggerTime;
		// Target is 90 − atan2(3, 28) ≈ 83.9°.
		float target = 90f - Mathf.Atan2(3f, 28f) * Mathf.Rad2Deg;
		if (!toppling) {
			toppling = true;
			omega = 95f; theta = 0f;
			Clatter(0.5f, 1.25f);
		}
		if (hits < 3) {											// each bounce softer than the last
			// The push grows with the lean, from 220°/s² upright to 1720°/s² horizontal.
			omega += (220f + 1500f * Mathf.Sin(theta * Mathf.Deg2Rad)) * dt;
			theta += omega * dt;
			// The first hit rebounds at 0.3 of its speed and the second at Shudder (0.18). The
			// third stops it, after which theta stays fixed at target.
			if (theta >= target && omega > 0f) {
				theta = target;
				hits++;
				Impact(hits, omega);
				omega = hits == 1 ? -omega * 0.3f
					  : hits == 2 ? -omega * Shudder
					  : 0f;
				if (hits >= 3) omega = 0f;
			}
		} else theta = target;
		if (hits == 0) fallSpan += dt;

		float f = theta / target;
		sinceHit = hits > 0 ? sinceHit + dt : 0f;
		// The forward lean and its wobble apply only before the first hit.
		float front = hits > 0 ? 0f : 18f * Mathf.Sin(f * Mathf.PI) * (1f + 0.3f * Mathf.Sin(fallSpan * 22f));	// it rocks a little before it commits
		float yaw = hits > 0 ? 0f : 9f * Mathf.Sin(f * Mathf.PI);
		Vector3 lead = new Vector3(facing.x, 0f, facing.z).normalized;
		Vector3 hip = new Vector3(hipXZ.x, floorY, hipXZ.z) + lead * S;				// its heels, planted where it stood, not under its centre
		Quaternion rot = Quaternion.LookRotation(facing, Vector3.up);
		Quaternion e = Quaternion.AngleAxis(theta, overAxis) * rot;
		Quaternion shown = Quaternion.AngleAxis(theta + front, overAxis) * rot * Quaternion.Euler(0f, yaw, yaw * 0.5f);	// head comes around and leads the drop
		// The body turns about a point 12 pixels above the heels and one pixel back, and the pin
		// sits 6 pixels further along the body.
		Vector3 pivot = hip + e * new Vector3(0f, 12f * S, -S);
		pin.rotation = shown;
		pin.position = pivot + shown * new Vector3(0f, 6f * S, 0f);

		for (int i = 0; i < (int)J.Count; i++) want[i] = 0f;
		// Past 35% of the fall the arms switch to reaching overhead.
		bool over = f > 0.35f || hits > 0;
		want[(int)J.RArmX] = over ? -2.9f : -0.55f; want[(int)J.LArmX] = over ? -2.82f : -0.5f;					// reaches out, then gives up on the ground
		want[(int)J.RArmZ] = over ? 0.2f : 0.5f; want[(int)J.LArmZ] = over ? -0.2f : -0.5f;
		want[(int)J.HeadX] = hits > 0 ? 0f : -0.35f * Mathf.Sin(f * Mathf.PI);
		want[(int)J.HeadY] = hits > 0 ? 0f : 0.15f * Mathf.Sin(fallSpan * 9f);

		Springs(dt, 0.9f, 0f);
		// Past 70% the arms are held at least 2.4 rad up, whatever the springs did.
		if (f > 0.7f) { ang[(int)J.RArmX] = Mathf.Min(ang[(int)J.RArmX], -2.4f); ang[(int)J.LArmX] = Mathf.Min(ang[(int)J.LArmX], -2.4f); }
		if (hits > 0) ang[(int)J.HeadX] = Mathf.Min(ang[(int)J.HeadX], 0f);					// chin stays off its chest on the ground
		ang[(int)J.RLegX] = ang[(int)J.LLegX] = front * Mathf.Deg2Rad;
		ang[(int)J.Roll] = ang[(int)J.Swing] = 0f;

		if (hits > 0 && sinceHit < Settle) {								// it shudders with each hard landing
			// The rattle starts at 0.08 rad and decays as e^(−7t).
			float amp = Mathf.Exp(-sinceHit * 7f) * 0.08f;
			ang[(int)J.HeadY] += Mathf.Sin(sinceHit * 60f) * amp;					// a quick rattle that bleeds off
			ang[(int)J.RArmZ] += Mathf.Sin(sinceHit * 53f) * amp;
			ang[(int)J.LArmZ] -= Mathf.Sin(sinceHit * 47f) * amp;
		}
		// The tremor window opens Settle + Still = 0.95 s after the first hit and lasts Shudder
		// (0.18 s). Vanish follows at 1.13 s and destroys the object, so it runs once.
		float after = sinceHit - Settle - Still;
		if (hits > 0 && after > 0f && after < Shudder)					// ...then a last small tremor of the head
			ang[(int)J.HeadZ] += Mathf.Sin(after * 90f) * 0.04f;
		Pose();
		if (hits > 0 && after >= Shudder) Vanish();
	}

	void Impact(int which, float speed) {
		// Effects scale with the hit: 1, 0.45 and 0.2. That gives 18, 8 and 3 skin bits, and 16, 7
		// and 3 dust puffs.
		float f = which == 1 ? 1f : which == 2 ? 0.45f : 0.2f;
		Clatter(Mathf.Lerp(0.5f, 1f, f), which == 1 ? 0.65f : 0.8f);	// a lighter chime as it loosens
		vel[(int)J.HeadX] -= 7f * f; vel[(int)J.RArmX] -= 5f * f; vel[(int)J.LArmX] -= 4.5f * f;
		vel[(int)J.RArmZ] += 3f * f; vel[(int)J.LArmZ] -= 3f * f;

		// Particles spawn along the segment from the pin to 10 pixels up the body's axis.
		Vector3 top = pin.position + pin.rotation * new Vector3(0, 10f * S, 0f);
		Vector3 base_ = pin.position;
		Vector3 fore = new Vector3(facing.x, 0f, facing.z).normalized;
		if (skin != null)
			for (int i = 0; i < (int)(18 * f); i++) {						// bits of the skin breaking off
				Vector3 pt = Vector3.Lerp(base_, top, UnityEngine.Random.value) + UnityEngine.Random.insideUnitSphere * 0.25f;
				Vector3 v = (UnityEngine.Random.insideUnitSphere * 0.07f + Vector3.up * UnityEngine.Random.Range(0.06f, 0.14f) + fore * UnityEngine.Random.Range(0f, 0.05f)) * 1.25f;
				MCParticles.Sprite(MCParticles.One(MCParticles.Piece(skin)), pt, v, 1f, 0.98f, UnityEngine.Random.Range(14, 26), 0.05f, Color.white);
			}
		var frames = HerobrineFX.GenericFrames;
		if (frames != null && frames.Length > 0)
			for (int i = 0; i < (int)(16 * f); i++) {					// and the dust that puffs up around it
				float a = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
				Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
				MCParticles.Sprite(frames, Vector3.Lerp(base_, top, UnityEngine.Random.value) + dir * 0.3f + Vector3.down * 0.15f,
					(dir * UnityEngine.Random.Range(0.04f, 0.09f) + Vector3.up * 0.01f) * 1.25f, 0f, 0.8f, UnityEngine.Random.Range(10, 18), 0.1f, new Color(0.55f, 0.5f, 0.48f));
			}
		ENT_Player listener = ENT_Player.playerObject;
		// The camera shakes only for a player within 9 units.
		if (listener != null && Vector3.Distance(listener.transform.position, base_) < 9f)
			CL_CameraControl.Shake.Invoke(0.012f * f);
	}

	// The axis a face-forward body tips about: sideways, parallel with the
	// floor – not where the nose is pointing.
	Vector3 OverAxis() {
		// Forms the horizontal axis perpendicular to facing. Its sign is flipped if needed so that
		// rotating up by 90° about it points toward facing, which makes a positive theta tip the
		// body forward.
		Vector3 s = Vector3.Cross(Vector3.up, facing).normalized;
		if (Vector3.Dot(Quaternion.AngleAxis(90f, s) * Vector3.up, facing) < 0f) s = -s;
		return s;
	}

	/// <summary>
	/// Adds ±5% of random pitch to each clatter.
	/// </summary>
	void Clatter(float vol, float pitch) {
		if (WBones.Idle.Length > 0)
			HerobrineFX.PlayNear(WBones.Idle, pin.position, vol, 10f, pitch * UnityEngine.Random.Range(0.95f, 1.05f));
	}

	void Vanish() {
		if (WBones.Death.Length > 0)
			HerobrineFX.PlayNear(WBones.Death, pin.position, 1f, 12f, 1f);
		// Averages the centres of the renderer bounds, falling back to the pin if none remain.
		Vector3 at = Vector3.zero; int n = 0;						// from where it settled, not where it started falling
		foreach (var p in parts)
			if (p != null) { at += p.bounds.center; n++; }
		at = n > 0 ? at / n : pin.position;
		var frames = HerobrineFX.GenericFrames;
		for (int i = 0; i < 30; i++) {
			Vector3 pt = at + new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-0.15f, 0.45f), UnityEngine.Random.Range(-1f, 1f));
			if (frames != null && frames.Length > 0)
				MCParticles.Sprite(frames, pt, new Vector3(
					UnityEngine.Random.Range(-0.04f, 0.04f), UnityEngine.Random.Range(0.01f, 0.06f), UnityEngine.Random.Range(-0.04f, 0.04f)) * 1.25f,
					0f, 0.9f, UnityEngine.Random.Range(10, 22), 0.12f, new Color(0.9f, 0.9f, 0.9f));
		}
		for (int i = 0; i < 9; i++)
			MCParticles.Soul(FlintSteel.SoulFlame, at + UnityEngine.Random.insideUnitSphere * 0.7f);
		// The pin was detached in Fall, so it needs its own Destroy.
		Destroy(pin.gameObject);
		Destroy(gameObject);
	}

	void OnDestroy() {
		all.Remove(this);
		// While not falling, the pin is still a child and is destroyed with this object.
		if (pin != null && falling) Destroy(pin.gameObject);
		foreach (var m in boxes) if (m != null) Destroy(m);
		boxes.Clear();
		if (mat != null) Destroy(mat);
	}
}
