using UnityEngine;

namespace HerobrineNotRemoved {

// put this on anything instantiated into the maze: whenever the cell it sits in changes,
// every mesh renderer below it is pointed at the maze lightmap region for that cell.
public class MazeLit : MonoBehaviour
{
	Vector3Int cell = new Vector3Int(int.MinValue, 0, 0);

	void OnEnable()
	{
		Again();
		// the object may not be in its final place yet, so read the cell again a little later
		Invoke("Again", 0.25f);
		Invoke("Again", 1.5f);
	}

	/// <summary>
	/// Resetting to the sentinel forces the next LateUpdate to reapply the lightmap region.
	/// </summary>
	void Again() { cell = new Vector3Int(int.MinValue, 0, 0); }

	void LateUpdate()
	{
		// Nothing is done until the maze has a root and a valid lightmap index.
		if (Maze.Root == null || Maze.LightmapIndex < 0) return;
		// Same 1.25-unit cell grid the maze uses, so renderers switch region exactly at cell
		// borders.
		Vector3Int now = Vector3Int.FloorToInt(Maze.Root.InverseTransformPoint(transform.position) / 1.25f);
		if (now == cell) return;
		cell = now;

		Vector2 uv = Maze.LevelUV(now);
		Vector4 off = new Vector4(0f, 0f, uv.x, uv.y);
		foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
		{
			// Only mesh renderers are retargeted; the offset sets scale to zero and keeps just the
			// cell's UV position.
			if (r is MeshRenderer) { r.lightmapIndex = Maze.LightmapIndex; r.lightmapScaleOffset = off; }
		}
	}
}

}
