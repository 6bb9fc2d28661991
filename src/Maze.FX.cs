using UnityEngine;

namespace HerobrineNotRemoved {
// cave fog + dust inside the maze. A private FXZoneStore is enqueued into FXManager.fxZones
// every frame, overlaying black fog and torch smoke while this object exists.

public class MazeFX : MonoBehaviour
{
	FXManager.FXZoneStore fog;
	/// <summary>
	/// int.MinValue in x can never match a real cell, so the first frame always counts as a cell
	/// change.
	/// </summary>
	Vector3Int lastCell = new Vector3Int(int.MinValue, 0, 0);
	float nextDust;
	CL_Lamp probe;
	Color probeTarget, probeNow;
	/// <summary>
	/// Starts at -1 so the first Probe call recomputes the target even if the cell matches.
	/// </summary>
	int probeSoul = -1;

	// a coloured CL_Lamp follows the camera, tinted by the torch + soul-torch count of the
	// current cell and the cell below it.
	void Probe(Camera cam)
	{
		if (probe == null)
		{
			GameObject go = new GameObject("Redstone Light Probe");
			go.transform.SetParent(transform, false);
			probe = go.AddComponent<CL_Lamp>();
			probe.lampActive   = true;
			probe.startColor   = probe.color = Maze.ProbeColour;
			probe.bypassLightmap = 1f;
			probe.emissiveMult = 1f;
			probe.range        = probe.curRange = Maze.ProbeRange;
			probe.intensity    = Maze.ProbeIntensity;
			// Stays disabled until the faded colour is bright enough to matter.
			probe.enabled      = false;
		}
		// Cells are 1.25 units wide in the maze root's local space; with no root the last cell is
		// kept, so the target stays unchanged.
		Vector3Int here = Maze.Root != null ? Vector3Int.FloorToInt(Maze.Root.InverseTransformPoint(cam.transform.position) / 1.25f) : lastCell;
		if (here != lastCell || probeSoul != Maze.SoulVersion)
		{
			lastCell = here;
			probeSoul = Maze.SoulVersion;
			// The cell below is included so a torch on the floor cell still lights someone
			// standing above it.
			float torch = Mathf.Max(Maze.LightAt(here), Maze.LightAt(here + Vector3Int.down));
			float soul  = Mathf.Max(Maze.SoulTorchAt(here), Maze.SoulTorchAt(here + Vector3Int.down));
			// pow(,1.6) gives real falloff without many torches swamping one cell
			probeTarget = (torch > 0f ? Maze.ProbeColour * Mathf.Pow(torch, 1.6f) : Color.black) + (soul > 0f ? Maze.SoulProbeColour * Mathf.Pow(soul, 1.6f) : Color.black);
		}
		// slides between cells instead of switching, so crossing a torch doesn't pop
		probeNow = Vector4.MoveTowards(probeNow, probeTarget, Time.deltaTime * 2.5f);
		// Below 0.01 the lamp is switched off rather than left running at near-black.
		bool lit = probeNow.maxColorComponent > 0.01f;
		if (probe.enabled != lit) probe.enabled = lit;
		// placed a little ahead of and below the camera
		if (lit)
		{
			probe.startColor = probe.color = probeNow;
			Transform t = cam.transform;
			probe.transform.position = t.position + t.forward * 0.8f - t.up * 0.8f;
		}
	}

	void Awake()
	{
		// With no FXManager instance, density falls back to 1 and dither to 0.
		FXManager.FXData baseLook = FXManager.fxMan != null ? FXManager.fxMan.defaultLook : null;
		// copy the fog density settings from the default look, then black out the fog colour.
		FXManager.FXData darkness = new FXManager.FXData
		{
			affectGeneral = false, affectLighting = false, affectHSV = false, affectNoise = false,
			affectScreenWarp = false, affectDust = false,
			affectFog = true, fog = Color.black, fogTop = Color.black,
			fogMultiplier = baseLook != null ? baseLook.fogMultiplier : 1f,
			fogDitherAmount = baseLook != null ? baseLook.fogDitherAmount : 0f,
			fogDitherLevels = 4, fogTwoToneDist = 1f,
			affectColor = false
		};
		fog = new FXManager.FXZoneStore { blend = 1f, priority = 20, data = darkness };
	}

	void Update()
	{
		// keep the death floor hidden while the maze is running
		if (DEN_DeathFloor.instance != null) DEN_DeathFloor.instance.SetActive(false);

		Maze.SoulTick(Time.deltaTime);
		Camera cam = Camera.main;
		if (cam != null) Probe(cam);
		if (cam != null && Time.time >= nextDust && Maze.Dust != null && Maze.Dust.Length > 0)
		{
			// Caps spawn attempts at 20 per second; each torch within range then has a 6% chance
			// per attempt.
			nextDust = Time.time + 0.05f;
			// puff out of the torch flame itself, so the smoke reads as the torch
			Vector3 camPos = cam.transform.position;
			float maxD = 25f;
			foreach (Vector3 flame in Maze.TorchHeads)
			{
				// Compares squared distances, so 25 units becomes 625 and no square root is taken.
				if ((flame - camPos).sqrMagnitude > maxD * maxD) continue;
				// thin and sparse
				if (Random.value > 0.06f) continue;

				float shade = Random.value * 0.4f + 0.6f;
				Vector3 pos = flame + new Vector3(Random.Range(-0.1f, 0.1f), Random.Range(0f, 0.12f), Random.Range(-0.1f, 0.1f)) * 1.25f;
				MCParticles.Sprite(
					Maze.Dust,
					pos,
					new Vector3(0f, 0.004f, 0f) * 1.25f,   // slow drift up
					0f,                                  // spin
					0.96f,
					Random.Range(10, 30),
					0.075f * (Random.value * 0.2f + 0.8f),
					new Color(shade, 0f, 0f)
				);
			}
		}

		// one zone, re-enqueued each frame for as long as this object lives
		if (FXManager.fxZones != null) FXManager.fxZones.Enqueue(fog, fog.priority);
	}
}

}
