using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved;

// The head wakes and makes you look: it turns to face the player, its eyes come
// on, and then it is dark.
public class UnitWake : MonoBehaviour
{
	/// <summary>
	/// Only one wake may run at a time; Begin checks this, and it is cleared once the menu scene is
	/// active or the object is destroyed.
	/// </summary>
	internal static bool Running;

	private Item_Object head;
	private RenderTexture rt;
	private readonly List<Camera> cams = new();
	private bool black;

	// How much of the sound is looped, how long the head is held lit, and how
	// long the screen stays black before leaving.
	private const float StuckFor = 0.11f;
	private const float LitHold = 1.3f;
	private const float BlackFor = 1.6f;

	// The wait before the head turns, how long the turn takes, and the pause
	// after it.
	private const float TurnAfter = 0.6f;
	private const float TurnFor = 1.5f;
	private const float AfterTurn = 0.3f;

	// How long the held print takes to go black, and the extra wait after that
	// before the eyes come on.
	private const float DarkFor = 2.2f;
	private const float InDark = 0.5f;
	private float darkFrom = -1f;
	// How far below level, in degrees, it will look.
	private const float MaxDown = 50f;

	internal static void Begin(Item_Object head)
	{
		if (Running || !head)
			return;
		else
			Running = true;

		// The head can no longer be picked up for the rest of the wake.
		head.canPickup = false;

		var g = new GameObject("UnitWake");
		// The object survives the load of the main menu, so Gone can still run afterwards.
		DontDestroyOnLoad(g);
		var w = g.AddComponent<UnitWake>();
		w.head = head;
		w.StartCoroutine(w.Run());
	}

	private IEnumerator Run()
	{
		var pl = ENT_Player.playerObject;
		var main = pl && pl.cam ? pl.cam : Camera.main;
		var eyes = head.transform.Find("UnitHeadBody/Eyes")?.GetComponent<MeshRenderer>();
		var em = eyes ? eyes.material : null;

		Plugin.Log.LogInfo("[unithead] the head wakes");

		// It sits wedged where it was dropped a moment, then wakes.
		yield return SceneClock.Wait(0.12f);
		// The player is locked before time stops, so no input reaches them once the game freezes.
		pl?.Lock();

		// Everything stops; only the scene clock keeps counting. The sound loops
		// what was just heard, and the picture turns coarse.
		CL_GameManager.SetTimescale(0f);
		// This loops the last 0.11 s heard; it is skipped if no listener ever got a UnitStutter.
		UnitStutter.Live?.Hold(StuckFor);
		Coarse();

		// Held a moment, it turns to look at the player, and only then do the
		// eyes come on.
		yield return SceneClock.Wait(TurnAfter);
		yield return Turn(main);
		yield return SceneClock.Wait(AfterTurn);

		// The held print darkens before the eyes come on.
		yield return Darken();

		// The eyes flicker on along their timeline, counted on the scene clock.
		var from = SceneClock.Now;
		// The timeline ends at its last point, 2.9 s after the eyes come on.
		var end = Eyes[^1].t;

		if (eyes)
			eyes.enabled = true;

		while (true)
		{
			var at = SceneClock.Now - from;

			if (em)
				em.color = new Color(1, 1, 1, Lit(at));

			if (at >= end)
				break;

			yield return null;
		}

		// Held as it looks at the room, then dark and silent.
		yield return SceneClock.Wait(LitHold);

		// Setting black ends LayGhosts and switches OnGUI to a black fill.
		black = true;
		UnitStutter.Live?.Silence();
		Achievements.Grant("unit_awake", true);

		yield return SceneClock.Wait(BlackFor);
		Leave();
	}

	// Turns the held head down toward the camera. Time is stopped, so the pose is
	// set directly from a coroutine rather than left to physics.
	private IEnumerator Turn(Camera main)
	{
		var tr = head.transform;
		var body = head.GetComponent<Rigidbody>();

		if (body)
			body.isKinematic = true;

		var from = tr.rotation;
		var to = from;
		// With no camera this is zero, and the head keeps its current rotation.
		var to_cam = (main ? main.transform.position : tr.position) - tr.position;
		var level = new Vector3(to_cam.x, 0, to_cam.z);

		if (level.sqrMagnitude > 1e-4f)
		{
			// How far below level it is going to go to look at the camera, capped:
			// "a little downward", not "into the ground".
			var down = to_cam.y < 0
				? Mathf.Min(MaxDown, Mathf.Atan2(-to_cam.y, level.magnitude) * Mathf.Rad2Deg) * Mathf.Deg2Rad
				: 0;

			// A Unity prefab's face is -forward, so the direction it points the
			// way it looks is the negation of the direction to look along.
			var dir = level.normalized * Mathf.Cos(down) + Vector3.down * Mathf.Sin(down);
			to = Quaternion.LookRotation(-dir, Vector3.up);
		}

		// The print is held before the turn starts, so the turn is seen only in the ghosted head.
		yield return Ghosts(main);

		var t = SceneClock.Now;

		while (true)
		{
			var a = Mathf.Clamp01((SceneClock.Now - t) / TurnFor);
			// Smoothstep easing makes the turn start and end at rest.
			tr.rotation = Quaternion.Slerp(from, to, a * a * (3 - 2 * a));

			if (a >= 1)
				break;
			else
				yield return null;
		}
	}

	// Where a world point lands in the printout, as pixels with y up.
	// The printout is all of the view, in this resolution.
	private RectInt ghostArea;

	private Vector2 Px(Camera c, Vector3 p)
	{
		var v = c.WorldToViewportPoint(p);
		// Viewport coordinates scaled to the render texture, with y up, which matches the row
		// order of ReadPixels.
		return new Vector2(v.x * rt.width, v.y * rt.height);
	}

	private RectInt Area(Camera c, Bounds b)
	{
		if (!c)
			return new RectInt(0, 0, rt.width, rt.height);

		var min = new Vector2(float.MaxValue, float.MaxValue);
		var max = new Vector2(float.MinValue, float.MinValue);

		// Each bit of i picks the sign on one axis, which gives all 8 corners of the box.
		for (var i = 0; i < 8; i++)
		{
			var p = b.center + Vector3.Scale(b.extents,
				new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
			var v = Px(c, p);
			min = Vector2.Min(min, v);
			max = Vector2.Max(max, v);
		}

		// The box is padded by 60% of its size plus 4 pixels on each side, so the turning head
		// stays inside it.
		var pad = (max - min) * 0.6f + Vector2.one * 4;

		var x = Mathf.Clamp(Mathf.FloorToInt(min.x - pad.x), 0, rt.width);
		var y = Mathf.Clamp(Mathf.FloorToInt(min.y - pad.y), 0, rt.height);
		var xx = Mathf.Clamp(Mathf.CeilToInt(max.x + pad.x), 0, rt.width);
		var yy = Mathf.Clamp(Mathf.CeilToInt(max.y + pad.y), 0, rt.height);

		// The rectangle is clamped to the texture and may be empty when the head is off-screen.
		return new RectInt(x, y, Mathf.Max(0, xx - x), Mathf.Max(0, yy - y));
	}

	private Texture2D grab;
	private Texture2D ghostTex;
	private Color32[] cur;
	private Color32[] bare;
	private Color32[] trail;
	private bool ghosting;

	// Read the current printout back as a texture, colour and all.
	private void Grab()
	{
		var w = rt.width;
		var h = rt.height;

		if (!grab)
		{
			grab = new Texture2D(w, h, TextureFormat.RGBA32, false);
			// No filtering when it is laid, since any filtering produces halos.
			ghostTex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "unit_ghosts" };
		}

		var active = RenderTexture.active;
		RenderTexture.active = rt;
		// This must run after rendering, so callers wait for end of frame first.
		grab.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
		RenderTexture.active = active;

		if (cur == null || cur.Length != w * h)
			cur = new Color32[w * h];

		// This assumes raw data is tightly packed RGBA32, which is one Color32 per texel.
		grab.GetRawTextureData<Color32>().CopyTo(cur);
	}

	// Grabs the print with the head in it and shows that from then on, then grabs
	// it once more with the head's body hidden, and starts laying the head over
	// the held print every frame.
	private IEnumerator Ghosts(Camera main)
	{
		var body = head.transform.Find("UnitHeadBody")?.GetComponent<Renderer>();

		// Only the screen area around where the head can be seen is compared.
		ghostArea = Area(main, UnitHead.Seen(head));

		yield return new WaitForEndOfFrame();
		Grab();
		// The held print is a copy, so later Grab calls do not overwrite it.
		trail = (Color32[])cur.Clone();
		ghostTex.SetPixels32(trail);
		ghostTex.Apply(false);

		// From here on the held print is shown instead of the live render.
		ghosting = true;

		if (body)
			body.enabled = false;

		yield return new WaitForEndOfFrame();
		Grab();
		// bare keeps this buffer, and cur is nulled so the next Grab makes a new one rather than
		// writing into bare.
		bare = cur;
		cur = null;

		if (body)
			body.enabled = true;

		// Layering runs as its own coroutine, so Turn can start animating straight away.
		StartCoroutine(LayGhosts());
	}

	private IEnumerator LayGhosts()
	{
		var w = rt.width;

		while (!black)
		{
			yield return new WaitForEndOfFrame();
			Grab();

			for (var y = ghostArea.yMin; y < ghostArea.yMax; y++)
			{
				var x = ghostArea.xMin;
				var i = y * w + x;

				while (x < ghostArea.xMax)
				{
					// Only texels that differ from the head-less print are copied; the rest of the
					// print stays frozen.
					if (HeadAt(i))
						trail[i] = cur[i];

					x++;
					i++;
				}
			}

			// Darkening runs before upload, so the head drawn this frame survives while texels
			// around it go black.
			DarkenSome();

			ghostTex.SetPixels32(trail);
			ghostTex.Apply(false);
		}
	}

	// What fades the print: texels in a random order, ending with all of it black.
	private int[] darkOrder;
	private int darkened;

	// Where a texel inside the area differs from the print taken without the
	// head's body, which is where the head is.
	private bool HeadAt(int i)
	{
		var w = rt.width;
		var x = i % w;
		var y = i / w;

		if (x < ghostArea.xMin || x >= ghostArea.xMax || y < ghostArea.yMin || y >= ghostArea.yMax)
			return false;

		var c = cur[i];
		var b = bare[i];
		// A summed RGB difference above 6 counts as the head, which lets small render noise pass.
		return Mathf.Abs(c.r - b.r) + Mathf.Abs(c.g - b.g) + Mathf.Abs(c.b - b.b) > 6;
	}

	private IEnumerator Darken()
	{
		if (trail == null)
			yield break;

		// Every texel of the print, in a random order.
		darkOrder = new int[trail.Length];

		for (var i = 0; i < darkOrder.Length; i++)
			darkOrder[i] = i;

		var rand = new System.Random();

		// A Fisher–Yates shuffle, so every texel has the same chance of going dark at any point.
		for (var i = darkOrder.Length - 1; i > 0; i--)
		{
			var j = rand.Next(i + 1);
			(darkOrder[i], darkOrder[j]) = (darkOrder[j], darkOrder[i]);
		}

		darkFrom = SceneClock.Now;
		// The extra 0.5 s holds the fully black print before the eyes come on.
		yield return SceneClock.Wait(DarkFor + 0.5f);
	}

	// Blacks out texels of the print in the shuffled order, more of them as time
	// goes on, leaving alpha as it is.
	private void DarkenSome()
	{
		if (darkFrom < 0 || darkOrder == null)
			return;

		// Slow at first, then faster, all of it by the end.
		var f = Mathf.Clamp01((SceneClock.Now - darkFrom) / DarkFor);
		// The count grows with f squared: for example, halfway through, a quarter of the texels
		// are black.
		var n = Mathf.Min(darkOrder.Length, (int)(darkOrder.Length * f * f));

		var black = new Color32(0, 0, 0, 255);

		// darkened only grows, so each texel is blacked out at most once.
		while (darkened < n)
		{
			var i = darkOrder[darkened];

			// Texels the head is standing on are left, since it is laid again
			// every frame anyway.
			if (!HeadAt(i))
				trail[i] = black;

			darkened++;
		}
	}

	private static float Lit(float t)
	{
		for (var i = 1; i < Eyes.Length; i++)
		{
			if (t >= Eyes[i].t)
				continue;

			var (at, before) = Eyes[i - 1];
			var (nt, after) = Eyes[i];

			// Spans no longer than AfterTurn step to the earlier value instead of fading.
			if (nt - at <= AfterTurn)
				return before;

			return Mathf.Lerp(before, after, (t - at) / (nt - at));
		}

		return Eyes[^1].v;
	}

	private void Coarse()
	{
		// This scales down by at least 2, and more on screens taller than 1080 rows, so the blocks
		// stay about the same size on screen.
		var down = Mathf.Max(2, Screen.height / 540f);

		rt = new RenderTexture(Mathf.Max(1, Mathf.RoundToInt(Screen.width / down)),
			Mathf.Max(1, Mathf.RoundToInt(Screen.height / down)), 24) { filterMode = FilterMode.Point, name = "unit_wake" };

		foreach (var c in Camera.allCameras)
		{
			// Cameras that already render to a texture are left alone, and Restore puts back only
			// the ones that were taken here.
			if (!c || c.targetTexture)
				continue;

			c.targetTexture = rt;
			cams.Add(c);
		}
	}

	private void Restore()
	{
		foreach (var c in cams)
		{
			if (c && c.targetTexture == rt)
				c.targetTexture = null;
		}

		cams.Clear();
	}

	private void Leave()
	{
		// Cameras are put back before the load, so no camera keeps a texture that is about to be
		// destroyed.
		Restore();

		if (UnitStutter.Live)
			Destroy(UnitStutter.Live);

		// The pause and timescale set during the wake are undone before the menu loads.
		AudioListener.pause = false;
		CL_GameManager.SetTimescale(1);

		HNRStart.ForgetRun();
		HNRMenu.OpenOnTitle = true;
		CL_GameManager.gamemode = null;

		// Hooked before LoadScene, so the scene change cannot be missed.
		SceneManager.activeSceneChanged += Gone;
		CL_GameManager.gMan.LoadScene("Main-Menu", false);
	}

	private void Gone(Scene _, Scene _2)
	{
		SceneManager.activeSceneChanged -= Gone;
		Running = false;
		// A short delay lets the last GUI frame finish before this object goes.
		Destroy(gameObject, 0.1f);
	}

	// Pixelate the screen itself: draw the low-resolution render texture scaled
	// up, so every pixel becomes a block.
	private void OnGUI()
	{
		// In front of the game's own GUI.
		GUI.depth = -3200;

		// Nothing is drawn while the scene clock is paused.
		if (SceneClock.Paused)
			return;

		// This draws only on repaint, once per frame, so layout and input events add no extra
		// draws.
		if (Event.current.type != EventType.Repaint)
			return;

		var rect = new Rect(0, 0, Screen.width, Screen.height);

		if (!black)
		{
			var tex = ghosting && ghostTex != null ? (Texture)ghostTex : rt;

			if (tex != null)
				GUI.DrawTexture(rect, tex, ScaleMode.StretchToFill, false);
		}
		else
		{
			GUI.color = Color.black;
			GUI.DrawTexture(rect, Texture2D.whiteTexture);
			GUI.color = Color.white;
		}
	}

	private void OnDestroy()
	{
		SceneManager.activeSceneChanged -= Gone;
		Restore();

		if (rt)
		{
			rt.Release();
			Destroy(rt);
		}

		if (grab)
			Destroy(grab);

		if (ghostTex)
			Destroy(ghostTex);

		Running = false;
	}

	// No pause menu while the wake runs.
	[HarmonyPatch(typeof(CL_GameManager), "Pause")]
	private static class NoPause
	{
		/// <summary>
		/// Returning false skips the game's pause for as long as Running is set.
		/// </summary>
		private static bool Prefix() => !Running;
	}

	// Eye brightness over time: seconds since the eyes came on, and alpha.
	private static readonly (float t, float v)[] Eyes =
	{
		(0, 0), (0.4f, 0), (0.48f, 0.3f), (0.62f, 0), (1.2f, 0), (1.28f, 0.5f),
		(1.4f, 0.15f), (2f, 0.15f), (2.08f, 0.75f), (2.2f, 0.4f), (2.8f, 0.5f), (2.9f, 1),
	};
}
